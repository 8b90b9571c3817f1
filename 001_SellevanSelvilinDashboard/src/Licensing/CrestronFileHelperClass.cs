/*
 * Works out once, in the static constructor, the folders and routes for licences, web files,
 * assets, components and logs. A server platform builds most of them under the application root;
 * elsewhere fixed /user paths are used, and the web paths depend on whether the runtime is
 * SimplSharpPro. Each branch sets all six fields.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;

namespace Sellevan.Selvilin.Dashboard.Licensing
{
    public static class CrestronFileHelperClass
    {
        public static readonly string LicenceFolder;
        public static readonly string BaseWebPath;
        public static readonly string BaseWebRoute;
        public static readonly string BaseAssetPath;
        public static readonly string BaseComponentsPath;
        /// <summary>
        /// Holds a literal "{0}" to be filled in later with string.Format.
        /// </summary>
        public static readonly string BaseLogPathTemplate;

        static CrestronFileHelperClass()
        {
            string rootPath = Directory.GetApplicationRootDirectory();

            if (CrestronEnvironment.DevicePlatform == eDevicePlatform.Server)
            {
                LicenceFolder = Path.Combine(rootPath, "user/Data/ThirdParty/SELLEVAN/Licenses");
                BaseWebPath = Path.Combine(rootPath, "html/");
                // A null RoomId becomes "", so the route is the root directory itself.
                BaseWebRoute = Path.Combine(rootPath, InitialParametersClass.RoomId ?? "");
                // An absolute path, not under the application root.
                BaseAssetPath = "/opt/crestron/virtualcontrol/webui/sellevan";
                BaseComponentsPath = Path.Combine(rootPath, "html/sellevan");
                BaseLogPathTemplate = Path.Combine(rootPath, "user/Data/ThirdParty/SELLEVAN/{0}/Logs");
            }
            else
            {
                LicenceFolder = $"/user/Data/ThirdParty/SELLEVAN/licence/";
                // In an interpolated string "{{0}}" yields a literal "{0}", matching the server
                // branch's placeholder.
                BaseLogPathTemplate = $"/user/Data/ThirdParty/SELLEVAN/{{0}}/Logs";
                if (CrestronEnvironment.RuntimeEnvironment == eRuntimeEnvironment.SimplSharpPro)
                {
                    // Path.Combine returns its second argument alone when that argument starts
                    // with "/", so rootPath has no effect here: e.g. room "R1" gives
                    // "/html/sellevan/R1/". The same holds for the other paths in this branch.
                    BaseWebPath = Path.Combine(rootPath, $"/html/sellevan/{InitialParametersClass.RoomId}/");
                    BaseWebRoute = Path.Combine(rootPath, $"/sellevan/{InitialParametersClass.RoomId}/");
                    BaseAssetPath = Path.Combine(rootPath, $"/html/VirtualControl/config/settings/sellevan");
                    BaseComponentsPath = Path.Combine(rootPath, $"/html/sellevan/{InitialParametersClass.RoomId}");
                }
                else
                {
                    BaseWebPath = Path.Combine(rootPath, $"/html/lcddrivers/");
                    BaseWebRoute = Path.Combine(rootPath, $"/lcddrivers/");
                    BaseAssetPath = Path.Combine(rootPath, $"/html/VirtualControl/config/settings/sellevan");
                    BaseComponentsPath = Path.Combine(rootPath, $"/html/lcddrivers/");

                }
            }
        }
    }
}
