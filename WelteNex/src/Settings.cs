/*
 * Keeps the preferences in one DataTable row, read from and written to Settings.xml. Load reads
 * the file into the table, and each property reads or writes one column of that row. Save writes
 * the whole DataSet back to the file.
 */
using System;
using System.Data;
using System.IO;

namespace WelteNex
{
    /// <summary>
    /// The preferences a person sets: the server, the user and the proxy. They are kept as one row
    /// in %AppData%\Quarazo\Settings.xml, so a restarted client keeps them.
    /// </summary>
    public static class Settings
    {
        private const string TableName = "Settings";
        private static DataTable table;

        public static string SettingsFilePath
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Quarazo\\Settings.xml"; }
        }

        /// <summary>
        /// Reads the saved preferences; the window does so when it opens.
        /// </summary>
        public static void Load()
        {
            DataSet ds = new DataSet("ApplicationSettings");
            if (File.Exists(SettingsFilePath))
                ds.ReadXml(SettingsFilePath);
            // A missing file or table gives an empty table named Settings.
            table = ds.Tables.Contains(TableName) ? ds.Tables[TableName] : ds.Tables.Add(TableName);
            // Read and Write always use row 0, so a row must exist.
            if (table.Rows.Count == 0)
                table.Rows.Add(table.NewRow());
        }

        private static DataRow Row
        {
            get
            {
                // Any access before Load loads the file first.
                if (table == null)
                    Load();
                return table.Rows[0];
            }
        }

        private static string Read(string key, string defaultValue = "")
        {
            // A column missing from the file, or a DBNull value, gives the default.
            return Row.Table.Columns.Contains(key) && !(Row[key] is DBNull) ? (string)Row[key] : defaultValue;
        }

        private static void Write(string key, string value)
        {
            // A new key adds a column, so a later Save writes it; null is stored as an empty
            // string.
            if (!Row.Table.Columns.Contains(key))
                Row.Table.Columns.Add(key);
            Row[key] = value ?? "";
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
            Row.Table.DataSet.WriteXml(SettingsFilePath);
        }

        /// <summary>
        /// Before the first save these three fall back to uiapp's fields, so LoadPreferences writes
        /// those values back unchanged.
        /// </summary>
        public static string ServerURL { get { return Read("ServerURL", uiapp.fServerURL); } set { Write("ServerURL", value); } }
        public static string User { get { return Read("User", uiapp.fUser); } set { Write("User", value); } }
        public static string Password { get { return Read("Password", uiapp.fPwd); } set { Write("Password", value); } }
        public static string ProxyServer { get { return Read("ProxyServer"); } set { Write("ProxyServer", value); } }
        public static string ProxyPort { get { return Read("ProxyPort"); } set { Write("ProxyPort", value); } }
        public static string ProxyUser { get { return Read("ProxyUser"); } set { Write("ProxyUser", value); } }
        public static string ProxyPassword { get { return Read("ProxyPassword"); } set { Write("ProxyPassword", value); } }
    }
}
