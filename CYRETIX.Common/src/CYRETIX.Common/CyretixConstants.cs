using MITEVEX.Common.Configuration;

namespace CYRETIX.Common;

public static class CyretixConstants
{
    /// <summary>
    ///     The folders of CYRETIX's machine-wide data (CommonApplicationData/Obsafen/CYRETIX).
    /// </summary>
    public static class AppData
    {
        public static readonly string Directory = Path.Combine(ConfigurationBase.BraretecAppDataDir, "CYRETIX");

        public static class Data
        {
            public static readonly string Directory = Path.Combine(AppData.Directory, "Data");
            public static readonly string DatabasePath = Path.Combine(Directory, "cyretix.db");
        }

        public static class InstallPackages
        {
            public static readonly string Directory = Path.Combine(AppData.Directory, "InstallPackages");
        }

        public static class Logs
        {
            public static readonly string Directory = Path.Combine(AppData.Directory, "Logs");

            public static class Upload
            {
                public static readonly string Directory = Path.Combine(Logs.Directory, "Upload");
            }
        }
    }
}
