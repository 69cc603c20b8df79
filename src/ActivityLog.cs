/*
 * Appends a timestamped line to a log file in the shared configuration directory, creating the
 * directory first and dropping the message silently if anything fails.
 */
using System;
using System.IO;
using System.Text;

namespace AbridorNavegadores {
    internal static class ActivityLog {
        public static readonly string FilePath =
            Path.Combine(AppConfig.ConfigDirectory, "actividad.log");

        public static void Write(string message) {
            try {
                Directory.CreateDirectory(AppConfig.ConfigDirectory);
                // Each entry is local time, " | " and the message, written as UTF-8 without a
                // byte-order mark.
                File.AppendAllText(
                    FilePath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                    " | " + message + Environment.NewLine,
                    new UTF8Encoding(false)
                );
            }
            catch {
            }
        }
    }
}
