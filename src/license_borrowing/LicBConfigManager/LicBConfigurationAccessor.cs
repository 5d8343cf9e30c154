/*
 * Keeps the License Borrowing configuration as an XDocument whose root must be 'LicBConfig', read
 * from and written to one fixed file. Load fills the in-memory copy, and both exports write that
 * copy, so Load must succeed before exporting; otherwise the null document throws inside the
 * export and the failure comes back in message. Imports go from the source file straight to the
 * stored file without touching the in-memory copy, so a new Load is needed to see imported data.
 * INI input is turned into the same Section and Setting layout that INI export writes back.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Linq;
using torneTec.SessionManagerGUI.Logging;

namespace torneTec.LicBConfigManager
{
    /// <summary>
    /// The License Borrowing configuration: named sections holding 'Name=Value' settings, stored in XML form
    /// (root 'LicBConfig', children 'Section Name=...' holding 'Setting Name=... Value=...') beside the
    /// Installation Manager configuration.
    /// </summary>
    internal class LicBConfigurationAccessor : ILicBConfigurationAccessor
    {
        #region Constructors

        public LicBConfigurationAccessor()
        {
            // Only the path is built here; no file is read until Load is called.
            string str = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            this.path = Path.Combine(str, @"torneTec\InstallationManager\Data\Config\LicBConfig.xml");
        }
        #endregion Constructors

        #region Methods

        /// <summary>
        /// Loads the stored configuration.
        /// </summary>
        public bool Load(out string message)
        {
            // ReadXml sets the document to null on failure, so a failed Load also drops any
            // configuration loaded earlier.
            return ReadXml(this.path, out this.config, out message);
        }

        /// <summary>
        /// Stores the configuration of an INI file: '[Section]' and 'Name=Value' lines, blank lines and ';' comments skipped.
        /// </summary>
        public bool ImportIniFile(string filePath, out string message)
        {
            XDocument imported;
            // The && stops at a failed read, so the stored file is only overwritten by input that
            // parsed completely, and message then carries the read error.
            return ReadIni(filePath, out imported, out message) && Save(imported, this.path, out message);
        }

        /// <summary>
        /// Stores the configuration of an XML file.
        /// </summary>
        public bool ImportXmlFile(string filePath, out string message)
        {
            XDocument imported;
            // Only a file whose root is 'LicBConfig' gets past ReadXml and replaces the stored
            // file.
            return ReadXml(filePath, out imported, out message) && Save(imported, this.path, out message);
        }

        /// <summary>
        /// Writes the loaded configuration to an INI file.
        /// </summary>
        public bool ExportIniFile(string filePath, out string message)
        {
            bool success = false;
            message = string.Empty;
            try
            {
                StringBuilder builder = new StringBuilder();
                // Sections and settings come out in document order; a missing Name or Value
                // attribute casts to null and string.Format writes it as empty text.
                foreach (XElement section in this.config.Root.Elements("Section"))
                {
                    builder.AppendLine(string.Format("[{0}]", (string)section.Attribute("Name")));
                    foreach (XElement setting in section.Elements("Setting"))
                    {
                        builder.AppendLine(string.Format("{0}={1}", (string)setting.Attribute("Name"), (string)setting.Attribute("Value")));
                    }
                    // The blank line between sections is skipped by ReadIni, so the output can be
                    // imported again.
                    builder.AppendLine();
                }
                File.WriteAllText(filePath, builder.ToString());
                success = true;
            }
            catch (Exception ex)
            {
                message = string.Format("Failed to write '{0}': {1}", filePath, ex.Message);
            }
            return success;
        }

        /// <summary>
        /// Writes the loaded configuration to an XML file.
        /// </summary>
        public bool ExportXmlFile(string filePath, out string message)
        {
            return Save(this.config, filePath, out message);
        }

        /// <summary>
        /// Deletes the stored configuration.
        /// </summary>
        public bool Clear()
        {
            bool success = false;
            try
            {
                File.Delete(this.path);
                success = true;
            }
            catch (Exception ex)
            {
                // Clear has no message output, so the failure goes only to the log.
                TraceLogger.LogExceptionAsError("Failed deleting License Borrowing configuration file.", ex);
            }
            return success;
        }

        private static bool Save(XDocument document, string filePath, out string message)
        {
            bool success = false;
            message = string.Empty;
            try
            {
                // XDocument.Save replaces an existing file at filePath.
                document.Save(filePath);
                success = true;
            }
            catch (Exception ex)
            {
                message = string.Format("Failed to write '{0}': {1}", filePath, ex.Message);
            }
            return success;
        }

        private static bool ReadXml(string filePath, out XDocument document, out string message)
        {
            bool success = false;
            document = null;
            message = string.Empty;
            try
            {
                document = XDocument.Load(filePath);
                // XDocument.Load throws when there is no root element, so Root is present here;
                // only the root's name is checked, not its children.
                if (document.Root.Name == "LicBConfig")
                {
                    success = true;
                }
                else
                {
                    message = string.Format("'{0}' is no License Borrowing configuration: its root is '{1}', not 'LicBConfig'.", filePath, document.Root.Name);
                }
            }
            catch (Exception ex)
            {
                message = string.Format("Failed to read '{0}': {1}", filePath, ex.Message);
            }
            return success;
        }

        private static bool ReadIni(string filePath, out XDocument document, out string message)
        {
            document = null;
            message = string.Empty;
            string[] lines;
            try
            {
                lines = File.ReadAllLines(filePath);
            }
            catch (Exception ex)
            {
                message = string.Format("Failed to read '{0}': {1}", filePath, ex.Message);
                return false;
            }

            XElement root = new XElement("LicBConfig");
            XElement section = null;
            for (int i = 0; i < lines.Length; i++)
            {
                // Trimming first lets indented lines and lines with spaces around brackets or ';'
                // be recognised.
                string line = lines[i].Trim();
                // Computed for every line because the error branch below also uses it to tell a
                // misplaced setting from an unknown line.
                int equals = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }
                else if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The section test comes before the setting test, so '[a=b]' is a section
                    // named 'a=b', and '[ Main ]' gives the name 'Main'.
                    section = new XElement("Section", new XAttribute("Name", line.Substring(1, line.Length - 2).Trim()));
                    root.Add(section);
                }
                else if (equals > 0 && section != null)
                {
                    // Split at the first '=': ' Port = 27000 ' gives Name 'Port' and Value
                    // '27000', and 'A=b=c' gives Value 'b=c'; a line starting with '=' has equals
                    // 0 and falls to the error branch.
                    section.Add(new XElement("Setting",
                        new XAttribute("Name", line.Substring(0, equals).Trim()),
                        new XAttribute("Value", line.Substring(equals + 1).Trim())));
                }
                else
                {
                    // The reported line number is 1-based; 'Key=1' before any '[Section]' reports
                    // a setting before any section, while 'garbage' reports no section, setting or
                    // comment, and document stays null.
                    message = string.Format("Line {0} of '{1}' is {2}: '{3}'", i + 1, filePath,
                        equals > 0 ? "a setting before any section" : "no section, setting or comment", line);
                    return false;
                }
            }
            document = new XDocument(root);
            return true;
        }
        #endregion Methods

        #region Fields

        /// <summary>
        /// Fixed storage location set by the constructor and used by Load, both imports and Clear.
        /// </summary>
        private string path;
        /// <summary>
        /// Result of the last Load: null until a Load succeeds, and null again after one fails.
        /// </summary>
        private XDocument config;

        #endregion Fields
    }
}
