/*
 * Runs the uninstaller's Main in-process and checks its exit code, its console text and the
 * command line that msiexec writes to a log. The constructor points MSIEXEC_LOG at an empty temp
 * file and redirects Console output and error into StringWriters. A test sets MSIEXEC_EXIT to
 * choose the exit code msiexec returns. Dispose clears both variables and deletes the log.
 */
using System;
using System.IO;
using SelteTor;
using Xunit;

namespace SelteTor.Tests
{
    // Needs stubs/bin first on PATH, for the msiexec stand-in.
    public class ProgramTests : IDisposable
    {
        private const string ProductCode = "{6A1D2C3B-0F4E-4B5A-9C8D-7E6F5A4B3C2D}";
        private readonly string log = Path.GetTempFileName();
        private readonly StringWriter output = new StringWriter();
        private readonly StringWriter error = new StringWriter();

        public ProgramTests()
        {
            // Environment variables are process-wide, so the msiexec process started by Main
            // inherits this one.
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
            Console.SetOut(output);
            Console.SetError(error);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", null);
            Environment.SetEnvironmentVariable("MSIEXEC_EXIT", null);
            File.Delete(log);
        }

        [Fact]
        public void UninstallsTheProductQuietlyThroughMsiexec()
        {
            Assert.Equal(0, Program.Main(new[] { ProductCode }));
            // Expects exactly one invocation with /x and /quiet around the product code; Trim
            // drops a trailing newline.
            Assert.Equal("/x " + ProductCode + " /quiet", File.ReadAllText(log).Trim());
            Assert.Equal("Uninstallation successful.", output.ToString().Trim());
        }

        [Fact]
        public void FailingMsiexecIsReportedWithTheServiceStatus()
        {
            // The value is handed through as msiexec's exit code; Main then returns 1 and writes
            // the failure to standard error.
            Environment.SetEnvironmentVariable("MSIEXEC_EXIT", "1603");
            Assert.Equal(1, Program.Main(new[] { ProductCode }));
            Assert.StartsWith("Failed to uninstall per-machine RDS: Uninstallation failed with exit code", error.ToString());
        }

        [Fact]
        public void RejectsAMissingEmptyOrQuotedProductCodeWithoutCallingMsiexec()
        {
            // Three separate calls with no argument, only whitespace, and a lone double quote;
            // their messages must appear on consecutive error lines in that order.
            Assert.Equal(1, Program.Main(new string[0]));
            Assert.Equal(1, Program.Main(new[] { " " }));
            Assert.Equal(1, Program.Main(new[] { "\"" }));
            Assert.Equal(
                new[] { "Product code argument is missing.", "Product code cannot be empty.", "Failed to uninstall per-machine RDS: Invalid product code." },
                error.ToString().Trim().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
            // The temp file starts empty, so a zero length shows msiexec was never started for any
            // of the three inputs.
            Assert.Equal(0, new FileInfo(log).Length);
        }
    }
}
