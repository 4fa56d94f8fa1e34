/*
 * Runs the built FgdVal.dll as a child process with an XML path, a log path and optional flags,
 * then checks its exit code, console output and the Shift_JIS log it writes. Exit codes seen here
 * are 0 for a clean file, 1 for warnings only, 2 for errors, and 254 or 255 for bad arguments and
 * aborted runs. Inputs go into one temporary folder shared by all tests, and several tests reuse a
 * log path because the program appends to it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace FgdVal.Tests
{
    public class ProgramTests
    {
        static readonly string Dir = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// Walks four levels up from the build output folder; the trailing slash lets tests append
        /// sample names by plain concatenation.
        /// </summary>
        static readonly string Samples = Path.Combine(AppContext.BaseDirectory, "../../../../samples/");

        // Main keeps its counts in static fields, so each run is a process of its own.
        static (int code, string output) Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FgdVal.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Reading all of standard output before waiting keeps a child that fills the pipe from
            // blocking while this waits for it to exit.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        static string Write(string name, string text)
        {
            string path = Path.Combine(Dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Calling the provider directly gets code page 932 without registering it globally.
        /// </summary>
        static string Log(string path) =>
            File.ReadAllText(path, CodePagesEncodingProvider.Instance.GetEncoding(932));

        [Fact]
        public void BadArgumentsAndLogPath()
        {
            // A single argument gives 254; a log path in a missing directory gives 255 and echoes
            // that directory.
            Assert.Equal(254, Run("x.xml").code);
            var (code, output) = Run("x.xml", "/no/such/dir/log.txt");
            Assert.Equal(255, code);
            Assert.Contains("/no/such/dir", output);
        }

        [Fact]
        public void SamplesAreClean()
        {
            var (code, output) = Run(Samples + "fgd.xml", Path.Combine(Dir, "s.log"));
            Assert.Equal(0, code);
            Assert.Contains(" エラー 0 件   警告 0 件", output);
            Assert.Equal(0, Run(Samples + "jmp.xml", Path.Combine(Dir, "s.log"), "1").code);
        }

        [Fact]
        public void ErrorsAndWarningsSetExitCode()
        {
            string log = Path.Combine(Dir, "e.log");
            string bad = Write("bad.xml", "<Dataset>\n<ElevPt id=\"a\"><pos>1 2</pos><alti>x</alti></ElevPt>\n"
                + "<ElevPt id=\"b\"><pos>1</pos><alti>3</alti></ElevPt>\n<Bldg id=\"a\"><type>小屋</type></Bldg>\n</Dataset>");
            Assert.Equal(2, Run(bad, log).code);
            string text = Log(log);
            Assert.Equal(new[] { "2", "3", "4", "4" },
                Regex.Matches(text, @"\[エラー\] Line: (\d+)").Select(m => m.Groups[1].Value));
            Assert.Contains("duplicate key", text);

            string ns = Write("ns.xml", "<a xmlns=\"urn:none\"/>");
            Assert.Equal(1, Run(ns, Path.Combine(Dir, "w.log")).code);
            Assert.Contains("[警告]", Log(Path.Combine(Dir, "w.log")));

            string md = Write("md.xml", "<MD_Metadata><fileIdentifier>a</fileIdentifier><title>b</title>"
                + "<dateStamp>today</dateStamp></MD_Metadata>");
            // With the third argument set to 1, both this metadata file and the fgd sample fail.
            Assert.Equal(2, Run(md, log, "1").code);
            Assert.Equal(2, Run(Samples + "fgd.xml", log, "1").code);
        }

        [Fact]
        public void AbortAndAppendToLog()
        {
            string log = Path.Combine(Dir, "a.log");
            var (code, output) = Run(Write("broken.xml", "<a{/>"), log);
            Assert.Equal(255, code);
            Assert.Contains("Validation aborted.", output);
            Assert.Contains("XML妥当性検査 中断しました", Log(log));
            Run(Samples + "jmp.xml", log, "1");
            // Both the aborted run and the later run leave a start line, so the log was appended,
            // not replaced.
            Assert.Equal(2, Regex.Matches(Log(log), "XML妥当性検査開始").Count);
        }

        [Fact]
        public void SchemaLocationHintsLoadOnlyWithFlag()
        {
            Write("ext.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" targetNamespace=\"urn:ext\">"
                + "<xs:element name=\"note\" type=\"xs:int\"/></xs:schema>");
            string Note(string value) => Write("note.xml", "<e:note xmlns:e=\"urn:ext\" xmlns:xsi=\"http://www.w3.org/2001/"
                + "XMLSchema-instance\" xsi:schemaLocation=\"urn:ext ext.xsd\">" + value + "</e:note>");
            string log = Path.Combine(Dir, "l.log");
            // Without the fourth argument the urn:ext element gets only a warning; with it,
            // ext.xsd is loaded from the hint and xs:int is enforced.
            Assert.Equal(1, Run(Note("abc"), log, "0", "0").code);
            Assert.Equal(2, Run(Note("abc"), log, "0", "1").code);
            Assert.Contains("not a valid Int32", Log(log));
            Assert.Equal(0, Run(Note("42"), log, "0", "1").code);
        }

        [Fact]
        public void ProgressEveryTenThousandLines()
        {
            var sb = new StringBuilder("<Dataset>\n");
            for (int i = 0; i < 20005; i++) sb.Append($"<ElevPt id=\"e{i}\"><pos>1 2</pos><alti>3</alti></ElevPt>\n");
            var (code, output) = Run(Write("big.xml", sb.Append("</Dataset>").ToString()), Path.Combine(Dir, "p.log"));
            Assert.Equal(0, code);
            Assert.Single(Regex.Matches(output, " 10000 lines. "));
            Assert.Single(Regex.Matches(output, " 20000 lines. "));
        }
    }
}
