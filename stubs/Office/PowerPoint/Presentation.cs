// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Presentation
    {
        private readonly string _path;

        internal Presentation(string path)
        {
            _path = path;
        }

        public void SaveAs(string FileName, PpSaveAsFileType FileFormat)
        {
            LibreOffice.ExportPdf(_path, FileName);
        }

        public void Close()
        {
        }
    }
}
