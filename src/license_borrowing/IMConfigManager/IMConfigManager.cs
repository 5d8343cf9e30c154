/*
 * Manages a single Installation Manager configuration file on disk. The file location is fixed at
 * construction, either from a path the caller gives or from a default under the machine-wide
 * application data folder. The clear, import and export operations all act on that one FileInfo.
 * Each operation catches its own exceptions, logs them and reports failure through its bool
 * result.
 */
using System;
using System.IO;

namespace torneTec.SessionManagerGUI.IMConfigManager
{
    internal class ConfigManager
    {
        private string path;
        private string schemaPath;
        private FileInfo configFile;

        /// <summary>
        /// Null or empty paths are rejected at once; any other path is not checked until a file
        /// operation runs.
        /// </summary>
        public ConfigManager(string filepath)
        {
            if (string.IsNullOrEmpty(filepath))
            {
                throw new ArgumentNullException("filepath");
            }
            this.path = filepath;
            this.configFile = new FileInfo(path);
        }

        public ConfigManager()
        {
            // CommonApplicationData is the per-machine data folder, so the default configuration
            // is shared by all users of the machine.
            string str = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            this.path = Path.Combine(str, @"torneTec\InstallationManager\Data\Config\IMConfig.xml");
            this.configFile = new FileInfo(this.path);
            this.schemaPath = Path.Combine(str, @"torneTec\InstallationManager\Data\Config\IMConfig.xsd");
        }

        /// <summary>
        /// Clear config file
        /// </summary>
        internal bool ClearIMConfig()
        {
            bool success = false;
            try
            {
                // A missing file counts as already cleared and still returns true. Modify rights
                // are widened before deletion.
                if (configFile.Exists)
                {
                    SystemService.AddModifyRightForEveryone(configFile);
                    configFile.Delete();
                }

                success = true;
            }
            catch (Exception ex)
            {
                Logging.TraceLogger.LogExceptionAsError("Failed deleting Installation Manager configuration file.", ex);
            }

            return success;
        }

        /// <summary>
        /// Import a given configuration file (in XML format) -> Copy the IM configuration.
        /// </summary>
        internal bool ImportIMConfig(string path, out string message)
        {
            // Inside this method and ExportIMConfig, path is the parameter, not the field. Message
            // is always left empty, and an existing configuration file is overwritten.
            bool success = false;
            message = string.Empty;
            try
            {
                // copy changes
                File.Copy(path, configFile.FullName, true);
                success = true;

            }
            catch (Exception ex)
            {
                Logging.TraceLogger.LogExceptionAsError("Failed importing Installation Manager configuration file.", ex);
            }

            return success;
        }

        /// <summary>
        /// Export config file (XML) to given file path
        /// </summary>
        internal bool ExportIMConfig(string path, out string message)
        {
            bool success = false;
            message = string.Empty;
            try
            {
                // copy changes
                File.Copy(configFile.FullName, path, true);
                // If granting modify rights on the exported copy throws, the method returns false
                // even though the copy has already been written.
                SystemService.AddModifyRightForEveryone(new System.IO.FileInfo(path));
                success = true;
            }
            catch (Exception ex)
            {
                Logging.TraceLogger.LogExceptionAsError("Failed exporting Installation Manager configuration file.", ex);
            }

            return success;
        }
    }
}
