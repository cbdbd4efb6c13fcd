using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RemoteSysManager.Utils
{
    public static class RichTextBoxUtils
    {
        /// <summary>
        /// Replaces the box's document with an RTF fragment, such as the combined output of the
        /// selected hosts. The fragment is wrapped in an RTF header before it is loaded.
        /// </summary>
        public static void SetRtfToRichTextBox(RichTextBox richTextBox, string rtf)
        {
            TextRange textRange = new TextRange(richTextBox.Document.ContentStart, richTextBox.Document.ContentEnd);
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(@"{\rtf1\ansi " + rtf + "}")))
            {
                textRange.Load(stream, DataFormats.Rtf);
            }
            richTextBox.ScrollToEnd();
        }
    }
}
