using System;
using System.IO;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace TokenSigning.Token
{
    /// <summary>
    /// Static defaults. The static constructor derives the byte arrays, init args and URI once from
    /// the initial field values, so later changes to the PINs, labels, AppType or path do not
    /// update them.
    /// </summary>
    public static class Settings
    {
        public static Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        /// <summary>
        /// Path to the PKCS#11 library
        /// </summary>
        public static string Pkcs11LibraryPath = GetPkcs11MockLibraryPath();

        /// <summary>
        /// Application type
        /// </summary>
        public static AppType AppType = AppType.MultiThreaded;
        /// <summary>
        /// Token serial number
        /// </summary>
        public static string TokenSerial = null;
        /// <summary>
        /// Token label
        /// </summary>
        public static string TokenLabel = null;

        /// <summary>
        /// Security officer PIN
        /// </summary>
        public static string SecurityOfficerPin = "11111111";
        /// <summary>
        /// User PIN
        /// </summary>
        public static string NormalUserPin = "11111111";
        /// <summary>
        /// Session label
        /// </summary>
        public static string ApplicationName = "Pkcs11Interop";
        /// <summary>
        /// Arguments used to initialize PKCS#11 library when using PKCS#11 2.0
        /// </summary>
        public static Net.Pkcs11Interop.LowLevelAPI40.CK_C_INITIALIZE_ARGS InitArgs40 = null;

        /// <summary>
        /// Arguments used to initialize PKCS#11 library when using PKCS#11 2.1
        /// </summary>
        public static Net.Pkcs11Interop.LowLevelAPI41.CK_C_INITIALIZE_ARGS InitArgs41 = null;

        /// <summary>
        /// Arguments used to initialize PKCS#11 library when using PKCS#11 3.0
        /// </summary>
        public static Net.Pkcs11Interop.LowLevelAPI80.CK_C_INITIALIZE_ARGS InitArgs80 = null;

        /// <summary>
        /// Arguments used to initialize PKCS#11 library when using PKCS#11 3.1
        /// </summary>
        public static Net.Pkcs11Interop.LowLevelAPI81.CK_C_INITIALIZE_ARGS InitArgs81 = null;

        /// <summary>
        /// Security officer PIN converted to C-style string
        /// </summary>
        public static byte[] SecurityOfficerPinArray = null;

        /// <summary>
        /// User PIN converted to C-style string
        /// </summary>
        public static byte[] NormalUserPinArray = null;

        /// <summary>
        /// Session label converted to C-style string
        /// </summary>
        public static byte[] ApplicationNameArray = null;

        /// <summary>
        /// URI of first private key
        /// </summary>
        public static string PrivateKeyUri = null;

        /// <summary>
        /// Field initializers run first, in textual order, so AppType, the PINs, the labels and the
        /// path are already set when this body reads them.
        /// </summary>
        static Settings()
        {
            // Initialize settings based on app type
            if (Settings.AppType == AppType.MultiThreaded)
            {
                // Only MultiThreaded gets init args; with any other AppType all four stay null.
                // Each requests OS locking, and the cast matches each structure's Flags type: uint
                // for 40 and 41, ulong for 80 and 81.
                Settings.InitArgs40 = new Net.Pkcs11Interop.LowLevelAPI40.CK_C_INITIALIZE_ARGS();
                Settings.InitArgs40.Flags = (uint)CKF.CKF_OS_LOCKING_OK;

                Settings.InitArgs41 = new Net.Pkcs11Interop.LowLevelAPI41.CK_C_INITIALIZE_ARGS();
                Settings.InitArgs41.Flags = (uint)CKF.CKF_OS_LOCKING_OK;

                Settings.InitArgs80 = new Net.Pkcs11Interop.LowLevelAPI80.CK_C_INITIALIZE_ARGS();
                Settings.InitArgs80.Flags = (ulong)CKF.CKF_OS_LOCKING_OK;

                Settings.InitArgs81 = new Net.Pkcs11Interop.LowLevelAPI81.CK_C_INITIALIZE_ARGS();
                Settings.InitArgs81.Flags = (ulong)CKF.CKF_OS_LOCKING_OK;
            }

            // Prepare PINs and session label in the C-style format
            Settings.SecurityOfficerPinArray = ConvertUtils.Utf8StringToBytes(Settings.SecurityOfficerPin);
            // Each array holds the UTF-8 bytes of its string. For example, "11111111" becomes 8
            // bytes.
            Settings.NormalUserPinArray = ConvertUtils.Utf8StringToBytes(Settings.NormalUserPin);
            // The URI built next carries the user PIN value and uses ApplicationName as the object
            // label. Serial and Token are null unless set before type initialization.
            Settings.ApplicationNameArray = ConvertUtils.Utf8StringToBytes(Settings.ApplicationName);

            // Create PKCS#11 URI representing first private key
            Settings.PrivateKeyUri = new Pkcs11UriBuilder()
            {
                ModulePath = Settings.Pkcs11LibraryPath,
                Serial = Settings.TokenSerial,
                Token = Settings.TokenLabel,
                PinValue = Settings.NormalUserPin,
                Type = CKO.CKO_PRIVATE_KEY,
                Object = Settings.ApplicationName
            }.ToString();
        }

        /// <summary>
        /// Returns path to the PKCS#11 library based on currently running platform and architecture
        /// </summary>
        private static string GetPkcs11MockLibraryPath()
        {
            // CodeBase is a file URI; LocalPath turns it into a filesystem path before the
            // directory is taken.
            string path = typeof(Settings).Assembly.CodeBase;
            path = new Uri(path).LocalPath;
            path = Path.GetDirectoryName(path);
            path = Path.Combine(path, "pkcs11-mock");

            // On any other platform, the result is the pkcs11-mock folder itself, not a library
            // file.
            if (Platform.IsWindows)
            {
                path = Path.Combine(path, "windows");
                // For example, a 64-bit process on Windows gives
                // <dir>\pkcs11-mock\windows\pkcs11-mock-x64.dll.
                path = Path.Combine(path, "pkcs11-mock-" + ((Platform.Uses32BitRuntime) ? "x86" : "x64") + ".dll");
            }
            else if (Platform.IsLinux)
            {
                path = Path.Combine(path, "linux");
                path = Path.Combine(path, "pkcs11-mock-" + ((Platform.Uses32BitRuntime) ? "x86" : "x64") + ".so");
            }
            else if (Platform.IsMacOsX)
            {
                path = Path.Combine(path, "osx");
                path = Path.Combine(path, "pkcs11-mock-" + ((Platform.Uses32BitRuntime) ? "x86" : "x64") + ".dylib");
            }

            return path;
        }
    }
}
