/*
 * Keeps one process-wide Outlook Application COM object and the Outlook process behind it.
 * GetOutlookInstance returns the cached object, first probing it and rebuilding it through
 * OpenOutlookInstance when it is missing or no longer answers. OpenOutlookInstance attaches to an
 * Outlook already run by the current user, as found by ProcessFilter, or starts a new one. It then
 * records that process, sets GeneralHelper.OutlookStartedByOurApplication and hooks the Exited
 * event, so an Outlook exit sends a cancel signal through GeneralHelper. CloseOutlookInstance
 * quits Outlook, and NullifyOutlookInstance drops the cached object and forces collection.
 */
using System;
using System.Collections.Generic;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Runtime.InteropServices;
using System.Reflection;
using Logger;
using System.Diagnostics;

namespace Helper
{
    public class OutlookInstance
    {
        /// <summary>
        /// Cached across all calls; null until the first GetOutlookInstance and again after
        /// NullifyOutlookInstance.
        /// </summary>
        private static Outlook.Application _outlookApplication = null;

        /// <summary>
        /// Shared log written by every method here; errors are logged before being rethrown or
        /// turned into false.
        /// </summary>
        private static LoggerObject logger = new LoggerObject("outlook_log", "outlook_log");

        /// <summary>
        /// The Outlook process found when the application object was obtained; its Exited event is
        /// the one subscribed.
        /// </summary>
        private static Process _outlookProcess = null;

        public const int ERROR_MK_E_UNAVAILABLE = -2147221021;
        public const int ERROR_RPC_SERVER_UNAVAILABLE = -2147023174;

        public static Boolean ClearContactItemFields(Outlook.ContactItem contactItem)
        {
            // Only telephone fields are cleared here, so the result is exactly that step's
            // success; the item is not saved by this class.
            Boolean clearedTelephoneFields = ClearTelephoneFieldsForContactItem(contactItem);

            if (!clearedTelephoneFields)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Blanks the three e-mail address slots; any exception from the COM item yields false
        /// without logging.
        /// </summary>
        private static Boolean ClearEmailAddresses(Outlook.ContactItem contactItem)
        {
            try
            {
                contactItem.Email1Address = String.Empty;
                contactItem.Email2Address = String.Empty;
                contactItem.Email3Address = String.Empty;

                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }

        private static Boolean ClearTelephoneFieldsForContactItem(Outlook.ContactItem contactItem)
        {
            try
            {
                
                // Each assignment is a COM property set that can throw; fields set before a
                // failure stay blank while the method reports false.
                contactItem.HomeTelephoneNumber = String.Empty;
                contactItem.BusinessTelephoneNumber = String.Empty;
                contactItem.MobileTelephoneNumber = String.Empty;
                contactItem.PagerNumber = String.Empty;
                contactItem.CompanyMainTelephoneNumber = String.Empty;
                contactItem.PrimaryTelephoneNumber = String.Empty;
                contactItem.AssistantTelephoneNumber = String.Empty;
                contactItem.CarTelephoneNumber = String.Empty;
                contactItem.MobileTelephoneNumber = String.Empty;
                contactItem.HomeFaxNumber = String.Empty;
                contactItem.OtherFaxNumber = String.Empty;
                contactItem.BusinessFaxNumber = String.Empty;
                contactItem.HomeTelephoneNumber = String.Empty;
                contactItem.Home2TelephoneNumber = String.Empty;
                contactItem.ISDNNumber = String.Empty;
                contactItem.OtherTelephoneNumber = String.Empty;
                contactItem.PagerNumber = String.Empty;
                contactItem.RadioTelephoneNumber = String.Empty;
                contactItem.TelexNumber = String.Empty;
                contactItem.TTYTDDTelephoneNumber = String.Empty;
                contactItem.BusinessTelephoneNumber = String.Empty;
                contactItem.Business2TelephoneNumber = String.Empty;
                contactItem.PrimaryTelephoneNumber = String.Empty;

                return true;
            }
            catch (Exception ex)
            {
                logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "" +
                    "An error was triggered. Couldn't clear telephone numbers: " + ex.ToString());
                return false;
            }

        }

        public static Outlook.Application GetOutlookInstance()
        {
            try
            {
                

                if (_outlookApplication == null)
                {
                    _outlookApplication = OpenOutlookInstance();
                    
                    return _outlookApplication;
                }

                // Check if currently existing .Application instance is actually running before returning it.
                try
                {
                    // Reading any member of a proxy whose Outlook has closed throws, so this cheap
                    // read detects a stale object and leads to a reopen.
                    var appName = _outlookApplication.Name;
                }
                catch (Exception)
                {
                    // A failed reopen throws here and reaches the outer catch, which logs and
                    // rethrows to the caller.
                    _outlookApplication = OpenOutlookInstance();
                }

                return _outlookApplication;
            }
            catch (Exception ex)
            {
                logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "" + 
                    "Couldn't get the Outlook application: " + ex.ToString());

                throw ex;
            }
        }

        private static Outlook.Application OpenOutlookInstance()
        {
            Outlook.Application outlookApplication = null;

            // Only Outlook processes owned by the current Windows user count, so another user's
            // Outlook on the same machine is not attached to.
            List<Process> outlookProcesses = ProcessFilter.GetOutlookProcessesFromThisUser();

            if (outlookProcesses.Count > 0) //at least one instance of outlook is running
            {
                logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "" +
                    "We have at least 1 (one) Outlook process running.");

                //try to open running instance
                try
                {
                    // Attaches to the instance registered in the running object table; the as cast
                    // gives null rather than throwing if the object is not an Outlook.Application.
                    outlookApplication = Marshal.GetActiveObject("Outlook.Application") as Outlook.Application;

                    try
                    {
                        //get the currently active Outlook process
                        _outlookProcess = ProcessFilter.GetOutlookProcessesFromThisUser()[0];

                        //subscribe to the exited event of the Outlook
                        //process, so that if the Outlook process
                        //is closed, we can close Quarazo app as well
                        _outlookProcess.EnableRaisingEvents = true;
                        // Exited is raised only because EnableRaisingEvents was set first; the
                        // handler then sends the cancel signal through GeneralHelper.
                        _outlookProcess.Exited += new EventHandler(outlookProcess_Exited);
                        // Attached rather than launched, so the flag records that Outlook was
                        // already running.
                        GeneralHelper.OutlookStartedByOurApplication = false;
                    }
                    catch (Exception ex)
                    {
                        logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "" +
                            "Couldn't get a reference to the Outlook process: " + ex.ToString());

                        throw ex;
                    }
                }
                catch (System.Runtime.InteropServices.COMException comException)
                {
                    // COM failures from GetActiveObject, such as no registered Outlook object, are
                    // logged and passed on to the caller.
                    logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "Even though there was a process called OUTLOOK, we " +
                        "couldn't get it. Exception: " + comException.ToString());

                    if (comException.ErrorCode == ERROR_MK_E_UNAVAILABLE)
                    {
                        throw comException;
                    }
                    else
                    {
                        throw comException;
                    }
                }
                catch (Exception ex)
                {
                    logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "Even though there was a process called OUTLOOK, we " +
                        "couldn't get it. Exception: " + ex.ToString());

                    throw ex;
                }


                return outlookApplication;
            }
            else //no instance of outlook running, need to open a new one
            {

                try
                {
                    outlookApplication = new Outlook.ApplicationClass();

                    try
                    {
                        //get the currently active Outlook process
                        _outlookProcess = ProcessFilter.GetOutlookProcessesFromThisUser()[0];

                        //subscribe to the exited event of the Outlook
                        //process, so that if the Outlook process
                        //is closed, we can close Quarazo app as well
                        _outlookProcess.EnableRaisingEvents = true;
                        _outlookProcess.Exited += new EventHandler(outlookProcess_Exited);
                        //set the flag to say that Quarazo started this Outlook process
                        GeneralHelper.OutlookStartedByOurApplication = true;
                    }
                    catch (Exception ex)
                    {
                        // Unlike the attach branch, a failed process lookup here is only logged:
                        // the new application is still returned, with no Exited subscription and
                        // the flag left as it was.
                        logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "" +
                            "Couldn't get a reference to the Outlook process: " + ex.ToString());
                    }

                }
                catch (Exception ex)
                {
                    logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "" +
                        "Can't get the Outlook Application object: " + ex.ToString());

                    throw ex;
                }


                return outlookApplication;
            }
        }

        /// <summary>
        /// Process.Exited runs on a thread-pool thread, so the cancel signal is sent from outside
        /// the thread that opened Outlook.
        /// </summary>
        private static void outlookProcess_Exited(object sender, EventArgs e)
        {
            logger.WriteLog(MethodInfo.GetCurrentMethod().Name, "" +
                    "The Outlook process has exited. Preparing to exit Quarazo app as well.");

            GeneralHelper helper = GeneralHelper.SharedGeneralHelper();
            helper.SendCancelSignal();
        }

        public static void CloseOutlookInstance()
        {
            // GeneralHelper.KillQuarazoApp runs before Outlook is asked to quit; the cached
            // reference is kept, so NullifyOutlookInstance is needed to drop it.
            GeneralHelper.KillQuarazoApp();

            if (_outlookApplication != null)
            {
                _outlookApplication.Quit();
            }

            

        }

        public static void NullifyOutlookInstance()
        {
            // Dropping the reference lets the COM wrapper be collected; two collect-and-finalize
            // rounds let objects freed by the first round's finalizers be reclaimed too.
            _outlookApplication = null;
            GC.Collect();
            GC.WaitForPendingFinalizers();

            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
