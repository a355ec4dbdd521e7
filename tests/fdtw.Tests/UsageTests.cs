/*
 * Runs the program through Bench to check its help text, the exit codes for argument mistakes, and
 * the single-instance guard.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace fdtw.Tests
{
    public class UsageTests
    {
        [Fact]
        public void HelpAndArgumentMistakesGiveTheUsageAndTheirExitCodes()
        {
            Bench bench = new Bench();
            (int code, string output) = bench.Run("-h");
            Assert.Equal(0, code);
            Assert.Contains("Usage:", output);
            // An empty argument list exits 1, while -h and an unknown switch such as -x print the
            // usage and exit 0.
            Assert.Equal(1, bench.Run("").code);
            (code, output) = bench.Run("-x");
            Assert.Equal(0, code);
            Assert.Contains("Usage:", output);
            (code, output) = bench.Run("-f -a");
            // -f followed directly by another switch has no package path, so it is reported as an
            // invalid argument.
            Assert.Equal(1, code);
            Assert.Contains("Invalid argument", output);
        }

        [Fact]
        public void ASecondCopySaysAnotherIsRunning()
        {
            Bench bench = new Bench();
            using (Process first = bench.Start("-h", true))
            {
                string line;
                // Reading up to the 'Press any key' prompt ensures the first copy is running and
                // waiting before the second starts.
                while ((line = first.StandardOutput.ReadLine()) != null && !line.Contains("Press any key"))
                {
                }
                Assert.Contains("Another instance of this application is already running", bench.Run("-h").output);
                // Closing standard input lets the first copy get past its prompt, and WaitForExit
                // keeps the using block from disposing it while it runs.
                first.StandardInput.Close();
                first.WaitForExit();
            }
        }
    }
}
