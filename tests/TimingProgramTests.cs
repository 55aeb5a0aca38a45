/*
 * Runs the timing program under mono as a separate process and checks its printed output: ten
 * numbered runs, each reporting a time for the same five ways of building an expression, and no
 * report of an incorrect expression.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ExpressionEvaluator.Tests
{
    public class TimingProgramTests
    {
        [Fact]
        public void TenRunsPrintFiveTimingsEach()
        {
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExpressionEvalPerformanceTest.exe");
            var start = new ProcessStartInfo("mono", "\"" + program + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };

            string output;
            using (var process = Process.Start(start))
            {
                // One empty line is written and input closed, so any wait for a key press ends;
                // output is read to the end before waiting, so a full pipe cannot stall the child
                // process.
                process.StandardInput.WriteLine();
                process.StandardInput.Close();
                output = process.StandardOutput.ReadToEnd();
                // Waits at most two minutes.
                Assert.True(process.WaitForExit(120000));
                Assert.Equal(0, process.ExitCode);
            }

            Assert.DoesNotContain("Incorrect expression", output);
            // \d matches a single digit, so each run number must be one digit.
            Assert.Equal(10, Regex.Matches(output, @"^Run number: \d$", RegexOptions.Multiline).Count);
            foreach (var way in new[] { "Normal lambda expression creation", "Expression eval creation", "Dynamic Library creation",
                "Deserialization", "Expression eval through evalizer creation" })
            {
                Assert.Equal(10, Regex.Matches(output, "^" + way + @" finished in \d+ ms\.$", RegexOptions.Multiline).Count);
            }
        }
    }
}
