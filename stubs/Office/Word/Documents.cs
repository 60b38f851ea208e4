// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public class Documents
    {
        public Document Open(object FileName, object ReadOnly = null)
        {
            return new Document(LibreOffice.Open((string)FileName));
        }
    }
}
