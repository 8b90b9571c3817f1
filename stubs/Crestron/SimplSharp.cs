// Stand-in for the Crestron SDK's Crestron.SimplSharp and Crestron.SimplSharp.CrestronIO (the
// host's own library): only the members the driver calls, with plain values of this machine.
// The console answers from text files, so a run can feed any console reply.
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public enum eDevicePlatform { Appliance, Server }

    public enum eRuntimeEnvironment { SimplSharpPro, SIMPL }

    public static class CrestronConsole
    {
        /// <summary>The environment variable naming the folder of console replies.</summary>
        public const string RepliesFolderVariable = "CRESTRON_CONSOLE_REPLIES";

        public static void PrintLine(string message)
        {
            Console.Out.WriteLine(message);
        }

        /// <summary>
        /// Answers from "&lt;command&gt;.txt" in the folder <see cref="RepliesFolderVariable"/> names,
        /// read afresh on every call; with no such file, false and no response.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string response)
        {
            string folder = Environment.GetEnvironmentVariable(RepliesFolderVariable);
            if (string.IsNullOrEmpty(folder) || string.IsNullOrEmpty(command)) return false;
            string file = System.IO.Path.Combine(folder, command.Trim() + ".txt");
            if (!File.Exists(file)) return false;
            response = File.ReadAllText(file);
            return true;
        }
    }

    public static class CrestronEnvironment
    {
        public static eDevicePlatform DevicePlatform { get { return eDevicePlatform.Appliance; } }
        public static eRuntimeEnvironment RuntimeEnvironment { get { return eRuntimeEnvironment.SimplSharpPro; } }
    }

    public static class InitialParametersClass
    {
        public static string RoomId { get { return "1"; } }
        public static string ControllerPromptName { get { return Environment.MachineName; } }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        /// <summary>The MAC address of this machine's <paramref name="adapter"/>-th non-loopback interface, as aa:bb:cc:dd:ee:ff.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Skip(adapter).FirstOrDefault();
            byte[] mac = nic == null ? new byte[6] : nic.GetPhysicalAddress().GetAddressBytes();
            return string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }
}

namespace Crestron.SimplSharp.CrestronIO
{
    public static class Directory
    {
        public static string GetApplicationRootDirectory() { return "/"; }

        public static void CreateDirectory(string path) { System.IO.Directory.CreateDirectory(path); }
    }

    public static class Path
    {
        public static string Combine(string first, string second) { return System.IO.Path.Combine(first, second); }
    }
}
