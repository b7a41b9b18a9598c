/*
 * Appends timestamped INFO and ERROR lines to a per-day log file under the user's application data
 * folder. The static constructor creates the folder and fixes the file path once, named from the
 * date when the class is first used, so a process that runs past midnight keeps writing to the
 * earlier day's file. Both methods receive the caller's member, line and file through
 * compiler-filled attributes, build one line, and append it under a shared lock. Every failure,
 * during setup or while writing, is swallowed.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;

namespace QuaroDor._01_Classes
{
    #region Application Logger
    public static class AppLogger
    {
        /// <summary>
        /// Stays empty if the static constructor fails; appends to an empty path then throw, are
        /// caught, and nothing is written.
        /// </summary>
        private static readonly string LogFilePath = string.Empty;
        /// <summary>
        /// Shared by Log and LogError so that appends to the same file never interleave.
        /// </summary>
        private static readonly Lock LogLock = new();

        static AppLogger()
        {
            try
            {
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Vendor Apps",
                    "QuaroDor",
                    "Logs");

                Directory.CreateDirectory(logDir);

                // The MMM part uses the current culture, so month abbreviations follow the user's
                // locale.
                var fileName = $"{DateTime.Today:dd-MMM-yy}.log";
                LogFilePath = Path.Combine(logDir, fileName);
            }
            catch { /* ignore on logger init failure */ }
        }

        public static void Log(string message,
                               [CallerMemberName] string memberName = "",
                               [CallerLineNumber] int lineNumber = 0,
                               [CallerFilePath] string filePath = "")
        {
            try
            {
                // Keeps only the caller's file name, dropping the directory part of the path.
                var fileName = Path.GetFileName(filePath);
                var line = $"{DateTime.Now:dd-MMM-yy HH:mm:ss} | INFO | {message} | File: {fileName} | Method: {memberName} | Line: {lineNumber}";
                lock (LogLock)
                {
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            catch { /* ignore */ }
        }

        public static void LogError(string message, Exception ex,
                                    [CallerMemberName] string memberName = "",
                                    [CallerLineNumber] int lineNumber = 0,
                                    [CallerFilePath] string filePath = "")
        {
            try
            {
                var fileName = Path.GetFileName(filePath);
                // Interpolating ex uses its ToString, which includes the exception type, message
                // and stack trace.
                var line = $"{DateTime.Now:dd-MMM-yy HH:mm:ss} | ERROR | {message} | File: {fileName} | Method: {memberName} | Line: {lineNumber} | Exception: {ex}";
                lock (LogLock)
                {
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            catch { /* ignore */ }
        }
    }
    #endregion
}
