/*
 * Runs the IMConfigManager command line tool. It parses the arguments, carries out the one action
 * the parser selects, prints a one-line result to the console and returns a ReturnCode as the
 * process exit code. The configuration and license borrowing actions share one pattern: create a
 * new LicbConfigManager or ConfigManager, call its method with the parsed file path, lower rc on a
 * false result or an exception, and then choose the success or failure message from rc. All
 * branches share the single variable rc, so each branch relies on rc still being Success when the
 * switch is entered. The trace log records the start, the end and the final return value.
 */
using System;
using System.Linq;
using torneTec.SessionManagerGUI.Logging;

namespace torneTec.SessionManagerGUI.IMConfigManager
{
    internal class Program
    {
        /// <summary>
        /// Exit codes for the shell: the cast at the end of Main turns the chosen member into the
        /// process exit code, so a script calling the tool sees these numbers, for example 2 for a
        /// failed action.
        /// </summary>
        enum ReturnCode
        {
            /// <summary>
            /// This is the value of rc before the try block, and Main sets Success as its first
            /// step inside it, so this value is replaced before any action runs.
            /// </summary>
            Initial = -1,
            Success = 0,
            CommandLineSyntax = 1,
            ActionFailed = 2,
            /// <summary>
            /// Set when an action's own call throws; the exception is logged and that action's
            /// failure message is still printed.
            /// </summary>
            ReportEx = 3,
            LogFile = 4,
            /// <summary>
            /// Set only by the outer catch, for exceptions that no action branch handled, such as
            /// ones thrown by the parser or the console writer.
            /// </summary>
            MainEx = 5
        }

        /// <summary>
        /// Returns int so the ReturnCode reaches the caller as the exit code; every path, including
        /// the outer catch, falls through to the shared logging and return at the end.
        /// </summary>
        private static int Main(string[] args)
        {
            ReturnCode rc = ReturnCode.Initial;
            try
            {
                // rc is set to Success before any work. Each action branch can only lower it to a
                // failure code, and each branch chooses its message by testing for Success, so
                // nothing may change rc between here and the switch.
                rc = ReturnCode.Success;

                TraceLogger.LogInfo("IMConfigManager: start.");

                // parse command line options
                CommandLineParser parser = new CommandLineParser(args);
                // On a parse failure the parser's error text is printed, no action runs, and the
                // tool exits with 1.
                if (!parser.Parse())
                {
                    ConsoleWriter.WriteConsole(parser.ParseError);
                    rc = ReturnCode.CommandLineSyntax;
                }
                else
                {
                    // Logs the name of the chosen action, so trace lines can be matched to the
                    // console result.
                    TraceLogger.LogInfo(string.Format("Action: '{0}'", parser.Action.ToString()));

                    // do the action
                    switch (parser.Action)
                    {
                        // INI export: the manager's error text goes only to the trace log, while
                        // the console gets a general success or failure line built from rc.
                        case CommandLineParser.ActionId.ExportLicbConfigIni:
                            {
                                string outout;
                                try
                                {
                                    var licBConfigManager = new LicbConfigManager();
                                    string outerr;
                                    // A false result is a failure the manager handled, with its
                                    // reason in outerr; it maps to exit code 2, which is kept
                                    // apart from 3 for a thrown exception.
                                    if (!licBConfigManager.ExportLicbConfigAsIni(parser.FilePath, out outerr))
                                    {
                                        TraceLogger.LogInfo(string.Format("Action failed: '{0}'", outerr));
                                        rc = ReturnCode.ActionFailed;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    rc = ReturnCode.ReportEx;
                                    TraceLogger.LogExceptionAsError("Failed to export config file as ini", exc);
                                }
                                // rc can differ from Success here only if this branch lowered it,
                                // because it was Success on entry to the switch; for example, an
                                // exception in the export gives rc 3 and the 'failed' message.
                                if (rc == ReturnCode.Success)
                                {
                                    outout = string.Format("Exporting Installation Manager configuration to file '{0}' succeeded.", parser.FilePath);
                                }
                                else
                                {
                                    outout = string.Format("Exporting Installation Manager configuration to file '{0}' failed.", parser.FilePath);
                                }
                                ConsoleWriter.WriteConsole(outout);
                            }
                            break;

                        // Same flow as the INI export but calls the XML exporter; the console text
                        // is the same for both formats, so only the trace log shows which format
                        // failed.
                        case CommandLineParser.ActionId.ExportLicbConfigXml:
                            {
                                string outout;
                                try
                                {
                                    var licBConfigManager = new LicbConfigManager();
                                    string outerr;
                                    if (!licBConfigManager.ExportLicbConfigAsXml(parser.FilePath, out outerr))
                                    {
                                        TraceLogger.LogInfo(string.Format("Action failed: '{0}'", outerr));
                                        rc = ReturnCode.ActionFailed;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    rc = ReturnCode.ReportEx;
                                    TraceLogger.LogExceptionAsError("Failed to export config file as xml", exc);
                                }
                                if (rc == ReturnCode.Success)
                                {
                                    outout = string.Format("Exporting Installation Manager configuration to file '{0}' succeeded.", parser.FilePath);
                                }
                                else
                                {
                                    outout = string.Format("Exporting Installation Manager configuration to file '{0}' failed.", parser.FilePath);
                                }
                                ConsoleWriter.WriteConsole(outout);
                            }
                            break;

                        // INI import, following the export pattern; the message names the file
                        // read from instead of the file written to.
                        case CommandLineParser.ActionId.ImportLicbConfigIni:
                            {
                                string outout;
                                try
                                {
                                    var licBConfigManager = new LicbConfigManager();
                                    string outerr;
                                    if (!licBConfigManager.ImportLicbConfigAsIni(parser.FilePath, out outerr))
                                    {
                                        TraceLogger.LogInfo(string.Format("Action failed: '{0}'", outerr));
                                        rc = ReturnCode.ActionFailed;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    rc = ReturnCode.ReportEx;
                                    TraceLogger.LogExceptionAsError("Failed to import config file as ini.", exc);
                                }
                                if (rc == ReturnCode.Success)
                                {
                                    outout = string.Format("Importing Installation Manager configuration from file '{0}' succeeded.", parser.FilePath);
                                }
                                else
                                {
                                    outout = string.Format("Importing Installation Manager configuration from file '{0}' failed.", parser.FilePath);
                                }
                                ConsoleWriter.WriteConsole(outout);
                            }
                            break;

                        // XML import with the same flow; the trace message names the format, so a
                        // failure can be traced to this branch.
                        case CommandLineParser.ActionId.ImportLicbConfigXml:
                            {
                                string outout;
                                try
                                {
                                    var licBConfigManager = new LicbConfigManager();
                                    string outerr;
                                    if (!licBConfigManager.ImportLicbConfigAsXml(parser.FilePath, out outerr))
                                    {
                                        TraceLogger.LogInfo(string.Format("Action failed: '{0}'", outerr));
                                        rc = ReturnCode.ActionFailed;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    rc = ReturnCode.ReportEx;
                                    TraceLogger.LogExceptionAsError("Failed to import config file as xml.", exc);
                                }
                                if (rc == ReturnCode.Success)
                                {
                                    outout = string.Format("Importing Installation Manager configuration from file '{0}' succeeded.", parser.FilePath);
                                }
                                else
                                {
                                    outout = string.Format("Importing Installation Manager configuration from file '{0}' failed.", parser.FilePath);
                                }
                                ConsoleWriter.WriteConsole(outout);
                            }
                            break;

                        // This method returns only a bool, so a false result logs no reason text;
                        // only an exception is logged.
                        case CommandLineParser.ActionId.InitializeLicb:
                            {
                                string outout;
                                try
                                {
                                    var licBConfigManager = new LicbConfigManager();
                                    if (!licBConfigManager.InitializeLicb(parser.FilePath))
                                    {
                                        rc = ReturnCode.ActionFailed;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    rc = ReturnCode.ReportEx;
                                    TraceLogger.LogExceptionAsError("Failed to initialize license borrowing.", exc);
                                }
                                if (rc == ReturnCode.Success)
                                {
                                    outout = "Initializing license borrowing succeeded.";
                                }
                                else
                                {
                                    outout = "Initializing license borrowing failed.";
                                }
                                ConsoleWriter.WriteConsole(outout);
                            }
                            break;
                        // Clears license borrowing; the call takes no file path, so the console
                        // message names no file.
                        case CommandLineParser.ActionId.ClearLicb:
                            {
                                string outout;
                                try
                                {
                                    var licBConfigManager = new LicbConfigManager();
                                    if (!licBConfigManager.ClearLicb())
                                    {
                                        rc = ReturnCode.ActionFailed;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    rc = ReturnCode.ReportEx;
                                    TraceLogger.LogExceptionAsError("Failed to clear license borrowing.", exc);
                                }
                                if (rc == ReturnCode.Success)
                                {
                                    outout = "Clearing license borrowing succeeded.";
                                }
                                else
                                {
                                    outout = "Clearing license borrowing failed.";
                                }
                                ConsoleWriter.WriteConsole(outout);
                            }
                            break;

                        // Exports through ConfigManager instead of LicbConfigManager, but prints
                        // the same console text as the LicB exports, so only the exit code and the
                        // trace log tell the two apart.
                        case CommandLineParser.ActionId.ExportIMConfig:
                            {
                                string outout;
                                try
                                {
                                    var configManager = new ConfigManager();
                                    string outErr;
                                    if (!configManager.ExportIMConfig(parser.FilePath, out outErr))
                                    {
                                        TraceLogger.LogInfo(string.Format("Action failed: '{0}'", outErr));
                                        rc = ReturnCode.ActionFailed;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    rc = ReturnCode.ReportEx;
                                    TraceLogger.LogExceptionAsError("Failed to export Installation Manager configuration.", exc);
                                }
                                if (rc == ReturnCode.Success)
                                {
                                    outout = string.Format("Exporting Installation Manager configuration to file '{0}' succeeded.", parser.FilePath);
                                }
                                else
                                {
                                    outout = string.Format("Exporting Installation Manager configuration to file '{0}' failed.", parser.FilePath);
                                }
                                ConsoleWriter.WriteConsole(outout);
                            }
                            break;
                        // Import counterpart of the branch above, with the same rc handling and
                        // error logging.
                        case CommandLineParser.ActionId.ImportIMConfig:
                            {
                                string outout;
                                try
                                {
                                    var configManager = new ConfigManager();
                                    string outErr;
                                    if (!configManager.ImportIMConfig(parser.FilePath, out outErr))
                                    {
                                        TraceLogger.LogInfo(string.Format("Action failed: '{0}'", outErr));
                                        rc = ReturnCode.ActionFailed;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    rc = ReturnCode.ReportEx;
                                    TraceLogger.LogExceptionAsError("Failed to import Installation Manager configuration.", exc);
                                }
                                if (rc == ReturnCode.Success)
                                {
                                    outout = string.Format("Importing Installation Manager configuration from file '{0}' succeeded.", parser.FilePath);
                                }
                                else
                                {
                                    outout = string.Format("Importing Installation Manager configuration from file '{0}' failed.", parser.FilePath);
                                }
                                ConsoleWriter.WriteConsole(outout);
                            }
                            break;
                        // Like ClearLicb, this reports only a bool, so a false result leaves no
                        // reason in the log, only exit code 2.
                        case CommandLineParser.ActionId.ClearIMConfig:
                            {
                                string outout;
                                try
                                {
                                    var configManager = new ConfigManager();
                                    if (!configManager.ClearIMConfig())
                                    {
                                        rc = ReturnCode.ActionFailed;
                                    }
                                }
                                catch (Exception exc)
                                {
                                    rc = ReturnCode.ReportEx;
                                    TraceLogger.LogExceptionAsError("Failed to clear Installation Manager configuration.", exc);
                                }
                                if (rc == ReturnCode.Success)
                                {
                                    outout = "Clearing Installation Manager configuration succeeded.";
                                }
                                else
                                {
                                    outout = "Clearing Installation Manager configuration failed.";
                                }
                                ConsoleWriter.WriteConsole(outout);
                            }
                            break;

                        // Copies the trace log to the path in parser.Log. A failed copy is only
                        // logged and rc stays Success, so the tool still exits with 0.
                        case CommandLineParser.ActionId.LogFile:
                            if (!TraceLogger.SaveLogAs(parser.Log))
                            {
                                TraceLogger.LogInfo("failed to copy log file");
                            }
                            break;
                        // The version and the two help actions only print text and leave rc at
                        // Success.
                        case CommandLineParser.ActionId.Version:
                            ConsoleWriter.WriteVersion();
                            break;
                        case CommandLineParser.ActionId.Help:
                            ConsoleWriter.WriteUsage();
                            break;
                        case CommandLineParser.ActionId.HelpLicB:
                            ConsoleWriter.WriteUsageLicB();
                            break;
                        // Reached for any parsed action with no case here; it counts as a syntax
                        // error with exit code 1, and the general usage text follows the marker
                        // line.
                        default:
                            rc = ReturnCode.CommandLineSyntax;
                            ConsoleWriter.WriteConsole("SYNTAX ERROR -->");
                            ConsoleWriter.WriteUsage();
                            break;
                    }
                }
            }
            catch (Exception exc)
            {
                // Catches anything thrown outside the per-action handlers; rc becomes 5 whatever
                // value it held before.
                TraceLogger.LogExceptionAsError("IMConfigManager: internal error.", exc);
                rc = ReturnCode.MainEx;
            }

            // Formatting the enum writes its name, for example 'ActionFailed', while the return
            // below gives the shell the number, for example 2.
            TraceLogger.LogInfo(string.Format("Shell return value: {0}", rc));
            TraceLogger.LogInfo("IMConfigManager: end.");
            return (int)rc;
        }
    }
}
