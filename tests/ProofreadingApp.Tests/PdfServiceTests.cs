/*
 * Checks page counting and rendering in PdfService on PDFs from TestFiles.MakeTextPdf, which gets
 * one page per string. It covers pixel size at a given dpi, PNG encoding, an opaque white
 * background, and null for a page index past the end.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using ProofreadingApp.Services;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class PdfServiceTests
    {
        private readonly PdfService _pdf = new PdfService();

        [Fact]
        public void PagesAreCountedAndRenderedAtTheAskedResolution()
        {
            string path = TestFiles.MakeTextPdf(Path.Combine(TestFiles.NewFolder(), "a.pdf"), "one", "two");

            // Page indexes are zero-based, so index 1 is the second page.
            Assert.Equal(2, _pdf.GetPageCount(path));
            // A4 is 595 x 842 points: 793 x 1122 pixels at 96 dpi, 264 x 374 at 32 dpi.
            using (var page = Image.FromStream(new MemoryStream(_pdf.RenderPageToImage(path, 1, 96))))
            {
                Assert.Equal((793, 1122), (page.Width, page.Height));
                // RenderPageToImage returns encoded PNG bytes, while RenderPageToBitmap returns a
                // bitmap.
                Assert.Equal(ImageFormat.Png, page.RawFormat);
            }
            using (var thumbnail = _pdf.RenderPageToBitmap(path, 0, 32))
            {
                Assert.Equal((264, 374), (thumbnail.Width, thumbnail.Height));
                // An opaque, white background: ImagingService counts dark or transparent pixels as ink.
                Color background = thumbnail.GetPixel(5, 5);
                Assert.Equal(255, background.A);
                // A channel sum of at least 700 accepts near-white, not only exact white.
                Assert.True(background.R + background.G + background.B >= 700);
            }
        }

        [Fact]
        public void APagePastTheEndRendersAsNull()
        {
            string path = TestFiles.MakeTextPdf(Path.Combine(TestFiles.NewFolder(), "a.pdf"), "one");

            // The file has one page, so index 1 is past the end. Both render calls return null
            // instead of throwing.
            Assert.Null(_pdf.RenderPageToBitmap(path, 1, 96));
            Assert.Null(_pdf.RenderPageToImage(path, 1, 96));
        }
    }
}
