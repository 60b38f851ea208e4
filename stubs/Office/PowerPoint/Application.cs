// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Application
    {
        public Application()
        {
            LibreOffice.EnsureInstalled();
            Presentations = new Presentations();
        }

        public Presentations Presentations { get; }

        public void Quit()
        {
        }
    }
}
