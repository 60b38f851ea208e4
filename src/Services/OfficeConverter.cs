/*
 * Reports which Office programs are registered and converts Office files to PDF through COM
 * automation. GetInstallationStatus probes the registry for each program's ProgID and combines the
 * hits into flags; ConvertToPdf picks the program from the file extension. Each conversion starts
 * its own application instance, opens the source read-only and exports to the destination path. A
 * finally block then closes the document without saving, quits the application and releases the
 * document before the application, so a failed export still shuts the instance down.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Word = Microsoft.Office.Interop.Word;

namespace ProofreadingApp.Services
{
    /// <summary>
    /// Word, Excel and PowerPoint files are exported as PDF by the Office program that opens them.
    /// </summary>
    public class OfficeConverter
    {
        /// <summary>
        /// Values are powers of two so a status can hold any mix; Word and PowerPoint together give
        /// 5.
        /// </summary>
        [Flags]
        public enum InstallationStatus
        {
            None = 0,
            Word = 1,
            Excel = 2,
            PowerPoint = 4
        }

        /// <summary>
        /// Office registers the ProgID of each program it installs. Reading the registry starts
        /// nothing, and where there is no registry (off Windows) nothing is found.
        /// </summary>
        public InstallationStatus GetInstallationStatus()
        {
            // Starts at None, so a machine with nothing registered returns 0.
            var status = InstallationStatus.None;
            if (IsRegistered("Word.Application")) status |= InstallationStatus.Word;
            if (IsRegistered("Excel.Application")) status |= InstallationStatus.Excel;
            if (IsRegistered("PowerPoint.Application")) status |= InstallationStatus.PowerPoint;
            return status;
        }

        /// <summary>
        /// A ProgID counts as registered when its key exists under HKEY_CLASSES_ROOT; the key is
        /// only opened for reading and is disposed at once.
        /// </summary>
        private static bool IsRegistered(string progId)
        {
            try {
                using (var key = Registry.ClassesRoot.OpenSubKey(progId))
                {
                    return key != null;
                }
            } catch {
                return false;
            }
        }

        public void ConvertToPdf(string sourcePath, string destinationPdf)
        {
            // Lower-casing makes the match case-insensitive: "Report.DOCX" gives ".docx".
            string ext = Path.GetExtension(sourcePath).ToLower();
            // Substring matching accepts every extension containing the letters, so ".doc",
            // ".docx" and ".docm" go to Word and ".xlsx" to Excel; Word is tested first. A file
            // with no extension gets "" and throws NotSupportedException.
            if (ext.Contains("doc")) ConvertWithWord(sourcePath, destinationPdf);
            else if (ext.Contains("xls")) ConvertWithExcel(sourcePath, destinationPdf);
            else if (ext.Contains("ppt")) ConvertWithPowerPoint(sourcePath, destinationPdf);
            else throw new NotSupportedException("Office で変換できないファイルです: " + ext);
        }

        private static void ConvertWithWord(string sourcePath, string destinationPdf)
        {
            // The application is created outside the try, so if it cannot start there is nothing
            // yet for the finally block to clean up.
            var app = new Word.Application();
            Word.Document doc = null;
            try {
                doc = app.Documents.Open(sourcePath, ReadOnly: true);
                doc.ExportAsFixedFormat(destinationPdf, Word.WdExportFormat.wdExportFormatPDF);
            } finally {
                // False closes without saving; doc stays null if Open failed, and the null check
                // skips Close then.
                if (doc != null) doc.Close(false);
                app.Quit(false);
                Release(doc);
                Release(app);
            }
        }

        private static void ConvertWithExcel(string sourcePath, string destinationPdf)
        {
            var app = new Excel.Application();
            Excel.Workbook book = null;
            try {
                // Turning off alerts keeps a dialog from stopping an unattended export.
                app.DisplayAlerts = false;
                book = app.Workbooks.Open(sourcePath, ReadOnly: true);
                book.ExportAsFixedFormat(Excel.XlFixedFormatType.xlTypePDF, destinationPdf);
            } finally {
                if (book != null) book.Close(false);
                app.Quit();
                Release(book);
                Release(app);
            }
        }

        private static void ConvertWithPowerPoint(string sourcePath, string destinationPdf)
        {
            var app = new PowerPoint.Application();
            PowerPoint.Presentation presentation = null;
            try {
                // WithWindow false opens the presentation without showing a window.
                presentation = app.Presentations.Open(sourcePath, ReadOnly: MsoTriState.msoTrue, WithWindow: MsoTriState.msoFalse);
                presentation.SaveAs(destinationPdf, PowerPoint.PpSaveAsFileType.ppSaveAsPDF);
            } finally {
                if (presentation != null) presentation.Close();
                app.Quit();
                Release(presentation);
                Release(app);
            }
        }

        /// <summary>
        /// Null and non-COM objects are skipped; for a COM object ReleaseComObject drops the
        /// runtime wrapper's reference so the Office process can exit.
        /// </summary>
        private static void Release(object comObject)
        {
            if (comObject != null && Marshal.IsComObject(comObject)) Marshal.ReleaseComObject(comObject);
        }
    }
}
