/*
 * Kills every process with a given name, taken from the second argument and defaulting to mstsc.
 * Unless the first argument parses to 2, it first lists the windowed instances in an OK/Cancel
 * message box owned by the current foreground window. Cancel returns -1 and nothing is killed;
 * otherwise it returns 0.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Enterprise.RemoteDesktopServices.SessionKiller
{
    public static class Program
    {
        [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();

        [STAThread]
        public static int Main( string[] argv )
        {
            // Check flag: 2 == Idle/System Startup (Skip warnings, just cleanup)
            //             0 (or null) == Manual/Alert trigger (Show warning, allow cancel)
            bool silent = argv.Length > 0 && Int32.TryParse(argv[0], out var flag) && flag == 2;

            // Read the target process name from args (defaults to mstsc)
            var targetProcess = argv.Length > 1 ? argv[1] : "mstsc";
            // Any process name other than mstsc gets the second label in the prompt text and
            // caption.
            var displayType = targetProcess == "mstsc" ? "Remote Desktop" : "Citrix";

            if(!silent)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault( false );

                // Only instances with a window title are listed. The query is lazy, so it is
                // evaluated again by Any and by Select, and the process state can change between
                // the two.
                var processes = Process.GetProcessesByName( targetProcess ).Where( p => !p.HasExited && !String.IsNullOrEmpty( p.MainWindowTitle ) );
                if( processes.Any() )
                {
                    var message = "The following " + displayType + " applications will be automatically closed:\r\n" +
                                  String.Join( "\r\n", processes.Select( p => "    " + p.MainWindowTitle ) );
                    var foreground = GetForegroundWindow();
                    // A zero foreground handle gives the message box no owner; otherwise the raw
                    // handle is wrapped so it can be passed as the owner window.
                    var result = MessageBox.Show( foreground == IntPtr.Zero ? null : new Window( foreground ), message, "TalmeRo " + displayType + " Services", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation );
                    if( result == DialogResult.Cancel )
                    {
                        return -1;
                    }
                }
            }

            // A fresh query that also includes windowless instances not shown in the prompt.
            // Processes that exited since the query are skipped.
            var sessions = Process.GetProcessesByName( targetProcess );
            foreach( var session in sessions )
            {
                if( session != null && !session.HasExited )
                {
                    session.Kill();
                }
            }

            return 0;
        }

        /// <summary>
        /// Adapts a raw window handle to IWin32Window so MessageBox can take it as the owner.
        /// </summary>
        private class Window : IWin32Window
        {
            private readonly IntPtr handle;

            internal Window( IntPtr handle )
            {
                this.handle = handle;
            }

            public IntPtr Handle
            {
                get { return handle; }
            }
        }
    }
}
