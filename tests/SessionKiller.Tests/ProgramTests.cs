/*
 * Runs the session killer's Main against processes found by a name unique to each test. Each test
 * copies /bin/sleep to a temp file named "sk" plus ten hex characters and starts it with 60. The
 * process name is then passed to Main after a first argument. With "2", Main ends both processes
 * without a dialog and returns 0. With "0", it shows a warning form, which a WinForms timer finds
 * and cancels; Main then returns -1 and the process keeps running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Enterprise.RemoteDesktopServices.SessionKiller;
using Xunit;

namespace SessionKiller.Tests
{
    // Needs a display (xvfb-run) and stubs/native on LD_LIBRARY_PATH for the warning's user32 call.
    // The throwaway processes are copies of sleep under a name of their own.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Ten hex characters from a new GUID keep the name distinct per test instance, so Main
        /// matches only processes this test started.
        /// </summary>
        private readonly string name = "sk" + Guid.NewGuid().ToString("N").Substring(0, 10);
        private readonly string path;

        public ProgramTests()
        {
            path = Path.Combine(Path.GetTempPath(), name);
            File.Copy("/bin/sleep", path);
        }

        public void Dispose()
        {
            File.Delete(path);
        }

        [Fact]
        public void SilentFlagClosesEveryProcessOfTheName()
        {
            using (var first = Process.Start(path, "60"))
            using (var second = Process.Start(path, "60"))
            {
                Assert.Equal(0, Program.Main(new[] { "2", name }));
                // Each process gets up to five seconds; the && skips waiting on the second when
                // the first did not exit.
                Assert.True(first.WaitForExit(5000) && second.WaitForExit(5000));
            }
        }

        [Fact]
        public void CancellingTheWarningKeepsTheProcess()
        {
            using (var target = Process.Start(path, "60"))
            using (var timer = new Timer { Interval = 200 })
            {
                var warned = false;
                // A WinForms timer ticks only while this thread pumps messages. Main blocks the
                // thread, so ticks can only come from the warning dialog's own message loop while
                // it is shown.
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        // The warning is recognised by its window title and the presence of a
                        // cancel button. Stopping the timer first keeps the click from happening
                        // twice.
                        if (form.Text == "TalmeRo Citrix Services" && form.CancelButton != null)
                        {
                            timer.Stop();
                            warned = true;
                            form.CancelButton.PerformClick();
                            return;
                        }
                    }
                };
                timer.Start();
                try
                {
                    Assert.Equal(-1, Program.Main(new[] { "0", name }));
                    Assert.True(warned);
                    // Still running after half a second shows the cancelled warning left the
                    // process alone.
                    Assert.False(target.WaitForExit(500));
                }
                finally
                {
                    // In finally so the sleep copy never outlives a failed assertion; Dispose then
                    // deletes its file.
                    target.Kill();
                }
            }
        }
    }
}
