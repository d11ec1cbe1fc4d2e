using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Documents;

namespace FenraNor.Utilities
{
    /// <summary>
    /// Opens the documents that ship next to the program (paths relative to its folder) and asks
    /// the user for folders.
    /// </summary>
    public static class FileUtils
    {
        /// <summary>
        /// Reads an RTF file into a new document, owned by the calling thread.
        /// </summary>
        public static FlowDocument GetRtfFile(string relativePath)
        {
            FlowDocument document = new FlowDocument();
            using (FileStream stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, relativePath)))
            {
                new TextRange(document.ContentStart, document.ContentEnd).Load(stream, DataFormats.Rtf);
            }
            return document;
        }

        /// <summary>
        /// Opens a PDF in the system's viewer.
        /// </summary>
        public static void OpenPDF(string relativePath)
        {
            Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, relativePath)) { UseShellExecute = true });
        }

        /// <summary>
        /// Returns the folder the user picked, starting at initialPath, or null when cancelled.
        /// </summary>
        public static string SelectFolder(string initialPath)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = initialPath })
            {
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
