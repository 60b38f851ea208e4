// Plain stand-in for the Office interop type of the same name (see Office.csproj).
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public class Recipients
    {
        private readonly List<Recipient> _items = new List<Recipient>();

        public Recipient Add(string Name)
        {
            var recipient = new Recipient(Name);
            _items.Add(recipient);
            return recipient;
        }

        /// <summary>
        /// With no address book, only names that are e-mail addresses resolve.
        /// </summary>
        public bool ResolveAll()
        {
            return _items.All(r => r.Name.Contains("@"));
        }

        public override string ToString()
        {
            return string.Join("; ", _items.Select(r => r.Name));
        }
    }
}
