using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Sellevan.Selvilin.Dashboard
{
    /// <summary>
    /// Represents the driver entry point.
    /// </summary>
    public class DashboardEntryPoint : DriverAssemblyEntryPoint
    {
        /// <summary>
        /// Creates an instance of the <see cref="DriverController" />.
        /// </summary>
        /// <param name="args">The driver creation args.</param>
        /// <returns>The driver controller instance.</returns>
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            var resources = DriverImplementationResources.FromCreationArgs(args, typeof(DashboardEntryPoint));
            var driverEntity = new DashboardEntity(args, resources);

            // The entity's own controller ID and configuration controller are passed here, so the
            // entity must be built first, and configuration and commands both target the same
            // entity.
            var innerDriver = new ConfigurableDriverEntity(driverEntity.ControllerId, driverEntity, driverEntity.ConfigurationController);
            // The dispatcher wraps the configurable wrapper rather than the bare entity.
            var dispatchingDriver = new DispatchingDeviceController(innerDriver, args, null);

            return dispatchingDriver;
        }
    }
}
