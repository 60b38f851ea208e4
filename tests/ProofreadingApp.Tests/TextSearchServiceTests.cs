/*
 * Checks that TextSearchService.SearchWord finds a word in a PDF's text layer, or by OCR on a page
 * that is only an image. Each hit gets a page number counted from 1 and a box in 96 dpi pixels.
 * The pages come from TestFiles, which writes text at (72, 100) points, so the tests accept ranges
 * around the converted place.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using ProofreadingApp.Services;
using Xunit;

namespace ProofreadingApp.Tests
{
    public class TextSearchServiceTests
    {
        private readonly TextSearchService _search = new TextSearchService(AppDomain.CurrentDomain.BaseDirectory);

        [Fact]
        public void EveryPlaceOfTheWordInTheTextLayerIsBoxedIn96DpiPixels()
        {
            string path = TestFiles.MakeTextPdf(Path.Combine(TestFiles.NewFolder(), "a.pdf"), "no match here", "PROOF and PROOF");

            // Only the second page holds the word, twice, so both hits must carry page 2.
            var hits = _search.SearchWord(path, "PROOF");

            Assert.Equal(2, hits.Count);
            Assert.All(hits, h => Assert.Equal((2, false), (h.PageNumber, h.FromOcr)));
            // The text is set at x = 72 pt (96 px) with its baseline at 100 pt (133 px).
            var first = hits[0];
            Assert.InRange(first.X, 94, 100);
            Assert.InRange(first.Y + first.Height, 128, 138);
            Assert.InRange(first.Height, 16, 32);
            // The second hit must start after the first box ends, so the two matches are boxed
            // separately.
            Assert.True(hits[1].X > first.X + first.Width);
        }

        [Fact]
        public void AScannedPageIsReadWithOcrAndAPhraseMayCoverSeveralWords()
        {
            string folder = TestFiles.NewFolder();
            string text = TestFiles.MakeTextPdf(Path.Combine(folder, "text.pdf"), "Proofreading sample");
            string scan;
            // The first page (index 0) is rendered to a bitmap and laid over a full A4 page of 595
            // × 842 points. The scan PDF therefore has the same layout but no text layer.
            using (var image = new PdfService().RenderPageToBitmap(text, 0, 200))
            {
                scan = TestFiles.MakeImagePdf(Path.Combine(folder, "scan.pdf"), image, 595, 842);
            }

            var word = _search.SearchWord(scan, "sample").Single();
            var phrase = _search.SearchWord(scan, "Proofreading sample").Single();

            // FromOcr set to true shows the hit came from reading the image, since the scan has no
            // text to search.
            Assert.Equal((1, true), (phrase.PageNumber, phrase.FromOcr));
            Assert.InRange(phrase.X, 90, 102);
            Assert.InRange(phrase.Y + phrase.Height, 126, 142);
            // The phrase box must cover both words. It ends within 2 px of where the box for
            // "sample" ends, while "sample" starts more than 100 px right of the phrase's start.
            Assert.InRange(phrase.X + phrase.Width, word.X + word.Width - 2, word.X + word.Width + 2);
            Assert.True(word.X > phrase.X + 100);
        }

        [Fact]
        public void AWordThatIsNotThereFindsNothing()
        {
            string path = TestFiles.MakeTextPdf(Path.Combine(TestFiles.NewFolder(), "a.pdf"), "PROOF");

            Assert.Empty(_search.SearchWord(path, "missing"));
        }
    }
}
