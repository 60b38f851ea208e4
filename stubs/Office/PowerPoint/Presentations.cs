// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Presentations
    {
        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            return new Presentation(LibreOffice.Open(FileName));
        }
    }
}
