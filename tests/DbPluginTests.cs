/*
 * Drives the DB plugin's module, session and store contexts the way the sync engine would, against
 * a contacts XML file and photo folder written fresh under AppData for each test. The constructor
 * clears the folder, resets the static Outlook instance and fixes the last sync time. Each test
 * then writes its contacts and photos, calls Open, and checks both the plugin's answers and what
 * Outlook reads back from the file. Dispose releases the three contexts in reverse order, but only
 * when Open ran.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Helper;
using Microsoft.Office.Interop.Outlook;
using sysync_csharp;
using Xunit;

/// <summary>
/// The DB plugin driven as the engine drives it, over the Outlook stand-in's contacts file. Each test
/// starts from a fresh file and a fresh Outlook instance.
/// </summary>
public class DbPluginTests : IDisposable
{
    /// <summary>
    /// Contacts.xml and the Photos subfolder live here, and the constructor deletes the whole
    /// folder before every test.
    /// </summary>
    private static readonly string OutlookFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Outlook");
    private readonly dbapi_outlook plugin = new dbapi_outlook();
    /// <summary>
    /// Handles filled in by Open; store stays 0 when a test never opens, which Dispose uses to skip
    /// cleanup.
    /// </summary>
    private uint module, session, store;

    public DbPluginTests()
    {
        // The statically held Outlook instance is dropped first, so this test's contacts file is
        // read fresh and nothing from an earlier test remains.
        OutlookInstance.NullifyOutlookInstance();
        if (Directory.Exists(OutlookFolder))
            Directory.Delete(OutlookFolder, true);
        // With the last sync fixed at 2024-01-01, Otto (modified 2020) falls before it while Anna
        // carries no modification time, which yields the two statuses the read test expects.
        SyncInfo.LastSyncTime = new DateTime(2024, 1, 1);
    }

    /// <summary>
    /// Writes the contacts file as a person would: one element a field, given as name/value pairs.
    /// </summary>
    private static void WriteContacts(params string[][] contacts)
    {
        Directory.CreateDirectory(OutlookFolder);
        // Each contact array is read as pairs, f[2i] naming the element and f[2i+1] giving its
        // text; Anna's 22 strings give 11 elements.
        XElement root = new XElement("Contacts", contacts.Select(f => new XElement("Contact",
            Enumerable.Range(0, f.Length / 2).Select(i => new XElement(f[2 * i], f[2 * i + 1])))));
        // Entitize writes the "\r" of Anna's Body as a character reference, so the CRLF survives
        // XML line-ending normalisation when the file is read back.
        using (XmlWriter w = XmlWriter.Create(Path.Combine(OutlookFolder, "Contacts.xml"), new XmlWriterSettings { NewLineHandling = NewLineHandling.Entitize }))
            root.Save(w);
    }

    /// <summary>
    /// Anna fills three phones, two comma-separated categories, a birthday, a two-line note and two
    /// e-mail addresses.
    /// </summary>
    private static readonly string[] Anna =
    {
        "EntryID", "A1", "FirstName", "Anna", "LastName", "Berg", "MobileTelephoneNumber", "+49 170 1",
        "HomeTelephoneNumber", "+49 30 2", "BusinessTelephoneNumber", "+49 40 3", "Categories", "Family, Friends",
        "Birthday", "1980-05-17T00:00:00", "Body", "Line one\r\nLine two", "Email1Address", "anna@example.org",
        "Email2Address", "anna.berg@example.com"
    };

    /// <summary>
    /// Otto's modification time lies before the fixed last sync time.
    /// </summary>
    private static readonly string[] Otto = { "EntryID", "B2", "FirstName", "Otto", "LastName", "Kern", "LastModificationTime", "2020-01-01T00:00:00" };

    /// <summary>
    /// Writes a blank JPEG of the given size as Photos\&lt;EntryID&gt;.jpg, the file ReadBlob,
    /// WriteBlob and DeleteItem act on in these tests.
    /// </summary>
    private static void WritePhoto(string entryID, int width, int height)
    {
        Directory.CreateDirectory(Path.Combine(OutlookFolder, "Photos"));
        using (Bitmap b = new Bitmap(width, height))
        using (Stream s = File.Create(Path.Combine(OutlookFolder, "Photos", entryID + ".jpg")))
            b.Save(s, ImageFormat.Jpeg);
    }

    /// <summary>
    /// The contacts as Outlook now has them in its file, by EntryID.
    /// </summary>
    private static ContactItem Saved(string entryID)
    {
        // A new ApplicationClass reads the file as it now stands; FirstOrDefault yields null once
        // the contact is gone.
        return new ApplicationClass().GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items
            .Cast<ContactItem>().FirstOrDefault(c => c.EntryID == entryID);
    }

    private void Open()
    {
        SDK_Interface_Struct cb = new SDK_Interface_Struct();
        // Module, session and store are created in this order, and each call must return 0 before
        // the next runs.
        Assert.Equal(0, plugin.Module_CreateContext(out module, "SyncMLOutlookDBPlugin", null, "outlook", ref cb));
        Assert.Equal(0, plugin.Session_CreateContext(out session, "session", ref cb));
        Assert.Equal(0, plugin.CreateContext(out store, "contacts", ref cb, "dev", "usr"));
    }

    public void Dispose()
    {
        if (store == 0)
            return;
        plugin.DeleteContext(store);
        plugin.Session_DeleteContext(session);
        plugin.Module_DeleteContext(module);
    }

    [Fact]
    public void ReadingGivesItemTextWithStatusSinceLastSync()
    {
        WriteContacts(Anna, Otto);
        Open();
        plugin.StartDataRead(store, "", "");
        ItemIDType id = new ItemIDType();
        string data;
        uint status;

        // The final argument is true only on the first call of a read.
        plugin.ReadNextItem(store, ref id, out data, out status, true);
        Assert.Equal("A1", id.item);
        Assert.Equal(1u, status);
        // Each line must appear framed by CRLF, so "2:Anna" cannot match inside a longer line. The
        // note's CRLF comes out as a literal \n, the categories are split with their space
        // dropped, the birthday keeps only its date, field 49 is empty, and the photo is
        // referenced by BLOBID rather than inlined.
        foreach (string line in new[] { "2:Anna", "3:Berg", "12[0]:+49 170 1", "12[1]:+49 30 2", "12[2]:+49 40 3",
            "13[0]:4096", "13[1]:65536", "13[2]:16777216", "35:anna@example.org", "36:anna.berg@example.com",
            "40:Line one\\nLine two", "46:1980-05-17", "48[0]:Family", "48[1]:Friends", "49:", "50;BLOBID=50" })
            Assert.Contains("\r\n" + line + "\r\n", data);

        plugin.ReadNextItem(store, ref id, out data, out status, false);
        Assert.Equal("B2", id.item);
        Assert.Equal(2u, status);
        Assert.Contains("\r\n2:Otto\r\n", data);

        // Once the items are exhausted, the read reports status 0 and empty data.
        plugin.ReadNextItem(store, ref id, out data, out status, false);
        Assert.Equal(0u, status);
        Assert.Equal("", data);
        Assert.Equal(0, plugin.EndDataRead(store));
    }

    [Fact]
    public void InsertItemSavesTheContactReadFromAnItem()
    {
        WriteContacts(Anna);
        Open();
        ItemIDType id = new ItemIDType { item = "A1" };
        string data;
        // Anna's item text as read is fed straight back in, so this is a read/insert round trip.
        plugin.ReadItem(store, ref id, out data);

        ItemIDType newID = new ItemIDType();
        plugin.StartDataWrite(store);
        Assert.Equal(0, plugin.InsertItem(store, data, ref newID));

        ContactItem c = Saved(newID.item);
        Assert.NotEqual("A1", c.EntryID);
        // The insert creates a new contact with its own EntryID and leaves A1 alone.
        Assert.Equal("Anna Berg", c.FullName);
        Assert.Equal(new[] { "+49 170 1", "+49 30 2", "+49 40 3" }, new[] { c.MobileTelephoneNumber, c.HomeTelephoneNumber, c.BusinessTelephoneNumber });
        // The split categories are joined again without the space.
        Assert.Equal("Family,Friends", c.Categories);
        Assert.Equal(new DateTime(1980, 5, 17), c.Birthday);
        // Anna has no anniversary, so it reads back as 4501-01-01.
        Assert.Equal(new DateTime(4501, 1, 1), c.Anniversary);
        Assert.Equal("Line one\r\nLine two", c.Body);
        // Email3 is empty, which leaves the trailing space.
        Assert.Equal("anna@example.org anna.berg@example.com ", c.Email1Address + " " + c.Email2Address + " " + c.Email3Address);
    }

    [Fact]
    public void UpdateItemChangesAndDeleteItemRemovesAContact()
    {
        WriteContacts(Anna, Otto);
        WritePhoto("B2", 40, 40);
        Open();
        ItemIDType id = new ItemIDType { item = "A1" }, updID = new ItemIDType();
        plugin.StartDataWrite(store);
        // The update carries a single phone, 12[0] with 13[0]:16777216, which lands in
        // BusinessTelephoneNumber. Mobile, home and categories are absent from the text and come
        // back empty.
        Assert.Equal(0, plugin.UpdateItem(store, "0:\r\n1:10\r\n2:Anna\r\n3:Lund\r\n12[0]:+49 89 4\r\n13[0]:16777216\r\n35:anna@lund.example\r\n40:Note\r\n", ref id, ref updID));
        // An update keeps the item's EntryID.
        Assert.Equal("A1", updID.item);
        ContactItem c = Saved("A1");
        Assert.Equal("Anna Lund", c.FullName);
        // The item has no field 5: the "5:" inside "35:" is not taken for it.
        Assert.Equal("anna@lund.example", c.Email1Address + c.Title);
        Assert.Equal("+49 89 4", c.BusinessTelephoneNumber);
        Assert.Equal("", c.MobileTelephoneNumber + c.HomeTelephoneNumber + c.Categories);
        Assert.Equal("Note", c.Body);

        id.item = "B2";
        // Deleting B2 removes the contact and its photo file, and leaves A1 in place.
        Assert.Equal(0, plugin.DeleteItem(store, ref id));
        Assert.Null(Saved("B2"));
        Assert.False(File.Exists(Path.Combine(OutlookFolder, "Photos", "B2.jpg")));
        Assert.NotNull(Saved("A1"));
    }

    [Fact]
    public void UnparsableItemAnswers415AndIsRecorded()
    {
        // ExtractData fails on nothing the stand-in accepts; only missing item data reaches its
        // ItemUnparsableException.
        WriteContacts(Otto);
        Open();
        ItemIDType newID = new ItemIDType { item = "" };
        // Null item data is answered with 415 and nothing is inserted.
        Assert.Equal(415, plugin.InsertItem(store, null, ref newID));
        // Exactly one processing error is recorded, and it is of the insert/update kind.
        ContactProcessingError error = Assert.Single(SyncInfo.processingErrors);
        Assert.IsType<ContactInsertionUpdateError>(error);
        Assert.StartsWith("Item unparsable.", error.ErrorInformation);
        Assert.Equal(1, new ApplicationClass().GetNamespace("MAPI").GetDefaultFolder(OlDefaultFolders.olFolderContacts).Items.Count);
    }

    [Fact]
    public void ReadBlobHandsOutThePhotoShrunkToJpegInChunks()
    {
        WriteContacts(Otto);
        WritePhoto("B2", 400, 300);
        Open();
        ItemIDType id = new ItemIDType { item = "B2" };
        MemoryStream photo = new MemoryStream();
        byte[] block = null;
        uint size, total;
        bool last;
        int chunks = 0;
        do
        {
            // size goes in as the 200-byte request and comes back as the count actually delivered,
            // so it is reset before every call.
            size = 200;
            // The first-call flag is true only when chunks is 0.
            plugin.ReadBlob(store, ref id, "50", ref block, ref size, out total, chunks == 0, out last);
            photo.Write(block, 0, (int)size);
            chunks++;
        }
        while (!last && chunks < 100);

        // A 400x300 photo comes back as 160x120, in more than one chunk, with total equal to the
        // bytes received.
        Assert.True(chunks > 1);
        Assert.Equal(total, (uint)photo.Length);
        using (Image image = Image.FromStream(photo))
        {
            Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
            Assert.Equal(new Size(160, 120), image.Size);
        }
    }

    [Fact]
    public void WriteBlobOfBase64ChunksSetsThePicture()
    {
        WriteContacts(Otto);
        WritePhoto("B2", 40, 40);
        byte[] jpeg;
        using (Bitmap b = new Bitmap(120, 90))
        using (MemoryStream s = new MemoryStream())
        {
            b.SetPixel(5, 5, Color.Red);
            b.Save(s, ImageFormat.Jpeg);
            jpeg = s.ToArray();
        }
        string base64 = Convert.ToBase64String(jpeg);
        Open();
        ItemIDType id = new ItemIDType { item = "B2" };
        plugin.StartDataWrite(store);
        // The picture travels as base64 ASCII in 400-character chunks, and total is the full
        // base64 length. The first and last flags are set from the chunk position.
        for (int at = 0; at < base64.Length; at += 400)
        {
            byte[] chunk = Encoding.ASCII.GetBytes(base64.Substring(at, Math.Min(400, base64.Length - at)));
            plugin.WriteBlob(store, ref id, "50", chunk, (uint)chunk.Length, (uint)base64.Length, at == 0, at + 400 >= base64.Length);
        }

        Assert.True(Saved("B2").HasPicture);
        // The stored file matches the original JPEG byte for byte, so the 120x90 picture is
        // decoded and saved without being resized.
        Assert.Equal(jpeg, File.ReadAllBytes(Path.Combine(OutlookFolder, "Photos", "B2.jpg")));
    }
}
