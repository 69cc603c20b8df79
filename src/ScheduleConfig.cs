/*
 * Runs a timed session. It waits until a scheduled start, opens the configured browsers and an
 * OutlookReporter, and asks the reporter for a report at a fixed interval. At the end time it
 * closes the browsers, has a final report sent and then closes the reporter. ScheduleConfig reads
 * start, end, interval and recipient from programacion.ini, SchedulerController drives the session
 * on one background thread, and ManagedBrowsers launches each browser with its own profile folder
 * and remembers the processes it started. EmailTools offers a loose check of a recipient's form.
 */
using System;
using System.IO;
using System.Text;

namespace AbridorNavegadores {
    internal sealed class ScheduleConfig {
        private static readonly string FilePath =
            Path.Combine(AppConfig.ConfigDirectory, "programacion.ini");

        public DateTime Start { get; private set; }
        public DateTime? End { get; private set; }
        public int ReportEveryMinutes { get; private set; }
        public string Recipient { get; private set; }

        public ScheduleConfig(
            DateTime start,
            DateTime? end,
            int reportEveryMinutes,
            string recipient
        ) {
            Start = start;
            End = end;
            ReportEveryMinutes = reportEveryMinutes;
            Recipient = recipient ?? string.Empty;
        }

        /// <summary>
        /// Defaults are a start one minute from now, no end, a 15-minute interval and an empty
        /// recipient. Each one is replaced only by a line that parses, and a read error keeps
        /// whatever was parsed so far.
        /// </summary>
        public static ScheduleConfig Load() {
            DateTime start = DateTime.Now.AddMinutes(1);
            DateTime? end = null;
            int interval = 15;
            string recipient = string.Empty;

            try {
                if (File.Exists(FilePath)) {
                    foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                        int separator = line.IndexOf('=');
                        if (separator <= 0) {
                            continue;
                        }
                        // Keys are matched exactly, and neither keys nor values are trimmed,
                        // unlike AppConfig.Load.
                        string key = line.Substring(0, separator);
                        string value = line.Substring(separator + 1);
                        DateTime parsed;
                        // Dates are parsed with the invariant culture and RoundtripKind, which
                        // matches the "o" format Save writes, so a local or UTC kind survives the
                        // round trip.
                        if (key == "Start" && DateTime.TryParse(
                                value,
                                System.Globalization.CultureInfo.InvariantCulture,
                                System.Globalization.DateTimeStyles.RoundtripKind,
                                out parsed)) {
                            start = parsed;
                        }
                        else if (key == "End" && DateTime.TryParse(
                                     value,
                                     System.Globalization.CultureInfo.InvariantCulture,
                                     System.Globalization.DateTimeStyles.RoundtripKind,
                                     out parsed)) {
                            end = parsed;
                        }
                        else if (key == "Interval") {
                            int parsedInt;
                            // Interval is clamped to 1..1440 minutes, so 0 loads as 1 and 2000
                            // loads as 1440. Text that is not an integer keeps 15.
                            if (int.TryParse(value, out parsedInt))
                                interval = Math.Max(
                                    1,
                                    Math.Min(1440, parsedInt)
                                );
                        }
                        else if (key == "Recipient") {
                            recipient = value;
                        }
                    }
                }
            }
            catch {
            }
            return new ScheduleConfig(start, end, interval, recipient);
        }

        /// <summary>
        /// Rewrites the whole file. End is left out when unset, and Load reads that back as no end.
        /// </summary>
        public void Save() {
            Directory.CreateDirectory(AppConfig.ConfigDirectory);
            System.Collections.Generic.List<string> lines =
                new System.Collections.Generic.List<string>();
            lines.Add("Start=" + Start.ToString(
                "o",
                System.Globalization.CultureInfo.InvariantCulture
            ));
            if (End.HasValue) {
                lines.Add("End=" + End.Value.ToString(
                    "o",
                    System.Globalization.CultureInfo.InvariantCulture
                ));
            }
            lines.Add("Interval=" + ReportEveryMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // CR and LF are stripped so the recipient cannot break into extra lines that Load
            // would parse as keys.
            lines.Add("Recipient=" + Recipient.Replace("\r", string.Empty).Replace("\n", string.Empty));
            File.WriteAllLines(FilePath, lines.ToArray(), new UTF8Encoding(false));
        }
    }

    internal static class EmailTools {
        /// <summary>
        /// A loose shape check: exactly one '@', not in first position, with at least three
        /// characters after it, and a '.' after the '@' but not directly next to it. For example, a
        /// six-character value with '@' at index 1 and '.' at index 3 passes; moving the '.' to
        /// index 2 fails.
        /// </summary>
        public static bool IsPlausible(string email) {
            if (string.IsNullOrWhiteSpace(email)) {
                return false;
            }
            email = email.Trim();
            int at = email.IndexOf('@');
            return at > 0 &&
                at == email.LastIndexOf('@') &&
                at < email.Length - 3 &&
                email.IndexOf('.', at) > at + 1;
        }
    }

    internal sealed class SchedulerController {
        private readonly AppConfig browserConfig;
        private readonly ScheduleConfig schedule;
        private readonly Action<string> status;
        private readonly Action finished;
        /// <summary>
        /// Manual-reset, so once it is Set every later WaitOne returns true until Run resets it for
        /// the final report.
        /// </summary>
        private readonly System.Threading.ManualResetEvent stop =
            new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Taken by Run while the browsers and reporter are created and opened, and by Stop while
        /// closing them. A stop without a final report therefore waits for opening to finish.
        /// </summary>
        private readonly object opening = new object();
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread and Run reads it on the worker.
        /// </summary>
        private volatile bool sendFinalReport;
        private System.Threading.Thread worker;
        private ManagedBrowsers browsers;
        private OutlookReporter outlook;

        public bool IsRunning { get; private set; }
        public bool IsProcessingMail { get; private set; }

        public SchedulerController(
            AppConfig browserConfig,
            ScheduleConfig schedule,
            Action<string> status,
            Action finished
        ) {
            this.browserConfig = browserConfig;
            this.schedule = schedule;
            this.status = status;
            this.finished = finished;
        }

        public void Start() {
            // IsRunning is set before the thread starts so callers see it at once; Run clears it
            // on every exit.
            IsRunning = true;
            worker = new System.Threading.Thread(Run) { IsBackground = true };
            // SetApartmentState must be called before Start, or it throws.
            worker.SetApartmentState(System.Threading.ApartmentState.STA);
            worker.Start();
        }

        /// <summary>
        /// Signals the worker to stop. When no final report is wanted, the browsers and Outlook are
        /// also closed here, from the caller's thread, once the worker has finished opening them.
        /// </summary>
        public void Stop(bool sendFinalReport) {
            this.sendFinalReport = sendFinalReport;
            stop.Set();
            if (!sendFinalReport) {
                lock (opening) {
                    try { if (browsers != null) browsers.CloseAll(); } catch { }
                    try { if (outlook != null) outlook.Close(); } catch { }
                }
            }
        }

        private void Run() {
            try {
                // Polls once a second until the start time and reposts the status each time. A
                // stop here returns at once, and the finally block still signals completion.
                while (DateTime.Now < schedule.Start) {
                    status("Esperando hasta " +
                        schedule.Start.ToString("g") + ".");
                    if (stop.WaitOne(1000)) {
                        return;
                    }
                }

                lock (opening) {
                    browsers = new ManagedBrowsers();
                    status("Abriendo navegadores y Outlook...");
                    browsers.Open(browserConfig);
                    outlook = new OutlookReporter(schedule.Start);
                    IsProcessingMail = true;
                    try {
                        outlook.OpenAndRefresh();
                    }
                    finally {
                        IsProcessingMail = false;
                    }
                }

                // nextReport starts at now, so the first report is made on the first tick, about
                // one second after opening.
                DateTime nextReport = DateTime.Now;
                string report = null;
                while (!stop.WaitOne(1000)) {
                    DateTime now = DateTime.Now;
                    if (now >= nextReport) {
                        status("Actualizando el informe Word de todas las cuentas de Outlook...");
                        IsProcessingMail = true;
                        try {
                            report = outlook.CreateReport();
                        }
                        finally {
                            IsProcessingMail = false;
                        }
                        // The next report is timed from the tick that began this one, not from
                        // when it finished. With 15 minutes, a report started at 10:00:00
                        // schedules the next for 10:15:00.
                        nextReport = now.AddMinutes(schedule.ReportEveryMinutes);
                        status("Informe actualizado: " + report);
                    }
                    // End is checked after the report, so a tick that is both due and at End still
                    // produces the periodic report before the final one.
                    if (schedule.End.HasValue && now >= schedule.End.Value) {
                        break;
                    }
                }

                // A stop from the user ends the run here, unless it asked for the final report; then
                // the run ends as at End.
                if (stop.WaitOne(0)) {
                    if (!sendFinalReport) {
                        return;
                    }
                    // Clearing the event lets the 30-second wait below run in full unless Stop is
                    // called again.
                    stop.Reset();
                }

                status("Hora de finalizacion alcanzada. Cerrando navegadores...");
                browsers.CloseAll();
                IsProcessingMail = true;
                try {
                    report = outlook.CreateReport();
                    status("Enviando el informe final a " + schedule.Recipient +
                        " desde la cuenta predeterminada...");
                    outlook.SendReport(schedule.Recipient, report);
                }
                finally {
                    IsProcessingMail = false;
                }
                status("Informe enviado. Outlook se cerrara dentro de 30 segundos.");
                // Outlook is given 30 seconds after sending before it closes. A stop during that
                // wait skips this Close, unless it asked for the final report (Stop then closes
                // nothing).
                if (!stop.WaitOne(30000) || sendFinalReport) {
                    outlook.Close();
                }
                status("Proceso finalizado. Navegadores y Outlook cerrados.");
            }
            catch (Exception exception) {
                // A failure is reported through status with its message, and the tracked browsers
                // are closed on a best-effort basis.
                status("Error: " + exception.Message);
                try { if (browsers != null) browsers.CloseAll(); } catch { }
            }
            finally {
                // Runs on every exit, including the early return while waiting and the return
                // after a stop, so finished is called once per run, on the worker thread.
                IsProcessingMail = false;
                IsRunning = false;
                finished();
            }
        }
    }

    /// <summary>
    /// Tracks the browser processes it started, so CloseAll closes only those and not windows the
    /// user already had open.
    /// </summary>
    internal sealed class ManagedBrowsers {
        private readonly System.Collections.Generic.List<
            System.Diagnostics.Process> tracked =
            new System.Collections.Generic.List<
                System.Diagnostics.Process>();

        /// <summary>
        /// Each enabled browser is opened on its own background thread. All threads are started
        /// before any is joined, so the launches overlap, and Open returns only after each one has
        /// finished its wait and tracking.
        /// </summary>
        public void Open(AppConfig config) {
            System.Collections.Generic.List<System.Threading.Thread> threads =
                new System.Collections.Generic.List<System.Threading.Thread>();
            if (config.OpenEdge) {
                threads.Add(new System.Threading.Thread(delegate () {
                    OpenOne("msedge", BrowserFinder.FindEdge(), config.EdgeUrl, "Edge");
                }));
            }
            if (config.OpenChrome) {
                threads.Add(new System.Threading.Thread(delegate () {
                    OpenOne("chrome", BrowserFinder.FindChrome(), config.ChromeUrl, "Chrome");
                }));
            }
            foreach (System.Threading.Thread thread in threads) {
                thread.IsBackground = true;
                thread.Start();
            }
            foreach (System.Threading.Thread thread in threads) {
                thread.Join();
            }
        }

        private void OpenOne(
            string processName,
            string executable,
            string url,
            string profileName) {
            if (string.IsNullOrEmpty(executable)) {
                return;
            }
            // Records the IDs of same-named processes before launching, so the processes that
            // appear afterwards can be told apart as this launch's own.
            System.Collections.Generic.HashSet<int> before =
                new System.Collections.Generic.HashSet<int>();
            foreach (System.Diagnostics.Process process in
                     System.Diagnostics.Process.GetProcessesByName(processName)) {
                try {
                    before.Add(process.Id);
                }
                finally {
                    process.Dispose();
                }
            }
            // Each browser gets its own folder, named Edge or Chrome, under the configuration
            // directory's Sesiones folder. It is passed as --user-data-dir, so the launched
            // browser uses that folder rather than its default profile.
            string profileDirectory = System.IO.Path.Combine(
                AppConfig.ConfigDirectory,
                "Sesiones",
                profileName
            );
            System.IO.Directory.CreateDirectory(profileDirectory);
            System.Diagnostics.Process launcher =
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = executable,
                    Arguments = "--new-window --user-data-dir=\"" +
                        profileDirectory + "\" \"" +
                        url.Replace("\"", string.Empty) + "\"",
                    UseShellExecute = true
                });
            // Waits 1.8 seconds for the browser's processes to appear before the second snapshot;
            // a process started later is not tracked.
            System.Threading.Thread.Sleep(1800);
            // The lock is needed because both OpenOne calls run on separate threads and add to
            // tracked, and CloseAll clears it.
            lock (tracked) {
                if (launcher != null)
                    tracked.Add(launcher);
                foreach (System.Diagnostics.Process process in
                         System.Diagnostics.Process.GetProcessesByName(processName)) {
                    // Processes that existed before the launch are disposed and left alone; new
                    // ones are kept, undisposed, for CloseAll.
                    if (!before.Contains(process.Id))
                        tracked.Add(process);
                    else
                        process.Dispose();
                }
            }
        }

        /// <summary>
        /// Asks every tracked process to close its main window, waits three seconds for a graceful
        /// exit, then kills any still running. It disposes each process and clears the list, and an
        /// error on one process does not stop the others.
        /// </summary>
        public void CloseAll() {
            lock (tracked) {
                foreach (System.Diagnostics.Process process in tracked) {
                    try {
                        if (!process.HasExited)
                            process.CloseMainWindow();
                    }
                    catch {}
                }
                System.Threading.Thread.Sleep(3000);
                foreach (System.Diagnostics.Process process in tracked) {
                    try {
                        if (!process.HasExited)
                            process.Kill();
                    }
                    catch {}
                    try { process.Dispose(); } catch {}
                }
                tracked.Clear();
            }
        }
    }
}
