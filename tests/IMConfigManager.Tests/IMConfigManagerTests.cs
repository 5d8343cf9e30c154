/*
 * Runs the built program once per call of ProgramTestBase.Run and checks its exit code and printed
 * text. The exit codes are 0 for success, 1 for a syntax error and 2 for a failed job. Each run is
 * a new process, so the only state one run passes to the next is the fixed configuration file. A
 * test that needs an existing configuration therefore imports one in an earlier run. Dispose
 * deletes that file after every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace IMConfigManager.Tests
{
    /// <summary>
    /// The usage, version, log and Installation Manager configuration jobs, and the command line rules.
    /// </summary>
    public class IMConfigManagerTests : ProgramTestBase
    {
        #region Usage, version, log

        [Fact]
        public void Help_PrintsUsageWithoutLicenseBorrowing()
        {
            Assert.Equal(0, Run(out string output, "-Help"));
            Assert.Contains("[-ImportIMConfig:<filepath>]", output);
            Assert.DoesNotContain("-InitializeLicB", output);
        }

        [Fact]
        public void HelpLicB_PrintsUsageWithLicenseBorrowing()
        {
            Assert.Equal(0, Run(out string output, "-HelpLicB"));
            Assert.Contains("[-ImportIMConfig:<filepath>]", output);
            Assert.Contains("[-InitializeLicB:<filepath>]", output);
        }

        [Fact]
        public void Version_PrintsFileVersion()
        {
            // The expected text is read from the built DLL's file version, so no number is written
            // into the test. Trim drops the line break the program prints after it.
            string version = FileVersionInfo.GetVersionInfo(Path.Combine(AppContext.BaseDirectory, "IMConfigManager.dll")).FileVersion;
            Assert.Equal(0, Run(out string output, "-Version"));
            Assert.Equal(version, output.Trim());
        }

        [Fact]
        public void Log_CopiesLogOfThisAndEarlierRuns()
        {
            string copy = Path.Combine(this.folder, "copy.log");
            // This first run only has to leave a 'Version' entry in the log. The copy made by the
            // next run must hold it, which shows the log outlasts a single run.
            Run(out _, "-Version");
            Assert.Equal(0, Run(out _, "-Log:" + copy));
            string log = File.ReadAllText(copy);
            Assert.Contains("Action: 'Version'", log);
            Assert.Contains("Action: 'LogFile'", log);
        }

        [Theory]
        [InlineData("")]
        [InlineData("-Unknown")]
        [InlineData("-Help -Version")]
        [InlineData("-ClearIMConfig -ClearLicB")]
        public void NoUnknownOrTwoDifferentOptions_AreSyntaxError(string args)
        {
            // RemoveEmptyEntries turns the "" case into zero arguments, so a call with no option
            // is tested too. "-Help -Version" becomes two arguments.
            Assert.Equal(1, Run(out string output, args.Split(' ', StringSplitOptions.RemoveEmptyEntries)));
            Assert.StartsWith("SYNTAX ERROR -->", output);
            Assert.Contains("[-Help]", output);
        }

        [Fact]
        public void SameOptionTwice_IsOneAction()
        {
            // A repeated identical option is accepted, unlike two different options, which must
            // give exit code 1.
            Assert.Equal(0, Run(out string output, "-Version", "-Version"));
            Assert.DoesNotContain("SYNTAX ERROR", output);
        }
        #endregion

        #region Installation Manager configuration

        [Fact]
        public void ImportIMConfig_CopiesFileToConfiguration()
        {
            string file = WriteFile("im.xml", "<IMConfig><Server>one</Server></IMConfig>");
            Assert.Equal(0, Run(out string output, "-ImportIMConfig:" + file));
            Assert.Contains("succeeded.", output);
            // The whole text is compared, so the import must copy the file unchanged.
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(IMConfigPath));
        }

        [Fact]
        public void ImportIMConfig_MissingFileFailsAndKeepsConfiguration()
        {
            // This run sets a known configuration, so the assert below can show that the failed
            // import left it untouched.
            Run(out _, "-ImportIMConfig:" + WriteFile("im.xml", "<IMConfig />"));
            Assert.Equal(2, Run(out string output, "-ImportIMConfig:" + Path.Combine(this.folder, "missing.xml")));
            Assert.Contains("failed.", output);
            Assert.Equal("<IMConfig />", File.ReadAllText(IMConfigPath));
        }

        [Fact]
        public void ExportIMConfig_WritesConfigurationToFile()
        {
            Run(out _, "-ImportIMConfig:" + WriteFile("im.xml", "<IMConfig />"));
            string exported = Path.Combine(this.folder, "exported.xml");
            Assert.Equal(0, Run(out string output, "-ExportIMConfig:" + exported));
            Assert.Contains("succeeded.", output);
            Assert.Equal("<IMConfig />", File.ReadAllText(exported));
        }

        [Fact]
        public void ClearIMConfig_DeletesConfigurationSoExportFails()
        {
            Run(out _, "-ImportIMConfig:" + WriteFile("im.xml", "<IMConfig />"));
            Assert.Equal(0, Run(out string output, "-ClearIMConfig"));
            Assert.Contains("succeeded.", output);
            Assert.False(File.Exists(IMConfigPath));
            // With the file deleted, the export has nothing to write and fails as a job with code
            // 2, not as a syntax error with code 1.
            Assert.Equal(2, Run(out output, "-ExportIMConfig:" + Path.Combine(this.folder, "exported.xml")));
            Assert.Contains("failed.", output);
        }
        #endregion
    }
}
