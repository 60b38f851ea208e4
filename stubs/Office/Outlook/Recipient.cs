// Plain stand-in for the Office interop type of the same name (see Office.csproj).
namespace Microsoft.Office.Interop.Outlook
{
    public class Recipient
    {
        internal Recipient(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public int Type { get; set; }
    }
}
