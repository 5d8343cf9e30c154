/*
 * Drives the License Borrowing options through the program in separate runs and checks results by
 * exporting the stored configuration again. Import and export cross formats: INI goes in and XML
 * comes out, or XML goes in and INI comes out. Every test that expects a failure first stores the
 * Ini configuration. It then checks that a later export still gives ExportedIni, so a failed job
 * must leave the stored configuration as it was. MakeContainer builds the zip containers that
 * -InitializeLicB takes.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace IMConfigManager.Tests
{
    /// <summary>
    /// The License Borrowing jobs and the INI and XML rules.
    /// </summary>
    public class LicBConfigManagerTests : ProgramTestBase
    {
        /// <summary>
        /// This input holds a comment line, spaces around one '=' and a blank line. ExportedIni
        /// expects all three normalized, so "Host = localhost" comes back as "Host=localhost" and
        /// the comment is gone.
        /// </summary>
        private const string Ini = "; License Borrowing\n[Server]\nHost = localhost\nPort=27000\n\n[Borrow]\nMaxDays=7\n";
        private const string Xml = "<LicBConfig><Section Name=\"Server\"><Setting Name=\"Host\" Value=\"localhost\" /><Setting Name=\"Port\" Value=\"27000\" />"
            + "</Section><Section Name=\"Borrow\"><Setting Name=\"MaxDays\" Value=\"7\" /></Section></LicBConfig>";
        /// <summary>
        /// Every section, the last one included, is followed by an empty line, so the text ends in
        /// "\n\n".
        /// </summary>
        private const string ExportedIni = "[Server]\nHost=localhost\nPort=27000\n\n[Borrow]\nMaxDays=7\n\n";

        #region Jobs

        [Fact]
        public void ImportIniThenExportXml_KeepsSectionsAndSettings()
        {
            string xml = Path.Combine(this.folder, "exported.xml");
            Assert.Equal(0, Run(out string output, "-ImportIniLicB:" + WriteFile("in.ini", Ini)));
            Assert.Contains("succeeded.", output);
            Assert.Equal(0, Run(out output, "-ExportXmlLicB:" + xml));
            Assert.Contains("succeeded.", output);
            XElement root = XDocument.Load(xml).Root;
            Assert.Equal("LicBConfig", root.Name);
            // The sequence comparison also checks order: sections and settings must keep the order
            // they had in the INI file.
            Assert.Equal(new[] { "Server", "Borrow" }, root.Elements("Section").Select(s => (string)s.Attribute("Name")));
            Assert.Equal(new[] { "Host=localhost", "Port=27000", "MaxDays=7" },
                root.Descendants("Setting").Select(s => (string)s.Attribute("Name") + "=" + (string)s.Attribute("Value")));
        }

        [Fact]
        public void ImportXmlThenExportIni_KeepsSectionsAndSettings()
        {
            string xml = WriteFile("in.xml", Xml);
            string ini = Path.Combine(this.folder, "exported.ini");
            Assert.Equal(0, Run(out string output, "-ImportXmlLicB:" + xml));
            Assert.Contains("succeeded.", output);
            Assert.Equal(0, Run(out output, "-ExportIniLicB:" + ini));
            Assert.Contains("succeeded.", output);
            // Replacing the platform line break lets the file be compared with the "\n" constant
            // on any system.
            Assert.Equal(ExportedIni, File.ReadAllText(ini).Replace(Environment.NewLine, "\n"));
        }

        [Fact]
        public void ClearLicB_DeletesConfigurationSoExportFails()
        {
            Run(out _, "-ImportIniLicB:" + WriteFile("in.ini", Ini));
            Assert.Equal(0, Run(out string output, "-ClearLicB"));
            Assert.Contains("Clearing license borrowing succeeded.", output);
            Assert.Equal(2, Run(out output, "-ExportIniLicB:" + Path.Combine(this.folder, "exported.ini")));
            Assert.Contains("failed.", output);
            Assert.Equal(2, Run(out _, "-ExportXmlLicB:" + Path.Combine(this.folder, "exported.xml")));
        }

        [Fact]
        public void InitializeLicB_InstallsBackendAndImportsConfiguration()
        {
            // The container holds xunit.core.dll as the backend and the Xml configuration. The
            // program accepts it, installs the DLL next to itself and stores the configuration.
            string container = MakeContainer("init.LicBC", Path.Combine(AppContext.BaseDirectory, "xunit.core.dll"));
            Assert.Equal(0, Run(out string output, "-InitializeLicB:" + container));
            Assert.Contains("Initializing license borrowing succeeded.", output);
            Assert.True(File.Exists(BackendPath));
            string ini = Path.Combine(this.folder, "exported.ini");
            Assert.Equal(0, Run(out _, "-ExportIniLicB:" + ini));
            // The configuration stored from the container's XML exports to the same INI text as a
            // direct XML import.
            Assert.Equal(ExportedIni, File.ReadAllText(ini).Replace(Environment.NewLine, "\n"));
        }

        [Fact]
        public void InitializeLicB_RefusesOldBackendAndOtherExtension()
        {
            // The same layout, but with this test assembly as the backend, is refused.
            string old = MakeContainer("old.LicBC", typeof(LicBConfigManagerTests).Assembly.Location);
            Assert.Equal(2, Run(out string output, "-InitializeLicB:" + old));
            Assert.Contains("Initializing license borrowing failed.", output);
            // The content is valid, but the file name ends in .zip instead of .LicBC, and the
            // program refuses it.
            string zip = MakeContainer("init.zip", Path.Combine(AppContext.BaseDirectory, "xunit.core.dll"));
            Assert.Equal(2, Run(out _, "-InitializeLicB:" + zip));
            // Neither refused run may leave a backend DLL or a stored configuration behind.
            Assert.False(File.Exists(BackendPath));
            Assert.False(File.Exists(LicBConfigPath));
        }
        #endregion

        #region INI and XML rules

        /// <summary>
        /// The cases cover a file that does not exist, a setting line without '=', a setting before
        /// any section header, an unclosed XML element and an XML root other than LicBConfig.
        /// </summary>
        [Theory]
        [InlineData("-ImportIniLicB:", "missing.ini", null)]
        [InlineData("-ImportIniLicB:", "noline.ini", "[Server]\nHost\n")]
        [InlineData("-ImportIniLicB:", "nosection.ini", "Host=localhost\n[Server]\n")]
        [InlineData("-ImportXmlLicB:", "broken.xml", "<LicBConfig><Section Name=\"Server\">")]
        [InlineData("-ImportXmlLicB:", "otherroot.xml", "<IMConfig />")]
        public void ImportOfBadFile_FailsAndKeepsConfiguration(string option, string name, string content)
        {
            Run(out _, "-ImportIniLicB:" + WriteFile("in.ini", Ini));
            // A null content writes no file, so the path points to a missing file.
            string file = content == null ? Path.Combine(this.folder, name) : WriteFile(name, content);
            Assert.Equal(2, Run(out string output, option + file));
            Assert.Contains("failed.", output);
            string ini = Path.Combine(this.folder, "exported.ini");
            Assert.Equal(0, Run(out _, "-ExportIniLicB:" + ini));
            // The export still matches the original, so a failed import must not have partly
            // overwritten the stored configuration.
            Assert.Equal(ExportedIni, File.ReadAllText(ini).Replace(Environment.NewLine, "\n"));
        }
        #endregion

        /// <summary>
        /// Zips a backend DLL and the configuration of <see cref="Xml"/> into a container in the test's folder.
        /// </summary>
        private string MakeContainer(string name, string backend)
        {
            string xml = WriteFile("LicBConfig.xml", Xml);
            string path = Path.Combine(this.folder, name);
            // The using block disposes the archive, which finishes writing the zip before its path
            // is returned.
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // This entry name is the file name of BackendPath, the place the tests check after
                // initialization.
                archive.CreateEntryFromFile(backend, "CmnDSNLBackendx86.dll");
                archive.CreateEntryFromFile(xml, "LicBConfig.xml");
            }
            return path;
        }
    }
}
