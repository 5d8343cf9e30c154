/*
 * Handles License Borrowing configuration work. Export, import and clear are passed straight to an
 * accessor obtained from LicenseBorrowingConfigManager. Initialization unpacks a container file
 * and installs its contents. InitializeLicb runs a fixed chain: extension check, unzip to a
 * temporary folder, precondition checks, backend DLL update next to this assembly, then XML import
 * through the accessor. It stops at the first step that fails and logs which one. The accessor is
 * created once per instance and reused by every method.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using torneTec.SessionManagerGUI.Logging;

namespace torneTec.SessionManagerGUI.IMConfigManager
{
    internal class LicbConfigManager
    {
        #region Constructors

        /// <summary>
        /// The configManager field initializer runs before this body, so the accessor can be
        /// created here.
        /// </summary>
        public LicbConfigManager()
        {
            this.accessor = this.configManager.CreateConfigAccessor();
        }
        #endregion Constructors

        #region Methods

        /// <summary>
        /// The configuration is loaded before exporting. If loading fails, nothing is written and
        /// the loader's message is returned with a prefix. ExportLicbConfigAsXml follows the same
        /// pattern.
        /// </summary>
        internal bool ExportLicbConfigAsIni(string filePath, out string message)
        {
            message = string.Empty;
            bool result = false;
            if (accessor.Load(out message))
            {
                TraceLogger.LogInfo("ExportLicbConfigAsIni: '" + filePath + "'");
                result = accessor.ExportIniFile(filePath, out message);
            }
            else
            {
                message = "Failed to load license borrowing configuration (config as ini). " + message;
            }
            return result;
        }

        internal bool ExportLicbConfigAsXml(string filePath, out string message)
        {
            message = string.Empty;
            bool result = false;
            if (accessor.Load(out message))
            {
                TraceLogger.LogInfo("ExportLicbConfigAsXml: '" + filePath + "'");
                result = accessor.ExportXmlFile(filePath, out message);
            }
            else
            {
                message = "Failed to load license borrowing configuration (config as xml). " + message;
            }
            return result;
        }

        /// <summary>
        /// Unlike the exports, the imports do not load the current configuration first; the result
        /// and message come straight from the accessor.
        /// </summary>
        internal bool ImportLicbConfigAsIni(string filePath, out string message)
        {
            TraceLogger.LogInfo("ImportLicbConfigAsIni: '" + filePath + "'");
            return accessor.ImportIniFile(filePath, out message);
        }

        internal bool ImportLicbConfigAsXml(string filePath, out string message)
        {
            TraceLogger.LogInfo("ImportLicbConfigAsXml: '" + filePath + "'");
            return accessor.ImportXmlFile(filePath, out message);
        }

        internal bool ClearLicb()
        {
            TraceLogger.LogInfo("ClearLicb");
            return this.accessor.Clear();
        }

        /// <summary>
        /// FileInfo.Extension includes the dot and the comparison ignores case. So "C:\a.licbc"
        /// matches ".LicBC", while "C:\a.LicBC.zip" does not. Null, empty or whitespace paths give
        /// false.
        /// </summary>
        private bool IsFileWithExtension(string path, string ext)
        {
            bool result = false;
            if (!string.IsNullOrWhiteSpace(path))
            {
                var info = new FileInfo(path);
                if (info.Extension.Equals(ext, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns true only when every step succeeds. The accessor's message from the final import
        /// is logged but not passed back. The container must hold CmnDSNLBackendx86.dll and
        /// LicBConfig.xml at its top level.
        /// </summary>
        internal bool InitializeLicb(string filePath)
        {
            bool success = false;
            TraceLogger.LogInfo("InitializeLicb: '" + filePath + "'");
            if (IsFileWithExtension(filePath, ".LicBC"))
            {
                DirectoryInfo destination;
                if (Unpack(filePath, out destination))
                {
                    FileInfo flexnetFile = new FileInfo(Path.Combine(destination.FullName, @"CmnDSNLBackendx86.dll"));
                    FileInfo configFile = new FileInfo(Path.Combine(destination.FullName, @"LicBConfig.xml"));
                    // The DLL is installed into this assembly's folder, and any version already
                    // there is read from the same place.
                    DirectoryInfo imConfigFolder = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

                    if (VerifyPreconditions(flexnetFile, configFile, imConfigFolder))
                    {
                        if (TryUpdateFlexnet(flexnetFile, imConfigFolder))
                        {
                            if (TryUpdateConfig(configFile, out string message))
                            {
                                success = true;
                            }
                            else
                            {
                                TraceLogger.LogInfo("TryUpdateConfig: failed." + message);
                            }
                        }
                        else
                        {
                            TraceLogger.LogInfo("TryUpdateFlexnet: failed.");
                        }
                    }
                    else
                    {
                        TraceLogger.LogInfo("VerifyPreconditions: failed.");
                    }
                }
                else
                {
                    TraceLogger.LogInfo("Unpack: failed.");
                }
            }
            else
            {
                TraceLogger.LogInfo("Initialize: wrong file extension.");
            }
            return success;
        }

        /// <summary>
        /// Imports the unpacked LicBConfig.xml the same way ImportLicbConfigAsXml imports a file.
        /// </summary>
        private bool TryUpdateConfig(FileInfo config, out string message)
        {
            TraceLogger.LogInfo("TryUpdateConfig: file: " + config.FullName);
            return this.accessor.ImportXmlFile(config.FullName, out message);
        }

        private bool TryUpdateFlexnet(FileInfo flexnet, DirectoryInfo destination)
        {
            bool success = false;
            FileInfo destinationFile = new System.IO.FileInfo(Path.Combine(destination.FullName, @"CmnDSNLBackendx86.dll"));
            if (destinationFile.Exists)
            {
                TraceLogger.LogInfo("TryUpdateFlexnet: file exists: " + destinationFile.FullName);
                try
                {
                    Version version = GetDllVersion(destinationFile.FullName);
                    Version updateVersion = GetDllVersion(flexnet.FullName);
                    TraceLogger.LogInfo("TryUpdateFlexnet: installed Version:" + version.ToString() + " update Version: " + updateVersion.ToString());
                    if (updateVersion > version)
                    {
                        TraceLogger.LogInfo("TryUpdateFlexnet: update greater installed Version.");
                        bool modified = SystemService.AddModifyRightForEveryone(destinationFile);
                        TraceLogger.LogInfo("TryUpdateFlexnet: AddModifyRightForEveryone " + modified.ToString());
                        // Attributes are reset to Normal because deleting a read-only file fails.
                        destinationFile.Attributes = FileAttributes.Normal;
                        destinationFile.Delete();
                        // Moving rather than copying removes the DLL from the temporary folder.
                        flexnet.MoveTo(destinationFile.FullName);
                        success = true;
                    }
                    else
                    {
                        success = true;
                    }
                }
                catch (Exception ex)
                {
                    TraceLogger.LogExceptionAsError("TryUpdateFlexnet: update failed for existing file.", ex);
                }
            }
            else
            {
                try
                {
                    flexnet.MoveTo(destinationFile.FullName);
                    success = true;
                }
                catch (Exception ex)
                {
                    TraceLogger.LogExceptionAsError("TryUpdateFlexnet: update failed for not existing.", ex);
                }
            }
            return success;
        }

        /// <summary>
        /// All checks run before the result is returned. The configuration XML must exist, and the
        /// DLL must exist and be at least version 1.0.0.26. Any single failure gives false.
        /// </summary>
        private bool VerifyPreconditions(FileInfo flexnet, FileInfo config, DirectoryInfo destination)
        {
            bool success = true;
            try
            {
                if (!config.Exists)
                {
                    success = false;
                }

                if (flexnet.Exists)
                {
                    if (!HasRequiredMinVersion(flexnet))
                    {
                        success = false;
                    }
                }
                else
                {
                    success = false;
                }
            }
            catch (Exception ex)
            {
                Logging.TraceLogger.LogExceptionAsError("Failed verifying preconditions when initializing LicB.", ex);
                success = false;
            }
            return success;
        }

        private Version GetDllVersion(string dllPath)
        {
            System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(dllPath);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        private bool HasRequiredMinVersion(FileInfo flexnet)
        {
            bool result = false;
            try
            {
                Version version = GetDllVersion(flexnet.FullName);
                Version minVersion = new Version(1, 0, 0, 26);
                result = version >= minVersion;
                TraceLogger.LogInfo("FileVersion of CmnDSNLBackendx86.dll is : " + version.ToString());
            }
            catch (Exception ex)
            {
                TraceLogger.LogExceptionAsError("Failed evaluating file version of: " + flexnet.FullName, ex);
            }
            return result;
        }

        /// <summary>
        /// Extracts into %TEMP%\torneTec\InstallationManager\IMConfigManager\InitializeLicB.
        /// CreateSubdirectory leaves existing folders in place, so the target is deleted and
        /// recreated to start empty; otherwise extracting over a file with the same name would
        /// fail. Location is set before extraction, so it can be non-null even when false is
        /// returned.
        /// </summary>
        private bool Unpack(string filePath, out DirectoryInfo location)
        {
            bool success = true;
            location = null;
            try
            {
                DirectoryInfo tmp = new DirectoryInfo(System.IO.Path.GetTempPath());
                DirectoryInfo torneTecInstallationManagerTempFolderTORNETEC = tmp.CreateSubdirectory("torneTec");
                DirectoryInfo torneTecInstallationManagerTempFolderInstallationManager = torneTecInstallationManagerTempFolderTORNETEC.CreateSubdirectory("InstallationManager");
                DirectoryInfo torneTecInstallationManagerTempFolderIMConfigManager = torneTecInstallationManagerTempFolderInstallationManager.CreateSubdirectory("IMConfigManager");
                DirectoryInfo torneTecInstallationManagerTempFolder = torneTecInstallationManagerTempFolderIMConfigManager.CreateSubdirectory("InitializeLicB");
                location = torneTecInstallationManagerTempFolder;
                TraceLogger.LogInfo("Tempfolder created: '" + torneTecInstallationManagerTempFolder.FullName + "'");
                torneTecInstallationManagerTempFolder.Delete(true);
                torneTecInstallationManagerTempFolder.Create();
                TraceLogger.LogInfo("Tempfolder cleared: '" + torneTecInstallationManagerTempFolder.FullName + "'");
                using (ZipArchive archive = ZipFile.Open(filePath, ZipArchiveMode.Read))
                {
                    archive.ExtractToDirectory(torneTecInstallationManagerTempFolder.FullName);
                }
                TraceLogger.LogInfo("Unpack container file: '" + filePath + "'");
            }
            catch (Exception ex)
            {
                Logging.TraceLogger.LogExceptionAsError("Failed unpacking container file: '" + filePath + "'", ex);
                success = false;
            }
            return success;
        }

        #endregion Methods

        #region Fields

        /// <summary>
        /// Created in the constructor from configManager and shared by every import, export, clear
        /// and initialize call.
        /// </summary>
        private LicBConfigManager.ILicBConfigurationAccessor accessor;
        private LicBConfigManager.LicenseBorrowingConfigManager configManager = new LicBConfigManager.LicenseBorrowingConfigManager();

        #endregion Fields
    }
}
