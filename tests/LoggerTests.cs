/*
 * Checks that Logger.LoggerObject writes a named log, saves a copy and keeps the five newest log_
 * files, and that Logger.DBLogger writes a trace log and keeps twenty. The pruning tests seed
 * folders with files whose write times rise with their order, so sorting by name matches sorting
 * by age.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class LoggerTests
{
    private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>
    /// A fresh folder holding the given files, each written the given number of days ago.
    /// </summary>
    private static string FolderWith(string folder, params string[] files)
    {
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        for (int i = 0; i < files.Length; i++)
        {
            string path = Path.Combine(folder, files[i]);
            File.WriteAllText(path, "old");
            // File i of n is dated i - n days ago: the first file is n days old and the last one
            // day old.
            File.SetLastWriteTime(path, DateTime.Now.AddDays(i - files.Length));
        }
        return folder;
    }

    [Fact]
    public void LoggerObjectWritesANamedLogAndSavesACopy()
    {
        Logger.LoggerObject logger = new Logger.LoggerObject("savetest");
        logger.WriteLog("Test", "a line");
        string saved = logger.SaveLog();
        logger.CloseLog();

        string name = Path.GetFileName(saved);
        // The saved name is log_<name>_<8-digit date>_<6-digit time>_<3 digits>.log.
        Assert.Matches(@"^log_savetest_\d{8}_\d{6}_\d{3}\.log$", name);
        // The log stays in Quarazo\Logs, and SaveLog puts a copy under saved_logs.
        string log = File.ReadAllText(Path.Combine(AppData, "Quarazo", "Logs", name));
        Assert.Contains("]: Test >>> a line", log);
        // Closing ends the log with the closing marker line.
        Assert.EndsWith("----closing log----" + Environment.NewLine, log);
        Assert.Contains("]: Test >>> a line", File.ReadAllText(Path.Combine(AppData, "Quarazo", "Logs", "saved_logs", name)));
    }

    [Fact]
    public void LoggerObjectKeepsTheFiveNewestLogs()
    {
        string folder = FolderWith(Path.Combine(AppData, "Quarazo", "Logs", "prunetest"),
            "log_a.log", "log_b.log", "log_c.log", "log_d.log", "log_e.log", "log_f.log", "other.txt");
        Logger.LoggerObject logger = new Logger.LoggerObject("new", "prunetest");
        logger.CloseLog();

        string[] left = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        // Of the six seeded log_ files, the two oldest (a and b) are deleted, so four remain
        // beside the new log. other.txt is left in place.
        Assert.Equal(new[] { "log_c.log", "log_d.log", "log_e.log", "log_f.log" }, left.Take(4));
        Assert.StartsWith("log_new_", left[4]);
        Assert.Equal("other.txt", left[5]);
    }

    [Fact]
    public void DBLoggerWritesANamedTraceLogAndKeepsTwenty()
    {
        string root = Path.Combine(AppData, "dblogtest");
        string folder = FolderWith(Path.Combine(root, "Logs"),
            Enumerable.Range(10, 25).Select(i => "tracelog_202001010000" + i + ".log").ToArray());

        // The timestamp given to OpenLogfile becomes the name tracelog_<timestamp>.log under
        // root\Logs.
        Assert.True(Logger.DBLogger.OpenLogfile("20260101000000", root));
        Logger.DBLogger.WriteLog("Method", "text");
        Assert.True(Logger.DBLogger.CloseLogfile());

        string[] left = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        // Suffixes 16 through 34 (19 files) survive beside the new log, making twenty; the six
        // oldest are removed.
        Assert.Equal(Enumerable.Range(16, 19).Select(i => "tracelog_202001010000" + i + ".log"), left.Take(19));
        Assert.Equal("tracelog_20260101000000.log", left[19]);
        // Each line reads "date time >>> method --- text".
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d >>> Method --- text$", File.ReadAllText(Path.Combine(folder, left[19])).Trim());
    }
}
