/*
 * Turns command-line arguments into a single requested action plus the text that follows the
 * option. The constructor only stores the raw array, and Parse walks it once, testing each
 * argument against a chain of prefix patterns and copying the text after the matched option into
 * FilePath or Log. Every match goes through Update, which keeps the first action, allows repeats
 * of the same action and turns any mix of different actions into ActionId.Error. Callers read
 * Action, FilePath and Log only after Parse has returned.
 */
using torneTec.SessionManagerGUI.Logging;
using System;
using System.Text.RegularExpressions;

namespace torneTec.SessionManagerGUI.IMConfigManager
{
    internal class CommandLineParser
    {
        #region Enums

        /// <summary>
        /// Values that Parse leaves in Action: Undefined means no recognised option was seen, and
        /// Error means two different options were given.
        /// </summary>
        public enum ActionId
        {
            Undefined = 0,
            Error,
            Version,
            InitializeLicb,
            ClearLicb,
            ImportLicbConfigXml,
            ImportLicbConfigIni,
            ExportLicbConfigXml,
            ExportLicbConfigIni,
            HelpLicB,
            Help,
            LogFile,
            ClearIMConfig,
            ImportIMConfig,
            ExportIMConfig
        }

        #endregion

        #region Public Properties

        public string FilePath { get; set; }
        public string Log { get; set; }
        public bool Version { get; set; }
        public string ParseError { get; set; }
        public ActionId Action { get; set; }
        #endregion Public Properties

        #region Constructors

        /// <summary>
        /// Nothing is examined here; all matching happens in Parse.
        /// </summary>
        public CommandLineParser(string[] args)
        {
            this.args = args;
        }
        #endregion Constructors

        #region Methods

        /// <summary>
        /// Returns false only when an exception escapes the loop, for example when the stored array
        /// is null. Unrecognised options are logged and skipped without changing the result.
        /// Repeated options overwrite FilePath or Log, so "-ExportIMConfig:a.xml
        /// -ExportIMConfig:b.xml" leaves Action as ExportIMConfig and FilePath as "b.xml".
        /// </summary>
        internal bool Parse()
        {
            bool success = true;
            try
            {
                foreach (string arg in args)
                {
                    if (rxInitializeLicB.IsMatch(arg))
                    {
                        // The prefix length is measured with a leading '-', but the patterns also
                        // accept '/'. Both are one character, so "/InitializeLicB:C:\x.LicBC" also
                        // yields "C:\x.LicBC". A pattern match means the argument is at least as
                        // long as the prefix, so Substring cannot throw.
                        this.FilePath = arg.Substring("-InitializeLicB:".Length);
                        this.Action = Update(ActionId.InitializeLicb);
                    }
                    else if (rxClearLicB.IsMatch(arg))
                    {
                        // Options without a colon keep any trailing text: "-ClearLicB" gives an
                        // empty FilePath and "-ClearLicBfoo" gives "foo".
                        this.FilePath = arg.Substring("-ClearLicB".Length);
                        this.Action = Update(ActionId.ClearLicb);
                    }
                    else if (rxImportIniLicB.IsMatch(arg))
                    {
                        this.FilePath = arg.Substring("-ImportIniLicB:".Length);
                        this.Action = Update(ActionId.ImportLicbConfigIni);
                    }
                    else if (rxImportXmlLicB.IsMatch(arg))
                    {
                        this.FilePath = arg.Substring("-ImportXmlLicB:".Length);
                        this.Action = Update(ActionId.ImportLicbConfigXml);
                    }
                    else if (rxExportIniLicB.IsMatch(arg))
                    {
                        this.FilePath = arg.Substring("-ExportIniLicB:".Length);
                        this.Action = Update(ActionId.ExportLicbConfigIni);
                    }
                    else if (rxHelpLicB.IsMatch(arg))
                    {
                        this.Log = arg.Substring("-HelpLicB".Length);
                        this.Action = Update(ActionId.HelpLicB);
                    }
                    else if (rxExportXmlLicB.IsMatch(arg))
                    {
                        this.FilePath = arg.Substring("-ExportXmlLicB:".Length);
                        this.Action = Update(ActionId.ExportLicbConfigXml);
                    }
                    else if (rxClearIMConfig.IsMatch(arg))
                    {
                        this.FilePath = arg.Substring("-ClearIMConfig".Length);
                        this.Action = Update(ActionId.ClearIMConfig);
                    }
                    else if (rxImportIMConfig.IsMatch(arg))
                    {
                        this.FilePath = arg.Substring("-ImportIMConfig:".Length);
                        this.Action = Update(ActionId.ImportIMConfig);
                    }
                    else if (rxExportIMConfig.IsMatch(arg))
                    {
                        this.FilePath = arg.Substring("-ExportIMConfig:".Length);
                        this.Action = Update(ActionId.ExportIMConfig);
                    }
                    else if (rxLog.IsMatch(arg))
                    {
                        this.Log = arg.Substring("-Log:".Length);
                        // LogFile counts as its own action, so "-Log:x.txt" given together with
                        // any other option turns Action into Error.
                        this.Action = Update(ActionId.LogFile);
                    }
                    else if (rxHelp.IsMatch(arg))
                    {
                        // Help and Version put any trailing text into Log rather than FilePath.
                        this.Log = arg.Substring("-Help".Length);
                        this.Action = Update(ActionId.Help);
                    }
                    else if (rxVersion.IsMatch(arg))
                    {
                        this.Log = arg.Substring("-Version".Length);
                        this.Action = Update(ActionId.Version);
                    }
                    else
                    {
                        // Unknown arguments leave Action unchanged, so a run made only of unknown
                        // options ends with Undefined.
                        TraceLogger.LogError(string.Format("Unknown command line option: '{0}'", arg));
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
                TraceLogger.LogExceptionAsError("Failed parsing command line arguments.", ex);
            }
            return success;
        }

        /// <summary>
        /// Example sequence: from Undefined, ClearLicb gives ClearLicb. A second ClearLicb keeps
        /// ClearLicb. Help then gives Error. Once Error is reached, every later call returns Error.
        /// </summary>
        private ActionId Update(ActionId actionId)
        {
            if (Action == ActionId.Undefined)
            {
                return actionId;
            }
            else if (Action == ActionId.Error)
            {
                return ActionId.Error;
            }
            else if (Action == actionId)
            {
                return actionId;
            }
            else
            {
                return ActionId.Error;
            }
        }
        #endregion Methods

        #region Internal fields
        private string[] args;

        /// <summary>
        /// All patterns are anchored at the start, are case-sensitive and accept either '-' or '/'.
        /// Patterns ending in ':' require the colon, so "-ImportIMConfig" without one is logged as
        /// unknown.
        /// </summary>
        Regex rxInitializeLicB = new Regex(@"^[/-]InitializeLicB:");
        Regex rxClearLicB = new Regex(@"^[/-]ClearLicB");
        Regex rxHelpLicB = new Regex(@"^[/-]HelpLicB");

        Regex rxImportIniLicB = new Regex(@"^[/-]ImportIniLicB:");
        Regex rxImportXmlLicB = new Regex(@"^[/-]ImportXmlLicB:");
        Regex rxExportIniLicB = new Regex(@"^[/-]ExportIniLicB:");
        Regex rxExportXmlLicB = new Regex(@"^[/-]ExportXmlLicB:");

        Regex rxClearIMConfig = new Regex(@"^[/-]ClearIMConfig");
        Regex rxImportIMConfig = new Regex(@"^[/-]ImportIMConfig:");
        Regex rxExportIMConfig = new Regex(@"^[/-]ExportIMConfig:");

        Regex rxLog = new Regex(@"^[/-]Log:");
        Regex rxHelp = new Regex(@"^[/-]Help");
        Regex rxVersion = new Regex(@"^[/-]Version");
        #endregion Internal fields
    }
}
