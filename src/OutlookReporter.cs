/*
 * Reads and reports inbox mail through Outlook. OpenAndRefresh must be called first, because it
 * creates the Outlook application and MAPI session that every other method uses, then shows the
 * inbox and starts a send and receive. CreateReport builds a text per account, saves it under
 * ConfigDirectory in Informes, and returns the path. SendReport attaches that path to a new mail
 * for the recipient, and Close quits Outlook.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.VisualBasic;

namespace AbridorNavegadores {
    /// <summary>
    /// Drives Outlook and Word by late binding (CreateObject and dynamic), so no Office interop
    /// assembly is needed. The report covers inbox mail received at or after the given time.
    /// </summary>
    internal sealed class OutlookReporter {
        // Outlook's olFolderInbox and olMailItem.
        private const int Inbox = 6;
        private const int MailItem = 0;

        private readonly DateTime since;
        private dynamic application;
        private dynamic session;

        public OutlookReporter(DateTime since) {
            this.since = since;
        }

        public void OpenAndRefresh() {
            application = Interaction.CreateObject("Outlook.Application");
            session = application.GetNamespace("MAPI");
            session.GetDefaultFolder(Inbox).Display();
            session.SendAndReceive(false);
        }

        /// <summary>
        /// Writes the report of every account through Word into one file per run, rewritten on each
        /// call, and returns its path.
        /// </summary>
        public string CreateReport() {
            StringBuilder text = new StringBuilder();
            text.AppendLine("Informe de correo recibido desde " + since.ToString("g"));
            foreach (dynamic account in session.Accounts) {
                StringBuilder messages = new StringBuilder();
                // Messages are gathered per account so the account heading and its count come
                // before its lines.
                int count = 0;
                foreach (dynamic item in account.DeliveryStore.GetDefaultFolder(Inbox).Items) {
                    DateTime received = item.ReceivedTime;
                    if (received >= since) {
                        count++;
                        messages.AppendLine(
                            received.ToString("g") + " | " +
                            item.SenderName + " | " +
                            item.Subject
                        );
                    }
                }
                text.AppendLine();
                text.AppendLine(
                    "Cuenta: " + account.DisplayName + " <" + account.SmtpAddress + ">"
                );
                text.AppendLine("Mensajes recibidos: " + count);
                text.Append(messages);
            }

            string directory = Path.Combine(AppConfig.ConfigDirectory, "Informes");
            Directory.CreateDirectory(directory);
            string path = Path.Combine(
                directory,
                "Informe_" + since.ToString("yyyyMMdd_HHmm") + ".docx"
            );
            dynamic word = Interaction.CreateObject("Word.Application");
            // Quitting in finally keeps Word from staying open when adding or saving the document
            // throws.
            try {
                dynamic document = word.Documents.Add();
                document.Content.Text = text.ToString();
                document.SaveAs2(path);
                document.Close();
            }
            finally {
                word.Quit();
            }
            return path;
        }

        public void SendReport(string recipient, string report) {
            // MailItem (0) asks Outlook for a new mail message.
            dynamic mail = application.CreateItem(MailItem);
            mail.To = recipient;
            mail.Subject = "Informe de correo " + DateTime.Now.ToString("g");
            mail.Body = "Se adjunta el informe de correo recibido desde " +
                since.ToString("g") + ".";
            mail.Attachments.Add(report);
            mail.Send();
        }

        public void Close() {
            application.Quit();
        }
    }
}
