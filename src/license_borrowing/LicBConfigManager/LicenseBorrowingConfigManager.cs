namespace torneTec.LicBConfigManager
{
    /// <summary>
    /// Creates the accessors of the License Borrowing configuration.
    /// </summary>
    internal class LicenseBorrowingConfigManager
    {
        #region Methods

        /// <summary>
        /// Creates an accessor of the stored License Borrowing configuration.
        /// </summary>
        internal ILicBConfigurationAccessor CreateConfigAccessor()
        {
            return new LicBConfigurationAccessor();
        }
        #endregion Methods
    }
}
