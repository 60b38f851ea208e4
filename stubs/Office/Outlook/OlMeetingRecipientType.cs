// Plain stand-in for the Office interop type of the same name (see Office.csproj).
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlMeetingRecipientType
    {
        olRequired = 1
    }
}
