using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Reflection;
using System.Threading;
using Logger;

namespace AppRestarter
{
    class Program
    {
        /// <summary>
        /// One second. It is passed to Thread.Sleep, so the value is in milliseconds.
        /// </summary>
        private const int WAIT_TIME = 1000; // Wait time in milliseconds

        // Set to true for debugging and testing, false for deployed version
        private const bool DEBUGGING = false;

        // Indicate whether to start syncing when application restarts
        public static bool startSyncingOnAppRestart = false;

        // Create our logger for logging stuff.
        static Logger.LoggerObject logger = new Logger.LoggerObject("app_restarter", "AppRestarter");

        static void Main(string[] args)
        {
            try
            {
                // The sync flag is read only when at least two arguments are given. A lone "true"
                // is ignored and the flag stays false.
                if (args.Length > 1)
                    if (args[0].Equals("true", StringComparison.CurrentCultureIgnoreCase))
                    {
                        System.Console.WriteLine("Argument 0: " + args[0]);
                        startSyncingOnAppRestart = true;  
                    }

                // Wait first before doing anything, let application (Quarazo) has some rest before killing and restarting it.
                WaitTillQuarazoDecays(WAIT_TIME);

                // Kill Quarazo Sync Client.
                bool killed = MakeSureQuarazoIsDead();

                // Restart Quarazo Sync Client, only if it is killed.
                if (killed == true)
                    ResurrectThouSaviourApplication(); 
                else
                {
                    // Ouch! Let's log this.
                    logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "Quarazo Sync Client could not be restarted. You must restart it manually.");

                    System.Console.WriteLine("Quarazo Sync Client could not be restarted. You must restart it manually.");
                }
            }
            catch (Exception ex)
            {
                // Oops, something happened. Log it and show to the user.
                logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "Something went wrong. Could not complete operations here. Exception: " + ex.ToString());
                System.Console.WriteLine("Something went wrong. Could not complete operations here. Exception: " + ex.ToString());
            }
            finally
            {
                // Close logger.
                logger.CloseLog();
            }
        }

        /// <summary>
        /// Sleeps the executing thread. Wait patiently, let the application
        /// decays gluty-gluty-glutteringly, you know!
        /// </summary>
        static void WaitTillQuarazoDecays(int waittime)
        {
            logger.WriteLog(MethodInfo.GetCurrentMethod().Name, ">>> Restarting application...");

            // The wait happens before the kill. It gives the calling client time to finish
            // whatever it was doing after launching this helper.
            System.Threading.Thread.Sleep(waittime);
        }

        /// <summary>
        /// Kills Quarazo Sync Client. Tells whether that went without an exception.
        /// </summary>
        static bool KillQuarazo()
        {
            try
            {
                // Check first if Quarazo is running.
                bool appExists = Process.GetProcessesByName("WelteNex").Length > 0;

                // Only kill when it is really running...
                if (appExists == true)
                {
                    // Every client of this Windows session is killed and waited for, so that the
                    // new one starts alone. Clients of other sessions are left, as the add-in does,
                    // and so is this program when it runs under the client's name.
                    Process current = Process.GetCurrentProcess();
                    foreach (Process t in Process.GetProcessesByName("WelteNex"))
                    {
                        // Process should not be null.
                        if (t != null && t.Id != current.Id && t.SessionId == current.SessionId)
                        {
                            t.Kill();
                            t.WaitForExit();
                        }
                    }
                }
                else
                {
                    logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "Quarazo Process won't be killed as it is not running.");
                    
                    System.Console.WriteLine("Quarazo Process won't be killed as it is not running.");
                }
                return true;
            }
            catch (Exception ex)
            {
                // Oops, an exception occured here. Log it.
                logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "Quarazo Client could not be killed. Exception: " + ex.ToString());

                System.Console.WriteLine("Quarazo Client could not be killed. Exception: " + ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Make sure Quarazo Sync Client is dead.
        /// </summary>
        static bool MakeSureQuarazoIsDead()
        {
            // KillQuarazo catches its own exceptions. The result is true when nothing was running
            // or every client was killed, false when Kill threw.
            bool killed = KillQuarazo();

            if (killed)
                System.Console.WriteLine(">>> OK: Quarazo Sync Client is not running anymore");

            // A false result leads Main to its manual-restart message.
            return killed;
        }

        /// <summary>
        /// Restart Quarazo Client.
        /// </summary>
        static void ResurrectThouSaviourApplication()
        {
            try
            {
                // Any failure to start, such as a missing executable, is logged and printed here.
                // It does not reach Main's handler.
                ProcessStartInfo pinfo = new ProcessStartInfo();

                // Get the path of the executing directory - the directory of this
                // AppRestater application.
                string executingDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // The client executable must sit in the same folder as this helper. The path comes
                // from this assembly's location, not the working directory.
                pinfo.FileName = Path.Combine(executingDir, "WelteNex.exe");

                string[] arguments = System.Environment.GetCommandLineArgs();

                // GetCommandLineArgs puts the executable path at index 0, so arguments[2] here is
                // args[1] in Main. With "true x" passed in, the client gets "True x". With fewer
                // than two user arguments, Arguments stays empty and the client starts with none.
                if (arguments.Length > 2)
                {
                    // bool.ToString() yields "True" or "False" with a capital letter. The client
                    // must accept that casing.
                    pinfo.Arguments = startSyncingOnAppRestart.ToString() + " " + arguments[2];
                }

                Process.Start(pinfo);

                // Log restarting app.
                logger.WriteLog(MethodInfo.GetCurrentMethod().Name, ">>> OK: Quarazo Sync Client restarted.");

                // Nothing here waits for Enter. The process ends right after this line.
                System.Console.WriteLine(">>> OK: Quarazo Sync Client restarted. Press Enter to exit.");

            }
            catch (Exception ex)
            {
                // Oops! Quarazo could not be restarted. Log it and show our failure to the user.
                logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "Quarazo Sync Client could not be restarted. Exception: " + ex.ToString());

                System.Console.WriteLine("Quarazo Sync Client could not be restarted. Exception: " + ex.ToString());
            }
        }
    }
}
