/*
 * Tests SchedulerController end to end against a folder-based mailbox. Mailbox creates a temporary
 * folder with one subfolder per account and points OUTLOOK_STANDIN_DIR at it, and Message drops a
 * header-only message file into an account folder. Run starts a short schedule and collects its
 * status lines. The tests check the order of status phases and that the report lists only mail
 * dated after the run began. They also check that the final report goes to the recipient as an
 * attachment under Enviados, and that a mail failure ends the run with an error line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace AbridorNavegadores.Tests {
    public class SchedulerTests {
        /// <summary>
        /// Both open flags are false, yet the run still reports its browser phase, as the first
        /// test's phase list expects.
        /// </summary>
        private static readonly AppConfig NoBrowsers =
            new AppConfig("https://a.example.com", "https://b.example.com", false, false);

        /// <summary>
        /// A mailbox for the Outlook stand-in, with one folder per account address.
        /// </summary>
        internal static string Mailbox(params string[] accounts) {
            // A fresh GUID name keeps each test's mailbox apart; the environment variable is
            // process-wide, so only the latest mailbox is used, which suits the serial test runs.
            string mailbox = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            foreach (string account in accounts) {
                Directory.CreateDirectory(Path.Combine(mailbox, account));
            }
            Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_DIR", mailbox);
            return mailbox;
        }

        private static void Message(string mailbox, string account, string subject, DateTime date) {
            // The Date header uses the round-trip "o" format, so it parses back exactly and can be
            // compared with the run's start.
            File.WriteAllLines(
                Path.Combine(mailbox, account, subject + ".txt"),
                new[] {
                    "From: cliente@example.com",
                    "Subject: " + subject,
                    "Date: " + date.ToString("o")
                }
            );
        }

        /// <summary>
        /// Starts a run from a second from now to `seconds` from now, as the window does, and
        /// returns its status lines once `until` is seen (then the run is stopped, with or without
        /// the final report) or it finished.
        /// </summary>
        internal static List<string> Run(
            AppConfig browsers,
            int seconds,
            string until,
            bool finalReport = false
        ) {
            // The status callback may run on another thread, so every access to lines takes its
            // lock.
            List<string> lines = new List<string>();
            ManualResetEvent finished = new ManualResetEvent(false);
            // The start lies one second ahead, which gives the waiting phase something to wait for
            // before the browser and report steps.
            SchedulerController run = new SchedulerController(
                browsers,
                new ScheduleConfig(
                    DateTime.Now.AddSeconds(1),
                    DateTime.Now.AddSeconds(seconds),
                    60,
                    "jefe@example.com"
                ),
                line => { lock (lines) lines.Add(line); },
                () => finished.Set()
            );
            run.Start();
            // Polls every 200 ms for up to 90 seconds. Once a line starting with until appears,
            // Stop is called on each poll until the finished callback fires; with until null the
            // loop just waits for the run's own end.
            DateTime limit = DateTime.Now.AddSeconds(90);
            while (!finished.WaitOne(200) && DateTime.Now < limit) {
                bool seen;
                lock (lines) {
                    seen = until != null && lines.Any(line => line.StartsWith(until));
                }
                if (seen) {
                    run.Stop(finalReport);
                }
            }
            // Fails the test if the 90-second limit passed before the finished callback.
            Assert.True(finished.WaitOne(0));
            return lines;
        }

        [Fact]
        public void RunReportsOnlyMailSinceStartAndSendsItAtEnd() {
            string mailbox = Mailbox("ana@example.com", "luis@example.com");
            DateTime start = DateTime.Now;
            Message(mailbox, "ana@example.com", "Antiguo de Ana", start.AddHours(-1));
            Message(mailbox, "ana@example.com", "Nuevo de Ana", start.AddMinutes(1));
            Message(mailbox, "luis@example.com", "Antiguo de Luis", start.AddDays(-1));
            Message(mailbox, "luis@example.com", "Nuevo de Luis", start.AddMinutes(2));

            // A three-second run with no stop reaches its own end and sends the final report
            // itself.
            List<string> lines = Run(NoBrowsers, 3, null);

            // Taking the distinct first two words of each line checks the order of phases while
            // ignoring the times, paths and addresses later in each line.
            Assert.Equal(
                new[] {
                    "Esperando hasta", "Abriendo navegadores", "Actualizando el", "Informe actualizado:",
                    "Hora de", "Enviando el", "Informe enviado.", "Proceso finalizado."
                },
                lines.Select(line => string.Join(" ", line.Split(' ').Take(2))).Distinct()
            );
            Assert.Contains(
                "Enviando el informe final a jefe@example.com desde la cuenta predeterminada...",
                lines
            );
            // Substring(21) removes the 21-character prefix "Informe actualizado: ", leaving the
            // report's path.
            string report = lines.First(line => line.StartsWith("Informe actualizado: "))
                .Substring(21);
            Assert.StartsWith(Path.Combine(AppConfig.ConfigDirectory, "Informes", "Informe_"), report);
            string text = File.ReadAllText(report);
            Assert.Contains("Cuenta: ana@example.com <ana@example.com>", text);
            Assert.Contains("cliente@example.com | Nuevo de Ana", text);
            Assert.Contains("Nuevo de Luis", text);
            Assert.DoesNotContain("Antiguo", text);
            // Each account got exactly one message after the start, so each account section shows
            // a count of one.
            Assert.Equal(
                2,
                text.Split('\n').Count(line => line.Trim() == "Mensajes recibidos: 1")
            );

            // Single() also asserts that exactly one sent message file exists.
            string sent = File.ReadAllText(
                Directory.GetFiles(Path.Combine(mailbox, "Enviados")).Single()
            );
            Assert.Contains("To: jefe@example.com", sent);
            Assert.Contains("Attachment: " + report, sent);
        }

        [Fact]
        public void AStopThatAsksForTheFinalReportSendsItAndEndsTheRun() {
            string mailbox = Mailbox("ana@example.com");
            // The end lies 600 seconds away, far beyond the test, so it is Stop(true) after the
            // first report update that must send the report and finish the run.
            List<string> lines = Run(NoBrowsers, 600, "Informe actualizado", true);
            Assert.Single(Directory.GetFiles(Path.Combine(mailbox, "Enviados")));
            Assert.Equal("Proceso finalizado. Navegadores y Outlook cerrados.", lines.Last());
        }

        [Fact]
        public void AFailureInTheMailPartEndsTheRunWithAnErrorAndFinishes() {
            // With no account, Outlook has no inbox to show.
            Mailbox();
            // Run itself asserts that the run finished; here the last line must be the error and
            // no report line may appear.
            List<string> lines = Run(NoBrowsers, 3, null);
            Assert.StartsWith("Error: ", lines.Last());
            Assert.DoesNotContain(lines, line => line.StartsWith("Informe"));
        }
    }
}
