// Plain stand-in for the Office interop type of the same name (see Office.csproj).
namespace Microsoft.Office.Interop.Excel
{
    public enum XlFixedFormatType
    {
        xlTypePDF = 0
    }
}
