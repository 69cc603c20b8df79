// Stand-in for Microsoft Outlook, which these machines lack: CreateObject("Outlook.Application")
// finds this class when OfficeStandIn.dll sits beside the program. Its mailbox is a folder
// (OUTLOOK_STANDIN_DIR, else OutlookStandIn in the temp folder): one subfolder per account, named
// by its address, with one text file per received message (From:, Subject:, Date: in ISO 8601).
// Sent mail is written as a file into the subfolder Enviados.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace OfficeStandIn {
    [ProgId("Outlook.Application")]
    public class OutlookApplication {
        private readonly string root =
            Environment.GetEnvironmentVariable("OUTLOOK_STANDIN_DIR") ??
            Path.Combine(Path.GetTempPath(), "OutlookStandIn");

        public OutlookNamespace GetNamespace(string type) {
            Directory.CreateDirectory(root);
            return new OutlookNamespace(root);
        }

        public OutlookMail CreateItem(int type) {
            return new OutlookMail { Sent = Path.Combine(root, "Enviados") };
        }

        // Nothing runs in the background, so quitting has nothing left to end.
        public void Quit() {
        }
    }

    public class OutlookNamespace {
        private readonly string root;

        public OutlookNamespace(string root) {
            this.root = root;
        }

        // Every read goes to the folder, so mail added meanwhile is seen at the next read.
        public IEnumerable<OutlookAccount> Accounts {
            get {
                return Directory.GetDirectories(root)
                    .Where(folder => Path.GetFileName(folder) != "Enviados")
                    .OrderBy(folder => folder)
                    .Select(folder => new OutlookAccount(folder));
            }
        }

        // The default folder is the first account's; with no account there is none and this throws.
        public OutlookAccount GetDefaultFolder(int folder) {
            return Accounts.First();
        }

        public void SendAndReceive(bool showProgress) {
        }
    }

    /// <summary>
    /// One account; it is also its own delivery store and inbox, since each is one folder here.
    /// </summary>
    public class OutlookAccount {
        private readonly string folder;

        public OutlookAccount(string folder) {
            this.folder = folder;
        }

        public string DisplayName { get { return Path.GetFileName(folder); } }
        public string SmtpAddress { get { return Path.GetFileName(folder); } }
        public OutlookAccount DeliveryStore { get { return this; } }

        public OutlookAccount GetDefaultFolder(int folder) {
            return this;
        }

        public IEnumerable<OutlookMail> Items {
            get {
                return Directory.GetFiles(folder).Select(OutlookMail.Read);
            }
        }

        public void Display() {
        }
    }

    public class OutlookMail {
        internal string Sent;

        public DateTime ReceivedTime { get; private set; }
        public string SenderName { get; private set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public OutlookAttachments Attachments { get; } = new OutlookAttachments();

        internal static OutlookMail Read(string file) {
            OutlookMail mail = new OutlookMail();
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8)) {
                int separator = line.IndexOf(':');
                string value = separator < 0 ? string.Empty : line.Substring(separator + 1).Trim();
                if (line.StartsWith("From:")) {
                    mail.SenderName = value;
                }
                else if (line.StartsWith("Subject:")) {
                    mail.Subject = value;
                }
                else if (line.StartsWith("Date:")) {
                    mail.ReceivedTime = DateTime.Parse(
                        value,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal
                    );
                }
            }
            return mail;
        }

        public void Send() {
            Directory.CreateDirectory(Sent);
            List<string> lines = new List<string> {
                "To: " + To,
                "Subject: " + Subject,
                string.Empty,
                Body
            };
            lines.AddRange(Attachments.Select(path => "Attachment: " + path));
            File.WriteAllLines(
                Path.Combine(Sent, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".txt"),
                lines,
                new UTF8Encoding(false)
            );
        }
    }

    public class OutlookAttachments : List<string> {
        public new void Add(string path) {
            if (!File.Exists(path)) {
                throw new FileNotFoundException("No se encuentra el archivo adjunto.", path);
            }
            base.Add(Path.GetFullPath(path));
        }
    }
}
