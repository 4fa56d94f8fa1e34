using System.Diagnostics;
using System.IO;
using Xunit;

namespace FgdVal.Tests
{
    public class ProgramTests
    {
        // Main keeps its counts in static fields, so each run is a process of its own.
        static (int code, string output) Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, "FgdVal.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        [Fact]
        public void BadArgumentsAndLogPath()
        {
            Assert.Equal(254, Run("x.xml").code);
            var (code, output) = Run("x.xml", "/no/such/dir/log.txt");
            Assert.Equal(255, code);
            Assert.Contains("/no/such/dir", output);
        }
    }
}
