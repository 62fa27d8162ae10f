/*
 * Checks PhotoResizer's shrinking to a 160-pixel box as JPEG, the one-line encoding of multi-line
 * contact fields, and the creation of the SyncInfo file when it is missing. Each picture test
 * writes a PNG into a wiped AppData folder and loads the result without holding the file open.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Helper;
using Xunit;

public class HelperTests
{
    /// <summary>
    /// Writes a PNG of the given size into a fresh folder and returns its path.
    /// </summary>
    private static string Picture(int width, int height)
    {
        // The folder is wiped on every call, so only the latest picture exists.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "phototest");
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "pic.png");
        using (Bitmap b = new Bitmap(width, height))
            b.Save(path, ImageFormat.Png);
        return path;
    }

    private static Image Load(string path)
    {
        // Loading from a byte copy leaves the file unlocked for the next test step.
        return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
    }

    [Fact]
    public void ResizeImageShrinksToA160BoxAsJpeg()
    {
        string path = Picture(800, 400);
        // 800x400 is scaled by 160/800 to 160x80 and written beside the source as pic_resized.jpg.
        string resized = PhotoResizer.resizeImage(path, "pic.png");

        Assert.Equal(Path.Combine(Path.GetDirectoryName(path), "pic_resized.jpg"), resized);
        using (Image image = Load(resized))
        {
            Assert.Equal(ImageFormat.Jpeg, image.RawFormat);
            Assert.Equal(new Size(160, 80), image.Size);
        }
    }

    [Fact]
    public void ResizeImageReturnsOnlyAnImageWithinTheBoxAsItIs()
    {
        string path = Picture(120, 160);
        // 120x160 already fits the box, so the source path comes back unchanged.
        Assert.Equal(path, PhotoResizer.resizeImage(path, "pic.png"));

        path = Picture(400, 100);
        // 400x100 is scaled by 160/400 to 160x40.
        using (Image image = Load(PhotoResizer.resizeImage(path, "pic.png")))
            Assert.Equal(new Size(160, 40), image.Size);
    }

    [Fact]
    public void ResizeImageOfAnUnreadableFileGivesEmpty()
    {
        string path = Picture(10, 10);
        File.WriteAllText(path, "not a picture");
        // A file that is not an image yields an empty string.
        Assert.Equal("", PhotoResizer.resizeImage(path, "pic.png"));
    }

    [Fact]
    public void ContactFieldFormatKeepsAMultiLineNoteOnOneLine()
    {
        string note = "Line one\r\nLine two\r\n\r\nLine four";
        string field = GeneralHelper.FormatContactField(note);
        // Each CRLF, including the empty line's, becomes a literal \n, and DeformatContactField
        // restores the original.
        Assert.Equal("Line one\\nLine two\\n\\nLine four", field);
        Assert.Equal(note, GeneralHelper.DeformatContactField(field));
    }

    [Fact]
    public void SyncInfoFileIsCreatedWhenMissing()
    {
        File.Delete(SyncInfo.SyncInfoFilePath);
        // With the file missing, the getter returns null and recreates the file.
        Assert.Null(SyncInfo.LastSyncTime);

        DataSet ds = new DataSet();
        ds.ReadXml(SyncInfo.SyncInfoFilePath);
        // The recreated file holds a MinValue sync time and a Contacts table with a LastRead
        // column.
        Assert.Equal(DateTime.MinValue, Convert.ToDateTime(ds.Tables["SyncTime"].Rows[0]["TimeInternal"]));
        Assert.NotNull(ds.Tables["Contacts"].Columns["LastRead"]);

        SyncInfo.LastSyncTime = new DateTime(2025, 3, 4, 5, 6, 7);
        Assert.Equal(new DateTime(2025, 3, 4, 5, 6, 7), SyncInfo.LastSyncTime);
    }
}
