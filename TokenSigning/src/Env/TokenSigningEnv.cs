using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TokenSigningEnv.Common
{
    /// <summary>
    /// Restricts where native modules are loaded from, as FipsProbe64 does.
    /// </summary>
    public static class DllSearchPolicy
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint flags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string path);

        public static string Apply(string mode = null)
        {
            if (string.Equals(mode, "off", StringComparison.OrdinalIgnoreCase))
                return "off (DllSearchPolicy setting)";
            try
            {
                // LOAD_LIBRARY_SEARCH_SYSTEM32 | LOAD_LIBRARY_SEARCH_DEFAULT_DIRS
                if (SetDefaultDllDirectories(0x0A00))
                    return "SetDefaultDllDirectories(0x0A00)";
            }
            catch (EntryPointNotFoundException)
            {
                // No such export on this system: the SetDllDirectory step below.
            }
            catch (DllNotFoundException)
            {
                return NO_KERNEL32;
            }
            try
            {
                SetDllDirectory(string.Empty);
                return "SetDllDirectory(\"\")";
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                return NO_KERNEL32;
            }
        }

        private const string NO_KERNEL32 = "kernel32 not available; default search order kept";
    }

    public static class TSConstant
    {
        public const string APP_NAME = "ZenraTro-Utility";
        public const string VERSION = "2.2.0";

        public static string UserAgent()
        {
            return APP_NAME + "/" + VERSION + " (" + Environment.OSVersion + ")";
        }
    }
}

namespace TokenSigningWs
{
    /// <summary>
    /// The install folder as recorded in the current user's registry.
    /// </summary>
    public static class TSRegister
    {
        public const string KEY = @"Software\TokenSigning";
        public const string EXE_FOLDER = "ExeFolder";

        public static string GetExeFolder()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KEY))
            {
                string folder = key == null ? null : key.GetValue(EXE_FOLDER) as string;
                return string.IsNullOrEmpty(folder) ? ProgramFolder() : folder;
            }
        }

        internal static string ProgramFolder()
        {
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        }
    }
}

namespace TokenSigningEnv
{
    public static class TokenSigningEnv
    {
        public const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string MGR_NAME = "TokenSigningMgr";

        /// <summary>
        /// Records the install folder; at setup also starts the watchdog at logon.
        /// </summary>
        public static void Config(bool setup)
        {
            string folder = TokenSigningWs.TSRegister.ProgramFolder();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(TokenSigningWs.TSRegister.KEY))
                key.SetValue(TokenSigningWs.TSRegister.EXE_FOLDER, folder);
            if (!setup)
                return;
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RUN_KEY))
                run.SetValue(MGR_NAME, "\"" + Path.Combine(folder, MGR_NAME + ".exe") + "\"");
        }
    }
}
