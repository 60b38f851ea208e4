// Plain stand-in for the Office interop type of the same name (see Office.csproj).
namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0
    }
}
