/*
 * Drives the sync client's form on the test thread against a sync server process on a loopback
 * port. Results are checked in the server's folder and in the contacts Outlook holds. xUnit makes
 * a new instance for each test, so the constructor clears both application-data folders, resets
 * static flags and picks a free port, and Dispose closes the form, kills the client and server
 * processes and deletes the server folder. Pump is the shared wait: it runs the message loop until
 * a condition holds or time runs out, so the form's handlers and timers keep running while a test
 * waits. Client processes are found both by name and by their command lines under /proc.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Helper;
using WelteNex;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

/// <summary>
/// The client's jobs through its window, with the sync server stand-in on loopback and the
/// contacts in the Outlook stand-in's file.
/// </summary>
public class ClientTests : IDisposable
{
    /// <summary>
    /// The folder of the test binaries; Start resolves every executable it launches from here.
    /// </summary>
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    /// <summary>
    /// Unique to each test instance: Guid format N gives 32 hex digits with no hyphens, so separate
    /// runs do not share a folder.
    /// </summary>
    private readonly string serverFolder = Path.Combine(Path.GetTempPath(), "server_" + Guid.NewGuid().ToString("N"));
    private string url;
    private Process server;
    internal QuarazoSyncClient form;

    public ClientTests()
    {
        // Removes both folders under application data, with their contents, so no contacts,
        // settings or logs carry over from an earlier test.
        foreach (string path in new[] { "Outlook", "Quarazo" })
            if (Directory.Exists(Path.Combine(AppData, path)))
                Directory.Delete(Path.Combine(AppData, path), true);
        // Static state in the client survives between tests in one process, so OutlookInstance and
        // the four uiapp flags are reset here.
        OutlookInstance.NullifyOutlookInstance();
        uiapp.cancellationPending = uiapp.suspendPending = uiapp.outlookClosed = uiapp.syncWasPaused = false;
        Directory.CreateDirectory(serverFolder);
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/sync/";
        free.Stop();
    }

    public void Dispose()
    {
        // IsDisposed is checked because AddinRequestsReachTheWindowsHandler disposes the form
        // itself.
        if (form != null && !form.IsDisposed)
            form.Close();
        KillClients();
        if (server != null && !server.HasExited)
            server.Kill();
        Directory.Delete(serverFolder, true);
    }

    /// <summary>
    /// Returns the window handle as an int, 0 when no window has the title; callers compare the
    /// result with 0 or cast it to IntPtr.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    internal static extern int FindWindow(string lpClassName, string lpWindowName);

    /// <summary>
    /// SendMessage does not return until the window procedure has handled the message. For a window
    /// owned by the calling thread, it calls that procedure directly.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Starts the client as a person does, bin/WelteNex, and waits for its window.
    /// </summary>
    internal static Process StartClient(string arguments)
    {
        Process client = Start("WelteNex", arguments);
        // Waits up to 30 seconds for the client's title to appear. The result is not checked, so
        // the process is returned either way.
        Pump(() => FindWindow(null, QuarazoSyncClient.WindowTitle) != 0, 30);
        return client;
    }

    internal static void KillClients()
    {
        // Clients are collected both by process name and by any command line that names the
        // executable, and Distinct drops ids found both ways.
        foreach (int id in Process.GetProcessesByName("WelteNex").Concat(Commands("WelteNex.exe").Select(c => c.Item1)).Select(p => p.Id).Distinct())
            try
            {
                // A process that exited after being listed makes GetProcessById throw
                // ArgumentException, which the catch below skips.
                Process.GetProcessById(id).Kill();
            }
            catch (ArgumentException) { }
        // Waits up to 5 seconds for the killed processes to disappear.
        Pump(() => Process.GetProcessesByName("WelteNex").Length == 0, 5);
    }

    /// <summary>
    /// The running processes whose command line holds the given text, with that command line.
    /// </summary>
    private static Tuple<Process, string>[] Commands(string text)
    {
        // Scans /proc, where each all-digit directory name is a process id and cmdline holds that
        // process's arguments separated by NUL bytes. The NULs become spaces, so arguments a and b
        // read "a b ", and a text such as "X.exe True x" can match across several arguments.
        // IOException covers processes that end during the read.
        return Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(pid => pid.All(char.IsDigit))
            .Select(pid => { try { return Tuple.Create(pid, File.ReadAllText("/proc/" + pid + "/cmdline").Replace('\0', ' ')); } catch (IOException) { return null; } })
            .Where(c => c != null && c.Item2.Contains(text)).Select(c => Tuple.Create(Process.GetProcessById(int.Parse(c.Item1)), c.Item2)).ToArray();
    }

    /// <summary>
    /// The newest log of a client window.
    /// </summary>
    internal static string ClientLog()
    {
        // Picks the log file written most recently, so a newer client's log wins over older ones
        // from the same test.
        string log = Directory.GetFiles(Path.Combine(AppData, "Quarazo", "Logs"), "log_sync_client_*").OrderBy(File.GetLastWriteTime).Last();
        // FileShare.ReadWrite lets the file be read while the client still has it open for
        // writing.
        using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            return reader.ReadToEnd();
    }

    internal static Process Start(string file, string arguments)
    {
        // UseShellExecute must be false for RedirectStandardOutput to be allowed.
        return Process.Start(new ProcessStartInfo(Path.Combine(Bin, file), arguments) { UseShellExecute = false, RedirectStandardOutput = true });
    }

    /// <summary>
    /// Runs the message loop until done or the seconds have passed; tells whether it is done.
    /// </summary>
    internal static bool Pump(Func<bool> done, int seconds = 20)
    {
        // DoEvents runs this thread's message loop, where the test's forms and timers live, so
        // their handlers run while the test waits. The 20 ms sleep keeps the loop from spinning.
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (!done() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        // done() is asked once more after the loop, so a condition that turned true at the
        // deadline still counts as met.
        return done();
    }

    private void StartServer(string password = "secret")
    {
        // The arguments are the URL, the quoted folder (the temp path may hold spaces), the user
        // name and the password.
        server = Start("SyncServer.exe", url + " \"" + serverFolder + "\" ann " + password);
        // The server counts as ready once a TCP connection to the URL's port succeeds. A refused
        // connection throws SocketException, and polling goes on for up to the default 20 seconds.
        Pump(() => { try { new TcpClient("127.0.0.1", new Uri(url).Port).Close(); return true; } catch (SocketException) { return false; } });
    }

    /// <summary>
    /// Opens the window and points it at the server through its Preferences tab.
    /// </summary>
    private void OpenClient(string password = "secret")
    {
        form = new QuarazoSyncClient();
        form.Show();
        form.textServerURL.Text = url;
        form.textUser.Text = "ann";
        form.textPassword.Text = password;
        SavePreferences();
    }

    private void SavePreferences()
    {
        // Button.PerformClick does nothing when the button cannot be selected, and a button on an
        // unselected tab page is not visible, so its tab is selected first.
        form.tabs.SelectedTab = form.tabPreferences;
        form.buttonSavePreferences.PerformClick();
        form.tabs.SelectedTab = form.tabStatus;
    }

    private static Outlook.ContactItem AddOutlookContact(string first, string last)
    {
        // Each call opens a new Outlook Application object and saves the contact through it.
        Outlook.ContactItem contact = (Outlook.ContactItem)new Outlook.ApplicationClass().CreateItem(Outlook.OlItemType.olContactItem);
        contact.FirstName = first;
        contact.LastName = last;
        contact.Save();
        return contact;
    }

    private static Outlook.ContactItem[] OutlookContacts()
    {
        // Returns every item of the default contacts folder, each cast to ContactItem.
        return new Outlook.ApplicationClass().GetNamespace("MAPI").GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts).Items.Cast<Outlook.ContactItem>().ToArray();
    }

    private void SyncNow()
    {
        form.buttonSyncNow.PerformClick();
        // The Sync Now button showing again marks the end of the sync; the wait gives up after the
        // default 20 seconds.
        Pump(() => form.ButtonSyncNowVisibility);
    }

    /// <summary>
    /// A clicks B while the sync that A starts runs: the timer fires between the engine's steps.
    /// </summary>
    private void ClickDuringSync(Button a, Action b)
    {
        // The 1 ms interval makes the first tick come at the first message pumping after the sync
        // starts. The timer stops itself, so b runs only once.
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1 };
        timer.Tick += (s, e) => { timer.Stop(); b(); };
        timer.Start();
        a.PerformClick();
        // The end of the sync is shown either by the Sync Now button or, after a pause, by the
        // Resume button.
        Pump(() => form.ButtonSyncNowVisibility || form.ButtonResumeVisibility);
    }

    [Fact]
    public async System.Threading.Tasks.Task PreferencesAreKeptAndUsedByTheNextSync()
    {
        TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
        proxy.Start();
        // Reads only the first line that arrives at the proxy, which is the HTTP request line.
        var request = System.Threading.Tasks.Task.Run(() =>
        {
            using (TcpClient connection = proxy.AcceptTcpClient())
                return new StreamReader(connection.GetStream()).ReadLine();
        });
        OpenClient();
        form.textServerURL.Text = "http://sync.quarazo.test/sync/";
        form.textProxyServer.Text = "127.0.0.1";
        form.textProxyPort.Text = ((IPEndPoint)proxy.LocalEndpoint).Port.ToString();
        SavePreferences();
        // Closing this form and opening a new one shows the preferences were stored, not just held
        // in the text boxes.
        form.Close();

        // A restarted client reads them, and its sync goes through the proxy.
        form = new QuarazoSyncClient();
        form.Show();
        Assert.Equal("127.0.0.1", form.textProxyServer.Text);
        SyncNow();
        // The proxy never answers, so the sync fails as unreachable. The proxy is stopped only
        // after the sync is over.
        proxy.Stop();
        Assert.Contains("could not be reached", form.LabelErrorsText);
        // A request sent through a proxy carries the full URL in its request line, which shows the
        // sync went through the proxy to the configured server.
        Assert.Equal("POST http://sync.quarazo.test/sync/ HTTP/1.1", await request);
    }

    [Fact]
    public void SyncNowSyncsContactsBothWays()
    {
        StartServer();
        AddOutlookContact("Olga", "Outlook");
        // The server starts with one contact file and a photo with the same base name. The
        // assertions below expect that contact's company and picture to arrive in Outlook.
        File.WriteAllText(Path.Combine(serverFolder, "sam.txt"), "2:Sam\r\n3:Server\r\n9:Example Ltd\r\n50;BLOBID=50\r\n");
        using (Bitmap photo = new Bitmap(40, 30))
            photo.Save(Path.Combine(serverFolder, "sam.jpg"), System.Drawing.Imaging.ImageFormat.Jpeg);
        OpenClient();

        SyncNow();
        Assert.Equal("Sync done.", form.LabelCurrentActionText);
        // One contact came from the server into Outlook, and nothing was updated or deleted on
        // this side.
        Assert.Equal("Added: 1, Updated: 0, Deleted: 0", form.LabelOtherInformationText);
        Assert.DoesNotContain("never", form.LabelLastSyncedText);
        Outlook.ContactItem sam = OutlookContacts().Single(c => c.FirstName == "Sam");
        Assert.Equal("Example Ltd", sam.CompanyName);
        Assert.True(sam.HasPicture);
        // The Outlook contact's file is found by its content. The other file, the server's
        // contact, must by now be named after its Outlook EntryID.
        string olga = Directory.GetFiles(serverFolder, "*.txt").Single(f => File.ReadAllText(f).Contains("2:Olga"));
        Assert.Equal(sam.EntryID + ".txt", Path.GetFileName(Directory.GetFiles(serverFolder, "*.txt").Single(f => f != olga)));

        // Sam changes and Olga goes on the server.
        string samFile = Path.Combine(serverFolder, sam.EntryID + ".txt");
        // One line of the server copy is changed and the Outlook contact's file is removed, so the
        // next sync brings one update and one delete to Outlook.
        File.WriteAllText(samFile, File.ReadAllText(samFile).Replace("3:Server", "3:Changed"));
        File.Delete(olga);
        SyncNow();
        Assert.Equal("Added: 0, Updated: 1, Deleted: 1", form.LabelOtherInformationText);
        // Only the changed contact is left in Outlook.
        Assert.Equal("Changed", OutlookContacts().Single().LastName);
    }

    [Fact]
    public void AServerURLWithLettersOfTwoBytesOver80BytesLongIsUsed()
    {
        // Each ü and ß takes two UTF-8 bytes: with a five-digit port the URL has 85 characters but
        // 87 bytes.
        url += "grüße/kontakte-der-ganzen-familie-und-freunde/adressbuch/";
        StartServer();
        AddOutlookContact("Olga", "Outlook");
        OpenClient();
        SyncNow();
        Assert.Equal("Sync done.", form.LabelCurrentActionText);
        // The Outlook contact reached the server at the long URL.
        Assert.Single(Directory.GetFiles(serverFolder, "*.txt"));
    }

    [Fact]
    public void AWrongPasswordShowsTheRefusal()
    {
        StartServer();
        // The server was started with the password "secret", so this one is refused.
        OpenClient("wrong");
        SyncNow();
        Assert.Equal("Sync failed.", form.LabelCurrentActionText);
        Assert.Contains("refused", form.LabelErrorsText);
        // A failed sync does not set the last-synced time.
        Assert.Contains("never", form.LabelLastSyncedText);
    }

    [Fact]
    public void CancelEndsTheRunningSync()
    {
        StartServer();
        AddOutlookContact("Olga", "Outlook");
        OpenClient();
        ClickDuringSync(form.buttonSyncNow, () => form.buttonCancel.PerformClick());
        Assert.Equal("Sync cancelled.", form.LabelCurrentActionText);
        // No file is on the server: the cancel came before any contact was sent.
        Assert.Empty(Directory.GetFiles(serverFolder, "*.txt"));
    }

    [Fact]
    public void PauseThenResumeFinishesTheSync()
    {
        StartServer();
        AddOutlookContact("Olga", "Outlook");
        OpenClient();
        ClickDuringSync(form.buttonSyncNow, () => form.buttonPause.PerformClick());
        Assert.Equal("Sync paused.", form.LabelCurrentActionText);
        Assert.True(form.ButtonResumeVisibility);
        // A paused sync has sent nothing yet.
        Assert.Empty(Directory.GetFiles(serverFolder, "*.txt"));

        form.buttonResume.PerformClick();
        // Resume carries the paused sync on until it finishes.
        Pump(() => form.ButtonSyncNowVisibility && !form.ButtonResumeVisibility);
        Assert.Equal("Sync done.", form.LabelCurrentActionText);
        Assert.Single(Directory.GetFiles(serverFolder, "*.txt"));
    }

    [Fact]
    public void CancelAfterAPauseDropsTheSuspendedSession()
    {
        StartServer();
        AddOutlookContact("Olga", "Outlook");
        OpenClient();
        ClickDuringSync(form.buttonSyncNow, () => form.buttonPause.PerformClick());
        form.buttonCancel.PerformClick();
        Assert.Equal("Sync cancelled.", form.LabelCurrentActionText);
        // Cancel drops the paused session, so Resume is hidden and the next Sync Now runs a fresh
        // sync.
        Assert.False(form.ButtonResumeVisibility);
        SyncNow();
        Assert.Equal("Sync done.", form.LabelCurrentActionText);
    }

    [Fact]
    public void TheErrorLogListsAContactThatFailed()
    {
        StartServer();
        // Outlook takes no birthday before 1601, so this contact fails when it is written.
        File.WriteAllText(Path.Combine(serverFolder, "bad.txt"), "2:Bea\r\n3:Broken\r\n46:1500-01-01\r\n");
        OpenClient();
        SyncNow();
        Assert.True(form.LabelViewErrorLogVisibility);
        form.linkViewErrorLog.Visible = true;
        // OnLinkClicked is protected, so reflection raises the link's click as a user's click
        // would, passing the label's first link.
        form.linkViewErrorLog.GetType().GetMethod("OnLinkClicked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(form.linkViewErrorLog, new object[] { new LinkLabelLinkClickedEventArgs(form.linkViewErrorLog.Links[0]) });
        // The error log names the contact Outlook refused by its first and last name.
        Assert.Contains("Bea Broken: ", form.errorLog.Text);
    }

    [Fact]
    public void AddinRequestsReachTheWindowsHandler()
    {
        StartServer();
        OpenClient();
        // The form on this thread is found by its title, the same lookup StartClient uses.
        IntPtr window = (IntPtr)FindWindow(null, QuarazoSyncClient.WindowTitle);
        Func<OutlookAddinRequestOptions, Func<bool>, bool> send = (request, done) =>
        {
            // The message number is AddinMessageBase plus the request's value. Because the window
            // belongs to this thread, SendMessage runs its handler before returning, and Pump then
            // waits up to 20 seconds for the handler's effects.
            SendMessage(window, QuarazoSyncClient.AddinMessageBase + (int)request, IntPtr.Zero, IntPtr.Zero);
            return Pump(done, 20);
        };

        // The form is hidden first, so the Default request has to show it.
        form.Hide();
        Assert.True(send(OutlookAddinRequestOptions.Default, () => form.Visible));
        Assert.True(send(OutlookAddinRequestOptions.OpenPreferenceTab, () => form.tabs.SelectedTab == form.tabPreferences));
        Assert.True(send(OutlookAddinRequestOptions.OpenStatusTab, () => form.tabs.SelectedTab == form.tabStatus));
        Assert.True(send(OutlookAddinRequestOptions.Sync, () => SyncInfo.LastSyncTime.HasValue));
        AddOutlookContact("Olga", "Outlook");
        // ContactUpdated must lead to a sync that puts the new contact on the server.
        Assert.True(send(OutlookAddinRequestOptions.ContactUpdated, () => Directory.GetFiles(serverFolder, "*.txt").Length == 1));
        Assert.True(send(OutlookAddinRequestOptions.GoToWebsite, () => ClientLog().Contains("GoToWebsite")));
        // This last request ends the form, which is why Dispose checks IsDisposed.
        Assert.True(send(OutlookAddinRequestOptions.ShutdownApplication, () => form.IsDisposed));
    }

    [Fact]
    public void StartArgumentTrueSyncsAtOnce()
    {
        StartServer();
        AddOutlookContact("Olga", "Outlook");
        // The client runs as a separate process and reads its settings from disk, so they are
        // saved before it starts.
        Settings.Load();
        Settings.ServerURL = url;
        Settings.User = "ann";
        Settings.Password = "secret";
        Settings.Save();
        // With the TRUE argument the client is expected to sync at start, with no click.
        StartClient("TRUE");
        Pump(() => Directory.GetFiles(serverFolder, "*.txt").Length == 1, 30);
        Assert.Single(Directory.GetFiles(serverFolder, "*.txt"));
    }

    [Fact]
    public void OutlookClosedDuringASyncRestartsTheClientToSyncAgain()
    {
        StartServer();
        AddOutlookContact("Olga", "Outlook");
        OpenClient();
        // Sending the helper's cancel signal during the sync makes the client report that Outlook
        // was closed.
        ClickDuringSync(form.buttonSyncNow, () => GeneralHelper.SharedGeneralHelper().SendCancelSignal());
        Assert.Contains("Outlook was closed", form.LabelCurrentActionText);
        // AppRestarter waits a second, then starts the client again, which syncs at once.
        Pump(() => Commands("WelteNex.exe True outlookclosed").Length > 0, 30);
        // The restarted client carries True and outlookclosed on its command line.
        Assert.NotEmpty(Commands("WelteNex.exe True outlookclosed"));
    }

    [Fact]
    public void AppRestarterKillsTheRunningClientAndStartsItAgain()
    {
        Process client = StartClient("");
        // Run as the client runs it, under the client's runtime copy, so that the new client is again named WelteNex.
        Start("runtime/WelteNex", "\"" + Path.Combine(Bin, "AppRestarter.exe") + "\" true x").WaitForExit();
        // AppRestarter has killed the first client by the time it exits.
        Assert.True(client.HasExited);
        Pump(() => Commands("WelteNex.exe True x").Length > 0);
        // Only the new client's command line holds this text, since the restarter's own names
        // AppRestarter.exe and a lowercase true. The new process must also again have the client's
        // process name.
        Assert.Equal("WelteNex", Commands("WelteNex.exe True x").Single().Item1.ProcessName);
    }
}
