/*
 * The application's logger: null until the start sets it, so callers write through Log?.
 */
using System;
using System.Globalization;
using System.IO;

namespace MelsaRa.Shared.Lib.Base.Logging
{
    public static class Internals
    {
        public static Logger? Log { get; set; }
    }

    /// <summary>
    /// Appends one time-stamped line per entry to a log file.
    /// </summary>
    public class Logger
    {
        private readonly object fileLock = new object();

        public Logger(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }

        public void Debug(string message) => Write("DEBUG", message);

        public void Error(string message, Exception exception) => Write("ERROR", $"{message}: {exception}");

        private void Write(string level, string message)
        {
            try
            {
                lock (fileLock)
                {
                    File.AppendAllText(FilePath, string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, level, message, Environment.NewLine));
                }
            }
            catch
            {
                // logging must never stop the program
            }
        }
    }
}
