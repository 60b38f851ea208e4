// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        public Application()
        {
            LibreOffice.EnsureInstalled();
            Workbooks = new Workbooks();
        }

        public Workbooks Workbooks { get; }

        public bool DisplayAlerts { get; set; } = true;

        public void Quit()
        {
        }
    }
}
