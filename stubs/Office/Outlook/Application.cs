// Plain stand-in for the Office interop type of the same name (see Office.csproj).
namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        public object CreateItem(OlItemType ItemType)
        {
            if (ItemType == OlItemType.olAppointmentItem) return new AppointmentItem();
            return new MailItem();
        }
    }
}
