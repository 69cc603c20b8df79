/*
 * Holds the browser-launch settings and saves them as key=value lines in config.ini: which of two
 * browsers to open, the start URL for each, a report recipient and a report interval.
 * ConfigDirectory is the per-user folder under local application data, and every other settings
 * and log file in the program is placed there. Load starts from built-in defaults and overrides
 * them from the file. It then passes both URLs through UrlTools, so only absolute http or https
 * addresses reach the object, and anything else falls back to a default. The constructor clamps
 * the interval, and Save writes every key back.
 */
using System;
using System.IO;
using System.Text;

namespace AbridorNavegadores {
    internal sealed class AppConfig {
        public static readonly string ConfigDirectory =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData
                ),
                "AbridorNavegadores"
            );

        public static readonly string ConfigPath =
            Path.Combine(ConfigDirectory, "config.ini");

        public string EdgeUrl { get; private set; }
        public string ChromeUrl { get; private set; }
        public bool OpenEdge { get; private set; }
        public bool OpenChrome { get; private set; }
        public string Recipient { get; private set; }
        public int ReportIntervalMinutes { get; private set; }

        /// <summary>
        /// After construction Recipient is never null. An interval of zero or less becomes 60, and
        /// larger values are capped at 35791, so 100000 is stored as 35791.
        /// </summary>
        public AppConfig(
            string edgeUrl,
            string chromeUrl,
            bool openEdge,
            bool openChrome,
            string recipient = "",
            int reportIntervalMinutes = 60
        ) {
            EdgeUrl = edgeUrl;
            ChromeUrl = chromeUrl;
            OpenEdge = openEdge;
            OpenChrome = openChrome;
            Recipient = recipient ?? string.Empty;
            ReportIntervalMinutes = reportIntervalMinutes <= 0
                ? 60
                : Math.Min(35791, reportIntervalMinutes);
        }

        public static AppConfig Load() {
            string edgeUrl = "https://www.msn.com/es-es";
            string chromeUrl = "https://www.etoro.com/home";
            bool openEdge = true;
            bool openChrome = true;
            string recipient = string.Empty;
            int reportIntervalMinutes = 60;

            try {
                if (File.Exists(ConfigPath)) {
                    foreach (string line in File.ReadAllLines(
                                 ConfigPath,
                                 Encoding.UTF8
                             )) {
                        int separator = line.IndexOf('=');
                        if (separator <= 0) {
                            continue;
                        }

                        // Keys and values are trimmed and keys are compared ignoring case, so "
                        // openedge = False " sets openEdge to false. Unknown keys are ignored, and
                        // a repeated key keeps its last value.
                        string key = line.Substring(0, separator).Trim();
                        string value = line.Substring(separator + 1).Trim();
                        if (key.Equals(
                                "EdgeUrl",
                                StringComparison.OrdinalIgnoreCase
                            )) {
                            edgeUrl = value;
                        }
                        else if (key.Equals(
                                     "ChromeUrl",
                                     StringComparison.OrdinalIgnoreCase
                                 )) {
                            chromeUrl = value;
                        }
                        else if (key.Equals(
                                     "OpenEdge",
                                     StringComparison.OrdinalIgnoreCase
                                 )) {
                            bool parsed;
                            // An unparsable value keeps the default true.
                            if (bool.TryParse(value, out parsed)) {
                                openEdge = parsed;
                            }
                        }
                        else if (key.Equals(
                                     "OpenChrome",
                                     StringComparison.OrdinalIgnoreCase
                                 )) {
                            bool parsed;
                            if (bool.TryParse(value, out parsed)) {
                                openChrome = parsed;
                            }
                        }
                        else if (key.Equals(
                                     "Recipient",
                                     StringComparison.OrdinalIgnoreCase
                                 )) {
                            recipient = value;
                        }
                        else if (key.Equals(
                                     "ReportIntervalMinutes",
                                     StringComparison.OrdinalIgnoreCase
                                 )) {
                            int parsed;
                            // Only a positive integer replaces the default 60; a 0 or non-numeric
                            // text leaves it unchanged.
                            if (int.TryParse(value, out parsed) &&
                                parsed > 0) {
                                reportIntervalMinutes =
                                    Math.Min(35791, parsed);
                            }
                        }
                    }
                }
            }
            catch {
            }

            // Normalization runs even when the file was missing or reading failed, so the URLs are
            // checked in every case. An empty value takes the fallback, and an unparsable or
            // non-http(s) value is replaced by that same default.
            string normalized;
            if (!UrlTools.TryNormalize(
                    edgeUrl,
                    "https://www.msn.com/es-es",
                    out normalized)) {
                normalized = "https://www.msn.com/es-es";
            }
            edgeUrl = normalized;

            if (!UrlTools.TryNormalize(
                    chromeUrl,
                    "https://www.etoro.com/home",
                    out normalized)) {
                normalized = "https://www.etoro.com/home";
            }
            chromeUrl = normalized;

            return new AppConfig(
                edgeUrl,
                chromeUrl,
                openEdge,
                openChrome,
                recipient,
                reportIntervalMinutes
            );
        }

        public void Save() {
            Directory.CreateDirectory(ConfigDirectory);
            // Line breaks are removed from Recipient so it cannot spill onto a new line that Load
            // would read as another key.
            string[] lines = {
                "EdgeUrl=" + EdgeUrl,
                "ChromeUrl=" + ChromeUrl,
                "OpenEdge=" + OpenEdge,
                "OpenChrome=" + OpenChrome,
                "Recipient=" + Recipient.Replace("\r", string.Empty)
                    .Replace("\n", string.Empty),
                "ReportIntervalMinutes=" + ReportIntervalMinutes
            };
            File.WriteAllLines(ConfigPath, lines, new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Checks a URL string and returns it in canonical absolute form.
    /// </summary>
    internal static class UrlTools {
        /// <summary>
        /// Trims the input and substitutes fallback when it is empty. The value is accepted only if
        /// Uri parses it as absolute with an http or https scheme; otherwise normalized is null and
        /// the result is false. The fallback is checked the same way, so a bad fallback also fails.
        /// </summary>
        public static bool TryNormalize(
            string value,
            string fallback,
            out string normalized
        ) {
            value = (value ?? string.Empty).Trim();
            if (value.Length == 0) {
                value = fallback;
            }

            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
                (uri.Scheme != Uri.UriSchemeHttp &&
                 uri.Scheme != Uri.UriSchemeHttps)) {
                normalized = null;
                return false;
            }

            normalized = uri.AbsoluteUri;
            // A bare root address loses its trailing slash: a host with "/" as path and no query
            // or fragment comes back as scheme and host only. Any other path, a query or a
            // fragment leaves AbsoluteUri unchanged.
            if (uri.AbsolutePath == "/" &&
                string.IsNullOrEmpty(uri.Query) &&
                string.IsNullOrEmpty(uri.Fragment)) {
                normalized = normalized.TrimEnd('/');
            }
            return true;
        }
    }
}
