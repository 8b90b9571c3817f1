// Stand-in for the Crestron Home driver SDK (Crestron.DeviceDrivers.*), the host's own library:
// the plainest types that let an entry point build its driver, carry the host's configuration
// to the entity, and start and dispose it. Events and tile text go to the console.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.SimplSharp;

namespace Crestron.DeviceDrivers.SDK
{
    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string controllerId) { ControllerId = controllerId; }

        /// <summary>The host's id for this driver instance.</summary>
        public string ControllerId { get; private set; }
    }

    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    /// <summary>What the host holds for one driver instance.</summary>
    public abstract class DriverController : IDisposable
    {
        /// <summary>The host hands on the instance's configuration values.</summary>
        public virtual void Configure(IDictionary<string, string> values) { }

        /// <summary>The host starts the driver.</summary>
        public virtual void Initialize() { }

        public virtual void Dispose() { }
    }

    public sealed class DriverImplementationResources
    {
        private DriverImplementationResources(string controllerId, Type driverType)
        {
            ControllerId = controllerId;
            DriverType = driverType;
        }

        public string ControllerId { get; private set; }
        public Type DriverType { get; private set; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type driverType)
        {
            return new DriverImplementationResources(args == null ? null : args.ControllerId, driverType);
        }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    /// <summary>The driver's own entity; the host talks to it through the SDK's wrappers.</summary>
    public abstract class ReflectedAttributeDriverEntity : IDisposable
    {
        protected ReflectedAttributeDriverEntity(string controllerId) { ControllerId = controllerId; }

        public string ControllerId { get; private set; }

        public virtual void Initialize() { }

        public virtual void Dispose() { }

        /// <summary>Raises a Crestron Home event by name; false when there is no name to raise.</summary>
        protected bool RaiseEvent(string eventName)
        {
            if (string.IsNullOrEmpty(eventName)) return false;
            CrestronConsole.PrintLine("[Crestron Home] " + ControllerId + " raised event " + eventName);
            return true;
        }

        /// <summary>Sets the driver's tile text on the home page and/or the room page.</summary>
        protected void SetTileStatus(bool homePage, bool roomPage, string text)
        {
            if (homePage || roomPage)
                CrestronConsole.PrintLine("[Crestron Home] " + ControllerId + " tile" + (homePage ? " home" : "") + (roomPage ? " room" : "") + ": " + text);
        }
    }

    /// <summary>Carries configuration values from the host to the entity.</summary>
    public sealed class ConfigurationController
    {
        private readonly Action<IDictionary<string, string>> _apply;

        public ConfigurationController(Action<IDictionary<string, string>> apply) { _apply = apply; }

        public void Apply(IDictionary<string, string> values) { if (_apply != null) _apply(values ?? new Dictionary<string, string>()); }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity, ConfigurationController configurationController)
        {
            ControllerId = controllerId;
            Entity = entity;
            ConfigurationController = configurationController;
        }

        public string ControllerId { get; private set; }
        public ReflectedAttributeDriverEntity Entity { get; private set; }
        public ConfigurationController ConfigurationController { get; private set; }
    }

    /// <summary>Dispatches the host's calls to the configurable entity.</summary>
    public sealed class DispatchingDeviceController : DriverController
    {
        private readonly ConfigurableDriverEntity _inner;

        public DispatchingDeviceController(ConfigurableDriverEntity inner, DriverControllerCreationArgs args, object transport)
        {
            _inner = inner;
        }

        public override void Configure(IDictionary<string, string> values)
        {
            if (_inner.ConfigurationController != null) _inner.ConfigurationController.Apply(values);
        }

        public override void Initialize() { _inner.Entity.Initialize(); }

        public override void Dispose() { _inner.Entity.Dispose(); }
    }
}
