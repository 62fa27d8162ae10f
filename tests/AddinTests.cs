/*
 * Tests the Outlook add-in by running it inside the test process. StartOutlook clears
 * ToolbarSettings' static cache and then connects a fresh Connect to a new Outlook application.
 * The tests check the toolbar built from the saved settings file, the settings written back when
 * the explorer closes, and the requests sent to the client. Requests are observed through the real
 * client's log or through ClientWindow, a form that records window messages 700 to 706. Tests that
 * start the client kill the client processes in finally, so later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using OutlookSharedAddIn;
using WelteNex;
using Xunit;

public class AddinTests
{
    /// <summary>
    /// The add-in's settings file under the user's application-data folder; tests write, delete or
    /// read it directly.
    /// </summary>
    static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quarazo", "AddinSettings.xml");

    /// <summary>Stands for the client's window and records the add-in requests its WndProc receives.</summary>
    class ClientWindow : Form
    {
        readonly List<int> received = new List<int>();

        public ClientWindow()
        {
            Text = "Quarazo-Outlook Sync Client";
            Show();
            // DoEvents lets the new window process its creation messages before the test goes on.
            System.Windows.Forms.Application.DoEvents();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Processes the messages that destroying the window leaves queued, before the next
            // test runs.
            System.Windows.Forms.Application.DoEvents();
        }

        protected override void WndProc(ref Message m)
        {
            // Only messages 700 through 706 are recorded, and every message still goes on to the
            // base handler so the form keeps working.
            if (m.Msg >= 700 && m.Msg <= 706)
                received.Add(m.Msg);
            base.WndProc(ref m);
        }

        public bool Got(int msg, int times = 1)
        {
            // Polls for up to 5 seconds. The count is cumulative, so Got(705, 2) succeeds only
            // once a second 705 has arrived since the window opened.
            return ClientTests.Pump(() => received.Count(m => m == msg) >= times, 5);
        }
    }

    /// <summary>Does Outlook's start: a new application with the add-in connected.</summary>
    static Microsoft.Office.Interop.Outlook.Application StartOutlook(out Connect addIn)
    {
        // ToolbarSettings reads its file once a process, and each Outlook start is a new process.
        typeof(ToolbarSettings).GetField("dtSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(ToolbarSettings).GetField("_settingsFilePath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
        var outlook = new Microsoft.Office.Interop.Outlook.Application();
        addIn = new Connect();
        Array custom = new object[0];
        // ext_cm_Startup makes the connection look like one made when Outlook starts. custom is a
        // variable because the parameter is passed by ref.
        addIn.OnConnection(outlook, ext_ConnectMode.ext_cm_Startup, new COMAddIn(), ref custom);
        return outlook;
    }

    /// <summary>
    /// Finds the control by its Tag on the active explorer's command bars and executes it as a
    /// click would. The call fails if no button carries the tag.
    /// </summary>
    static void Click(Microsoft.Office.Interop.Outlook.Application outlook, string tag)
    {
        ((CommandBarButton)outlook.ActiveExplorer().CommandBars.FindControl(null, null, tag, null)).Execute();
    }

    [Fact]
    public void ToolbarIsBuiltAndPlacedFromSavedSettings()
    {
        DataSet saved = new DataSet(ToolbarSettings.SettingsDataSetName);
        DataTable table = saved.Tables.Add(ToolbarSettings.SettingsTableName);
        foreach (string key in new[] { "CommandBarTop", "CommandBarLeft", "CommandBarVisible", "CommandBarRowIndex" })
            table.Columns.Add(key);
        // The columns were added in the order Top, Left, Visible, RowIndex, so this row means top
        // 120, left 340, hidden, row index 2.
        table.Rows.Add("120", "340", "False", "2");
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        saved.WriteXml(SettingsFile);

        CommandBar bar = StartOutlook(out _).ActiveExplorer().CommandBars["Quarazo"];

        Assert.Equal(new[] { 120, 340, 2 }, new[] { bar.Top, bar.Left, bar.RowIndex });
        Assert.False(bar.Visible);
        // Buttons placed directly on the bar come first, then the controls inside its popups, and
        // their tags must read 1 to 4 in that order.
        Assert.Equal(new[] { "1", "2", "3", "4" }, bar.Controls.OfType<CommandBarButton>()
            .Concat(bar.Controls.OfType<CommandBarPopup>().SelectMany(p => p.Controls)).Select(c => c.Tag));
    }

    [Fact]
    public void ExplorerCloseSavesPositionAndVisibility()
    {
        // With no settings file the bar starts visible, as asserted below, so each value set next
        // differs from the starting state.
        File.Delete(SettingsFile);
        var outlook = StartOutlook(out _);
        CommandBar bar = outlook.ActiveExplorer().CommandBars["Quarazo"];
        Assert.True(bar.Visible);
        bar.Top = 55;
        bar.Left = 66;
        bar.RowIndex = 3;
        bar.Visible = false;
        bar.Position = MsoBarPosition.msoBarFloating;

        // Closing the explorer is what writes the settings; the file is read right after, without
        // waiting.
        outlook.ActiveExplorer().Close();

        DataSet saved = new DataSet();
        saved.ReadXml(SettingsFile);
        DataRow row = saved.Tables["Settings"].Rows[0];
        // Joining the five values lets one comparison check them all and show them together on
        // failure.
        Assert.Equal("55 66 3 False msoBarFloating", string.Join(" ", row["CommandBarTop"], row["CommandBarLeft"],
            row["CommandBarRowIndex"], row["CommandBarVisible"], row["CommandBarPosition"]));
    }

    [Fact]
    public void ClickWithClientRunningReachesItsWindowAs700PlusTag()
    {
        using (Process client = ClientTests.StartClient(""))
        {
            try
            {
                Click(StartOutlook(out _), "4");
                // The click on tag 4 is expected to show up in the running client's log as the
                // OpenPreferenceTab request.
                Assert.True(ClientTests.Pump(() => ClientTests.ClientLog().Contains("OpenPreferenceTab"), 5));
                // There is still exactly one client process: the click used the running client and
                // started no second one.
                Assert.Single(Process.GetProcessesByName("WelteNex"));
            }
            finally
            {
                ClientTests.KillClients();
            }
        }
    }

    [Fact]
    public void ClickWithNoClientRunningStartsTheClient()
    {
        // Precondition: no client is running, so the click has to start one.
        Assert.Empty(Process.GetProcessesByName("WelteNex"));
        var outlook = StartOutlook(out _);
        try
        {
            // The click waits for the new client's window, so its request reaches it.
            Click(outlook, "3");
            Assert.True(ClientTests.Pump(() => ClientTests.ClientLog().Contains("OpenStatusTab"), 5));
        }
        finally
        {
            ClientTests.KillClients();
        }
    }

    [Fact]
    public void ContactChangeAndRemoveSend705()
    {
        using (ClientWindow window = new ClientWindow())
        {
            var outlook = StartOutlook(out _);
            ContactItem contact = (ContactItem)outlook.CreateItem(OlItemType.olContactItem);
            contact.LastName = "AddinTest";
            contact.Save();
            // Saving a new contact must reach the window as message 705.
            Assert.True(window.Got(705));
            contact.Delete();
            // Deleting the contact must send a second 705.
            Assert.True(window.Got(705, 2));
        }
    }

    [Fact]
    public void ShutdownSends706()
    {
        using (ClientWindow window = new ClientWindow())
        {
            StartOutlook(out Connect addIn);
            Array custom = new object[0];
            // OnBeginShutdown takes its custom array by ref, as OnConnection does.
            addIn.OnBeginShutdown(ref custom);
            // Shutdown must reach the window as message 706.
            Assert.True(window.Got(706));
        }
    }
}
