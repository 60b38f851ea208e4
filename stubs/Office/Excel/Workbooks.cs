// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbooks
    {
        public Workbook Open(string Filename, object ReadOnly = null)
        {
            return new Workbook(LibreOffice.Open(Filename));
        }
    }
}
