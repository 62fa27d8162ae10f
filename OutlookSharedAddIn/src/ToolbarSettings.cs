/*
 * Keeps the add-in's toolbar layout as named string values in one row of a DataTable, saved as XML
 * in AddinSettings.xml under the user's roaming application-data folder. The table is loaded
 * lazily on first access and cached in a static field. Every WriteKey rewrites the whole file.
 * Keys become columns, so a key that was never written reads back as an empty string.
 */
using System;
using System.Linq;
using System.Data;
using System.IO;

namespace OutlookSharedAddIn
{
    public class ToolbarSettings
    {
        public const string SettingsDataSetName = "ApplicationSettings";
        public const string SettingsTableName = "Settings";
        public const string KEY_CommandBarTop = "CommandBarTop";
        public const string KEY_CommandBarLeft = "CommandBarLeft";
        public const string KEY_CommandBarVisible = "CommandBarVisible";
        public const string KEY_CommandBarPosition = "CommandBarPosition";
        public const string KEY_CommandBarRowIndex = "CommandBarRowIndex";
        
        /// <summary>
        /// Cached settings table. It is null until first access, and stays null when the file holds
        /// no Settings table, in which case each access reads the file again.
        /// </summary>
        private static DataTable dtSettings = null;
        /// <summary>
        /// Cached path. Empty means it has not been worked out yet, or the last attempt threw.
        /// </summary>
        private static string _settingsFilePath = "";

        public static string SettingsFilePath
        {
            get
            {
                try
                {
                    // The path is built only once, and the checks below run only on that first
                    // build, so a file deleted later is not noticed here.
                    if (_settingsFilePath.Length == 0)
                    {
                        string appSettingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Quarazo";
                        _settingsFilePath = appSettingsFolder + @"\AddinSettings.xml";
                        // With no file yet, the folder is made and an empty Settings table is set
                        // up inside a DataSet named ApplicationSettings. WriteSettings then has a
                        // DataSet to write out, and the first WriteKey creates the file.
                        if (!File.Exists(_settingsFilePath))
                        {
                            if (!Directory.Exists(appSettingsFolder))
                            {
                                Directory.CreateDirectory(appSettingsFolder);
                            }

                            dtSettings = new DataTable(SettingsTableName);
                            DataSet dsSettings = new DataSet(SettingsDataSetName);
                            dsSettings.Tables.Add(dtSettings);
                        }
                    }
                }
                catch
                {
                    // On failure the path is reset, so the next access tries again.
                    _settingsFilePath = "";
                }

                return _settingsFilePath;
            }
        }
        
        private static DataTable SettingsTable
        {
            get {
                if (dtSettings == null)
                {
                    dtSettings = ReadSettings();
                }

                return dtSettings;
            }
        }

        private static DataTable ReadSettings()
        {
            DataSet ds = new DataSet();
            // On first use with no file, SettingsFilePath fills dtSettings with an empty table,
            // which is kept, as there is no file to read.
            string path = SettingsFilePath;
            if (dtSettings != null)
            {
                return dtSettings;
            }
            ds.ReadXml(path);
            if (ds.Tables.Contains(SettingsTableName))
            {
                return ds.Tables[SettingsTableName];
            }
            else
            {
                // A file without a Settings table yields null, which makes ReadKey return an empty
                // string and WriteKey do nothing.
                return null;
            }
        }

        private static void WriteSettings()
        {
            if (SettingsTable != null)
            {
                lock (dtSettings)
                {
                    // The DataSet that owns the table is written, so the file keeps the Settings
                    // table that ReadSettings looks for.
                    dtSettings.DataSet.WriteXml(SettingsFilePath);
                }
            }
        }
        
        public static string ReadKey(string key)
        {
            if (SettingsTable != null)
            {
                if (SettingsTable.Columns.Contains(key))
                {
                    // Only the first row is ever used.
                    return SettingsTable.Rows[0][key].ToString();
                }
            }

            return string.Empty;
        }

        public static void WriteKey(string key, string value)
        {
            if (SettingsTable != null)
            {
                // A new key becomes a new string column; any rows already present hold DBNull in
                // it, which reads back as an empty string.
                if (!SettingsTable.Columns.Contains(key))
                {
                    SettingsTable.Columns.Add(key);
                }
                // The single row is made on the first write.
                if (SettingsTable.Rows.Count == 0)
                {
                    DataRow row = SettingsTable.NewRow();
                    SettingsTable.Rows.Add(row);
                }
                SettingsTable.Rows[0][key] = value;
                // Each call saves at once, so SaveCommandBarSettings, which sets five values,
                // writes the file five times.
                WriteSettings();
            }
        }

        #region Command Bar Settings

        /// <summary>
        /// Values are kept as text. The toolbar code parses them and treats empty or unparsable
        /// text as missing, for example falling back to half the screen height when Top reads back
        /// as 0.
        /// </summary>
        public static string CommandBarTop
        {
            get
            {
                return ReadKey(KEY_CommandBarTop);
            }
            set
            {
                WriteKey(KEY_CommandBarTop, value);
            }
        }

        public static string CommandBarLeft
        {
            get
            {
                return ReadKey(KEY_CommandBarLeft);
            }
            set
            {
                WriteKey(KEY_CommandBarLeft, value);
            }
        }
        
        public static string CommandBarVisible
        {
            get
            {
                return ReadKey(KEY_CommandBarVisible);
            }
            set
            {
                WriteKey(KEY_CommandBarVisible, value);
            }
        }

        public static string CommandBarPosition
        {
            get
            {
                return ReadKey(KEY_CommandBarPosition);
            }
            set
            {
                WriteKey(KEY_CommandBarPosition, value);
            }
        }

        public static string CommandBarRowIndex
        {
            get
            {
                return ReadKey(KEY_CommandBarRowIndex);
            }
            set
            {
                WriteKey(KEY_CommandBarRowIndex, value);
            }
        }

        #endregion
    }
}
