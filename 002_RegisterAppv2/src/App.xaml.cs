using System.Windows;

namespace RegisterApp_v2
{
    public partial class App : Application
    {
        /// <summary>
        /// PLATFORM_ID PLATFORM_VERSION SOFTWARE_ID SOFTWARE_VERSION [BUNDLE_ID BUNDLE_VERSION [ALT_PLATFORM_ID ALT_SOFTWARE_ID]],
        /// or null when the app was started without arguments.
        /// </summary>
        public static string[] mArgs;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0) mArgs = e.Args;
        }
    }
}
