/*
 * Keeps three per-user settings in a key=value file in the shared configuration directory: a
 * language index, a dark-mode flag and an optional shutdown time. Load returns defaults for a
 * missing or unreadable file. Save rewrites the whole file and lets I/O errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AbridorNavegadores {
    internal sealed class AgentSettings {
        private static readonly string FilePath =
            Path.Combine(AppConfig.ConfigDirectory, "agente.ini");

        public int Language { get; set; }
        public bool DarkMode { get; set; }
        public DateTime? ShutdownAt { get; set; }

        public static AgentSettings Load() {
            AgentSettings settings = new AgentSettings();
            try {
                if (!File.Exists(FilePath)) {
                    return settings;
                }

                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                    int separator = line.IndexOf('=');
                    // Lines without '=', or that start with it, are skipped. Keys are matched
                    // exactly, with no trimming or case folding, and a repeated key keeps its last
                    // value.
                    if (separator <= 0) {
                        continue;
                    }

                    string key = line.Substring(0, separator);
                    string value = line.Substring(separator + 1);

                    int language;
                    bool darkMode;
                    DateTime shutdownAt;
                    if (key == "Language" &&
                        int.TryParse(value, out language)) {
                        // Clamped to 0..4, so a stored 7 loads as 4 and -2 loads as 0.
                        settings.Language = Math.Max(0, Math.Min(4, language));
                    }
                    else if (key == "DarkMode" &&
                             bool.TryParse(value, out darkMode)) {
                        settings.DarkMode = darkMode;
                    }
                    else if (key == "ShutdownAt" &&
                             DateTime.TryParse(
                                 value,
                                 null,
                                 DateTimeStyles.RoundtripKind,
                                 out shutdownAt)) {
                        settings.ShutdownAt = shutdownAt;
                    }
                }
            }
            catch {
            }
            // If an exception happens part-way, the values parsed before it are kept.
            return settings;
        }

        public void Save() {
            Directory.CreateDirectory(AppConfig.ConfigDirectory);
            List<string> lines = new List<string> {
                "Language=" + Language,
                "DarkMode=" + DarkMode
            };
            // ShutdownAt is written only when set, in round-trip "o" form, which Load parses with
            // RoundtripKind so its DateTimeKind is kept.
            if (ShutdownAt.HasValue) {
                lines.Add(
                    "ShutdownAt=" +
                    ShutdownAt.Value.ToString("o")
                );
            }
            File.WriteAllLines(
                FilePath,
                lines.ToArray(),
                new UTF8Encoding(false)
            );
        }
    }
}
