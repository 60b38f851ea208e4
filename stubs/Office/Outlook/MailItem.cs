// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using System;

namespace Microsoft.Office.Interop.Outlook
{
    public class MailItem
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        /// <summary>
        /// Prints the mail that Outlook would show.
        /// </summary>
        public void Display(object Modal = null)
        {
            Console.WriteLine($"[Outlook] メール\nTo: {To}\n件名: {Subject}\n{Body}");
        }
    }
}
