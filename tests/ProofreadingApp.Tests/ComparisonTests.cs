/*
 * Renders small generated PDFs through PdfService and checks the colour code of
 * ImagingService.GenerateDifferenceImage. Ink in both revisions is grey, a changed colour is
 * yellow, removed ink is cyan, added ink is red, and blank areas are transparent. Bitmaps of
 * different sizes give null.
 */
using System.Drawing;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using ProofreadingApp.Services;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class ComparisonTests
    {
        // Each revision has a black box that stays, a box in the given colour and a black box at movedX,
        // which is taken away from the first revision and added in the second.
        private static string MakeRevision(string folder, string name, XColor changing, double movedX)
        {
            string path = Path.Combine(folder, name);
            using (var doc = new PdfDocument())
            {
                var page = doc.AddPage();
                using (var gfx = XGraphics.FromPdfPage(page))
                {
                    // At 72 dpi one point becomes one pixel, so this box covers pixels 100 to 150
                    // and pixel (125, 125) lies inside it.
                    gfx.DrawRectangle(XBrushes.Black, 100, 100, 50, 50);
                    gfx.DrawRectangle(new XSolidBrush(changing), 200, 100, 50, 50);
                    // With movedX 300 in the first revision and 400 in the second, the box at 300
                    // is removed and the box at 400 is added.
                    gfx.DrawRectangle(XBrushes.Black, movedX, 100, 50, 50);
                }
                doc.Save(path);
            }
            return path;
        }

        [Fact]
        public void TheDifferenceOfTwoRevisionsShowsAddedRemovedChangedAndKeptInk()
        {
            string folder = TestFiles.NewFolder();
            // The middle box is blue in the first revision and red in the second: ink in both, but
            // the colour changes.
            string rev1 = MakeRevision(folder, "rev1.pdf", XColors.Blue, 300);
            string rev2 = MakeRevision(folder, "rev2.pdf", XColors.Red, 400);
            var pdf = new PdfService();

            // Page index 0, rendered at 72 dpi so that pixel coordinates match the drawing
            // coordinates.
            using (var before = pdf.RenderPageToBitmap(rev1, 0, 72))
            using (var after = pdf.RenderPageToBitmap(rev2, 0, 72))
            using (var diff = new ImagingService().GenerateDifferenceImage(before, after))
            {
                Assert.Equal(Color.FromArgb(255, 220, 220, 220), diff.GetPixel(125, 125)); // kept
                Assert.Equal(Color.FromArgb(255, 255, 255, 0), diff.GetPixel(225, 125));   // colour changed
                Assert.Equal(Color.FromArgb(255, 0, 255, 255), diff.GetPixel(325, 125));   // removed
                Assert.Equal(Color.FromArgb(255, 255, 0, 0), diff.GetPixel(425, 125));     // added
                // Both pages are white here, so the difference pixel has alpha 0.
                Assert.Equal(0, diff.GetPixel(20, 20).A);                                  // background
            }
        }

        [Fact]
        public void PagesOfDifferentSizesHaveNoDifferenceImage()
        {
            string path = TestFiles.MakeTextPdf(Path.Combine(TestFiles.NewFolder(), "a.pdf"), "one");
            var pdf = new PdfService();

            // The same page at 96 and 32 dpi comes out as 793 x 1122 and 264 x 374 pixels, so the
            // sizes differ.
            using (var large = pdf.RenderPageToBitmap(path, 0, 96))
            using (var small = pdf.RenderPageToBitmap(path, 0, 32))
            {
                Assert.Null(new ImagingService().GenerateDifferenceImage(large, small));
            }
        }
    }
}
