// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbook
    {
        private readonly string _path;

        internal Workbook(string path)
        {
            _path = path;
        }

        public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename)
        {
            LibreOffice.ExportPdf(_path, (string)Filename);
        }

        public void Close(object SaveChanges = null)
        {
        }
    }
}
