using System;
using Microsoft.Win32;

namespace Helper
{
    public static class RegistryManager
    {
        public const string QuarazoKey = @"Software\Quarazo";

        /// <summary>
        /// The folder the client is installed in, from the registry value InstallationFolder, else
        /// the folder of the running program. It always ends in a separator.
        /// </summary>
        public static string GetInstallationFolder()
        {
            string folder = null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(QuarazoKey))
                    folder = key?.GetValue("InstallationFolder") as string;
            }
            catch (Exception) { }
            if (string.IsNullOrEmpty(folder))
                folder = AppDomain.CurrentDomain.BaseDirectory;
            if (!folder.EndsWith("\\") && !folder.EndsWith("/"))
                folder += System.IO.Path.DirectorySeparatorChar;
            return folder;
        }
    }
}
