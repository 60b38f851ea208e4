// Stand-in for the PdfiumViewer library (see PdfDocument.cs): a run of characters on one page.
namespace PdfiumViewer
{
    public class PdfTextSpan
    {
        public PdfTextSpan(int page, int offset, int length)
        {
            Page = page;
            Offset = offset;
            Length = length;
        }

        public int Page { get; }
        public int Offset { get; }
        public int Length { get; }
    }
}
