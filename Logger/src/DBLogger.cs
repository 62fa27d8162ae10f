/*
 * Keeps one process-wide trace log: OpenLogfile creates a per-session text file under a Logs
 * subfolder and trims older trace files, WriteLog appends timestamped lines to it, and
 * CloseLogfile releases it. All state is static, so every caller shares one writer and one session
 * id. OpenLogfile must succeed before WriteLog writes anything. A SQL Server connection can also
 * be opened and closed, but only while the database-logging flag is set.
 */
namespace Logger
{
    using System.Data.SqlClient;
    using System.IO;

    public static class DBLogger
    {
        private static string sessionId = "";
        private static SqlConnection con;
        /// <summary>
        /// Gates every database step: while false, OpenConnection returns false, CloseConnection
        /// returns at once and WriteLog stops after the file write.
        /// </summary>
        private static bool useDBLogging = false;
        /// <summary>
        /// WriteLog checks this flag, not logWriter, before writing.
        /// </summary>
        private static bool logFileOpen = false;
        private static TextWriter logWriter = null;

        public static bool OpenConnection()
        {
            if (!useDBLogging)
            {
                return false;
            }

            // An already open connection is reused, so repeated calls do not open a second one.
            if (con != null && con.State == System.Data.ConnectionState.Open)
            {
                return true;
            }

            //Open database connection; its connection string, credentials included, is the
            // connectionStrings entry "DBLogger" of the program's configuration file.
            con = new SqlConnection(System.Configuration.ConfigurationManager.ConnectionStrings["DBLogger"]?.ConnectionString);

            try
            {
                con.Open();
                return true;
            }
            catch
            {
                // A failed open drops the connection so the next call builds a fresh one and tries
                // again; the caller sees only false.
                con = null;
            }

            return false;
        }

        public static void CloseConnection()
        {
            if (!useDBLogging)
            {
                return;
            }

            if (con == null)
            {
                return;
            }

            // Errors on close are swallowed and the field is cleared anyway, so the next
            // OpenConnection starts over.
            try
            {
                con.Close();
                con.Dispose();
            }
            catch
            { }

            con = null;
        }

        public static void WriteLog(string method, string log)
        {
            // Without an open file the line is dropped, and write errors are swallowed; flushing
            // after each line keeps the file current if the process stops.
            if (logFileOpen)
            {
                try
                {
                    logWriter.WriteLine(System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " >>> " + method + " --- " + log);
                    logWriter.Flush();
                }
                catch { }
            }

            if (!useDBLogging)
            {
                return;
            }

            // With database logging on, the call ends by making sure the connection is open.
            OpenConnection();
        }


        public static bool OpenLogfile(string strSessionId, string logFolder)
        {

            if (logFileOpen)
                CloseLogfile();

            // If CloseLogfile failed the flag is still set, so this returns true and the old file
            // stays in use.
            if (logFileOpen) { return true; }

            if (logWriter != null)
            {
                try
                {
                    logWriter.Close();
                    logWriter.Dispose();
                    logWriter = null;
                }
                catch { }
            }

            try
            {
                sessionId = strSessionId;
                // The path is joined with backslashes: logFolder X and session id S give
                // X\Logs\tracelog_S.log.
                string outputfile = logFolder + "\\Logs\\tracelog_" + sessionId + ".log";

                string folderName = Path.GetDirectoryName(outputfile);

                int keepFilesCount = 19;
                if (!Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }
                else
                {
                    string[] files = Directory.GetFiles(folderName, "tracelog_*");
                    // Directory.GetFiles has no set order (on Linux it is the directory's); for
                    // session ids of the form yyyyMMddHHmmss name order is age order.
                    System.Array.Sort(files, System.StringComparer.Ordinal);
                    // With 25 matching files the loop deletes the first 6 in name order, leaving
                    // 19; the new file then makes 20.
                    if (files.Length > keepFilesCount)
                    {
                        // The oldest files are deleted.
                        for (int index = 0; index < files.Length - keepFilesCount; ++index)
                        {
                            System.IO.File.Delete(files[index]);
                        }
                    }
                }

                // An existing file with the same session id is overwritten.
                logWriter = File.CreateText(outputfile);
                return (logFileOpen = true);
            }
            catch
            {
                // Any failure in folder creation, deleting an old file or creating the new one
                // ends here with the file closed; sessionId has already been replaced.
                logFileOpen = false;
                return (logFileOpen = false);
            }
        }

        public static bool CloseLogfile()
        {
            // With logWriter null this throws inside and returns false, leaving logFileOpen
            // unchanged.
            try
            {
                logWriter.Close();
                logWriter.Dispose();
                logWriter = null;
                logFileOpen = false;
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
            finally { }
        }

    }
}
