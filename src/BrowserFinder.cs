/*
 * Locates the Edge and Chrome executables and starts one of them with a URL. Each finder checks
 * the App Paths registry entries first, then fixed install folders, and returns null when nothing
 * matching exists on disk. BrowserLauncher turns a found path, or null, into a short Spanish
 * status message instead of throwing.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace AbridorNavegadores {
    internal static class BrowserFinder {
        public static string FindEdge() {
            string executable = FindFromRegistry("msedge.exe");
            if (executable == null) {
                // Edge is looked for in the 32-bit Program Files folder before the 64-bit one.
                // Chrome below checks the 64-bit folder, then the 32-bit folder, then the per-user
                // local application data folder.
                executable = FirstExisting(
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.ProgramFilesX86
                        ),
                        "Microsoft",
                        "Edge",
                        "Application",
                        "msedge.exe"
                    ),
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.ProgramFiles
                        ),
                        "Microsoft",
                        "Edge",
                        "Application",
                        "msedge.exe"
                    )
                );
            }
            return executable;
        }

        public static string FindChrome() {
            string executable = FindFromRegistry("chrome.exe");
            if (executable == null) {
                executable = FirstExisting(
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.ProgramFiles
                        ),
                        "Google",
                        "Chrome",
                        "Application",
                        "chrome.exe"
                    ),
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.ProgramFilesX86
                        ),
                        "Google",
                        "Chrome",
                        "Application",
                        "chrome.exe"
                    ),
                    Path.Combine(
                        Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData
                        ),
                        "Google",
                        "Chrome",
                        "Application",
                        "chrome.exe"
                    )
                );
            }
            return executable;
        }

        /// <summary>
        /// Reads the default value of App Paths\&lt;executable&gt; in the current-user hive, then
        /// the local-machine hive, each through the 64-bit view and then the 32-bit view. It
        /// returns the first value that names an existing file. An error on one hive or view is
        /// swallowed so the next combination is still tried; null means none matched.
        /// </summary>
        private static string FindFromRegistry(string executable) {
            string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" +
                executable;
            RegistryView[] views = {
                RegistryView.Registry64,
                RegistryView.Registry32
            };
            RegistryHive[] hives = {
                RegistryHive.CurrentUser,
                RegistryHive.LocalMachine
            };

            foreach (RegistryHive hive in hives) {
                foreach (RegistryView view in views) {
                    try {
                        using (RegistryKey baseKey =
                                   RegistryKey.OpenBaseKey(hive, view))
                        using (RegistryKey key =
                                   baseKey.OpenSubKey(keyPath)) {
                            // A missing key gives null rather than an exception. The default value
                            // is read by passing null as the name, and a non-string value counts
                            // as absent.
                            string path = key == null
                                ? null
                                : key.GetValue(null) as string;
                            if (!string.IsNullOrEmpty(path) &&
                                File.Exists(path)) {
                                return path;
                            }
                        }
                    }
                    catch {
                    }
                }
            }
            return null;
        }

        private static string FirstExisting(params string[] candidates) {
            foreach (string candidate in candidates) {
                // Candidates are checked in argument order, so the first one listed wins when
                // several are installed.
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate)) {
                    return candidate;
                }
            }
            return null;
        }
    }

    internal static class BrowserLauncher {
        public static string Launch(
            string displayName,
            string executable,
            string url
        ) {
            // A null or empty path is reported as not installed, and no launch is attempted.
            if (string.IsNullOrEmpty(executable)) {
                return displayName + ": no esta instalado.";
            }

            try {
                // Double quotes are removed from the URL so it stays a single quoted argument
                // after --new-window.
                System.Diagnostics.ProcessStartInfo startInfo =
                    new System.Diagnostics.ProcessStartInfo {
                        FileName = executable,
                        Arguments = "--new-window \"" +
                            url.Replace("\"", string.Empty) +
                            "\"",
                        UseShellExecute = true
                    };
                System.Diagnostics.Process process =
                    System.Diagnostics.Process.Start(startInfo);
                // Only the process handle is released; the started browser keeps running.
                if (process != null) {
                    process.Dispose();
                }
                return displayName + ": abierto correctamente.";
            }
            catch (Exception exception) {
                // Any start failure becomes a message carrying the exception text, so callers
                // never receive an exception.
                return displayName + ": no se pudo abrir (" +
                    exception.Message + ").";
            }
        }
    }
}
