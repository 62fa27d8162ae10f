using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace Helper
{
    /// <summary>
    /// State of the sync shared by the client and its DB plugin, which run in one process, and the
    /// file %AppData%\Quarazo\SyncInfo.xml that the plugin reads: table SyncTime (TimeInternal, the
    /// time of the last successful sync) and table Contacts (LastRead).
    /// </summary>
    public static class SyncInfo
    {
        public static List<ContactProcessingError> processingErrors = new List<ContactProcessingError>();
        public static int LastErrorFromDBPlugin = 0;
        /// <summary>
        /// The target's sync mode handed to the engine; 0 is a two-way sync.
        /// </summary>
        public static int SyncMode = 0;
        public static int ForceSlowSync = 0;

        public static string SyncInfoFilePath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Quarazo\\SyncInfo.xml"; }
        }

        static SyncInfo()
        {
            CreateSyncInfoFileIfMissing();
        }

        /// <summary>
        /// A new file holds a sync time far in the past, so every contact counts as changed.
        /// </summary>
        public static void CreateSyncInfoFileIfMissing()
        {
            if (File.Exists(SyncInfoFilePath))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(SyncInfoFilePath));
            DataSet ds = new DataSet("SyncInfo");
            ds.Tables.Add("SyncTime").Columns.Add("TimeInternal");
            ds.Tables["SyncTime"].Rows.Add(DateTime.MinValue.ToString("s"));
            ds.Tables.Add("Contacts").Columns.Add("LastRead");
            ds.Tables["Contacts"].Rows.Add("");
            ds.WriteXml(SyncInfoFilePath);
        }

        /// <summary>
        /// The time of the last successful sync, or null before the first one.
        /// </summary>
        public static DateTime? LastSyncTime
        {
            get
            {
                CreateSyncInfoFileIfMissing();
                DataSet ds = new DataSet();
                ds.ReadXml(SyncInfoFilePath);
                DateTime time = Convert.ToDateTime(ds.Tables["SyncTime"].Rows[0]["TimeInternal"]);
                return time == DateTime.MinValue ? (DateTime?)null : time;
            }
            set
            {
                CreateSyncInfoFileIfMissing();
                DataSet ds = new DataSet();
                ds.ReadXml(SyncInfoFilePath);
                ds.Tables["SyncTime"].Rows[0]["TimeInternal"] = value.Value.ToString("s");
                ds.WriteXml(SyncInfoFilePath);
            }
        }
    }
}
