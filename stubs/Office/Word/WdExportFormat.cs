// Plain stand-in for the Office interop type of the same name (see Office.csproj).
namespace Microsoft.Office.Interop.Word
{
    public enum WdExportFormat
    {
        wdExportFormatPDF = 17
    }
}
