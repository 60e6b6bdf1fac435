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
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..", project, "bin/Debug/net48"));
        }

        [Fact]
        public void EchoesTheIdAndLoadsTheInteropThroughItsOwnResolver()
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BuildFolder("001_EASampleExtension"), "EASampleExtension.exe") + "\" 1234");
            start.WorkingDirectory = BuildFolder("stubs/Interop.EA");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (var program = Process.Start(start))
            {
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                Assert.Equal("1234", output.Split('\n')[0]);
                Assert.Contains("DllNotFoundException", output);
                Assert.Equal(0, program.ExitCode);
            }
        }
    }
}
