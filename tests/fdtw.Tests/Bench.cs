using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Xunit;

// Every test shares the program's static state, the stand-ins' files and the one-copy rule.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace fdtw.Tests
{
    /// <summary>
    /// A folder of its own for each test: copies of the stand-in registry and module, the temp
    /// folder of the run, and the packages a test builds.
    /// </summary>
    public class Bench
    {
        public static readonly string Root = FindRoot();
        public static readonly string Stubs = Path.Combine(Root, "stubs");
        public static readonly string Program = Path.Combine(Root, "src", "bin", "Debug", "net10.0", "fdtw");
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "fdtw-test-" + Guid.NewGuid().ToString("N"));

        public Bench()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "tmp"));
            File.Copy(Path.Combine(Stubs, "registry.reg"), Registry);
            File.Copy(Path.Combine(Stubs, "modem.txt"), Modem);
            Environment.SetEnvironmentVariable("FDTW_REGISTRY", Registry);
            Environment.SetEnvironmentVariable("FDTW_MODEM", Modem);
        }

        public string Registry => Path.Combine(Folder, "registry.reg");
        public string Modem => Path.Combine(Folder, "modem.txt");
        public string Temp => Path.Combine(Folder, "tmp");

        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "fdtw.sln")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        /// <summary>
        /// Builds a zip package holding the named entries.
        /// </summary>
        public string Package(string name, params string[] entries)
        {
            string file = Path.Combine(Folder, name);
            using (ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                foreach (string entry in entries)
                {
                    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    {
                        writer.Write(entry);
                    }
                }
            }
            return file;
        }

        /// <summary>
        /// Starts the built program from stubs/ under a terminal (its prompts read keys); with
        /// keepInput the prompts wait, else each one is answered at once.
        /// </summary>
        public Process Start(string arguments, bool keepInput = false, string workingDirectory = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("script");
            info.ArgumentList.Add("-qec");
            info.ArgumentList.Add(Program + " " + arguments);
            info.ArgumentList.Add("/dev/null");
            info.WorkingDirectory = workingDirectory ?? Stubs;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.Environment["TMPDIR"] = Temp + "/";
            Process process = Process.Start(info);
            if (!keepInput)
            {
                process.StandardInput.Close();
            }
            return process;
        }

        public (int code, string output) Run(string arguments, string workingDirectory = null)
        {
            using (Process process = Start(arguments, false, workingDirectory))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }
    }
}
