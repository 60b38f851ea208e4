using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using PdfiumViewer;
using Tesseract;

namespace ProofreadingApp.Services
{
    /// <summary>
    /// Finds every place a text stands in a PDF, in the space of annotations: 96-dpi pixels from the
    /// page's top-left corner. Pages without a text layer are read with OCR.
    /// </summary>
    public class TextSearchService
    {
        private const float ScreenDpi = 96f;
        private const float PointsPerInch = 72f;
        private const int OcrDpi = 300;

        private readonly string _tessDataPath;

        public class SearchResult
        {
            /// <summary>
            /// 1-based.
            /// </summary>
            public int PageNumber { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public bool FromOcr { get; set; }
        }

        /// <summary>
        /// OCR uses the tessdata folder in the base directory, or the installed language data where
        /// there is none.
        /// </summary>
        public TextSearchService(string baseDirectory)
        {
            string tessData = Path.Combine(baseDirectory, "tessdata");
            _tessDataPath = Directory.Exists(tessData) ? tessData : null;
        }

        public List<SearchResult> SearchWord(string pdfPath, string text)
        {
            var results = new List<SearchResult>();
            using (var doc = PdfDocument.Load(pdfPath))
            {
                for (int page = 0; page < doc.PageCount; page++)
                {
                    if (string.IsNullOrWhiteSpace(doc.GetPdfText(page)))
                    {
                        results.AddRange(SearchByOcr(doc, page, text));
                        continue;
                    }
                    foreach (var span in doc.Search(text, page))
                    {
                        RectangleF box = doc.GetTextBounds(span).Aggregate(RectangleF.Union);
                        results.Add(ToResult(page, box, ScreenDpi / PointsPerInch, false));
                    }
                }
            }
            return results;
        }

        private List<SearchResult> SearchByOcr(PdfDocument doc, int page, string text)
        {
            var results = new List<SearchResult>();
            string wanted = string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
            if (wanted.Length == 0) return results;

            List<Word> words;
            using (var image = (Bitmap)doc.Render(page, OcrDpi))
            {
                words = new TesseractEngine(_tessDataPath, "jpn+eng").Process(image);
            }

            // OCR may split a word over several words of a line, so each line is searched as one run
            // of text and a match takes the box of every word it touches.
            foreach (var line in words.GroupBy(w => w.Line))
            {
                string joined = string.Concat(line.Select(w => w.Text));
                for (int i = joined.IndexOf(wanted, StringComparison.Ordinal); i >= 0; i = joined.IndexOf(wanted, i + wanted.Length, StringComparison.Ordinal))
                {
                    RectangleF box = RectangleF.Empty;
                    int start = 0;
                    foreach (var word in line)
                    {
                        int end = start + word.Text.Length;
                        if (end > i && start < i + wanted.Length)
                        {
                            box = box.IsEmpty ? word.Bounds : RectangleF.Union(box, word.Bounds);
                        }
                        start = end;
                    }
                    results.Add(ToResult(page, box, ScreenDpi / OcrDpi, true));
                }
            }
            return results;
        }

        private static SearchResult ToResult(int page, RectangleF box, float scale, bool fromOcr)
        {
            return new SearchResult
            {
                PageNumber = page + 1,
                X = box.X * scale,
                Y = box.Y * scale,
                Width = box.Width * scale,
                Height = box.Height * scale,
                FromOcr = fromOcr
            };
        }
    }
}
