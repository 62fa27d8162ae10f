/*
 * Writes a prefixed message to the Windows Application event log, first registering the fixed
 * event source if it does not already exist, then writing through a disposed EventLog.
 */
using System.Xml.Serialization;
using sysync_csharp;

namespace sysync_csharp
{
	public static class WindowsLogger
	{
		public static void LogMessageToQuarazoLog(string message)
		{
			string sSource = "Quarazo Sync Outlook Client";
			string sLog = "Application";
			
			if (!System.Diagnostics.EventLog.SourceExists(sSource))
				System.Diagnostics.EventLog.CreateEventSource(sSource, sLog);
			
			using (System.Diagnostics.EventLog eventLog = new System.Diagnostics.EventLog())
			{
				eventLog.Source = sSource;
				eventLog.WriteEntry("A message was thrown by the Quarazo Outlook Sync Client: " + message);
			}
		}
	}
}
