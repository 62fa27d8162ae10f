// Stand-in for Redemption, a third-party Outlook library that reads the properties Outlook guards
// (e-mail addresses, body, attachments). It cannot be had here, so this plain stand-in holds only
// the members the DB plugin calls and reads through the Outlook stand-in's contact it is given.
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Redemption
{
    public static class RedemptionLoader
    {
        public static string DllLocation32Bit { get; set; }
        public static string DllLocation64Bit { get; set; }

        public static SafeContactItem new_SafeContactItem()
        {
            return new SafeContactItem();
        }
    }

    public class SafeContactItem
    {
        private Outlook.ContactItem contact;

        public object Item
        {
            get { return contact; }
            set { contact = (Outlook.ContactItem)value; }
        }

        public string Email1Address { get { return contact.Email1Address; } }
        public string Email2Address { get { return contact.Email2Address; } }
        public string Email3Address { get { return contact.Email3Address; } }
        public string Body { get { return contact.Body; } }
        public string IMAddress { get { return contact.IMAddress; } }
        public Outlook.Attachments Attachments { get { return contact.Attachments; } }
    }
}
