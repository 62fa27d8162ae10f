using System;
using System.Text;

namespace Helper
{
    /// <summary>
    /// One shared instance a process; it tells the DB plugin that Outlook was closed.
    /// </summary>
    public class GeneralHelper
    {
        private static readonly GeneralHelper sharedGeneralHelper = new GeneralHelper();

        /// <summary>
        /// True when the client started Outlook itself rather than attaching to a running one.
        /// </summary>
        public static bool OutlookStartedByOurApplication = false;

        public event Action OutlookClosedEvent;

        public static GeneralHelper SharedGeneralHelper()
        {
            return sharedGeneralHelper;
        }

        public void SendCancelSignal()
        {
            OutlookClosedEvent?.Invoke();
        }

        /// <summary>
        /// Ends the client's window; the caller goes on, and the program ends when it returns to
        /// the message loop.
        /// </summary>
        public static void KillQuarazoApp()
        {
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Puts a field value on one line of the item text, as the street lines are: each line
        /// break becomes the two characters \n.
        /// </summary>
        public static string FormatContactField(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            return value.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n");
        }

        public static string DeformatContactField(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            return value.Replace("\\n", "\r\n");
        }

        /// <summary>
        /// Removes the control characters, other than tab and line breaks, that the SyncML message
        /// cannot carry.
        /// </summary>
        public static void CleanItemData(ref StringBuilder itemData)
        {
            for (int i = itemData.Length - 1; i >= 0; i--)
            {
                char c = itemData[i];
                if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t')
                    itemData.Remove(i, 1);
            }
        }
    }
}
