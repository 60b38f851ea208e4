// Plain stand-in for the Office interop type of the same name (see Office.csproj).
namespace Microsoft.Office.Interop.Outlook
{
    public enum OlMeetingStatus
    {
        olNonMeeting = 0,
        olMeeting = 1
    }
}
