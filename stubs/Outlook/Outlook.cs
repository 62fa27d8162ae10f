// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook). Outlook is the host
// program and cannot run here, so this plain in-process stand-in holds only the members that the
// project calls. Its contacts live in one XML file, %AppData%\Outlook\Contacts.xml, that a person
// can read and edit (one <Contact> element a contact, one child element a property); a contact's
// picture is the file Photos\<EntryID>.jpg beside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlDefaultFolders { olFolderContacts = 10 }
    public enum OlItemType { olContactItem = 2 }

    public delegate void ApplicationEvents_11_QuitEventHandler();
    public delegate void ExplorerEvents_10_CloseEventHandler();
    public delegate void ItemsEvents_ItemChangeEventHandler(object Item);
    public delegate void ItemsEvents_ItemRemoveEventHandler();

    /// <summary>The application's events; Quit is reached through this interface, as in Outlook.</summary>
    public interface ApplicationEvents_11_Event
    {
        event ApplicationEvents_11_QuitEventHandler Quit;
    }

    /// <summary>The explorer's events; Close is reached through this interface, as in Outlook.</summary>
    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_CloseEventHandler Close;
    }

    public class Application : ApplicationEvents_11_Event
    {
        private NameSpace nameSpace;
        private Explorer explorer;
        private ApplicationEvents_11_QuitEventHandler quit;

        event ApplicationEvents_11_QuitEventHandler ApplicationEvents_11_Event.Quit { add { quit += value; } remove { quit -= value; } }

        public string Name { get { return "Outlook"; } }

        public NameSpace GetNamespace(string type)
        {
            return nameSpace ?? (nameSpace = new NameSpace());
        }

        /// <summary>
        /// Any item type gives a contact in this stub, unlike Outlook, which creates an item of the
        /// type asked for.
        /// </summary>
        public object CreateItem(OlItemType itemType)
        {
            return new ContactItem(GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items, null);
        }

        public Explorer ActiveExplorer()
        {
            return explorer ?? (explorer = new Explorer());
        }

        /// <summary>
        /// Quit only raises the Quit event in this stub; Outlook also shuts itself down.
        /// </summary>
        public void Quit()
        {
            quit?.Invoke();
        }
    }

    public class ApplicationClass : Application { }

    public class Explorer : ExplorerEvents_10_Event
    {
        private ExplorerEvents_10_CloseEventHandler close;

        event ExplorerEvents_10_CloseEventHandler ExplorerEvents_10_Event.Close { add { close += value; } remove { close -= value; } }
        public Microsoft.Office.Core.CommandBars CommandBars { get; } = new Microsoft.Office.Core.CommandBars();

        public void Close()
        {
            close?.Invoke();
        }
    }

    public class NameSpace
    {
        private MAPIFolder contacts;

        /// <summary>
        /// Logon and Logoff do nothing in this stub, whereas Outlook logs on to and off the given
        /// profile.
        /// </summary>
        public void Logon(object profile, object password, object showDialog, object newSession) { }
        public void Logoff() { }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders folder)
        {
            return contacts ?? (contacts = new MAPIFolder());
        }
    }

    public class MAPIFolder
    {
        internal ItemsEvents_ItemChangeEventHandler ItemChange;
        internal ItemsEvents_ItemRemoveEventHandler ItemRemove;

        /// <summary>
        /// The name is fixed in this stub; Outlook gives the folder's own name, which can differ
        /// with the language of the installation.
        /// </summary>
        public string Name { get { return "Contacts"; } }
        /// <summary>
        /// The contacts as the file holds them now, so changes made by another process are seen.
        /// </summary>
        public Items Items { get { return new Items(this); } }
    }

    /// <summary>
    /// The contacts of the file. Save and Delete write the file at once and raise the folder's
    /// ItemChange and ItemRemove, whichever Items object they were hooked on.
    /// </summary>
    public class Items : IEnumerable
    {
        internal static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Outlook"); }
        }
        internal static string FilePath { get { return Path.Combine(Folder, "Contacts.xml"); } }

        private readonly List<ContactItem> list = new List<ContactItem>();
        private readonly MAPIFolder folder;

        /// <summary>
        /// Handlers hooked here are stored on the folder, so they fire for a Save or Delete made
        /// through any Items object, even one no longer referenced; in Outlook an Items object
        /// raises its events only while it is still referenced.
        /// </summary>
        public event ItemsEvents_ItemChangeEventHandler ItemChange { add { folder.ItemChange += value; } remove { folder.ItemChange -= value; } }
        public event ItemsEvents_ItemRemoveEventHandler ItemRemove { add { folder.ItemRemove += value; } remove { folder.ItemRemove -= value; } }

        internal Items(MAPIFolder folder)
        {
            this.folder = folder;
            XDocument doc = Load();
            foreach (XElement e in doc.Root.Elements("Contact"))
                list.Add(new ContactItem(this, e));
            if (list.Any(c => c.IsNewInFile))
                Write(d => { d.Root.RemoveAll(); foreach (ContactItem c in list) d.Root.Add(c.ToXml()); });
        }

        public int Count { get { return list.Count; } }

        public object this[object index] { get { return list[Convert.ToInt32(index) - 1]; } }

        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }

        private static XDocument Load()
        {
            if (!File.Exists(FilePath))
                return new XDocument(new XElement("Contacts"));
            return XDocument.Load(FilePath, LoadOptions.None);
        }

        /// <summary>
        /// Reads the file as it is now, so that changes made by another process are kept, and
        /// writes it back after the change.
        /// </summary>
        private static void Write(Action<XDocument> change)
        {
            Directory.CreateDirectory(Folder);
            XDocument doc = Load();
            change(doc);
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize };
            using (XmlWriter w = XmlWriter.Create(FilePath, settings))
                doc.Save(w);
        }

        private static XElement Find(XDocument doc, string entryID)
        {
            return doc.Root.Elements("Contact").FirstOrDefault(e => (string)e.Element("EntryID") == entryID);
        }

        internal void Saved(ContactItem contact)
        {
            Write(doc => { Find(doc, contact.EntryID)?.Remove(); doc.Root.Add(contact.ToXml()); });
            if (!list.Contains(contact))
                list.Add(contact);
            // A newly saved contact raises ItemChange here as well, whereas Outlook raises ItemAdd
            // for an item added to the folder and ItemChange only for an existing item that
            // changed.
            folder.ItemChange?.Invoke(contact);
        }

        internal void Deleted(ContactItem contact)
        {
            Write(doc => Find(doc, contact.EntryID)?.Remove());
            list.Remove(contact);
            folder.ItemRemove?.Invoke();
        }
    }

    public class ContactItem
    {
        private static readonly DateTime None = new DateTime(4501, 1, 1);
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>();
        private readonly Items items;
        internal readonly bool IsNewInFile;

        internal ContactItem(Items items, XElement element)
        {
            this.items = items;
            if (element != null)
                foreach (XElement e in element.Elements())
                    fields[e.Name.LocalName] = e.Value;
            IsNewInFile = element != null && !(fields.ContainsKey("EntryID") && fields.ContainsKey("LastModificationTime"));
            if (element != null && !fields.ContainsKey("LastModificationTime"))
                Set(File.GetLastWriteTime(Items.FilePath).ToString("s"), "LastModificationTime");
            // A contact gets its EntryID as soon as it is made in this stub, even before any Save;
            // in Outlook a new item has an empty EntryID until it is first saved.
            if (!fields.ContainsKey("EntryID"))
                fields["EntryID"] = "00000000" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        internal XElement ToXml()
        {
            return new XElement("Contact", fields.Where(f => !string.IsNullOrEmpty(f.Value)).Select(f => new XElement(f.Key, f.Value)));
        }

        private string Get([CallerMemberName] string name = null)
        {
            string value;
            return fields.TryGetValue(name, out value) ? value : "";
        }

        private void Set(string value, [CallerMemberName] string name = null)
        {
            fields[name] = value ?? "";
        }

        private DateTime GetDate([CallerMemberName] string name = null)
        {
            DateTime value;
            return DateTime.TryParse(Get(name), out value) ? value : None;
        }

        /// <summary>
        /// As in Outlook, a date lies between 1601 and 4500; 4501-01-01 means none.
        /// </summary>
        private void SetDate(DateTime value, [CallerMemberName] string name = null)
        {
            if (value.Date != None && (value.Year < 1601 || value.Year > 4500))
                throw new ArgumentOutOfRangeException(name, "The date must lie between 1601 and 4500.");
            Set(value.Date == None ? "" : value.ToString("s"), name);
        }

        internal string PhotoPath { get { return Path.Combine(Items.Folder, "Photos", EntryID + ".jpg"); } }

        public string EntryID { get { return Get(); } }
        public DateTime LastModificationTime { get { return GetDate(); } }
        /// <summary>
        /// FullName can only be read in this stub and is joined from the first, middle and last
        /// names; in Outlook it can also be set.
        /// </summary>
        public string FullName { get { return string.Join(" ", new[] { FirstName, MiddleName, LastName }.Where(s => s.Length > 0)); } }

        public string FirstName { get { return Get(); } set { Set(value); } }
        public string LastName { get { return Get(); } set { Set(value); } }
        public string MiddleName { get { return Get(); } set { Set(value); } }
        public string Title { get { return Get(); } set { Set(value); } }
        public string Suffix { get { return Get(); } set { Set(value); } }
        public string NickName { get { return Get(); } set { Set(value); } }
        public string CompanyName { get { return Get(); } set { Set(value); } }
        public string Department { get { return Get(); } set { Set(value); } }
        public string OfficeLocation { get { return Get(); } set { Set(value); } }
        public string JobTitle { get { return Get(); } set { Set(value); } }
        public string Profession { get { return Get(); } set { Set(value); } }
        public string AssistantName { get { return Get(); } set { Set(value); } }
        public string ManagerName { get { return Get(); } set { Set(value); } }
        public string Spouse { get { return Get(); } set { Set(value); } }
        public string Email1Address { get { return Get(); } set { Set(value); } }
        public string Email2Address { get { return Get(); } set { Set(value); } }
        public string Email3Address { get { return Get(); } set { Set(value); } }
        public string IMAddress { get { return Get(); } set { Set(value); } }
        public string WebPage { get { return Get(); } set { Set(value); } }
        public string Body { get { return Get(); } set { Set(value); } }
        public string Categories { get { return Get(); } set { Set(value); } }
        public DateTime Birthday { get { return GetDate(); } set { SetDate(value); } }
        public DateTime Anniversary { get { return GetDate(); } set { SetDate(value); } }

        public string HomeAddressPostOfficeBox { get { return Get(); } set { Set(value); } }
        public string HomeAddressStreet { get { return Get(); } set { Set(value); } }
        public string HomeAddressCity { get { return Get(); } set { Set(value); } }
        public string HomeAddressState { get { return Get(); } set { Set(value); } }
        public string HomeAddressPostalCode { get { return Get(); } set { Set(value); } }
        public string HomeAddressCountry { get { return Get(); } set { Set(value); } }
        public string BusinessAddressPostOfficeBox { get { return Get(); } set { Set(value); } }
        public string BusinessAddressStreet { get { return Get(); } set { Set(value); } }
        public string BusinessAddressCity { get { return Get(); } set { Set(value); } }
        public string BusinessAddressState { get { return Get(); } set { Set(value); } }
        public string BusinessAddressPostalCode { get { return Get(); } set { Set(value); } }
        public string BusinessAddressCountry { get { return Get(); } set { Set(value); } }
        public string OtherAddressPostOfficeBox { get { return Get(); } set { Set(value); } }
        public string OtherAddressStreet { get { return Get(); } set { Set(value); } }
        public string OtherAddressCity { get { return Get(); } set { Set(value); } }
        public string OtherAddressState { get { return Get(); } set { Set(value); } }
        public string OtherAddressPostalCode { get { return Get(); } set { Set(value); } }
        public string OtherAddressCountry { get { return Get(); } set { Set(value); } }

        public string HomeTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string Home2TelephoneNumber { get { return Get(); } set { Set(value); } }
        public string BusinessTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string Business2TelephoneNumber { get { return Get(); } set { Set(value); } }
        public string MobileTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string PagerNumber { get { return Get(); } set { Set(value); } }
        public string CompanyMainTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string PrimaryTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string AssistantTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string CarTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string HomeFaxNumber { get { return Get(); } set { Set(value); } }
        public string OtherFaxNumber { get { return Get(); } set { Set(value); } }
        public string BusinessFaxNumber { get { return Get(); } set { Set(value); } }
        public string ISDNNumber { get { return Get(); } set { Set(value); } }
        public string OtherTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string RadioTelephoneNumber { get { return Get(); } set { Set(value); } }
        public string TelexNumber { get { return Get(); } set { Set(value); } }
        public string TTYTDDTelephoneNumber { get { return Get(); } set { Set(value); } }

        public bool HasPicture { get { return File.Exists(PhotoPath); } }

        public Attachments Attachments
        {
            get { return new Attachments(HasPicture ? new[] { new Attachment(PhotoPath) } : new Attachment[0]); }
        }

        public void AddPicture(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PhotoPath));
            File.Copy(path, PhotoPath, true);
        }

        public void RemovePicture()
        {
            File.Delete(PhotoPath);
        }

        public void Save()
        {
            Set(DateTime.Now.ToString("s"), "LastModificationTime");
            items.Saved(this);
        }

        public void Delete()
        {
            // Delete removes the contact and its picture from disk at once in this stub, whereas
            // Outlook moves a deleted item to the Deleted Items folder.
            RemovePicture();
            items.Deleted(this);
        }
    }

    public class Attachments : IEnumerable
    {
        private readonly Attachment[] list;
        internal Attachments(Attachment[] list) { this.list = list; }
        public int Count { get { return list.Length; } }
        public Attachment this[object index] { get { return list[Convert.ToInt32(index) - 1]; } }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    public class Attachment
    {
        private readonly string path;
        internal Attachment(string path) { this.path = path; }
        public string DisplayName { get { return "ContactPicture.jpg"; } }
        public string FileName { get { return "ContactPicture.jpg"; } }

        public void SaveAsFile(string target)
        {
            File.Copy(path, target, true);
        }
    }
}
