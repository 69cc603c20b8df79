// Stand-in for Microsoft Word, which these machines lack: CreateObject("Word.Application") finds
// this class when OfficeStandIn.dll sits beside the program. It keeps the text put into a document
// and saves it as UTF-8 plain text.
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace OfficeStandIn {
    [ProgId("Word.Application")]
    public class WordApplication {
        public WordDocuments Documents { get; } = new WordDocuments();

        public void Quit() {
        }
    }

    public class WordDocuments {
        public WordDocument Add() {
            return new WordDocument();
        }
    }

    public class WordDocument {
        public WordRange Content { get; } = new WordRange();

        public void SaveAs2(string path) {
            File.WriteAllText(path, Content.Text, new UTF8Encoding(false));
        }

        public void Close() {
        }
    }

    public class WordRange {
        public string Text { get; set; } = string.Empty;
    }
}
