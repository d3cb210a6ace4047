/*
 * Runs a bundled helper executable that reports the machine's FIPS status and returns its text
 * output. Run picks helper paths, preferring probe/x64 and probe/x86 subfolders and otherwise the
 * base directory; a 32-bit OS runs only the x86 helper. On a 64-bit OS the x64 helper runs first,
 * and the x86 helper runs only when the x64 result lacks "FIPS" and the x86 file exists. RunOne
 * starts one helper hidden, collects its output and enforces a timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace TokenSigning.Common
{
    public static class FipsProbeRunner
    {
        /// <summary>
        /// Applies to each helper run separately, so a 64-bit run that falls back to the x86 helper
        /// can wait about twice as long.
        /// </summary>
        private const int TimeoutMs = 15000;

        public static string Run()
        {
            string baseDir = System.AppDomain.CurrentDomain.BaseDirectory;
            string x64 = Path.Combine(baseDir, "probe", "x64", "FipsProbe64.exe");
            string x86 = Path.Combine(baseDir, "probe", "x86", "FipsProbe32.exe");
            
            // Fallback to legacy flat layout if probe/ doesn't exist
            if (!File.Exists(x64)) x64 = Path.Combine(baseDir, "FipsProbe64.exe");
            if (!File.Exists(x86)) x86 = Path.Combine(baseDir, "FipsProbe32.exe");

            if (!Environment.Is64BitOperatingSystem)
            {
                if (!File.Exists(x86)) throw new FileNotFoundException("FIPS probe helper not found", x86);
                return RunOne(x86);
            }

            // A missing x64 helper yields a text without "FIPS", so control falls through to the
            // x86 helper when that file exists.
            string fromX64 = File.Exists(x64) ? RunOne(x64) : "x64 probe missing";
            // Any case-insensitive "FIPS" substring counts as a usable answer; the result is not
            // parsed further.
            if (fromX64.IndexOf("FIPS", StringComparison.OrdinalIgnoreCase) >= 0 || !File.Exists(x86))
            {
                return fromX64;
            }

            string fromX86 = RunOne(x86);
            if (fromX86.IndexOf("FIPS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Keeps the x64 text for context, e.g. "FIPS enabled [x86 probe; x64 probe said:
                // x64 probe missing]".
                return fromX86 + " [x86 probe; x64 probe said: " + fromX64 + "]";
            }

            return fromX64 + " | x86 probe: " + fromX86;
        }

        private static string RunOne(string exePath)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = exePath;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.CreateNoWindow = true;

            using (Process p = Process.Start(psi))
            {
                // Stdout and stderr are drained asynchronously, so a full pipe cannot stall the
                // child and a child that hangs with stdout open still meets the timeout.
                Task<string> readError = p.StandardError.ReadToEndAsync();
                Task<string> readOutput = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(TimeoutMs))
                {
                    try { p.Kill(); } catch { }
                    throw new TimeoutException("FIPS probe timed out");
                }
                string stdout = readOutput.Result;
                string stderr = "";
                // Stderr gets at most 2 more seconds; a timeout or read failure leaves it empty
                // rather than failing the probe.
                try { stderr = readError.Wait(2000) ? (readError.Result ?? "") : ""; } catch { }
                stdout = (stdout ?? "").Trim();
                stderr = (stderr ?? "").Trim();
                // Reports the exit code, any stderr and the helper name instead of returning an
                // empty string.
                if (stdout.Length == 0)
                {
                    return "probe produced no output (exit " + p.ExitCode + ")" +
                           (stderr.Length > 0 ? ": " + stderr : "") +
                           " [" + Path.GetFileName(exePath) + "]";
                }
                return stdout;
            }
        }
    }
}
