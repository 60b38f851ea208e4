// Stand-in for the PdfiumViewer library, which NuGet does not serve here. It holds only the members
// PdfService and TextSearchService call, and hands on to Docnet.Core, which bundles pdfium.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace PdfiumViewer
{
    public class PdfDocument : IDisposable
    {
        // Docnet gives character boxes in whole pixels of a scaled page; reading them at four times
        // the size of a point keeps a quarter of a point.
        private const double TextScale = 4;

        private readonly string _path;
        private readonly IDocReader _textReader;

        private PdfDocument(string path)
        {
            _path = path;
            _textReader = DocLib.Instance.GetDocReader(path, new PageDimensions(TextScale));
        }

        public static PdfDocument Load(string path)
        {
            return new PdfDocument(path);
        }

        public int PageCount => _textReader.GetPageCount();

        /// <summary>
        /// Renders a 0-based page at the given resolution on a white background.
        /// </summary>
        public Image Render(int page, float dpi)
        {
            using (var reader = DocLib.Instance.GetDocReader(_path, new PageDimensions(dpi / 72.0)))
            using (var pageReader = reader.GetPageReader(page))
            {
                int width = pageReader.GetPageWidth();
                int height = pageReader.GetPageHeight();
                byte[] bgra = pageReader.GetImage(new NaiveTransparencyRemover(255, 255, 255));
                var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try {
                    Marshal.Copy(bgra, 0, data.Scan0, bgra.Length);
                } finally {
                    bitmap.UnlockBits(data);
                }
                bitmap.SetResolution(dpi, dpi);
                return bitmap;
            }
        }

        /// <summary>
        /// The text layer of a 0-based page, one character for each character box.
        /// </summary>
        public string GetPdfText(int page)
        {
            using (var pageReader = _textReader.GetPageReader(page))
            {
                return pageReader.GetText();
            }
        }

        /// <summary>
        /// Every place the text stands on the page, matched case by case.
        /// </summary>
        public IList<PdfTextSpan> Search(string text, int page)
        {
            var spans = new List<PdfTextSpan>();
            if (text.Length == 0) return spans;
            string pageText = GetPdfText(page);
            for (int i = pageText.IndexOf(text, StringComparison.Ordinal); i >= 0; i = pageText.IndexOf(text, i + text.Length, StringComparison.Ordinal))
            {
                spans.Add(new PdfTextSpan(page, i, text.Length));
            }
            return spans;
        }

        /// <summary>
        /// The box of each character of the span, in points from the page's top-left corner.
        /// </summary>
        public IList<RectangleF> GetTextBounds(PdfTextSpan span)
        {
            using (var pageReader = _textReader.GetPageReader(span.Page))
            {
                return pageReader.GetCharacters().Skip(span.Offset).Take(span.Length)
                    .Select(c => RectangleF.FromLTRB((float)(c.Box.Left / TextScale), (float)(c.Box.Top / TextScale), (float)(c.Box.Right / TextScale), (float)(c.Box.Bottom / TextScale)))
                    .ToList();
            }
        }

        public void Dispose()
        {
            _textReader.Dispose();
        }
    }
}
