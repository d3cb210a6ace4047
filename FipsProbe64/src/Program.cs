/*
 * Loads a native library from the program's own folder and asks one of its exports for a status
 * string, printing the result to standard output. If the library has a no-argument test export,
 * that string is printed and nothing else runs. Otherwise, it opens a smart card context, lists
 * the readers and calls the reader probe export on each, stopping at the first answer that
 * contains "FIPS". Every normal outcome returns 0, and only an exception that reaches the outer
 * handler returns 1, with its message on standard error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FipsProbe64
{
    internal static class Program
    {
        /// <summary>
        /// Signature of the reader probe export: cdecl, taking the card context and a reader name
        /// passed as an ANSI string, and returning a pointer to an ANSI string, or zero.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate IntPtr ProbeCtxReader(IntPtr ctx, [MarshalAs(UnmanagedType.LPStr)] string reader);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        [DllImport("winscard.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int SCardEstablishContext(
            int scope,
            IntPtr reserved1,
            IntPtr reserved2,
            out IntPtr ctx);

        [DllImport("winscard.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int SCardReleaseContext(IntPtr ctx);

        [DllImport("winscard.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int SCardListReadersA(
            IntPtr ctx, string groups, byte[] readers, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint flags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string path);

        private const int SCARD_SCOPE_USER = 0;

        private static int Main()
        {
            try
            {
                // 0x0A00 combines the flags that limit DLL searches to the application directory
                // and System32. On Windows versions without this export, the call throws, and the
                // fallback removes the current directory from the search order.
                SetDefaultDllDirectories(0x0A00);
            }
            catch
            {
                try { SetDllDirectory(string.Empty); } catch { }
            }

            try
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                string dllPath = Path.Combine(root, "HS2003-pkcs11.dll");
                // A full path is passed, so the DLL is taken from the executable's folder rather
                // than found by a search.
                IntPtr module = LoadLibrary(dllPath);
                if (module == IntPtr.Zero)
                    throw new Exception(
                        "LoadLibrary failed (Win32 error " + Marshal.GetLastWin32Error() +
                        ", 126 = a dependency of the vendor DLL is missing, e.g. VC++ runtime): " + dllPath);

                IntPtr pTest = GetProcAddress(module, "test_export");
                // When the test export is present, its output is the whole result, and the reader
                // probe is never looked up.
                if (pTest != IntPtr.Zero)
                {
                    var del = (ProbeNoArgs)Marshal.GetDelegateForFunctionPointer(pTest, typeof(ProbeNoArgs));
                    IntPtr p = del();
                    string s = Marshal.PtrToStringAnsi(p) ?? "";
                    Console.Write(s.Length > 0 ? s : "test_export returned empty");
                    return 0;
                }

                IntPtr pProbe = GetProcAddress(module, "ftpk_probe");
                if (pProbe == IntPtr.Zero)
                    throw new Exception("No probe export found (tried test_export, ftpk_probe)");

                var probe = (ProbeCtxReader)Marshal.GetDelegateForFunctionPointer(pProbe, typeof(ProbeCtxReader));

                // The context is opened with user scope, and the finally block below releases it
                // on every return path.
                int rc = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out IntPtr ctx);
                if (rc != 0 /* SCARD_S_SUCCESS */)
                    throw new Exception("SCardEstablishContext failed: 0x" + rc.ToString("X8"));

                try
                {
                    List<string> readers = ListReaders(ctx);
                    if (readers.Count == 0)
                    {
                        Console.Write("HYP2003 USB Token not found ! (no smart card readers)");
                        return 0;
                    }

                    var sb = new StringBuilder();
                    foreach (string r in readers)
                    {
                        string val;
                        try
                        {
                            // A probe that throws is recorded as text for that reader, so the
                            // remaining readers are still tried.
                            IntPtr p = probe(ctx, r);
                            val = p == IntPtr.Zero ? "" : (Marshal.PtrToStringAnsi(p) ?? "");
                        }
                        catch (Exception ex)
                        {
                            val = "probe exception: " + ex.Message;
                        }

                        // The match is case-insensitive, and the first matching reader wins. The
                        // answers from the readers already tried are not printed.
                        if (val.IndexOf("FIPS", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Console.Write(val + "\r\n--- Reader: " + r);
                            return 0;
                        }

                        // The answers that do not match are gathered so that the "not found"
                        // message can show what each reader returned.
                        sb.Append("\r\n--- Reader: ").Append(r).Append(" => ").Append(val);
                    }

                    Console.Write("HYP2003 USB Token not found !" + sb.ToString());
                    return 0;
                }
                finally
                {
                    SCardReleaseContext(ctx);
                }
            }
            catch (Exception ex)
            {
                Console.Error.Write(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Uses the two-call pattern: the first call with a null buffer reports the needed size,
        /// and the second call fills the buffer. A nonzero return code from either call gives an
        /// empty list rather than an exception.
        /// </summary>
        private static List<string> ListReaders(IntPtr ctx)
        {
            var result = new List<string>();
            int size = 0;
            int rc = SCardListReadersA(ctx, null, null, ref size);
            if (rc != 0 || size <= 0)
                return result;

            byte[] buf = new byte[size];
            rc = SCardListReadersA(ctx, null, buf, ref size);
            if (rc != 0)
                return result;

            string multi = Encoding.Default.GetString(buf, 0, size);
            // The buffer holds NUL-separated names ending in a double NUL. For example, "A\0B\0\0"
            // splits into "A", "B", "" and "", and skipping the empty entries leaves A and B.
            foreach (string name in multi.Split('\0'))
            {
                if (name.Length == 0) continue;
                result.Add(name);
            }

            return result;
        }

        /// <summary>
        /// Signature of the test export: cdecl, with no arguments, returning a pointer to an ANSI
        /// string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr ProbeNoArgs();
    }
}
