// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public class Application
    {
        public Application()
        {
            LibreOffice.EnsureInstalled();
            Documents = new Documents();
        }

        public Documents Documents { get; }

        public void Quit(object SaveChanges = null)
        {
        }
    }
}
