/*
 * Wraps PDF loading to count pages, render one page to a Bitmap and encode it as PNG. Each call
 * loads the file again and disposes it before returning, so no document stays open between calls;
 * RenderPageToImage builds on RenderPageToBitmap.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfiumViewer;

namespace ProofreadingApp.Services
{
    /// <summary>
    /// Page indexes are 0-based. A page outside the document renders as null.
    /// </summary>
    public class PdfService
    {
        public int GetPageCount(string path)
        {
            using (var doc = PdfDocument.Load(path))
            {
                return doc.PageCount;
            }
        }

        public Bitmap RenderPageToBitmap(string path, int pageIndex, int dpi)
        {
            using (var doc = PdfDocument.Load(path))
            {
                // With 3 pages, indexes 0 to 2 render and 3 or -1 return null without calling
                // Render.
                if (pageIndex < 0 || pageIndex >= doc.PageCount) return null;
                // The bitmap is returned to the caller, who owns and must dispose it.
                return (Bitmap)doc.Render(pageIndex, dpi);
            }
        }

        /// <summary>
        /// PNG bytes of the page.
        /// </summary>
        public byte[] RenderPageToImage(string path, int pageIndex, int dpi)
        {
            using (Bitmap bitmap = RenderPageToBitmap(path, pageIndex, dpi))
            {
                // A null bitmap from an out-of-range page passes straight through as null.
                if (bitmap == null) return null;
                using (var ms = new MemoryStream())
                {
                    bitmap.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }
    }
}
