// Plain stand-in for the Office interop type of the same name (see Office.csproj).
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1
    }
}
