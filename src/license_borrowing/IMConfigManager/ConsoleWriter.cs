/*
 * Produces the program's console output and echoes each message to the trace log. Version text
 * comes from the entry assembly's file version resource. The two usage screens are built line by
 * line in a StringBuilder and written in one call. Normal output goes through WriteAndLog, which
 * logs at info level, while WriteConsole is the error path and logs at error level. The class is
 * static and keeps no state; the version is read again on each request.
 */
using torneTec.SessionManagerGUI.Logging;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace torneTec.SessionManagerGUI.IMConfigManager
{
    internal static class ConsoleWriter
    {
        #region Internal Methods

        /// <summary>
        /// Writes to the console and records the same text as an error in the trace log, so failure
        /// messages are marked as errors there.
        /// </summary>
        internal static void WriteConsole(string str)
        {
            TraceLogger.LogError(str);
            Console.WriteLine(str);
        }

        internal static void WriteVersion()
        {
            WriteAndLog(string.Format("{0}", FileVersion));
        }

        /// <summary>
        /// Full usage screen: the general options followed by the License Borrowing options. The
        /// general section matches WriteUsage line for line, so a change to one should be made in
        /// the other as well.
        /// </summary>
        internal static void WriteUsageLicB()
        {
            StringBuilder builder = new StringBuilder();
            // The leading blank line separates the usage text from any output written before it.
            builder.AppendLine();
            builder.AppendLine("SYNTAX:");
            builder.AppendLine();
            builder.AppendLine("    IMCONFIGMANAGER [-Command:<command arg>]");
            builder.AppendLine("                        Reserved for internal purposes.");
            builder.AppendLine("                    [-ClearIMConfig]");
            builder.AppendLine("                        Remove the Installation Manager configuration.");
            builder.AppendLine("                    [-ImportIMConfig:<filepath>]");
            builder.AppendLine("                        Import an Installation Manager configuration. (file format: *.XML).");
            builder.AppendLine("                    [-ExportIMConfig:<filepath>]");
            builder.AppendLine("                        Export an Installation Manager configuration. (file format: *.XML).");
            builder.AppendLine("                    [-Version]");
            builder.AppendLine("                        Display version information.");
            builder.AppendLine("                    [-Help]");
            builder.AppendLine("                        Display this information.");
            builder.AppendLine();
            builder.AppendLine("    Parameters specific to License Borrowing:");
            builder.AppendLine();
            builder.AppendLine("                    [-InitializeLicB:<filepath>]");
            builder.AppendLine("                        Initialize License Borrowing. Important: Adminstrative rights required.");
            builder.AppendLine("                    [-ClearLicB]");
            builder.AppendLine("                        Remove the License Borrowing configuration.");
            builder.AppendLine("                    [-ImportIniLicB:<filepath>]");
            builder.AppendLine("                        Import a License Borrowing configuration. (file format: *.INI).");
            builder.AppendLine("                    [-ImportXmlLicB:<filepath (*.XML)>]");
            builder.AppendLine("                        Import a License Borrowing configuration. (file format: *.XML).");
            builder.AppendLine("                    [-ExportIniLicB:<filepath (*.INI)>]");
            builder.AppendLine("                        Export a License Borrowing configuration. (file format: *.INI).");
            builder.AppendLine("                    [-ExportXmlLicB:<filepath (*.XML)>]");
            builder.AppendLine("                        Export a License Borrowing configuration. (file format: *.XML).");
            builder.AppendLine("                    [-HelpLicB]");
            builder.AppendLine("                        Display this information.");
            builder.AppendLine();
            builder.AppendLine("RETURN VALUES:");
            builder.AppendLine("    '0', if the action was performed successfully.");
            builder.AppendLine("    Otherwise an error occurred.");
            builder.AppendLine();
            builder.AppendLine("NOTES:");
            // The one-command rule printed here matches the parser, which turns any combination of
            // different options into an error.
            builder.AppendLine("    Invoke IMConfigManager only with one command parameter.");
            builder.AppendLine();
            WriteAndLog(builder.ToString());
        }

        /// <summary>
        /// Shorter usage screen that leaves out the License Borrowing section entirely. Both
        /// screens are logged at info level, not as errors.
        /// </summary>
        internal static void WriteUsage()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine();
            builder.AppendLine("SYNTAX:");
            builder.AppendLine();
            builder.AppendLine("    IMCONFIGMANAGER [-Command:<command arg>]");
            builder.AppendLine("                        Reserved for internal purposes.");
            builder.AppendLine("                    [-ClearIMConfig]");
            builder.AppendLine("                        Remove the Installation Manager configuration.");
            builder.AppendLine("                    [-ImportIMConfig:<filepath>]");
            builder.AppendLine("                        Import an Installation Manager configuration. (file format: *.XML).");
            builder.AppendLine("                    [-ExportIMConfig:<filepath>]");
            builder.AppendLine("                        Export an Installation Manager configuration. (file format: *.XML).");
            builder.AppendLine("                    [-Version]");
            builder.AppendLine("                        Display version information.");
            builder.AppendLine("                    [-Help]");
            builder.AppendLine("                        Display this information.");
            builder.AppendLine();
            builder.AppendLine("RETURN VALUES:");
            builder.AppendLine("    '0', if the action was performed successfully.");
            builder.AppendLine("    Otherwise an error occurred.");
            builder.AppendLine();
            builder.AppendLine("NOTES:");
            builder.AppendLine("    Invoke IMConfigManager only with one command parameter.");
            builder.AppendLine();
            WriteAndLog(builder.ToString());
        }

        /// <summary>
        /// The message is logged before it is written, so it reaches the trace log even if the
        /// console write throws. One call may carry many lines, as the usage screens do.
        /// </summary>
        private static void WriteAndLog(string str)
        {
            TraceLogger.LogInfo(str);
            Console.WriteLine(str);
        }
        #endregion Internal Methods

        #region Internal Properties

        /// <summary>
        /// Reads the version resource of the executable that started the process, not of this
        /// library. The -Version output therefore reflects the host program's FileVersion string
        /// exactly as stored in that file.
        /// </summary>
        private static string FileVersion
        {
            get
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).FileVersion;
            }
        }

        private static string ProductVersion
        {
            get
            {
                return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
            }
        }
        #endregion Internal Properties
    }
}
