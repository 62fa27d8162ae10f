/*
 * Runs the client's window and drives each sync through the static uiapp class on the window's own
 * thread. The constructor lays out both tabs, wires the buttons, and copies the saved preferences
 * into uiapp. StartSync opens the engine, runs a session, then either keeps the engine open for a
 * paused session or closes it, and ShowResult reports the outcome. Requests from the Outlook
 * add-in arrive as window messages, and Outlook's closing arrives as an event; both act only by
 * setting uiapp's pending flags or starting StartSync later. The syncRunning and closeAfterSync
 * fields join these paths so that a sync never starts twice and shutting down waits for the
 * running session.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Helper;
using Logger;

namespace WelteNex
{
    /// <summary>
    /// The client's window: the Status tab shows a sync as uiapp runs it, the Preferences tab holds
    /// the server, user and proxy. The Outlook add-in sends it messages 700 + OutlookAddinRequestOptions.
    /// </summary>
    public class QuarazoSyncClient : Form, IQuarazoSyncClient
    {
        public const string WindowTitle = "Quarazo-Outlook Sync Client";
        /// <summary>
        /// Message 703, for example, gives request 3 in WndProc.
        /// </summary>
        public const int AddinMessageBase = 700;

        /// <summary>
        /// Set in the constructor, so it holds the most recently built window.
        /// </summary>
        public static QuarazoSyncClient Instance;

        private readonly LoggerObject logger = new LoggerObject("sync_client");
        /// <summary>
        /// Because uiapp lets messages through during a session, a click or add-in request can
        /// reach StartSync while it runs; this flag turns that second call away.
        /// </summary>
        private bool syncRunning = false;
        /// <summary>
        /// Set when a shutdown request comes in during a sync, so StartSync closes the window
        /// instead of showing the result.
        /// </summary>
        private bool closeAfterSync = false;

        internal readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        internal readonly TabPage tabStatus = new TabPage("Status");
        internal readonly TabPage tabPreferences = new TabPage("Preferences");
        private readonly Label labelCurrentAction = new Label();
        private readonly Label labelSyncStatus = new Label();
        private readonly Label labelOtherInformation = new Label();
        private readonly Label labelLastSynced = new Label();
        private readonly Label labelErrors = new Label { ForeColor = Color.DarkRed };
        private readonly Label labelVersion1 = new Label();
        private readonly Label labelVersion2 = new Label();
        internal readonly LinkLabel linkViewErrorLog = new LinkLabel { Text = "View error log" };
        private readonly ProgressBar progressBar = new ProgressBar();
        internal readonly Button buttonSyncNow = new Button { Text = "Sync Now" };
        internal readonly Button buttonCancel = new Button { Text = "Cancel" };
        internal readonly Button buttonPause = new Button { Text = "Pause" };
        internal readonly Button buttonResume = new Button { Text = "Resume" };
        internal readonly TextBox textServerURL = new TextBox();
        internal readonly TextBox textUser = new TextBox();
        internal readonly TextBox textPassword = new TextBox { UseSystemPasswordChar = true };
        internal readonly TextBox textProxyServer = new TextBox();
        internal readonly TextBox textProxyPort = new TextBox();
        internal readonly TextBox textProxyUser = new TextBox();
        internal readonly TextBox textProxyPassword = new TextBox { UseSystemPasswordChar = true };
        internal readonly Button buttonSavePreferences = new Button { Text = "Save" };
        /// <summary>
        /// Null until the error log is first opened; ShowErrorLog builds a new window when this one
        /// has been disposed.
        /// </summary>
        internal TextBox errorLog;

        public QuarazoSyncClient(bool syncAtStart = false)
        {
            Instance = this;
            Text = WindowTitle;
            ClientSize = new Size(460, 300);
            Controls.Add(tabs);
            tabs.TabPages.Add(tabStatus);
            tabs.TabPages.Add(tabPreferences);

            // Stacked 28 px apart from top 10, so the seventh control sits at 178 and the button
            // row at 206 stays clear of it.
            Control[] status = { labelCurrentAction, labelSyncStatus, progressBar, labelOtherInformation, labelErrors, linkViewErrorLog, labelLastSynced };
            for (int i = 0; i < status.Length; i++)
                Place(tabStatus, status[i], 10, 10 + i * 28, 430);
            Button[] buttons = { buttonSyncNow, buttonPause, buttonResume, buttonCancel };
            // Buttons are 90 px apart at lefts 10, 100, 190 and 280.
            for (int i = 0; i < buttons.Length; i++)
                Place(tabStatus, buttons[i], 10 + i * 90, 206, 85);
            Place(tabStatus, labelVersion1, 10, 240, 210);
            Place(tabStatus, labelVersion2, 230, 240, 210);

            string[] names = { "Server URL", "User", "Password", "Proxy server", "Proxy port", "Proxy user", "Proxy password" };
            TextBox[] fields = { textServerURL, textUser, textPassword, textProxyServer, textProxyPort, textProxyUser, textProxyPassword };
            for (int i = 0; i < fields.Length; i++)
            {
                // Each label sits 3 px lower than its text box in the same row.
                Place(tabPreferences, new Label { Text = names[i] }, 10, 13 + i * 28, 110);
                Place(tabPreferences, fields[i], 125, 10 + i * 28, 315);
            }
            Place(tabPreferences, buttonSavePreferences, 125, 210, 85);

            buttonSyncNow.Click += (s, e) => StartSync();
            buttonResume.Click += (s, e) => StartSync();
            buttonCancel.Click += buttonCancel_Click;
            // Pause only raises a flag; the session stops at uiapp's next check, and StartSync
            // then keeps the engine open for Resume.
            buttonPause.Click += (s, e) => { uiapp.suspendPending = true; ButtonPauseVisibility = false; };
            buttonSavePreferences.Click += buttonSavePreferences_Click;
            linkViewErrorLog.LinkClicked += (s, e) => ShowErrorLog();

            // Outlook's process ended: the running session is cancelled and retried after a restart.
            GeneralHelper.SharedGeneralHelper().OutlookClosedEvent += () =>
            {
                uiapp.cancellationPending = true;
                uiapp.outlookClosed = true;
            };

            // LoadPreferences copies the saved server, user and password into uiapp, so the first
            // session uses them.
            Settings.Load();
            LoadPreferences();
            LabelVersion1Text = "Sync Client " + GetType().Assembly.GetName().Version;
            LabelVersion2Text = "DB plugin " + typeof(sysync_csharp.dbapi_outlook).Assembly.GetName().Version;
            ShowLastSynced();
            ShowIdle();
            LabelErrorsTextVisibility = LabelViewErrorLogVisibility = false;
            LabelCurrentActionText = "Ready";
            if (syncAtStart)
                Shown += (s, e) => BeginInvoke(new Action(StartSync));
        }

        private static void Place(Control parent, Control control, int left, int top, int width)
        {
            // Labels get height 20 and all other controls 24.
            control.SetBounds(left, top, width, control is Label ? 20 : 24);
            parent.Controls.Add(control);
        }

        #region IQuarazoSyncClient
        public string LabelCurrentActionText { get { return labelCurrentAction.Text; } set { labelCurrentAction.Text = value; } }
        public string LabelSyncStatusText { get { return labelSyncStatus.Text; } set { labelSyncStatus.Text = value; } }
        public string LabelOtherInformationText { get { return labelOtherInformation.Text; } set { labelOtherInformation.Text = value; } }
        public string LabelLastSyncedText { get { return labelLastSynced.Text; } set { labelLastSynced.Text = value; } }
        public string LabelErrorsText { get { return labelErrors.Text; } set { labelErrors.Text = value; } }
        public string LabelVersion1Text { get { return labelVersion1.Text; } set { labelVersion1.Text = value; } }
        public string LabelVersion2Text { get { return labelVersion2.Text; } set { labelVersion2.Text = value; } }
        /// <summary>
        /// A ProgressBar with its default range throws outside 0 to 100, so a value is clamped
        /// first: 130 shows 100, and -5 shows 0.
        /// </summary>
        public int ProgressBarValue { get { return progressBar.Value; } set { progressBar.Value = Math.Max(0, Math.Min(100, value)); } }
        public bool LabelCurrentActionTextVisibility { get { return labelCurrentAction.Visible; } set { labelCurrentAction.Visible = value; } }
        public bool LabelSyncStatusTextVisibility { get { return labelSyncStatus.Visible; } set { labelSyncStatus.Visible = value; } }
        public bool LabelOtherInformationTextVisibility { get { return labelOtherInformation.Visible; } set { labelOtherInformation.Visible = value; } }
        public bool LabelErrorsTextVisibility { get { return labelErrors.Visible; } set { labelErrors.Visible = value; } }
        public bool LabelViewErrorLogVisibility { get { return linkViewErrorLog.Visible; } set { linkViewErrorLog.Visible = value; } }
        public bool ButtonCancelVisibility { get { return buttonCancel.Visible; } set { buttonCancel.Visible = value; } }
        public bool ButtonSyncNowVisibility { get { return buttonSyncNow.Visible; } set { buttonSyncNow.Visible = value; } }
        public bool ButtonPauseVisibility { get { return buttonPause.Visible; } set { buttonPause.Visible = value; } }
        public bool ButtonResumeVisibility { get { return buttonResume.Visible; } set { buttonResume.Visible = value; } }
        public string ButtonCancelText { get { return buttonCancel.Text; } set { buttonCancel.Text = value; } }
        public bool ButtonCancelEnabled { get { return buttonCancel.Enabled; } set { buttonCancel.Enabled = value; } }
        #endregion

        #region Called by uiapp
        public void WriteLog(string log)
        {
            logger.WriteLog("uiapp", log);
        }

        public void ShowSyncStatus(string status)
        {
            LabelSyncStatusText = status;
        }

        public void ShowSyncStatus2(string status)
        {
            // Shows the label that StartSync hides at the start of every run.
            LabelOtherInformationText = status;
            LabelOtherInformationTextVisibility = true;
        }

        public void UpdateProgressBar(int toPercentage)
        {
            ProgressBarValue = toPercentage;
        }
        #endregion

        private void LoadPreferences()
        {
            // Each chained assignment sets the text box and uiapp's field to the same value.
            uiapp.fServerURL = textServerURL.Text = Settings.ServerURL;
            uiapp.fUser = textUser.Text = Settings.User;
            uiapp.fPwd = textPassword.Text = Settings.Password;
            textProxyServer.Text = Settings.ProxyServer;
            textProxyPort.Text = Settings.ProxyPort;
            textProxyUser.Text = Settings.ProxyUser;
            textProxyPassword.Text = Settings.ProxyPassword;
        }

        /// <summary>
        /// Passwords are kept untrimmed. LoadPreferences then reads the saved values back, which
        /// puts them into uiapp and shows the trimmed text.
        /// </summary>
        private void buttonSavePreferences_Click(object sender, EventArgs e)
        {
            Settings.ServerURL = textServerURL.Text.Trim();
            Settings.User = textUser.Text.Trim();
            Settings.Password = textPassword.Text;
            Settings.ProxyServer = textProxyServer.Text.Trim();
            Settings.ProxyPort = textProxyPort.Text.Trim();
            Settings.ProxyUser = textProxyUser.Text.Trim();
            Settings.ProxyPassword = textProxyPassword.Text;
            Settings.Save();
            LoadPreferences();
        }

        private void ShowLastSynced()
        {
            DateTime? last = SyncInfo.LastSyncTime;
            LabelLastSyncedText = "Last synced: " + (last.HasValue ? last.Value.ToString("g") : "never");
        }

        private void ShowIdle()
        {
            ButtonSyncNowVisibility = true;
            // Cancel and Resume are shown only while a paused session's engine is still open.
            ButtonCancelVisibility = uiapp.syncWasPaused;
            ButtonPauseVisibility = false;
            ButtonResumeVisibility = uiapp.syncWasPaused;
            ButtonCancelText = "Cancel";
            ButtonCancelEnabled = true;
        }

        /// <summary>
        /// Runs one sync on the window's thread: uiapp lets the window handle its messages between
        /// the engine's steps, so Cancel and Pause are heard while it runs. After a pause the engine
        /// stays open, and Resume runs the session again.
        /// </summary>
        internal void StartSync()
        {
            if (syncRunning)
                return;
            syncRunning = true;
            ButtonSyncNowVisibility = ButtonResumeVisibility = false;
            ButtonCancelVisibility = ButtonPauseVisibility = true;
            ButtonCancelText = "Cancel";
            ButtonCancelEnabled = true;
            LabelErrorsTextVisibility = LabelViewErrorLogVisibility = LabelOtherInformationTextVisibility = false;
            LabelCurrentActionText = "Syncing contacts";
            LabelSyncStatusText = "Connecting to the sync engine...";

            ushort err = 0;
            int commandStep = 0;
            // On Resume the engine is still open from the pause, so it is not opened again.
            if (!uiapp.syncWasPaused)
                err = uiapp.Open_Engine();
            // Cleared before the session so that a true value afterwards means this run paused
            // again.
            uiapp.syncWasPaused = false;
            // If opening the engine failed, its code goes to ShowResult without a session.
            if (err == 0)
                err = uiapp.DoSyncSession(out commandStep);
            // A paused session keeps its engine open for Resume and for Cancel's cleanup.
            if (!uiapp.syncWasPaused)
                uiapp.CloseEngine();
            syncRunning = false;
            // A shutdown request came during the sync; the window closes now without showing a
            // result.
            if (closeAfterSync)
                Close();
            else
                ShowResult(err, commandStep);
        }

        private void ShowResult(ushort err, int commandStep)
        {
            ShowIdle();
            LabelSyncStatusText = "";
            // The retry code arrives in commandStep, not err. Returning here saves no sync time.
            // The "true" argument makes the restarted client sync as soon as its window is up.
            if (commandStep == (int)ERRORS.SCAL_DATAIMPACT_RETRYSESSION)
            {
                LabelCurrentActionText = "Outlook was closed: the client restarts and syncs again.";
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppRestarter.exe"), "true outlookclosed");
                return;
            }
            if (err == 0)
            {
                // Saved only after a successful session, so the Status tab and SyncInfo's file
                // keep the last good sync.
                SyncInfo.LastSyncTime = DateTime.Now;
                LabelCurrentActionText = "Sync done.";
                UpdateProgressBar(100);
                ShowLastSynced();
            }
            else if (uiapp.syncWasPaused)
                LabelCurrentActionText = "Sync paused.";
            else if (err == sysync_csharp.syerror.LOCERR_USERABORT)
                LabelCurrentActionText = "Sync cancelled.";
            else
            {
                LabelCurrentActionText = "Sync failed.";
                LabelErrorsText = ErrorText(err);
                LabelErrorsTextVisibility = true;
            }
            // Runs for every outcome except the retry case, and shows the link whenever the plugin
            // listed any failed contacts.
            LabelViewErrorLogVisibility = SyncInfo.processingErrors.Count > 0;
        }

        private static string ErrorText(ushort err)
        {
            // Unknown codes fall through to the default text, for example "Error 20017."
            switch (err)
            {
                case sysync_csharp.syerror.DB_Unauthorized:
                case sysync_csharp.syerror.DB_Forbidden:
                    return "The server refused the user name or password (" + err + ").";
                case uiapp.CONNECTION_ERROR_SENDING:
                case uiapp.CONNECTION_ERROR_RECEIVING:
                case sysync_csharp.syerror.LOCERR_TRANSPFAIL:
                    return "The server could not be reached (" + err + ").";
                default:
                    return "Error " + err + ".";
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // A running session cannot be stopped here; the flag is read by uiapp, and StartSync
            // shows the result once the session ends.
            if (syncRunning)
            {
                uiapp.cancellationPending = true;
                ButtonCancelText = "Cancelling...";
                ButtonCancelEnabled = false;
                return;
            }
            // Cancel after a pause: the suspended session is not resumed.
            uiapp.CancelResume();
            // The engine kept open by the pause is closed here, because StartSync did not close
            // it.
            uiapp.CloseEngine();
            uiapp.syncWasPaused = false;
            ShowIdle();
            LabelCurrentActionText = "Sync cancelled.";
        }

        private void ShowErrorLog()
        {
            // Trim drops the space when one name is empty, so a contact with only a first name
            // gives "first: info".
            string text = string.Join(Environment.NewLine, SyncInfo.processingErrors.Select(
                error => (error.FirstName + " " + error.LastName).Trim() + ": " + error.ErrorInformation));
            // Reuses the open log window and only refreshes its text; a closed window is rebuilt.
            if (errorLog == null || errorLog.IsDisposed)
            {
                Form form = new Form { Text = "Error log", ClientSize = new Size(500, 300) };
                errorLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
                form.Controls.Add(errorLog);
                form.Show(this);
            }
            errorLog.Text = text;
        }

        private void ShowOnTab(TabPage tab)
        {
            Show();
            // Restores a minimized window; a null tab leaves the selected tab as it was.
            WindowState = FormWindowState.Normal;
            Activate();
            if (tab != null)
                tabs.SelectedTab = tab;
        }

        /// <summary>
        /// The Outlook add-in's requests arrive as window messages 700 + OutlookAddinRequestOptions.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            // For example, message 702 gives request 2. Messages below 700 give a negative value
            // and are skipped. Every message still reaches base.WndProc.
            int request = m.Msg - AddinMessageBase;
            if (request >= 0 && request <= (int)OutlookAddinRequestOptions.ShutdownApplication)
                HandleAddinRequest((OutlookAddinRequestOptions)request);
            base.WndProc(ref m);
        }

        internal void HandleAddinRequest(OutlookAddinRequestOptions request)
        {
            logger.WriteLog("HandleAddinRequest", request.ToString());
            switch (request)
            {
                case OutlookAddinRequestOptions.Default:
                    ShowOnTab(null);
                    break;
                case OutlookAddinRequestOptions.Sync:
                case OutlookAddinRequestOptions.ContactUpdated:
                    // BeginInvoke lets WndProc return before the long sync starts; StartSync
                    // checks syncRunning again when it runs.
                    if (!syncRunning)
                        BeginInvoke(new Action(StartSync));
                    break;
                case OutlookAddinRequestOptions.GoToWebsite:
                    try
                    {
                        // The server URL is handed to the shell, which opens it with the default
                        // handler; a failure is only logged.
                        Process.Start(uiapp.fServerURL);
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog("HandleAddinRequest", "Could not open the web site: " + ex.Message);
                    }
                    break;
                case OutlookAddinRequestOptions.OpenStatusTab:
                    ShowOnTab(tabStatus);
                    break;
                case OutlookAddinRequestOptions.OpenPreferenceTab:
                    ShowOnTab(tabPreferences);
                    break;
                case OutlookAddinRequestOptions.ShutdownApplication:
                    // Outlook is closed only when this client started it.
                    if (GeneralHelper.OutlookStartedByOurApplication)
                        OutlookInstance.CloseOutlookInstance();
                    // A running sync is cancelled first; the window closes when it has ended.
                    if (syncRunning)
                        uiapp.cancellationPending = closeAfterSync = true;
                    else
                        Close();
                    break;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Closes the log once the window is gone; nothing is logged after this.
            logger.CloseLog();
            base.OnFormClosed(e);
        }
    }
}
