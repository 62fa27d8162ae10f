using System;
using System.IO;
using Xunit;

public class LoggerTests
{
    [Fact]
    public void SaveLogCopiesTheLogIntoSavedLogs()
    {
        Logger.LoggerObject logger = new Logger.LoggerObject("savetest");
        logger.WriteLog("Test", "a line");
        string saved = logger.SaveLog();
        logger.CloseLog();
        Assert.Contains("a line", File.ReadAllText(saved));
    }
}
