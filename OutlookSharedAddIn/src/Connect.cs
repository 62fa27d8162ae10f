using Extensibility;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace OutlookSharedAddIn
{
    [GuidAttribute("57008F4D-118B-440C-8AAC-E74AFA3D9A84"), ProgId("OutlookSharedAddIn.Connect")]
    public partial class Connect : Object, Extensibility.IDTExtensibility2
    {
        const string OutlookClientName = "WelteNex";
        const string OutlookClientWindowTitle = "Quarazo-Outlook Sync Client";
        private Microsoft.Office.Interop.Outlook.Items items;

        private Microsoft.Office.Core.CommandBar AddInToolBar;
        private Microsoft.Office.Core.CommandBars commandBars;
        private Microsoft.Office.Core.CommandBarButton toolbarButton;
        private Microsoft.Office.Core.CommandBarPopup toolDropDown;

        private Microsoft.Office.Core.CommandBarButton[] toolbarButtons;
        private Microsoft.Office.Interop.Outlook.Application applicationObject;
        private Microsoft.Office.Core.COMAddIn addInInstance;

        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int SendMessage(IntPtr hWnd, [MarshalAs(UnmanagedType.U4)] int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int FindWindow(string lpClassName, string lpWindowName);
        
        private string OutlookClientPath = string.Empty;
        object missing = Type.Missing;

        public Connect()
        {
        }

        void Contact_Remove()
        {
            Helper.SyncInfo.SyncMode = 2;
            SendWindowMessage(705);
        }

        void Contact_Change(object Item)
        {
            Helper.SyncInfo.SyncMode = 2;
            SendWindowMessage(705);
        }

        private bool StartSyncClient()
        {
            try
            {
                if (OutlookClientPath == string.Empty)
                {
                    OutlookClientPath = Path.Combine(
                        Helper.RegistryManager.GetInstallationFolder(),
                        OutlookClientName //this is the path of our sync client
                    );
                }
                // Only a client running in this Windows session counts. A copy in another user's
                // session does not stop a new start.
                Process currentProcess = Process.GetCurrentProcess();
                Process[] procs = Process.GetProcessesByName(OutlookClientName);
                int i = 0;
                for (; i < procs.Length; i++)
                {
                    if (procs[i].SessionId == currentProcess.SessionId)
                        break;
                }
                // The loop ran to the end without a match, so no client is running in this
                // session.
                if (i >= procs.Length)
                {
                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    processInfo.WindowStyle = ProcessWindowStyle.Minimized;
                    processInfo.FileName = OutlookClientPath;
                    Process.Start(processInfo)?.Dispose();
                    // The requests go to the client's window, so the new client is given up to 30
                    // seconds to open it.
                    for (int wait = 0; wait < 300 && FindWindow(null, OutlookClientWindowTitle) == 0; wait++)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
                currentProcess.Dispose();
                foreach (Process proc in procs)
                {
                    proc.Dispose();
                }

                // Returns true whether the client was started or was already running. It returns
                // false only when an exception is thrown.
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        void toolbarButton_Click(CommandBarButton Ctrl, ref bool CancelDefault)
        {
            try
            {
                StartSyncClient();
                // A button's Tag holds a number, and the message sent is 700 plus it. For example,
                // Tag "3" sends 703. A missing or non-numeric Tag throws and is ignored.
                SendWindowMessage(Int32.Parse(Ctrl.Tag) + 700);
            }
            catch (System.Exception)
            {
            }
        }

        private void SendWindowMessage(int msg)
        {
            try
            {
                // The client window is found by its title, not its class. When no such window
                // exists, FindWindow gives zero and the message goes to a null handle.
                IntPtr winHandle = (IntPtr)FindWindow(null, OutlookClientWindowTitle);
                SendMessage(winHandle, msg, IntPtr.Zero, System.IntPtr.Zero);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void LoadCommandBarSettings()
        {
            try
            {
                // The saved CommandBarPosition, an enum name such as "msoBarTop", is restored;
                // without one the current Position is kept.
                MsoBarPosition position;
                if (!Enum.TryParse(ToolbarSettings.CommandBarPosition, out position))
                {
                    position = AddInToolBar.Position;
                }
                AddInToolBar.Position = position;

                int rowIndex = 0;
                // Missing or unparsable values fall back to 0 here.
                if (!int.TryParse(ToolbarSettings.CommandBarRowIndex, out rowIndex))
                {
                    rowIndex = 0;
                }
                AddInToolBar.RowIndex = rowIndex;

                int top = 0;
                if (!int.TryParse(ToolbarSettings.CommandBarTop, out top))
                {
                    top = 0;
                }
                // A stored 0 counts as unset, so a toolbar really saved at top 0 reopens at half
                // the primary screen height. For example, on a 1080-pixel screen it opens at 540.
                AddInToolBar.Top = top != 0 ? top : Screen.PrimaryScreen.Bounds.Height / 2;

                int left = 0;
                if (!int.TryParse(ToolbarSettings.CommandBarLeft, out left))
                {
                    left = 0;
                }
                // Same rule as Top, using half the primary screen width. For example, on a
                // 1920-pixel screen it opens at 960.
                AddInToolBar.Left = left != 0 ? left : Screen.PrimaryScreen.Bounds.Width / 2;

                bool visibility = true;
                // Visibility defaults to true when the value is empty or is not "True" or "False".
                if (!bool.TryParse(ToolbarSettings.CommandBarVisible, out visibility))
                {
                    visibility = true;
                }
                AddInToolBar.Visible = visibility;
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Each property is written with its own WriteKey call, so the file is rewritten five
        /// times. An exception partway through leaves the earlier keys saved and the later ones
        /// unchanged.
        /// </summary>
        private void SaveCommandBarSettings()
        {
            try
            {
                ToolbarSettings.CommandBarTop = AddInToolBar.Top.ToString();
                ToolbarSettings.CommandBarLeft = AddInToolBar.Left.ToString();

                ToolbarSettings.CommandBarVisible = AddInToolBar.Visible.ToString();
                // Position is stored as the enum name, such as "msoBarTop", and parsed back on
                // load.
                ToolbarSettings.CommandBarPosition = AddInToolBar.Position.ToString();
                ToolbarSettings.CommandBarRowIndex = AddInToolBar.RowIndex.ToString();
            }
            catch (System.Exception)
            {
            }
        }

        void _Explorer_ExplorerEvents_10_Event_Close()
        {
            SaveCommandBarSettings();
        }

        #region BeforeClosing
        void Connect_Close()
        {
            #region Tool Bar
            SaveCommandBarSettings();
            #endregion
        } 
        #endregion

        /// <summary>
        /// Implements the OnDisconnection method of the IDTExtensibility2 interface.
        /// Receives notification that the Add-in is being unloaded.
        /// </summary>
        /// <param name='disconnectMode'>Describes how the Add-in is being unloaded.</param>
        /// <param name='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
        {
            applicationObject = null;
            addInInstance = null;
        }

        /// <summary>
        /// Implements the OnAddInsUpdate method of the IDTExtensibility2 interface.
        /// Receives notification that the collection of Add-ins has changed.
        /// </summary>
        /// <param name='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />		
        public void OnAddInsUpdate(ref System.Array custom)
        {
        }

        /// <summary>
        /// Implements the OnStartupComplete method of the IDTExtensibility2 interface.
        /// Receives notification that the host application has completed loading.
        /// </summary>
        /// <param name='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnStartupComplete(ref System.Array custom)
        {
        }

        /// <summary>
        /// Implements the OnBeginShutdown method of the IDTExtensibility2 interface.
        /// Receives notification that the host application is being unloaded.
        /// </summary>
        /// <param name='custom'>Array of parameters that are host application specific.</param>
        /// <seealso class='IDTExtensibility2' />
        public void OnBeginShutdown(ref System.Array custom)
        {
            // Message 706 is sent after the shared Outlook instance is released, to notify the
            // sync client of shutdown.
            Helper.OutlookInstance.NullifyOutlookInstance();
            SendWindowMessage(706);
        }
    }

    /// <summary>
    /// Derives from AxHost only to reach its protected static GetIPictureDispFromPicture. The
    /// private constructor means it is never instantiated.
    /// </summary>
    public sealed class ConvertImage : AxHost
    {
        private ConvertImage() :
            base(null)
        { }

        /// <summary>
        /// Static method to convert an Image object to an IPictureDisp object
        /// </summary>
        public static stdole.IPictureDisp Convert(Image image)
        {
            try
            {
                return (stdole.IPictureDisp)GetIPictureDispFromPicture(image);
            }
            catch (System.Exception)
            {
                // Conversion failure gives null instead of an exception, so callers must allow for
                // a missing picture.
                return null;
            }
        }
    }
}
