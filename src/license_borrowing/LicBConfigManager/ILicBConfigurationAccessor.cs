namespace torneTec.LicBConfigManager
{
    /// <summary>
    /// Reads, imports, exports and clears the License Borrowing configuration.
    /// </summary>
    internal interface ILicBConfigurationAccessor
    {
        /// <summary>
        /// Loads the stored configuration.
        /// </summary>
        bool Load(out string message);

        /// <summary>
        /// Stores the configuration of an INI file.
        /// </summary>
        bool ImportIniFile(string filePath, out string message);

        /// <summary>
        /// Stores the configuration of an XML file.
        /// </summary>
        bool ImportXmlFile(string filePath, out string message);

        /// <summary>
        /// Writes the loaded configuration to an INI file.
        /// </summary>
        bool ExportIniFile(string filePath, out string message);

        /// <summary>
        /// Writes the loaded configuration to an XML file.
        /// </summary>
        bool ExportXmlFile(string filePath, out string message);

        /// <summary>
        /// Deletes the stored configuration.
        /// </summary>
        bool Clear();
    }
}
