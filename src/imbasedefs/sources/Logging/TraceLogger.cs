using System;
using System.IO;

namespace torneTec.SessionManagerGUI.Logging
{
    /// <summary>
    /// The program's log: one file in the temp folder, appended to by every run.
    /// </summary>
    internal static class TraceLogger
    {
        #region Internal Methods

        /// <summary>
        /// Logs an information.
        /// </summary>
        internal static void LogInfo(string text)
        {
            Write("INFO", text);
        }

        /// <summary>
        /// Logs an error.
        /// </summary>
        internal static void LogError(string text)
        {
            Write("ERROR", text);
        }

        /// <summary>
        /// Logs an error with the text of the exception.
        /// </summary>
        internal static void LogExceptionAsError(string text, Exception exc)
        {
            Write("ERROR", string.Format("{0} {1}", text, exc));
        }

        /// <summary>
        /// Copies the log file to the given path.
        /// </summary>
        /// <returns>'true' if successful, else 'false'.</returns>
        internal static bool SaveLogAs(string path)
        {
            bool success = false;
            try
            {
                File.Copy(LogFilePath, path, true);
                success = true;
            }
            catch (Exception exc)
            {
                LogExceptionAsError(string.Format("Failed to copy the log file to '{0}'.", path), exc);
            }
            return success;
        }

        private static void Write(string level, string text)
        {
            try
            {
                File.AppendAllText(LogFilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}: {2}{3}", DateTime.Now, level, text, Environment.NewLine));
            }
            catch (Exception)
            {
                // logging never throws
            }
        }
        #endregion Internal Methods

        #region Internal Properties

        private static string LogFilePath
        {
            get
            {
                return Path.Combine(Path.GetTempPath(), "IMConfigManager.log");
            }
        }
        #endregion Internal Properties
    }
}
