/*
 * Starts the built EASampleExtension.exe under Mono, with the stub interop build as the working
 * directory, and checks what it prints and its exit code for a given id.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class EASampleExtensionTests
    {
        private static string BuildFolder(string project)
        {
            // From a base directory of tests/bin/Debug/net48, the four steps up reach the parent
            // of tests, so project names resolve beside it.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..", project, "bin/Debug/net48"));
        }

        private static string Run(string arguments, out int exitCode)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BuildFolder("EASampleExtension"), "EASampleExtension.exe") + "\" " + arguments);
            start.WorkingDirectory = BuildFolder("stubs/Interop.EA");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (var program = Process.Start(start))
            {
                // Standard output is drained before waiting, so a full pipe cannot block the child
                // while the test waits for it to exit.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                exitCode = program.ExitCode;
                return output;
            }
        }

        [Fact]
        public void EchoesTheIdAndLoadsTheInteropThroughItsOwnResolver()
        {
            int exitCode;
            string output = Run("1234", out exitCode);
            Assert.Equal("1234", output.Split('\n')[0]);
            Assert.Contains("DllNotFoundException", output);
            Assert.Equal(0, exitCode);
            // with no id there is nothing to search for
            Assert.Equal("", Run("", out exitCode));
            Assert.Equal(0, exitCode);
        }
    }
}
