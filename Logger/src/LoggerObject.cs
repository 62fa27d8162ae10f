/*
 * Each instance owns one timestamped log file: a constructor picks the folder, creates it if
 * needed, deletes the oldest "log_*" files beyond the newest four, then opens a writer and writes
 * a header line. WriteLog appends a time-stamped line and flushes; CloseLog writes a footer and
 * closes the writer, and the finalizer calls it whenever a writer exists. Errors are swallowed
 * almost everywhere, so a failed constructor yields an object whose writes silently do nothing.
 * SaveLog copies the file to a saved_logs folder and DeleteThisLog removes it.
 */
namespace Logger
{
    using System;
    using System.IO;
    using System.Linq;

    public class LoggerObject
    {
        private string outputFileName;
        /// <summary>
        /// Holds the folder first, then after the combine step the full file path that SaveLog and
        /// DeleteThisLog use.
        /// </summary>
        private string pathToOutputFile;
        private TextWriter writer;

        public LoggerObject()
        {
            try
            {
                // Names have millisecond resolution, for example "log_yyyyMMdd_HHmmss_fff.log", so
                // that two loggers created in the same second each get a file of their own.
                outputFileName = "log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".log";

                // The log folder is Logs under the user's application-data folder.
                var destPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                this.pathToOutputFile = Path.Combine(destPath, "Quarazo\\Logs");

                this.CheckAndCreateFolder(pathToOutputFile);

                this.pathToOutputFile = Path.Combine(this.pathToOutputFile, outputFileName);

                // Cleanup runs before the new file exists, so the new file is never deleted and,
                // when four or more were there, five remain afterwards.
                ClearSomeOfTheOldFiles(this.pathToOutputFile);

                this.writer = File.CreateText(this.pathToOutputFile);

                this.writer.WriteLine("---log created---");

                // The path is written as the file's first timestamped line, right after the
                // header.
                WriteLog("Logger (constructor):", "Path to output file: " + pathToOutputFile);
                this.writer.WriteLine();
            }
            catch (Exception)
            { }
        }

        public LoggerObject(string fileName)
        {
            try
            {
                // fileName goes between the prefix and the timestamp, so "run" gives
                // log_run_yyyyMMdd_HHmmss_fff.log, which still matches the log_* cleanup pattern.
                this.outputFileName = "log_" + fileName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".log";

                var destPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                this.pathToOutputFile = Path.Combine(destPath, "Quarazo\\Logs");

                this.CheckAndCreateFolder(pathToOutputFile);

                this.pathToOutputFile = Path.Combine(this.pathToOutputFile, outputFileName);

                ClearSomeOfTheOldFiles(this.pathToOutputFile);

                this.writer = File.CreateText(this.pathToOutputFile);

                this.writer.WriteLine("---log created---");

                WriteLog("Logger (constructor):", "Path to output file: " + pathToOutputFile);
                this.writer.WriteLine();
            }
            catch (Exception)
            { }
        }


        public LoggerObject(string fileName, string outsideFolder, bool outside)
        {
            try
            {
                // Uses outsideFolder as given; the outside flag does not affect the path.
                this.outputFileName = "log_" + fileName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".log";

                this.pathToOutputFile = outsideFolder;

                this.CheckAndCreateFolder(pathToOutputFile);

                this.pathToOutputFile = Path.Combine(this.pathToOutputFile, outputFileName);

                // Cleanup runs in outsideFolder itself, deleting its log_* files beyond the newest
                // four.
                ClearSomeOfTheOldFiles(this.pathToOutputFile);

                this.writer = File.CreateText(this.pathToOutputFile);

                this.writer.WriteLine("---log created---");

                WriteLog("Logger (constructor):", "Path to output file: " + pathToOutputFile);
                this.writer.WriteLine();
            }
            catch (Exception)
            { }
        }


        public LoggerObject(string fileName, string folder)
        {
            try
            {
                this.outputFileName = "log_" + fileName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".log";

                var destPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // folder is appended under Logs, so each such subfolder keeps its own newest four
                // files.
                this.pathToOutputFile = Path.Combine(destPath, "Quarazo\\Logs\\" + folder);

                this.CheckAndCreateFolder(pathToOutputFile);

                this.pathToOutputFile = Path.Combine(this.pathToOutputFile, outputFileName);

                ClearSomeOfTheOldFiles(this.pathToOutputFile);

                this.writer = File.CreateText(this.pathToOutputFile);

                this.writer.WriteLine("---log created---");

                WriteLog("Logger (constructor):", "Path to output file: " + pathToOutputFile);
                this.writer.WriteLine();
            }
            catch (Exception)
            { }
        }

        private void ClearSomeOfTheOldFiles(string filePath)
        {
            // A failing delete ends the whole pass with the remaining files kept; the constructor
            // still goes on to create its file.
            try
            {
                var folder = Path.GetDirectoryName(filePath);

                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
                else
                {
                    // Only this folder is searched, not its subfolders, so copies in saved_logs or
                    // in named subfolders are not deleted here.
                    string[] files = Directory.GetFiles(folder, "log_*");
                    var sortableList = files.ToList();
                    // Sorted oldest first by last write time, so the loop deletes from the front:
                    // with 7 files it deletes the 3 oldest and keeps 4.
                    sortableList.Sort(CompareFilesLastWriteTime);
                    files = sortableList.ToArray();

                    int keepFilesCount = 4;
                    if (files.Length > keepFilesCount)
                    {
                        for (int index = 0; index < files.Length - keepFilesCount; ++index)
                        {
                            System.IO.File.Delete(files[index]);
                        }
                    }
                }
            }
            catch (System.Exception)
            { }
        }

        private int CompareFilesLastWriteTime(string pathToFile1, string pathToFile2)
        {
            // Both times are read from disk again for each comparison made by the sort.
            DateTime written1 = System.IO.File.GetLastWriteTime(pathToFile1);
            DateTime written2 = System.IO.File.GetLastWriteTime(pathToFile2);

            return written1.CompareTo(written2);
        }

        private void CheckAndCreateFolder(string pathToFolder)
        {
            if (!Directory.Exists(pathToFolder))
                Directory.CreateDirectory(pathToFolder);
        }

        public void WriteLog(string method, string message)
        {
            try
            {
                DateTime dt = DateTime.Now;
                // DateTime.ToString() uses the current culture's format, so the stamp layout
                // varies by machine; with a null writer after a failed constructor this throws and
                // is caught.
                this.writer.WriteLine("[" + dt.ToString() + "]: " + method + " >>> " + message);
                this.writer.Flush();
            }
            catch (Exception)
            { }
        }

        public string SaveLog()
        {
            // Copies always go under the default Logs folder, even for a logger created in
            // outsideFolder or a named subfolder.
            var logsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quarazo\\Logs");
            var saveLogsPath = Path.Combine(logsPath, "saved_logs");
            this.CheckAndCreateFolder(saveLogsPath);

            var newFilePathToOutputFile = Path.Combine(saveLogsPath, outputFileName);

            // File.Copy without overwrite throws if a copy of that name exists; unlike the other
            // members, this exception reaches the caller.
            System.IO.File.Copy(pathToOutputFile, newFilePathToOutputFile);
            return newFilePathToOutputFile;
        }

        public void DeleteThisLog()
        {
            try
            {
                // Any failure is swallowed, so the caller gets no sign whether the file is gone.
                System.IO.File.Delete(this.pathToOutputFile);
            }
            catch (Exception)
            { }
        }

        public void CloseLog()
        {
            try
            {
                // writer is not set to null here, so a later call or the finalizer writes to a
                // closed writer and that error is swallowed.
                this.writer.WriteLine("----closing log----");
                this.writer.Flush();
                this.writer.Close();
            }
            catch (Exception)
            { }
        }

        ~LoggerObject()
        {
            if (this.writer != null)
                CloseLog();
        }
    }
}
