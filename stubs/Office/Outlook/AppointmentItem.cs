// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using System;

namespace Microsoft.Office.Interop.Outlook
{
    public class AppointmentItem
    {
        public OlMeetingStatus MeetingStatus { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime Start { get; set; }
        public int Duration { get; set; }
        public Recipients Recipients { get; } = new Recipients();

        /// <summary>
        /// Prints the meeting request that Outlook would show.
        /// </summary>
        public void Display(object Modal = null)
        {
            Console.WriteLine($"[Outlook] 会議 ({MeetingStatus})\n件名: {Subject}\n日時: {Start:yyyy/MM/dd HH:mm} ({Duration}分)\n出席者: {Recipients}\n{Body}");
        }
    }
}
