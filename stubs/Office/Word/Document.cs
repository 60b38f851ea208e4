// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public class Document
    {
        private readonly string _path;

        internal Document(string path)
        {
            _path = path;
        }

        public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat)
        {
            LibreOffice.ExportPdf(_path, OutputFileName);
        }

        public void Close(object SaveChanges = null)
        {
        }
    }
}
