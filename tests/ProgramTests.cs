using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using TokenSigning.Download;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The programs' own starts: Setup's registry values, the watchdog's port check and launch,
    /// the agent's TLS listener, and the Sys tray with its download dialog.
    /// </summary>
    public class ProgramTests
    {
        const int AgentPort = 4668;
        static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        static object RunStatic(string assembly, string type, string method, params object[] args)
        {
            return Assembly.Load(assembly).GetType(type)
                .GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(null, args);
        }

        static bool WaitForPort(int port, bool listening, int seconds = 30)
        {
            for (int i = 0; i < seconds * 4; i++)
            {
                if ((bool)RunStatic("TokenSigningMgr", "TokenSigningMgr.Program", "PortInUse", port) == listening)
                    return true;
                Thread.Sleep(250);
            }
            return false;
        }

        static void StopAgents()
        {
            // Under Mono another managed process is named after the runtime, not its assembly.
            Process.Start("pkill", "-f TokenSigning.exe").WaitForExit();
            WaitForPort(AgentPort, false);
        }

        [Fact]
        public void SetupRecordsTheFolderAndStartsTheWatchdogAtLogon()
        {
            RunStatic("TokenSigningSetup", "TokenSigningSetup.Program", "Main", (object)new string[0]);

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\TokenSigning"))
                Assert.Equal(BinDir, key.GetValue("ExeFolder"));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.True(File.Exists(((string)run.GetValue("TokenSigningMgr")).Trim('"')));
        }

        [Fact]
        public void WatchdogSeesTheListenerAndLaunchesTheAgent()
        {
            StopAgents();
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            Assert.True((bool)RunStatic("TokenSigningMgr", "TokenSigningMgr.Program", "PortInUse", port));
            listener.Stop();
            Assert.True(WaitForPort(port, false, 5));

            TokenSigningEnv.TokenSigningEnv.Config(false);
            Assembly mgr = Assembly.Load("TokenSigningMgr");
            mgr.GetType("TokenSigningMgr.Program").GetField("_logger", BindingFlags.Static | BindingFlags.NonPublic)
                .SetValue(null, Activator.CreateInstance(mgr.GetType("TokenSigningMgr.TokenSigningLogger"), true));
            RunStatic("TokenSigningMgr", "TokenSigningMgr.Program", "LaunchCommandLineApp");
            try
            {
                Assert.True(WaitForPort(AgentPort, true));
            }
            finally
            {
                StopAgents();
            }
        }

        [Fact]
        public void AgentServesItsListenerCertificate()
        {
            StopAgents();
            Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(BinDir, "TokenSigning.exe") + "\" 0") { UseShellExecute = false });
            try
            {
                Assert.True(WaitForPort(AgentPort, true));
                using (var tcp = new TcpClient("127.0.0.1", AgentPort))
                using (var ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true))
                {
                    ssl.AuthenticateAsClient("localhost");
                    var cert = new X509Certificate2(ssl.RemoteCertificate);
                    Assert.Equal("localhost", cert.GetNameInfo(X509NameType.DnsName, false));
                    Assert.NotNull(cert.Extensions["2.5.29.17"]);
                }
                Assert.Contains("Successfully loaded certificate", File.ReadAllText(Path.Combine(BinDir, "logs", "TokenSigning.log")));
            }
            finally
            {
                StopAgents();
            }
        }

        [Fact]
        public void SysTrayShowsTheDownloadDialogAndItsMenu()
        {
            string seen = null;
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    if (f is DownloadDscForm) { seen = f.Text; timer.Stop(); f.Close(); }
            };
            timer.Start();
            Type context = Assembly.Load("TokenSigningSys").GetType("TokenSigningSys.Program+MyCustomApplicationContext");
            var app = (ApplicationContext)Activator.CreateInstance(context);
            var tray = (NotifyIcon)context.GetField("trayIcon", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app);
            try
            {
                Assert.Equal("ZenraTro-Utility — Download DSC", seen);
                Assert.True(tray.Visible);
                Assert.Equal(new[] { "Import Certificate", "Exit" }, tray.ContextMenu.MenuItems.Cast<MenuItem>().Select(m => m.Text));
            }
            finally
            {
                tray.Dispose();
            }
        }
    }
}
