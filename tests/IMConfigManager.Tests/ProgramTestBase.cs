using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share the program's fixed configuration files: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IMConfigManager.Tests
{
    /// <summary>
    /// Runs the built program as a user does and removes the files that a test creates.
    /// </summary>
    public abstract class ProgramTestBase : IDisposable
    {
        /// <summary>
        /// These are the program's real machine-wide paths, not copies; Dispose deletes whatever is
        /// there after every test.
        /// </summary>
        protected static readonly string ConfigFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        protected static readonly string IMConfigPath = Path.Combine(ConfigFolder, @"torneTec\InstallationManager\Data\Config\IMConfig.xml");
        protected static readonly string LicBConfigPath = Path.Combine(ConfigFolder, @"torneTec\InstallationManager\Data\Config\LicBConfig.xml");
        /// <summary>
        /// The backend is installed next to the program in the build output folder.
        /// </summary>
        protected static readonly string BackendPath = Path.Combine(AppContext.BaseDirectory, "CmnDSNLBackendx86.dll");

        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own temporary folder.
        /// </summary>
        protected readonly string folder = Directory.CreateTempSubdirectory("IMConfigManager.Tests").FullName;

        /// <summary>
        /// Runs 'dotnet IMConfigManager.dll args' and returns its exit code and what it printed.
        /// </summary>
        protected static int Run(out string output, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IMConfigManager.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(start))
            {
                // All output is read before waiting, since a full output pipe would stop the
                // program and the wait would never end.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Writes a file in the test's folder and returns its path.
        /// </summary>
        protected string WriteFile(string name, string content)
        {
            string path = Path.Combine(this.folder, name);
            File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
            // File.Delete does nothing for a missing file, so cleanup works whether or not the
            // test created these.
            File.Delete(IMConfigPath);
            File.Delete(LicBConfigPath);
            File.Delete(BackendPath);
        }
    }
}
