using System;
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Snippets.Font;
using ProofreadingApp.Data;

namespace ProofreadingApp.Tests
{
    /// <summary>
    /// Temporary shared folders, databases and PDFs for the tests.
    /// </summary>
    internal static class TestFiles
    {
        static TestFiles()
        {
            // The local database lives in LocalApplicationData, which Mono takes from XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
            // PDFsharp finds no fonts of its own off Windows.
            GlobalFontSettings.FontResolver = new FailsafeFontResolver();
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "proofreading-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A started database in a new shared folder, as the main window starts it.
        /// </summary>
        public static DatabaseHelper NewDatabase(out string sharedFolder)
        {
            sharedFolder = NewFolder();
            var db = new DatabaseHelper(sharedFolder);
            db.Initialize();
            return db;
        }

        public static DatabaseHelper NewDatabase()
        {
            return NewDatabase(out _);
        }

        /// <summary>
        /// An A4 PDF with one page for each text, written at (72, 100) points in 24 pt type.
        /// </summary>
        public static string MakeTextPdf(string path, params string[] pageTexts)
        {
            using (var doc = new PdfDocument())
            {
                foreach (string text in pageTexts)
                {
                    var page = doc.AddPage();
                    using (var gfx = XGraphics.FromPdfPage(page))
                    {
                        gfx.DrawString(text, new XFont("Arial", 24), XBrushes.Black, 72, 100);
                    }
                }
                doc.Save(path);
            }
            return path;
        }

        /// <summary>
        /// A PDF whose one page is the image alone, with no text layer, as a scan is.
        /// </summary>
        public static string MakeImagePdf(string path, Bitmap image, double pointWidth, double pointHeight)
        {
            string png = path + ".png";
            image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            using (var doc = new PdfDocument())
            {
                var page = doc.AddPage();
                page.Width = XUnit.FromPoint(pointWidth);
                page.Height = XUnit.FromPoint(pointHeight);
                using (var gfx = XGraphics.FromPdfPage(page))
                using (var img = XImage.FromFile(png))
                {
                    gfx.DrawImage(img, 0, 0, pointWidth, pointHeight);
                }
                doc.Save(path);
            }
            return path;
        }
    }
}
