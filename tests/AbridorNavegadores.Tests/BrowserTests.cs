/*
 * Tests browser launching by registering the program in stubs/browser as msedge.exe and chrome.exe
 * under the current user's App Paths, with BROWSER_STANDIN_LOG pointing at browsers.log, from
 * which launch arguments are read. One test clicks Open with both browsers unregistered, then
 * registered, and checks the status lines and logs. The other runs a schedule through
 * SchedulerTests and checks that each browser gets its own user-data-dir under Sesiones and that
 * none is left running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace AbridorNavegadores.Tests {
    public class BrowserTests {
        /// <summary>
        /// Goes five levels up from the test output folder to reach the repository's stubs folder.
        /// </summary>
        private static readonly string StandIn = Path.GetFullPath(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/browser")
        );
        private static readonly string Log = Path.Combine(AppConfig.ConfigDirectory, "browsers.log");

        /// <summary>
        /// Registers the browser stand-in as msedge.exe and chrome.exe in the (test's own) per-user
        /// registry, or removes both.
        /// </summary>
        private static void Register(bool register) {
            Environment.SetEnvironmentVariable("BROWSER_STANDIN_LOG", Log);
            // Deleting the log first makes the line counts reflect only this test's launches.
            File.Delete(Log);
            foreach (string executable in new[] { "msedge.exe", "chrome.exe" }) {
                string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + executable;
                // Passing false means no exception when the key is absent, so clearing works even
                // when nothing is registered.
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                if (register) {
                    using (RegistryKey created = Registry.CurrentUser.CreateSubKey(key)) {
                        // The empty name sets the key's default value, which App Paths reads as
                        // the executable's path.
                        created.SetValue(string.Empty, StandIn);
                    }
                }
            }
        }

        private static List<Process> StandInsWith(string argument) {
            return Process.GetProcesses().Where(process => {
                try {
                    // /proc/<pid>/cmdline separates arguments with NUL characters, so only a
                    // search text without spaces, such as example.com/abrir, is matched reliably.
                    // A process that exits mid-read throws IOException and is skipped.
                    return File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains(argument);
                }
                catch (IOException) {
                    return false;
                }
            }).ToList();
        }

        [Fact]
        public void OpenBrowsersLaunchesEachTickedBrowserOrSaysItIsMissing() {
            using (MainForm form = new MainForm()) {
                form.Show();
                form.edgeUrl.Text = "https://edge.example.com/abrir";
                form.chromeUrl.Text = "https://chrome.example.com/abrir";
                form.openEdge.Checked = true;
                form.openChrome.Checked = true;

                // Unregistered first, then registered, so the expected lines are two missing
                // browsers followed by two opened ones.
                Register(false);
                form.openButton.PerformClick();
                Register(true);
                form.openButton.PerformClick();

                Assert.Equal(
                    new[] {
                        "Edge: no esta instalado.", "Chrome: no esta instalado.",
                        "Edge: abierto correctamente.", "Chrome: abierto correctamente."
                    },
                    form.statusList.Items.Cast<string>()
                );
            }
            // Launches finish on their own processes, so the test waits until both have written
            // their line.
            MainFormTests.WaitFor(
                () => File.Exists(Log) && File.ReadAllLines(Log).Length == 2,
                10
            );
            Assert.Contains("--new-window https://edge.example.com/abrir", File.ReadAllLines(Log));
            Assert.Contains("--new-window https://chrome.example.com/abrir", File.ReadAllLines(Log));
            Assert.Contains("Chrome: abierto correctamente.", File.ReadAllText(ActivityLog.FilePath));
            // Kills the launched processes so later tests do not find them.
            foreach (Process process in StandInsWith("example.com/abrir")) {
                process.Kill();
            }
        }

        [Fact]
        public void ARunOpensEachBrowserInItsOwnProfileAndClosesItAtEnd() {
            Register(true);
            SchedulerTests.Mailbox("ana@example.com");
            List<string> lines = SchedulerTests.Run(
                new AppConfig("https://edge.example.com/run", "https://chrome.example.com/run", true, true),
                4,
                "Enviando"
            );

            Assert.Contains(lines, line => line.StartsWith("Enviando"));
            string sessions = Path.Combine(AppConfig.ConfigDirectory, "Sesiones");
            string[] log = File.ReadAllLines(Log);
            Assert.Contains(
                "--new-window --user-data-dir=" + Path.Combine(sessions, "Edge") +
                " https://edge.example.com/run",
                log
            );
            Assert.Contains(
                "--new-window --user-data-dir=" + Path.Combine(sessions, "Chrome") +
                " https://chrome.example.com/run",
                log
            );
            // No process with the run's URL remains, showing that the run closed both browsers
            // when it ended.
            Assert.Empty(StandInsWith("example.com/run"));
        }
    }
}
