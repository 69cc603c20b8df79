/*
 * Drives the settings window through its controls in xUnit tests: each test opens a shown
 * MainForm, sets controls directly and clicks buttons with PerformClick. Saving writes the config
 * file and a schedule file in the settings folder, and a fresh window must read the same values
 * back. Invalid input must raise exactly one message box and leave no files behind. Language and
 * dark-mode switches are checked both on screen and through AgentSettings.Load(). The last test
 * starts a run, follows the status list and activity log, stops it, then restarts and closes the
 * window to see the run end.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The tests share the settings folder and the display, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AbridorNavegadores.Tests {
    public class MainFormTests {
        private static readonly string ConfigPath = AppConfig.ConfigPath;
        /// <summary>
        /// The schedule file sits beside the config file in AppConfig.ConfigDirectory, and tests
        /// read it directly to check the saved recipient.
        /// </summary>
        private static readonly string SchedulePath =
            Path.Combine(AppConfig.ConfigDirectory, "programacion.ini");

        private static MainForm OpenWindow() {
            MainForm form = new MainForm();
            // Show raises the form's Load event, so any load-time setup runs before a test reads
            // or sets controls; callers dispose the form with using.
            form.Show();
            return form;
        }

        /// <summary>
        /// Puts every input into a known state, with only openChrome ticked, a fixed start, a later
        /// end and an interval of 25. Only edgeUrl and recipient vary, so a test can feed a valid
        /// or an invalid value for either.
        /// </summary>
        private static void Fill(MainForm form, string edgeUrl, string recipient) {
            form.edgeUrl.Text = edgeUrl;
            form.chromeUrl.Text = "https://chrome.example.com/inicio";
            form.openEdge.Checked = false;
            form.openChrome.Checked = true;
            form.start.Value = new DateTime(2030, 5, 6, 7, 8, 0);
            form.end.Value = new DateTime(2030, 5, 6, 9, 10, 0);
            form.end.Checked = true;
            form.interval.Value = 25;
            form.recipient.Text = recipient;
        }

        /// <summary>
        /// Clicks the button and closes the message box that the click opens, if any; returns the
        /// number of message boxes closed.
        /// </summary>
        private static int ClickAnsweringMessages(Button button) {
            int messages = 0;
            // A WinForms Timer ticks through this thread's message loop, which a modal message box
            // keeps pumping, so the tick can close the box while PerformClick is still blocked
            // inside the click handler.
            using (Timer answer = new Timer { Interval = 200 }) {
                answer.Tick += delegate {
                    // The open forms are copied to a list first because closing one changes
                    // Application.OpenForms; the main window is skipped, so a click that shows
                    // nothing returns 0.
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList()) {
                        if (!(open is MainForm)) {
                            messages++;
                            open.Close();
                        }
                    }
                };
                answer.Start();
                button.PerformClick();
            }
            return messages;
        }

        /// <summary>
        /// Polls every 50 ms and pumps messages with DoEvents, so work queued to the UI thread can
        /// run meanwhile; after the time limit the final assert fails the test if the condition
        /// still does not hold.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int seconds) {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds) {
                Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        [Fact]
        public void SaveWritesBothFilesAndANewWindowShowsTheSameValues() {
            using (MainForm form = OpenWindow()) {
                Fill(form, "https://edge.example.com/portada", "jefe@example.com");
                // No message box means the input passed validation and the save went through.
                Assert.Equal(0, ClickAnsweringMessages(form.saveButton));
            }
            Assert.True(File.Exists(ConfigPath));
            Assert.Contains("Recipient=jefe@example.com", File.ReadAllLines(SchedulePath));

            using (MainForm form = OpenWindow()) {
                Assert.Equal("https://edge.example.com/portada", form.edgeUrl.Text);
                Assert.Equal("https://chrome.example.com/inicio", form.chromeUrl.Text);
                Assert.False(form.openEdge.Checked);
                Assert.True(form.openChrome.Checked);
                Assert.Equal(new DateTime(2030, 5, 6, 7, 8, 0), form.start.Value);
                Assert.True(form.end.Checked);
                Assert.Equal(new DateTime(2030, 5, 6, 9, 10, 0), form.end.Value);
                Assert.Equal(25, form.interval.Value);
                Assert.Equal("jefe@example.com", form.recipient.Text);
            }
        }

        [Fact]
        public void BadUrlOrImplausibleRecipientIsRefusedAndNothingIsWritten() {
            // Deleting both files first lets the final asserts prove that this test wrote nothing,
            // whatever earlier tests saved.
            File.Delete(ConfigPath);
            File.Delete(SchedulePath);
            using (MainForm form = OpenWindow()) {
                Fill(form, "ftp://edge.example.com", "jefe@example.com");
                // The ftp scheme is refused with one message box.
                Assert.Equal(1, ClickAnsweringMessages(form.saveButton));
                Fill(form, "https://edge.example.com", "jefe@example");
                Assert.Equal(1, ClickAnsweringMessages(form.saveButton));
                // Start validates the same fields and also shows exactly one box for the bad
                // recipient.
                Assert.Equal(1, ClickAnsweringMessages(form.startButton));
            }
            Assert.False(File.Exists(ConfigPath));
            Assert.False(File.Exists(SchedulePath));
        }

        [Fact]
        public void EnglishChangesTheWindowsTextsAndIsSaved() {
            using (MainForm form = OpenWindow()) {
                // Index 1 is English and 0 Spanish; the change applies and is saved at once, with
                // no Save click.
                form.language.SelectedIndex = 1;
                Assert.Equal("Browser Opener", form.Text);
                Assert.Equal("Save", form.saveButton.Text);
                Assert.Equal("Open Edge", form.openEdge.Text);
                Assert.Equal(1, AgentSettings.Load().Language);
                form.language.SelectedIndex = 0;
                Assert.Equal("Guardar", form.saveButton.Text);
            }
        }

        [Fact]
        public void DarkModeChangesTheColoursAndBack() {
            using (MainForm form = OpenWindow()) {
                // Captured before switching, so the return to light mode is checked against the
                // control's own default colour.
                Color normal = form.recipient.BackColor;
                form.darkMode.Checked = true;
                Assert.Equal(Color.FromArgb(32, 32, 32), form.BackColor);
                Assert.Equal(Color.FromArgb(32, 32, 32), form.recipient.BackColor);
                Assert.True(AgentSettings.Load().DarkMode);
                form.darkMode.Checked = false;
                Assert.Equal(SystemColors.Control, form.BackColor);
                Assert.Equal(normal, form.recipient.BackColor);
            }
        }

        [Fact]
        public void StartRunsTheScheduleUntilStopOrClose() {
            using (MainForm form = OpenWindow()) {
                Fill(form, "https://edge.example.com", "jefe@example.com");
                form.startButton.PerformClick();
                // Start disables itself at once, while status lines arrive later, hence the wait.
                Assert.False(form.startButton.Enabled);
                WaitFor(() => form.statusList.Items.Count > 0, 5);
                Assert.StartsWith("Esperando hasta", (string)form.statusList.Items[0]);
                Assert.Contains("Esperando hasta", File.ReadAllText(ActivityLog.FilePath));

                form.stopButton.PerformClick();
                WaitFor(() => form.startButton.Enabled && !form.stopButton.Enabled, 5);

                // Restarting and then closing the window checks that Close alone ends the run, as
                // seen through run.IsRunning.
                form.startButton.PerformClick();
                form.Close();
                WaitFor(() => !form.run.IsRunning, 5);
            }
        }
    }
}
