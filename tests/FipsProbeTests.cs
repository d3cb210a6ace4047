using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
using TokenSigning;
using Xunit;

namespace Tests
{
    /// <summary>
    /// FipsProbe64.exe as built into bin/probe/x64, with the stand-ins of stubs/fipsprobe beside it:
    /// SCARD_READERS names the readers (';'), HS2003_TOKENS the FIPS line of the token in each
    /// ("reader=line;..."); then getFipsVersion through the handler for the SoftHSM token reached
    /// under a Hypersecu driver name.
    /// </summary>
    public class FipsProbeTests
    {
        static readonly string ProbeDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "probe", "x64");

        static int RunProbe(string dir, string readers, string tokens, out string stdout, out string stderr)
        {
            var psi = new ProcessStartInfo(Path.Combine(dir, "FipsProbe64.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["SCARD_READERS"] = readers;
            psi.EnvironmentVariables["HS2003_TOKENS"] = tokens;
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                stderr = err.Result;
                return p.ExitCode;
            }
        }

        [Fact]
        public void ProbeAsksEachReaderForItsFipsLine()
        {
            Assert.Equal(0, RunProbe(ProbeDir, "", "", out string o, out _));
            Assert.Equal("HYP2003 USB Token not found ! (no smart card readers)", o);

            // The first reader holds no token; the second answers with its FIPS line.
            Assert.Equal(0, RunProbe(ProbeDir, "Generic Reader 0;HYP2003 Reader 1", "HYP2003 Reader 1=HYP2003 FIPS 140-3 Level 3", out o, out _));
            Assert.Equal("HYP2003 FIPS 140-3 Level 3\r\n--- Reader: HYP2003 Reader 1", o);

            Assert.Equal(0, RunProbe(ProbeDir, "Generic Reader 0;HYP2003 Reader 1", "HYP2003 Reader 1=HYP2003 Level 3", out o, out _));
            Assert.Equal("HYP2003 USB Token not found !\r\n--- Reader: Generic Reader 0 => \r\n--- Reader: HYP2003 Reader 1 => HYP2003 Level 3", o);
        }

        [Fact]
        public void ProbeWithoutVendorLibraryFails()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fipsprobe-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                foreach (string f in Directory.GetFiles(ProbeDir))
                    if (Path.GetFileName(f) != "HS2003-pkcs11.dll") File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));

                Assert.Equal(1, RunProbe(dir, "HYP2003 Reader 1", "HYP2003 Reader 1=HYP2003 FIPS 140-3", out string o, out string e));
                Assert.Equal("", o);
                Assert.Equal("LoadLibrary failed (Win32 error 126, 126 = a dependency of the vendor DLL is missing, e.g. VC++ runtime): " + Path.Combine(dir, "HS2003-pkcs11.dll"), e);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>The agent's handler in a domain whose base folder has no probe/x64.</summary>
        public class AgentWithoutProbe : MarshalByRefObject
        {
            public string GetFipsVersion(string dllName, string tokenSerial)
            {
                return new TokenSigningHandler().GetFipsVersion(new JObject { ["dllName"] = dllName, ["tokenSerial"] = tokenSerial }).data;
            }
        }

        [Fact]
        public void GetFipsVersionOfHypersecuTokenRunsTheProbe()
        {
            SoftHsm.Setup();
            JObject Fips(string line)
            {
                Environment.SetEnvironmentVariable("HS2003_TOKENS", "HYP2003 Reader 0=" + line);
                return JObject.Parse(new TokenSigningHandler().GetFipsVersion(new JObject { ["dllName"] = SoftHsm.Hypersecu, ["tokenSerial"] = SoftHsm.OtherSerial }).data);
            }

            string dir = Path.Combine(Path.GetTempPath(), "fipsagent-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            AppDomain agent = AppDomain.CreateDomain("agent without probe", null, new AppDomainSetup { ApplicationBase = dir });
            Environment.SetEnvironmentVariable("SCARD_READERS", "HYP2003 Reader 0");
            try
            {
                JObject r = Fips("HYP2003 FIPS 140-3 Level 3");
                Assert.Equal("Hypersecu", (string)r["vendor"]);
                Assert.Equal("140-3", (string)r["fips"]);
                Assert.True((bool)r["allowed"]);
                Assert.Equal("HYP2003 FIPS 140-3 Level 3\r\n--- Reader: HYP2003 Reader 0", (string)r["raw"]);

                r = Fips("HYP2003 FIPS 140-2 Level 3");
                Assert.Equal("140-2", (string)r["fips"]);
                Assert.False((bool)r["allowed"]);

                var other = (AgentWithoutProbe)agent.CreateInstanceFromAndUnwrap(typeof(AgentWithoutProbe).Assembly.Location, typeof(AgentWithoutProbe).FullName);
                r = JObject.Parse(other.GetFipsVersion(SoftHsm.Hypersecu, SoftHsm.OtherSerial));
                Assert.Equal("Hypersecu", (string)r["vendor"]);
                Assert.Equal("unknown", (string)r["fips"]);
                Assert.False((bool)r["allowed"]);
                Assert.Equal("x64 probe missing", (string)r["raw"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SCARD_READERS", null);
                Environment.SetEnvironmentVariable("HS2003_TOKENS", null);
                AppDomain.Unload(agent);
                Directory.Delete(dir, true);
            }
        }
    }
}
