using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TokenSigning.Common
{
    public class ProcessManager
    {
        /// <summary>
        /// MainWindowHandle is zero when the process has no window, and the calls then have no
        /// effect.
        /// </summary>
        public static void SetProcessAlwaysTop(Process process){
            //force the process window to the foreground
            ShowWindow(process.MainWindowHandle, 1);
            // An insert-after value of -1 places the window topmost; flags 3 keep its current
            // position and size.
            SetWindowPos(process.MainWindowHandle, new IntPtr(-1), 0, 0, 0, 0, 3);
        }
        // Pinvoke
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, uint windowStyle);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
        //kill all other processes of the same type
        public static void KillOtherProcess(string processName){
            // A failure to kill one process is passed over, so the processes after it are still
            // killed.
            try
                {
                    Process[] appProcess = Process.GetProcessesByName(processName);
                    int CurrentProcessId = Process.GetCurrentProcess().Id;
                    foreach (Process process in appProcess){
                        //if the process is not this instance, kill it
                        if (!process.Id.Equals(CurrentProcessId))
                            {
                                try { process.Kill(); } catch { }
                            }
                    }
                }
                catch { }
        }

    }
}
