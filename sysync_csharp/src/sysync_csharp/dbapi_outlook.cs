/*
 * Exposes the default Outlook contacts folder to a sync engine as a datastore, through a plugin
 * interface whose module, session and datastore contexts are kept in lists and looked up by
 * numeric id. Module_CreateContext must run first: it opens the log, loads SyncInfo.xml into a
 * DataSet, logs on to Outlook and caches every ContactItem both in a list, which sets the read
 * order, and in a dictionary keyed by EntryID. ReadNextItem and ReadItem turn cached contacts into
 * "key:value" line text through CreateItemDataFromContactItem. InsertItem and UpdateItem parse
 * such text back through ExtractData and ExtractItemField. ReadBlob and WriteBlob move the contact
 * photo in chunks through temporary files under a tempImg folder, which DeleteContext removes.
 * Many other entry points only write a debug line and return a fixed result.
 */
namespace sysync_csharp
{
    using Helper;
    using Logger;
    using Microsoft.Office.Interop.Outlook;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    // Outlook's interop has a type named Exception too; Exception here is always System's.
    using Exception = System.Exception;

    /// <summary>
    /// Registered for COM with no generated class interface, so callers reach it only through the
    /// dbapi_csharp interface; the Guid and ProgId are how a COM client finds and creates it.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), Guid("6ef34423-677d-49df-b125-1c0100f39ec8"), ProgId("SyncMLOutlookDBPlugin")]
    public class dbapi_outlook : dbapi_csharp
    {
        private const uint BuildNumber = 0;

        /// <summary>
        /// Given as fName to the debug helper of the module, of each session and of each datastore
        /// context.
        /// </summary>
        private const string MyDB = "C#db";

        /// <summary>
        /// Set once per Module_CreateContext from OutlookInstance and used by InsertItem to create
        /// new contact items.
        /// </summary>
        private Application oApp;
        /// <summary>
        /// The MAPI namespace: logged on in initializeOutlookContactsV2 and logged off in
        /// Module_DeleteContext.
        /// </summary>
        private NameSpace oNmSpc;
        /// <summary>
        /// Items collection of the default contacts folder; it is kept in a field after the folder
        /// wrapper itself is released.
        /// </summary>
        private Items oItemsTemp;
        private bool outlookStartedFromCode = false;
        /// <summary>
        /// Raises OutlookClosedEvent; the handler is subscribed in Module_CreateContext and
        /// unsubscribed in Module_DeleteContext or when AddItemsToDictionaries stops early.
        /// </summary>
        private GeneralHelper sharedGeneralHelper;
        /// <summary>
        /// Set by the OutlookClosedEvent handler and polled once per item by
        /// AddItemsToDictionaries, which resets it when it stops.
        /// </summary>
        private bool outlookHasBeenClosed;

        /// <summary>
        /// Reloaded from the SyncTime table on every ReadNextItem call and compared with each
        /// contact's LastModificationTime to pick the item status.
        /// </summary>
        DateTime lastSyncTime;

        /// <summary>
        /// Filled lazily from the registry. Session_CreateContext appends "Redemption.dll" by plain
        /// concatenation, so for that path the folder must end with a path separator;
        /// CreateItemDataFromContactItem uses Path.Combine and does not need it.
        /// </summary>
        private string installLocation = "";

        /// <summary>
        /// Holds the session list sl, the datastore list dl and the counters sCnt and dCnt from
        /// which new context ids are taken.
        /// </summary>
        private ModuleContext mc = new ModuleContext();

        /// <summary>
        /// Root for the log file and for the tempImg folder used by the photo methods.
        /// </summary>
        private string userFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Quarazo";

        private Dictionary<string, List<int>> firstNames = new Dictionary<string, List<int>>();

        private Dictionary<string, List<int>> lastNames = new Dictionary<string, List<int>>();

        /// <summary>
        /// EntryID to ContactItem, used by ReadItem, ReadBlob, UpdateItem, DeleteItem and
        /// WriteBlob. Dictionary.Add throws on a repeated EntryID, so each id can be cached once.
        /// </summary>
        private Dictionary<string, ContactItem> contactsIdsDictionary = new Dictionary<string, ContactItem>();

        /// <summary>
        /// The same ContactItem objects as the dictionary, in folder order; ReadNextItem walks it
        /// by index. InsertItem appends and DeleteItem removes, so both collections change
        /// together.
        /// </summary>
        private List<ContactItem> contactsIdsList = new List<ContactItem>();

        /// <summary>
        /// Loaded from SyncInfo.xml in Module_CreateContext. Row 0 of table SyncTime gives
        /// TimeInternal; row 0 of table Contacts gets LastRead, and UpdateItem writes the file
        /// back.
        /// </summary>
        private DataSet myDS = new DataSet();

        /// <summary>
        /// Same folder as userFolder; the file must exist, since Module_CreateContext reads it
        /// without a guard.
        /// </summary>
        private string strSyncInfoFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Quarazo\\SyncInfo.xml";

        /// <summary>
        /// Set to the id of the last item read by ReadNextItem or inserted by InsertItem.
        /// </summary>
        private string prevItemId = "";

        /// <summary>
        /// Status returned for success by most entry points.
        /// </summary>
        private const ushort LOCERR_OK = 0;

        /// <summary>
        /// Returned by the *AsKey entry points.
        /// </summary>
        private const ushort LOCERR_NOTIMP = 20030;

        /// <summary>
        /// Returned by ReadNextItem and ReadItem when a contact cannot be turned into item text.
        /// </summary>
        private const ushort LOCERR_NOCONTENT = 204;

        /// <summary>
        /// Byte offset into the current photo for ReadBlob; reset only on aFirst and shared by all
        /// items, so one photo's chunked read must end before another begins.
        /// </summary>
        private int readTillNow;

        /// <summary>
        /// With PreserveSig false, a failing HRESULT from oleaut32 is thrown as an exception
        /// instead of being returned.
        /// </summary>
        [DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(ref Guid rclsid, IntPtr pvReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        /// <summary>
        /// Returns the HRESULT as an int and writes the class id through the out Guid.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string lpszProgID, out Guid pclsid);

        /// <summary>
        /// Linear search of mc.sl by fID; returns null when no session has the given id.
        /// </summary>
        private SessionContext MySessionContext(uint sContext)
        {

            DBLogger.WriteLog("MySessionContext", "Entered");
            foreach (SessionContext Context in mc.sl)
            {
                if (Context.fID == sContext)
                {
                    return Context;
                }
            }
            return null;
        }

        /// <summary>
        /// Linear search of mc.dl by fID; returns null when no datastore context has the given id.
        /// </summary>
        private DStoreContext MyContext(uint aContext)
        {
            foreach (DStoreContext Context in mc.dl)
            {
                if (Context.fID == aContext)
                {
                    return Context;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the module context, then loads the contact cache. The out id is assigned before
        /// Outlook is touched, so it is set even when the method returns an Outlook error code.
        /// </summary>
        public ushort Module_CreateContext(out uint mContext, string moduleName, string subName, string mContextName, ref SDK_Interface_Struct mCB)
        {
            sharedGeneralHelper = GeneralHelper.SharedGeneralHelper();
            // The handler only sets outlookHasBeenClosed; the flag has an effect only while
            // AddItemsToDictionaries is looping.
            sharedGeneralHelper.OutlookClosedEvent += sharedGeneralHelper_OutlookClosedEvent;

            ushort retVal;

            DateTime now = DateTime.Now;
            // The log file is named by the current time to the second, a 14-digit name such as
            // yyyyMMddHHmmss gives.
            DBLogger.OpenLogfile(now.ToString("yyyyMMddHHmmss"), userFolder);

            // Clear the processingErrors & contactsIdsDictionaries in order to be able to resynchronize in case of errors
            try
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Clearing previous processing errors and fullNames list and dictionary");
                SyncInfo.processingErrors.Clear();
                // Clearing here matters because AddItemsToDictionaries uses Dictionary.Add;
                // contacts left from an earlier run in the same instance would make that throw on
                // the first repeated EntryID.
                contactsIdsDictionary.Clear();
                contactsIdsList.Clear();
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Problem with clearing the fullNames dictionary");
            }

            // DataSet.ReadXml throws if SyncInfo.xml is missing, and nothing here catches it, so
            // the exception leaves Module_CreateContext.
            myDS.ReadXml(this.strSyncInfoFilePath);
            DBLogger.WriteLog("version 1.2.8.0", "");
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Module_CreateContext");

            mc.d.fCB = mCB;
            mc.d.fName = MyDB;
            // Module id is 1. Session ids come from ++sCnt and datastore ids from ++dCnt, so the
            // first session gets 101 and the first datastore context gets 1001.
            mc.fID = 1;
            mc.sl = new List<SessionContext>();
            mc.sCnt = 100;
            mc.dl = new List<DStoreContext>();
            mc.dCnt = 1000;

            mc.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");

            mc.d.DebugBlock("tag", "desc", "attr");

            mc.d.DebugExotic(MethodBase.GetCurrentMethod().Name, "context=" + mc.fID.ToString("d"));

            mc.d.DebugDB(MethodBase.GetCurrentMethod().Name, SDK_util.ApoSub(moduleName, subName) + " " + SDK_util.Apo(mContextName) + " cbVers=" + mc.d.fCB.callbackVersion.ToString("d"));
            mc.d.DebugDB(MethodBase.GetCurrentMethod().Name, "test=" + mc.d.fCB.SetValueByID.ToString("X"));
            mc.d.DebugEndBlock("tag");

            mContext = mc.fID;


            // Any nonzero code from loading Outlook, such as DB_OutlookIsHanging, is passed
            // straight back to the engine.
            retVal = initializeOutlookContactsV2();
            if (retVal != LOCERR_OK)
            {
                return retVal; // error
            }

            return LOCERR_OK;
        }

        void sharedGeneralHelper_OutlookClosedEvent()
        {
            this.outlookHasBeenClosed = true;
        }

        /// <summary>
        /// Gets Outlook through OutlookInstance, logs on to MAPI, opens the default contacts folder
        /// and fills the caches. The two known COM failures are stored in
        /// SyncInfo.LastErrorFromDBPlugin and returned; any other exception ends in
        /// LOCERR_UNDEFINED.
        /// </summary>
        private ushort initializeOutlookContactsV2()
        {
            try
            {
                GC.Collect();

                try
                {
                    oApp = OutlookInstance.GetOutlookInstance();
                }
                catch (Exception e)
                {
                    DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Problem when opening the Outlook application");
                    throw e;
                }

                oNmSpc = oApp.GetNamespace("MAPI");
                // Logon with profile "Outlook", no password, no dialog and no new session.
                oNmSpc.Logon("Outlook", Type.Missing, false, false);

                try
                {
                    MAPIFolder contactsFolder = oNmSpc.GetDefaultFolder(OlDefaultFolders.olFolderContacts);

                    oItemsTemp = contactsFolder.Items;
                    DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Got here - folder name is: " + contactsFolder.Name);

                    // The caches hold references to ContactItem objects from this collection; the
                    // folder wrapper is released just after, but the items stay in use.
                    AddItemsToDictionaries(oItemsTemp);
                    if (Marshal.IsComObject(contactsFolder))
                        Marshal.ReleaseComObject(contactsFolder);
                }
                catch (Exception e)
                {
                    throw e;
                }

                return LOCERR_OK;
            }
            catch (Exception e)
            {
                DBLogger.WriteLog("initializeOutlookContactsV2", "Exception triggered: " + e.ToString());
                // MK_E_UNAVAILABLE from OutlookInstance is reported as DB_OutlookIsHanging.
                if (e is COMException && (((COMException)e).ErrorCode == OutlookInstance.ERROR_MK_E_UNAVAILABLE))
                {
                    SyncInfo.LastErrorFromDBPlugin = syerror.DB_OutlookIsHanging;
                    return syerror.DB_OutlookIsHanging;
                }
                // RPC_SERVER_UNAVAILABLE is reported as DB_Unaccessible.
                if (e is COMException && (((COMException)e).ErrorCode == OutlookInstance.ERROR_RPC_SERVER_UNAVAILABLE))
                {
                    SyncInfo.LastErrorFromDBPlugin = syerror.DB_Unaccessible;
                    return syerror.DB_Unaccessible;
                }
            }

            // Reached only through the catch, when the exception is not one of the two COM errors;
            // a successful load has already returned.
            return syerror.LOCERR_UNDEFINED;
        }

        /// <summary>
        /// Outlook collections are 1-based, so the index runs from 1 to Count inclusive. Items that
        /// are not ContactItem are skipped by the as cast. If Outlook closes mid-load, it returns
        /// with what it has cached so far and initialization still reports success.
        /// </summary>
        private void AddItemsToDictionaries(Items items)
        {
            for (int index = 1; index <= items.Count; ++index)
            {
                if (outlookHasBeenClosed)
                {
                    try
                    {
                        // The flag is reset and the handler detached, so a later close does not
                        // affect a later load in the same way.
                        outlookHasBeenClosed = false;
                        sharedGeneralHelper.OutlookClosedEvent -= sharedGeneralHelper_OutlookClosedEvent;
                    }
                    catch { }
                    return;
                }

                // Forces a collection at indexes 50, 100, 150 and so on.
                if ((index % 50) == 0)
                {
                    GC.Collect();
                }
                ContactItem contact = items[index] as ContactItem;
                if (contact != null)
                {
                    // A repeated EntryID throws here; the exception reaches
                    // initializeOutlookContactsV2's catch and yields LOCERR_UNDEFINED.
                    contactsIdsDictionary.Add(contact.EntryID, contact);
                    contactsIdsList.Add(contact);
                }
            }
        }

        /// <summary>
        /// Returns a fixed version number and writes it to the debug log only when a module context
        /// id is given; returns 0 if anything throws.
        /// </summary>
        public uint Module_Version(uint mContext)
        {
            try
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
                uint num = 0x1060200;
                if (mContext != 0)
                {
                    mc.d.DebugDB(MethodBase.GetCurrentMethod().Name, num.ToString("X"));
                }
                return num;
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Problem with getting the module version, sending out the value 0: " + e.ToString());
            }
            return 0;
        }

        /// <summary>
        /// Builds the capability string with SDK_util helpers; on failure mCapa is empty and the
        /// result is LOCERR_UNDEFINED.
        /// </summary>
        public ushort Module_Capabilities(uint mContext, out string mCapa)
        {
            try
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
                mCapa = "";
                SDK_util.AddCapa(ref mCapa, "PLATFORM", "C#");
                SDK_util.AddCapa(ref mCapa, "MINVERSION", "V1.4.0.0");
                SDK_util.AddCapa(ref mCapa, "MANUFACTURER", "Synthesis AG");
                SDK_util.AddCapa(ref mCapa, "DESCRIPTION", "C# Example Module");
                SDK_util.YesField(ref mCapa, "ADMIN_Info");
                mc.d.DebugExotic(MethodBase.GetCurrentMethod().Name, SDK_util.Apo(mCapa));
                return LOCERR_OK;
            }
            catch (Exception e)
            {
                mCapa = "";
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Something went wrong: " + e.ToString());
            }

            return syerror.LOCERR_UNDEFINED;
        }

        /// <summary>
        /// Accepts any parameters and engine version; they are only written to the debug log.
        /// </summary>
        public ushort Module_PluginParams(uint mContext, string mConfigParams, uint engineVersion)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            try
            {
                mc.d.DebugDB(MethodBase.GetCurrentMethod().Name, SDK_util.Apo(mConfigParams) + " " + engineVersion.ToString("X"));
                return LOCERR_OK;
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "An error was received in this method: " + e.ToString());
            }

            return syerror.LOCERR_UNDEFINED;
        }

        /// <summary>
        /// Detaches the close handler, closes the logger connection and logs off MAPI, then in
        /// finally releases the COM wrapper of every cached contact even if logoff threw. The
        /// caches are not cleared here; the next Module_CreateContext clears them. It returns
        /// LOCERR_OK in every case.
        /// </summary>
        public ushort Module_DeleteContext(uint mContext)
        {
            try
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Entered");
                sharedGeneralHelper.OutlookClosedEvent -= sharedGeneralHelper_OutlookClosedEvent;
                DBLogger.CloseConnection();
                oNmSpc.Logoff();
                mc.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, e.ToString());
            }
            finally
            {

                try
                {
                    // Release the COM objects, but try...catch because ReleaseComObject might cause problems

                    foreach (ContactItem c in contactsIdsList)
                    {
                        Marshal.ReleaseComObject(c);
                    }
                }
                catch (Exception x)
                {
                    DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Exception triggered: " + x.ToString());
                }
            }

            return LOCERR_OK;
        }

        /// <summary>
        /// Points the Redemption loader at the 32-bit and 64-bit DLLs and creates a
        /// SafeContactItem, so a library that cannot load throws here and no session is created.
        /// Then registers a session context and returns its id.
        /// </summary>
        public ushort Session_CreateContext(out uint sContext, string sessionName, ref SDK_Interface_Struct sCB)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");

            try
            {
                if (string.IsNullOrEmpty(installLocation))
                    installLocation = RegistryManager.GetInstallationFolder();

                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, installLocation + @"Redemption.dll");

                Redemption.RedemptionLoader.DllLocation32Bit = installLocation + @"Redemption.dll";
                Redemption.RedemptionLoader.DllLocation64Bit = installLocation + @"Redemption64.dll";

                var aContactItem = Redemption.RedemptionLoader.new_SafeContactItem();

                SessionContext ctx = new SessionContext();
                // The context is in mc.sl before its fields are set, so MySessionContext can find
                // it by fID once the id is assigned.
                mc.sl.Add(ctx);
                ctx.d.fCB = sCB;
                ctx.d.fName = MyDB;

                ctx.fID = ++mc.sCnt;
                ctx.fCtxName = sessionName;
                ctx.fDevKey = "";
                ctx.fUsrKey = "";
                sContext = ctx.fID;

                ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, " " + ctx.fCtxName + " " + sContext.ToString("X"));
                return LOCERR_OK;
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Exception triggered: " + e.ToString());
                sContext = 0x0000;
                // Unlike most entry points, this one reports failure by throwing a wrapped
                // exception, with sContext set to 0.
                throw new Exception("Something went wrong when creating the Session Context. Detailed problem information: " + e.ToString(), e);
            }
        }

        /// <summary>
        /// Leaves both items and local variables as they are.
        /// </summary>
        public ushort Session_AdaptItem(uint sContext, ref string sAdaptItem1, ref string sAdaptItem2, ref string sLocalvars, uint sIdentifier)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            SessionContext ctx = MySessionContext(sContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return LOCERR_OK;
        }

        /// <summary>
        /// Returns a fixed device key and whatever nonce Session_SaveNonce last stored on the
        /// module, which is shared by all sessions.
        /// </summary>
        public ushort Session_CheckDevice(uint sContext, string aDeviceID, out string sDevKey, out string nonce)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            sDevKey = "xK";
            nonce = mc.fNonce;

            SessionContext ctx = MySessionContext(sContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "devID=" + aDeviceID + " sDevKey=" + sDevKey + " nonce=" + nonce);
            return LOCERR_OK;
        }

        /// <summary>
        /// Returns mode 0, which Session_Login uses to pick its branch.
        /// </summary>
        public uint Session_PasswordMode(uint sContext)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            SessionContext ctx = MySessionContext(sContext);
            uint mode = 0;
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "mode=" + mode);
            return mode;
        }

        /// <summary>
        /// Accepts only the user name "super". The mode comes from Session_PasswordMode, which
        /// returns 0, so only the first branch compares the given password. In modes 1 and 2 the
        /// method writes a password value back through sPassword and succeeds without comparing.
        /// Any other case returns DB_Forbidden with an empty key.
        /// </summary>
        public ushort Session_Login(uint sContext, string sUsername, ref string sPassword, out string sUsrKey)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            ushort err = syerror.DB_Forbidden;
            SessionContext ctx = MySessionContext(sContext);

            sUsrKey = "";
            if (sUsername == "super")
            {
                uint mode = Session_PasswordMode(sContext);
                if (mode == 0)
                {
                    if (sPassword == "user")
                    {
                        sUsrKey = "j1234";
                        err = 0;
                    }
                }
                if (mode == 3)
                {
                    if (sPassword == "XXXX")
                    {
                        sUsrKey = "m1234";
                        err = 0;
                    }
                }
                if (mode == 1)
                {	// mode plain text
                    sPassword = "user";
                    sUsrKey = "j4321";
                    err = 0;
                }
                if (mode == 2)
                {	// mode md5 base64
                    sPassword = "11YzIV59mNI1lc6KWRtUhV==";
                    sUsrKey = "m4321";
                    err = 0;
                }
            }
            // The password is masked in the debug line.
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "usr=" + SDK_util.Apo(sUsername) + " pwd=***" + " => key=" + SDK_util.Apo(sUsrKey) + " err=" + err);

            // Stored even when login failed, in which case the key is empty.
            ctx.fUsrKey = sUsrKey;
            return err;
        }

        public ushort Session_Logout(uint sContext)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            SessionContext ctx = MySessionContext(sContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return LOCERR_OK;
        }

        /// <summary>
        /// Always reports no nonce; the stored nonce reaches the engine only through
        /// Session_CheckDevice.
        /// </summary>
        public ushort Session_GetNonce(uint sContext, out string nonce)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            nonce = "";
            return syerror.DB_NotFound;
        }

        public ushort Session_SaveNonce(uint sContext, string nonce)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            SessionContext ctx = MySessionContext(sContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name,nonce);
            // Stored on the module, not the session, so the last session to save wins.
            mc.fNonce = nonce;
            return LOCERR_OK;
        }

        public ushort Session_SaveDeviceInfo(uint sContext, string aDeviceInfo)
        {

            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            SessionContext ctx = MySessionContext(sContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, aDeviceInfo);
            return LOCERR_OK;
        }

        /// <summary>
        /// Returns DB_NotFound with an empty time, so no database time is given to the engine.
        /// </summary>
        public ushort Session_GetDBTime(uint sContext, out string currentDBTime)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            currentDBTime = "";
            SessionContext ctx = MySessionContext(sContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return syerror.DB_NotFound;
        }

        public void Session_ThreadMayChangeNow(uint sContext)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            SessionContext ctx = MySessionContext(sContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
        }

        public void Session_DispItems(uint sContext, bool allFields, string specificItem)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            SessionContext ctx = MySessionContext(sContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, specificItem);
        }

        /// <summary>
        /// Removes the session and closes the log file opened in Module_CreateContext; errors are
        /// logged and LOCERR_OK is returned either way.
        /// </summary>
        public ushort Session_DeleteContext(uint sContext)
        {
            try
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
                SessionContext ctx = MySessionContext(sContext);
                ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, sContext.ToString("X"));
                mc.sl.Remove(ctx);

                DBLogger.CloseLogfile();

                return LOCERR_OK;
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Exception: " + e.ToString());
            }

            return LOCERR_OK;
        }

        /// <summary>
        /// Registers a datastore context whose id comes from ++mc.dCnt, so the first is 1001. Read
        /// positions start at 0, and the keys from login are kept for LoadAdminData's log. On
        /// failure aContext is 0 but the result is still LOCERR_OK.
        /// </summary>
        public ushort CreateContext(out uint aContext, string aContextName, ref SDK_Interface_Struct aCB, string sDevKey, string sUsrKey)
        {
            try
            {
                DBLogger.WriteLog("Datastore-Open CreateContext", "");
                DStoreContext ctx = new DStoreContext();
                mc.dl.Add(ctx);
                ctx.d.fCB = aCB;
                ctx.d.fName = MyDB;
                ctx.fID = ++mc.dCnt;
                ctx.fNthMap = 0;
                ctx.fNthItem = 0;
                ctx.fCtxName = aContextName;
                ctx.fDevKey = sDevKey;
                ctx.fUsrKey = sUsrKey;
                aContext = ctx.fID;

                ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, " " + ctx.fCtxName + " " + aContext.ToString("X"));
            }
            catch (Exception e)
            {
                DBLogger.WriteLog("Datastore-Open CreateContext", e.ToString());
                aContext = 0x0000;
            }
            return LOCERR_OK;
        }

        /// <summary>
        /// Accepts any context rules by returning 0.
        /// </summary>
        public int ContextSupport(uint aContext, string aContextRules)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "<none>");
            return LOCERR_OK;
        }

        /// <summary>
        /// Accepts any filter rules by returning 0.
        /// </summary>
        public int FilterSupport(uint aContext, string aFilterRules)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "<none>");
            return LOCERR_OK;
        }

        /// <summary>
        /// Returns a fixed admin data string whatever the device, user or databases.
        /// </summary>
        public ushort LoadAdminData(uint aContext, string aLocalDB, string aRemoteDB, out string adminData)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "dev=" + SDK_util.Apo(ctx.fDevKey) + " usr=" + SDK_util.Apo(ctx.fUsrKey) + " loc=" + SDK_util.Apo(aLocalDB) + " rem=" + SDK_util.Apo(aRemoteDB));
            adminData = "aDATA_C#";
            return LOCERR_OK;
        }

        /// <summary>
        /// The admin data is only logged; nothing is kept, so LoadAdminData does not return it.
        /// </summary>
        public ushort SaveAdminData(uint aContext, string adminData)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "adminData=" + SDK_util.Apo(adminData));
            return LOCERR_OK;
        }

        /// <summary>
        /// Returns one fixed map entry and then ends. With aFirst, fNthMap becomes 0, mID is
        /// filled, fNthMap becomes 1 and 1 is returned. The next call sees fNthMap 1 and returns 0
        /// with mID unchanged.
        /// </summary>
        public ushort ReadNextMapItem(uint aContext, ref MapIDType mID, bool aFirst)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            if (aFirst)
            {
                ctx.fNthMap = 0;
            }
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "aFirst=" + aFirst + " nth=" + ctx.fNthMap);
            if (ctx.fNthMap > 0)
            {
                return 0;
            }
            mID.localID = "locR";
            mID.remoteID = "remR";
            mID.flags = 0x1714;
            mID.ident = 0x3f;

            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, SDK_util.MapInfo(ref mID));
            ctx.fNthMap++;
            return 1;
        }

        /// <summary>
        /// Only logs the entry; nothing is stored, so ReadNextMapItem keeps returning its single
        /// fixed entry.
        /// </summary>
        public ushort InsertMapItem(uint aContext, ref MapIDType mID)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, SDK_util.MapInfo(ref mID));
            return LOCERR_OK;
        }

        /// <summary>
        /// Only logs the entry; no map data is changed.
        /// </summary>
        public ushort UpdateMapItem(uint aContext, ref MapIDType mID)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, SDK_util.MapInfo(ref mID));
            return LOCERR_OK;
        }

        /// <summary>
        /// Only logs the entry; no map data is removed.
        /// </summary>
        public ushort DeleteMapItem(uint aContext, ref MapIDType mID)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, SDK_util.MapInfo(ref mID));
            return LOCERR_OK;
        }

        public void ThreadMayChangeNow(uint aContext)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
        }

        public void WriteLogData(uint aContext, string logData)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, logData);
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, logData);
        }

        public void DispItems(uint aContext, bool allFields, string specificItem)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, specificItem);
        }

        public ushort AdaptItem(uint aContext, ref string aAdaptItem1, ref string aAdaptItem2, ref string aLocalvars, uint aIdentifier)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return LOCERR_OK;
        }

        /// <summary>
        /// Resets the read position so ReadNextItem starts at the first cached contact; the tokens
        /// are only logged.
        /// </summary>
        public ushort StartDataRead(uint aContext, string lastToken, string resumeToken)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DBLogger.WriteLog("Resume Token: ", resumeToken);
            DStoreContext ctx = MyContext(aContext);
            ctx.fNthItem = 0;
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "last=" + SDK_util.Apo(lastToken) + " resume=" + SDK_util.Apo(resumeToken));
            return LOCERR_OK;
        }

        /// <summary>
        /// Walks contactsIdsList from ctx.fNthItem, returning one contact's text per call. Status
        /// is 1 when the contact changed after the stored sync time, 2 when it did not, and 0 with
        /// empty data once the list ends. For example, with 3 cached contacts and fNthItem already
        /// 3, it returns LOCERR_OK, status 0 and no data.
        /// </summary>
        public ushort ReadNextItem(uint aContext, ref ItemIDType aID, out string aItemData, out uint aStatus, bool aFirst)
        {
            DStoreContext ctx = MyContext(aContext);

            // Changes outside of SyncML agent
            lastSyncTime = Convert.ToDateTime(myDS.Tables["SyncTime"].Rows[0]["TimeInternal"]);

            if (aFirst)
            {
                ctx.fNthItem = 0;
            }

            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Starting read at index " + ctx.fNthItem);

            try
            {
                aItemData = string.Empty;
                // Status 2 is the default until a contact is found changed; it is reset to 0 only
                // at the end of the list.
                aStatus = 2;

                // Repeats while the text is empty; a null text returns at once instead.
                while (string.IsNullOrEmpty(aItemData))
                {
                    if (ctx.fNthItem >= contactsIdsList.Count)
                    {
                        aItemData = string.Empty;
                        aStatus = 0;
                        break;
                    }

                    ContactItem contact = contactsIdsList[(int)ctx.fNthItem];

                    aItemData = CreateItemDataFromContactItem(contact);
                    // The index moves on first, so that after a contact that fails to convert the
                    // next call reads the next one.
                    ctx.fNthItem++;
                    if (aItemData == null)
                    {
                        // Here aItemData stays null and aStatus stays 2; ReadItem maps a null text
                        // the same way.
                        return LOCERR_NOCONTENT;
                    }
                    if (!string.IsNullOrEmpty(aItemData))
                    {
                        // With a stored sync time of 10:00, a contact modified at 10:05 gets
                        // status 1 and one modified at 09:55 gets status 2.
                        if (lastSyncTime < contact.LastModificationTime)
                        {
                            aStatus = 1;
                        }
                        else
                        {
                            aStatus = 2;
                        }

                        // The EntryID handed out here is the key ReadItem, UpdateItem, DeleteItem
                        // and the blob methods later look up.
                        aID.item = contact.EntryID;
                    }
                }

                // When the list is already exhausted, aID.item keeps whatever value the caller
                // passed in.
                this.prevItemId = aID.item;
                ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "data=" + SDK_util.Apo(aItemData) + " " + SDK_util.ItemIDInfo(ref aID, "aID"));

                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Index = " + ctx.fNthItem + "; Item Data = \n" + aItemData);
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name + " (Exception)", "Exception: " + e.ToString());
                aItemData = string.Empty;
                aStatus = 0;
                return syerror.LOCERR_UNDEFINED;
            }

            return LOCERR_OK;
            
        }

        /// <summary>
        /// Builds the item text as lines "key:value" joined by CRLF, with keys 0 to 50 in a fixed
        /// order. Email, body and IM address come from a Redemption SafeContactItem, or from the
        /// Outlook object model if that fails. A failure in any section adds a
        /// ContactConversionExtractionError to SyncInfo.processingErrors and rethrows, and the
        /// outer catch turns it into null.
        /// </summary>
        private string CreateItemDataFromContactItem(ContactItem contact)
        {
            // The list always holds three entries. Each Add followed by RemoveAt(0) shifts one
            // address in: ["","",""] becomes ["","",e1], then ["",e1,e2], then [e1,e2,e3].
            List<string> email = new List<string>(new string[3] { string.Empty, string.Empty, string.Empty });

            string body = string.Empty;
            string iMAddress = string.Empty;
            bool redemptionSucceeded = true;
            string currentMethodName = MethodBase.GetCurrentMethod().Name;
            string errorString = string.Empty;
            string info;

            try
            {
                if (string.IsNullOrEmpty(installLocation))
                    installLocation = RegistryManager.GetInstallationFolder();

                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "mark 001");
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, installLocation + @"Redemption.dll");
                try
                {
                    // Path.Combine inserts a separator if installLocation lacks one.
                    Redemption.RedemptionLoader.DllLocation32Bit = Path.Combine(installLocation, "Redemption.dll");
                    Redemption.RedemptionLoader.DllLocation64Bit = Path.Combine(installLocation, "Redemption64.dll");

                    var aContactItem = Redemption.RedemptionLoader.new_SafeContactItem();
                    // Wrapping the Outlook item lets these properties be read through Redemption
                    // rather than the Outlook object model.
                    aContactItem.Item = contact;

                    email.Add(aContactItem.Email1Address);
                    email.RemoveAt(0);
                    email.Add(aContactItem.Email2Address);
                    email.RemoveAt(0);
                    email.Add(aContactItem.Email3Address);
                    email.RemoveAt(0);
                    body = aContactItem.Body;
                    iMAddress = aContactItem.IMAddress;
                }
                catch (InvalidCastException ice)
                {
                    errorString = "Couldn't cast COM object to RedemptionObject. Detail: " + ice.Message;
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError("", errorString, "", ""));
                    DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, errorString);
                    redemptionSucceeded = false;
                }
                catch (Exception ex)
                {
                    errorString = "General Exception Received: " + ex.Message;
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError("", errorString, "", ""));
                    DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, errorString);
                    redemptionSucceeded = false;
                }

                // Both the InvalidCastException branch and the general branch lead here, and the
                // properties are read again straight from the Outlook ContactItem.
                if (!redemptionSucceeded)
                {
                    // Couldn't cast the contact into a RedemptionObject; receiving contact from normal Outlook Interop
                    try
                    {
                        email.Add(contact.Email1Address);
                        email.RemoveAt(0);
                        email.Add(contact.Email2Address);
                        email.RemoveAt(0);
                        email.Add(contact.Email3Address);
                        email.RemoveAt(0);
                        body = contact.Body;
                        iMAddress = contact.IMAddress;
                    }
                    catch (Exception e)
                    {
                        errorString = "Couldn't get the email addresses from the regular Outlook COM contact. Possibly a security exception. Exception: " + e.ToString();
                        SyncInfo.processingErrors.Add(new ContactConversionExtractionError("", errorString, "", ""));
                        DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, errorString);
                        // Rethrown to the outer catch, which returns null for the whole contact.
                        throw e;
                    }
                }

                StringBuilder sb = new StringBuilder();
                string fieldSeparator = ":";
                string lineSeparator = "\r\n";

                // Keys 0 and 1 open every item: key 0 has an empty value and key 1 the fixed value
                // 10.
                sb.Append("0");
                sb.Append(fieldSeparator);
                sb.Append(lineSeparator);

                sb.Append("1");
                sb.Append(fieldSeparator);
                sb.Append("10");
                sb.Append(lineSeparator);

                try
                {
                    sb.Append("2");
                    sb.Append(fieldSeparator);
                    // Name fields go through GeneralHelper.FormatContactField before being
                    // written; keys 2 to 6 and 8 are names, and key 7 is always empty.
                    sb.Append(GeneralHelper.FormatContactField(contact.FirstName));
                    sb.Append(lineSeparator);
                    sb.Append("3");
                    sb.Append(fieldSeparator);
                    sb.Append(GeneralHelper.FormatContactField(contact.LastName));
                    sb.Append(lineSeparator);
                    sb.Append("4");
                    sb.Append(fieldSeparator);
                    sb.Append(GeneralHelper.FormatContactField(contact.MiddleName));
                    sb.Append(lineSeparator);
                    sb.Append("5");
                    sb.Append(fieldSeparator);
                    sb.Append(GeneralHelper.FormatContactField(contact.Title));
                    sb.Append(lineSeparator);
                    sb.Append("6");
                    sb.Append(fieldSeparator);
                    sb.Append(GeneralHelper.FormatContactField(contact.Suffix));
                    sb.Append(lineSeparator);
                    sb.Append("7");
                    sb.Append(fieldSeparator);
                    sb.Append("");
                    sb.Append(lineSeparator);
                    sb.Append("8");
                    sb.Append(fieldSeparator);
                    sb.Append(GeneralHelper.FormatContactField(contact.NickName));
                    sb.Append(lineSeparator);
                }
                catch (Exception e)
                {
                    // The name section records the error with an empty id and empty names; later
                    // sections record the contact's EntryID, FirstName and LastName.
                    errorString = "Problems with getting some name field. Exception: " + e.ToString();
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError("", errorString, "", ""));
                    DBLogger.WriteLog(currentMethodName, errorString);
                    throw e;
                }

                try
                {
                    sb.Append("9");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.CompanyName);
                    sb.Append(lineSeparator);
                    sb.Append("10");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.Department);
                    sb.Append(lineSeparator);
                    sb.Append("11");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.OfficeLocation);
                    sb.Append(lineSeparator);
                }
                catch (Exception e)
                {
                    errorString = "Problems with getting some of the Company fields: " + e.ToString();
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError(contact.EntryID, errorString, contact.FirstName, contact.LastName));
                    DBLogger.WriteLog(currentMethodName, errorString);
                    throw e;
                }

                try
                {
                    // The returned text already holds its own "12[n]:" and "13[n]:" lines, each
                    // ending in CRLF, so no key or separator is added here.
                    sb.Append(GetTelephoneNumbers(contact));
                }
                catch (Exception e)
                {
                    errorString = "Problems with getting the phone numbers: " + e.ToString();
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError(contact.EntryID, errorString, contact.FirstName, contact.LastName));
                    DBLogger.WriteLog(currentMethodName, errorString);
                    throw e;
                }

                try
                {
                    sb.Append("14");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.HomeAddressPostOfficeBox);
                    sb.Append(lineSeparator);
                    sb.Append("15");
                    sb.Append(fieldSeparator);
                    // Keys 15, 22 and 29 are always written empty.
                    sb.Append(""); // This is for the second line of the address - street number
                    sb.Append(lineSeparator);
                    sb.Append("16");
                    sb.Append(fieldSeparator);
                    // The street loses its CRs and each LF becomes the two characters backslash
                    // and n, so a two-line street such as "Main St" CRLF "Suite 4" fits on one
                    // item line; ExtractData turns the backslash-n back into LF.
                    if (!(string.IsNullOrEmpty(contact.HomeAddressStreet)))
                        sb.Append(contact.HomeAddressStreet.Replace("\r", "").Replace("\n", "\\n"));
                    sb.Append(lineSeparator);
                    sb.Append("17");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.HomeAddressCity);
                    sb.Append(lineSeparator);
                    sb.Append("18");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.HomeAddressState);
                    sb.Append(lineSeparator);
                    sb.Append("19");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.HomeAddressPostalCode);
                    sb.Append(lineSeparator);
                    sb.Append("20");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.HomeAddressCountry);
                    sb.Append(lineSeparator);
                    sb.Append("21");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.BusinessAddressPostOfficeBox); // This is the POBox for the business
                    sb.Append(lineSeparator);
                    sb.Append("22");
                    sb.Append(fieldSeparator);
                    sb.Append(""); // This is for the second line of the address - street number
                    sb.Append(lineSeparator);
                    sb.Append("23");
                    sb.Append(fieldSeparator);
                    if (!(string.IsNullOrEmpty(contact.BusinessAddressStreet)))
                        sb.Append(contact.BusinessAddressStreet.Replace("\r", "").Replace("\n", "\\n")); // First line of the Street Name
                    sb.Append(lineSeparator);
                    sb.Append("24");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.BusinessAddressCity);
                    sb.Append(lineSeparator);
                    sb.Append("25");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.BusinessAddressState);
                    sb.Append(lineSeparator);
                    sb.Append("26");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.BusinessAddressPostalCode);
                    sb.Append(lineSeparator);
                    sb.Append("27");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.BusinessAddressCountry);
                    sb.Append(lineSeparator);
                    sb.Append("28");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.OtherAddressPostOfficeBox);
                    sb.Append(lineSeparator);
                    sb.Append("29");
                    sb.Append(fieldSeparator);
                    sb.Append(""); // This is for the second line of the address - street number
                    sb.Append(lineSeparator);
                    sb.Append("30");
                    sb.Append(fieldSeparator);
                    if (!(string.IsNullOrEmpty(contact.OtherAddressStreet)))
                        sb.Append(contact.OtherAddressStreet.Replace("\r", "").Replace("\n", "\\n")); // First line of the Street Name
                    sb.Append(lineSeparator);
                    sb.Append("31");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.OtherAddressCity);
                    sb.Append(lineSeparator);
                    sb.Append("32");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.OtherAddressState);
                    sb.Append(lineSeparator);
                    sb.Append("33");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.OtherAddressPostalCode);
                    sb.Append(lineSeparator);
                    sb.Append("34");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.OtherAddressCountry);
                    sb.Append(lineSeparator);
                }
                catch (Exception e)
                {
                    errorString = "Problems with getting address information: " + e.ToString();
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError(contact.EntryID, errorString, contact.FirstName, contact.LastName));
                    DBLogger.WriteLog(currentMethodName, errorString);
                    throw e;
                }

                try
                {
                    sb.Append("35");
                    sb.Append(fieldSeparator);
                    // The three addresses come from the email list filled above, through
                    // Redemption or the fallback.
                    sb.Append(email[0]);
                    sb.Append(lineSeparator);
                    sb.Append("36");
                    sb.Append(fieldSeparator);
                    sb.Append(email[1]);
                    sb.Append(lineSeparator);
                    sb.Append("37");
                    sb.Append(fieldSeparator);
                    sb.Append(email[2]);
                    sb.Append(lineSeparator);
                }
                catch (Exception e)
                {
                    errorString = "Problems with getting email address information: " + e.ToString();
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError(contact.EntryID, errorString, contact.FirstName, contact.LastName));
                    DBLogger.WriteLog(currentMethodName, errorString);
                    throw e;
                }

                try
                {
                    sb.Append("38");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.WebPage);
                    sb.Append(lineSeparator);
                    sb.Append("39");
                    sb.Append(fieldSeparator);
                    // Key 39 is always empty.
                    sb.Append("");
                    sb.Append(lineSeparator);
                }
                catch (Exception e)
                {
                    errorString = "Problems with getting the webpage: " + e.ToString();
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError(contact.EntryID, errorString, contact.FirstName, contact.LastName));
                    DBLogger.WriteLog(currentMethodName, errorString);
                    throw e;
                }

                try
                {
                    sb.Append("40");
                    sb.Append(fieldSeparator);
                    // The body is formatted before being added; ExtractData passes key 40 through
                    // DeformatContactField when reading it back.
                    body = GeneralHelper.FormatContactField(body);
                    sb.Append(body);
                    sb.Append(lineSeparator);
                }
                catch (Exception e)
                {
                    errorString = "Problems with getting the Note: " + e.ToString();
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError(contact.EntryID, errorString, contact.FirstName, contact.LastName));
                    DBLogger.WriteLog(currentMethodName, errorString);
                    throw e;
                }

                try
                {
                    sb.Append("41");
                    sb.Append(fieldSeparator);
                    sb.Append(iMAddress);
                    sb.Append(lineSeparator);
                    sb.Append("42");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.Profession);
                    sb.Append(lineSeparator);
                    sb.Append("43");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.AssistantName);
                    sb.Append(lineSeparator);
                    sb.Append("44");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.ManagerName);
                    sb.Append(lineSeparator);
                    sb.Append("45");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.Spouse);
                    sb.Append(lineSeparator);
                    // Key 47 is written before 46 and 49; ExtractItemField finds keys anywhere in
                    // the text, so order does not matter when parsing.
                    sb.Append("47");
                    sb.Append(fieldSeparator);
                    sb.Append(contact.JobTitle);
                    sb.Append(lineSeparator);
                }
                catch (Exception e)
                {
                    errorString = "Problems with getting the IMAddr, Profession, AssistName, ManagerName, SposeName or JobTitle: " + e.ToString();
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError(contact.EntryID, errorString, contact.FirstName, contact.LastName));
                    DBLogger.WriteLog(currentMethodName, errorString);
                    throw e;
                }

                try
                {
                    sb.Append("46");
                    sb.Append(fieldSeparator);
                    // The code treats 1 January 4501 as "no date", so the field is left empty. Day
                    // and month are both 1, so the parse gives the same date whatever the
                    // culture's day and month order.
                    if (contact.Birthday != DateTime.Parse("1-1-4501"))
                        sb.Append(contact.Birthday.ToString("yyyy-MM-dd"));
                    sb.Append(lineSeparator);
                    sb.Append("49");
                    sb.Append(fieldSeparator);
                    if (contact.Anniversary != DateTime.Parse("1-1-4501"))
                        sb.Append(contact.Anniversary.ToString("yyyy-MM-dd"));
                    sb.Append(lineSeparator);
                }
                catch (Exception e)
                {
                    errorString = "Problem with getting the birthdate and anniversary: " + e.ToString();
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError(contact.EntryID, errorString, contact.FirstName, contact.LastName));
                    DBLogger.WriteLog(currentMethodName, errorString);
                    throw e;
                }

                try
                {
                    if (!String.IsNullOrEmpty(contact.Categories))
                    {
                        string categories = contact.Categories;
                        // Both commas and semicolons separate categories.
                        string[] categoryList = categories.Split(new Char[] { ',', ';' });
                        for (int i = 0; i < categoryList.Length; i++)
                        {
                            if (categoryList[i].Trim().Length > 0)
                            {
                                sb.Append("48[" + i + "]" + ":");
                                sb.Append(categoryList[i].Trim());
                                sb.Append(lineSeparator);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    errorString = "Problem with getting categories: " + e.ToString();
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError(contact.EntryID, errorString, contact.FirstName, contact.LastName));
                    DBLogger.WriteLog(currentMethodName, errorString);
                    throw e;
                }

                try
                {
                    // Key 50 uses ";" instead of ":" and names the blob id 50, which marks the
                    // photo the engine fetches through ReadBlob.
                    sb.Append("50;BLOBID=50");
                    sb.Append(lineSeparator);
                }
                catch (Exception e)
                {
                    errorString = "Problem with getting photo/blob: " + e.ToString();
                    SyncInfo.processingErrors.Add(new ContactConversionExtractionError(contact.EntryID, errorString, contact.FirstName, contact.LastName));
                    DBLogger.WriteLog(currentMethodName, errorString);
                    throw e;
                }

                // Applied to the whole text after all sections are built and before it is
                // returned.
                GeneralHelper.CleanItemData(ref sb);

                info = sb.ToString();
            }
            catch (Exception ex)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name + " (Exception)", ex.ToString());
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name + "(Exception) - Stack Trace", ex.StackTrace);
                // Null, not an empty string, tells ReadNextItem and ReadItem the contact could not
                // be converted; both return LOCERR_NOCONTENT.
                return null;
            }

            return info;
        }

        /// <summary>
        /// Lists each non-empty number with its type code as indexed keys: all 12[n] number lines
        /// first, then all 13[n] type lines. For example, with only mobile and home set the result
        /// is "12[0]:mobile", "12[1]:home", "13[0]:4096", "13[1]:65536", each ending in CRLF.
        /// </summary>
        public string GetTelephoneNumbers(ContactItem contact)
        {
            string str = "";
            string val = "";
            int num = 0;

            AppendTelephoneNumber(contact.CompanyMainTelephoneNumber, 256, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.PrimaryTelephoneNumber, 512, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.AssistantTelephoneNumber, 1024, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.CarTelephoneNumber, 2048, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.MobileTelephoneNumber, 4096, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.HomeFaxNumber, 8192, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.OtherFaxNumber, 16384, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.BusinessFaxNumber, 32768, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.HomeTelephoneNumber, 65536, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.Home2TelephoneNumber, 131072, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.ISDNNumber, 262144, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.OtherTelephoneNumber, 524288, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.PagerNumber, 1048576, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.RadioTelephoneNumber, 2097152, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.TelexNumber, 4194304, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.TTYTDDTelephoneNumber, 8388608, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.BusinessTelephoneNumber, 16777216, ref str, ref val, ref num);
            AppendTelephoneNumber(contact.Business2TelephoneNumber, 33554432, ref str, ref val, ref num);

            return str + val;
        }

        /// <summary>
        /// Empty or null numbers are skipped and do not use up an index, so indices stay contiguous
        /// from 0; ExtractData stops reading at the first missing index.
        /// </summary>
        private static void AppendTelephoneNumber(string number, int type, ref string numbers, ref string types, ref int num)
        {
            if (string.IsNullOrEmpty(number))
            {
                return;
            }
            numbers += "12[" + num + "]:" + number + "\r\n";
            types += "13[" + num + "]:" + type + "\r\n";
            num++;
        }

        /// <summary>
        /// Key-based reading is not supported; the status is 0 and LOCERR_NOTIMP is returned.
        /// </summary>
        public ushort ReadNextItemAsKey(uint aContext, ref ItemIDType aID, uint aItemKey, out uint aStatus, bool aFirst)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            aStatus = 0x0000;
            return LOCERR_NOTIMP;
        }

        /// <summary>
        /// Looks the id up in the EntryID cache and converts that contact; a null text becomes
        /// LOCERR_NOCONTENT.
        /// </summary>
        public ushort ReadItem(uint aContext, ref ItemIDType aID, out string aItemData)
        {
            try
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
                DStoreContext ctx = MyContext(aContext);

                ContactItem contact = contactsIdsDictionary[aID.item];

                aItemData = CreateItemDataFromContactItem(contact);
                if (aItemData == null)
                {
                    return LOCERR_NOCONTENT;
                }
                ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "data=" + SDK_util.Apo(aItemData) + " " + SDK_util.ItemIDInfo(ref aID, "aID"));
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name + " (Exception)", e.ToString());
                aItemData = string.Empty;
                // An id that is not in the cache is not found; any other failure is an error.
                return e is KeyNotFoundException ? syerror.DB_NotFound : syerror.LOCERR_UNDEFINED;
            }

            return LOCERR_OK;
        }

        /// <summary>
        /// Key-based reading is not supported.
        /// </summary>
        public ushort ReadItemAsKey(uint aContext, ref ItemIDType aID, uint aItemKey)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return LOCERR_NOTIMP;
        }

        /// <summary>
        /// Sends the contact photo in chunks. Every call saves the picture attachment to a temp
        /// file, resizes it, reads the next chunk from readTillNow and deletes both files. For a
        /// 2500-byte resized file and 1024-byte blocks, the calls return 1024, 1024 and 452 bytes,
        /// and only the last has aLast true. Errors give zero sizes and aLast true but still
        /// LOCERR_OK.
        /// </summary>
        public ushort ReadBlob(uint aContext, ref ItemIDType aID, string aBlobID, ref byte[] aBlkPtr, ref uint aBlkSize, out uint aTotSize, bool aFirst, out bool aLast)
        {
            try
            {
                // An unknown id throws KeyNotFoundException here, which the outer catch turns into
                // zero sizes with LOCERR_OK.
                ContactItem contact = contactsIdsDictionary[aID.item];
                Redemption.SafeContactItem aContactItem;
                bool redemptionSucceeded = true;
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
                DStoreContext ctx = MyContext(aContext);

                try
                {
                    aContactItem = Redemption.RedemptionLoader.new_SafeContactItem();
                    aContactItem.Item = contact;
                }
                catch
                {
                    aContactItem = null;
                    redemptionSucceeded = false;
                }

                // A contact without a picture ends the blob at once, before readTillNow is
                // touched.
                if (!contact.HasPicture)
                {
                    aBlkSize = 0x0;
                    aTotSize = 0x0;
                    aLast = true;
                    return LOCERR_OK;
                }

                if (aFirst)
                {
                    readTillNow = 0x0;
                }

                string strFolderPath = userFolder + "\\tempImg\\";
                // The EntryID in the file name keeps temp files of different contacts apart.
                string fileName = "readblob_" + contact.EntryID + ".jpg";
                string strImagePath = strFolderPath + fileName;

                if (!Directory.Exists(strFolderPath))
                {
                    // Create the folder where we'll be saving the temporary image
                    Directory.CreateDirectory(strFolderPath);
                }

                if (redemptionSucceeded)
                {
                    // The picture is the attachment named ContactPicture.jpg, not always the first.
                    for (int i = 1; i <= aContactItem.Attachments.Count; i++)
                    {
                        if (aContactItem.Attachments[i].DisplayName == "ContactPicture.jpg")
                        {
                            aContactItem.Attachments[i].SaveAsFile(strImagePath);
                            break;
                        }
                    }
                }
                else
                {
                    foreach (Microsoft.Office.Interop.Outlook.Attachment att in contact.Attachments)
                    {
                        if (att.DisplayName == "ContactPicture.jpg")
                        {
                            att.SaveAsFile(strImagePath);
                            break;
                        }
                    }
                }

                // The resized copy, not the saved attachment, is what gets measured and sent.
                string resizedPath = PhotoResizer.resizeImage(strImagePath, fileName);

                FileStream stream = new FileStream(resizedPath, FileMode.Open);

                aTotSize = (uint)stream.Length;
                stream.Seek(readTillNow, SeekOrigin.Begin);

                byte[] bytesToSend = null;
                // A block is aBlkSize bytes, or whatever remains if that is less.
                if (stream.Length - readTillNow > aBlkSize)
                {
                    bytesToSend = new byte[aBlkSize];
                }
                else
                {
                    bytesToSend = new byte[stream.Length - readTillNow];
                }

                int bytesRead = stream.Read(bytesToSend, 0, bytesToSend.Length);

                // Check to see if this is the last part of the file. If so, indicate this
                if (bytesRead < aBlkSize)
                {
                    aLast = true;
                }
                else
                {
                    aLast = false;
                }

                aBlkPtr = new byte[bytesRead];
                Array.Copy(bytesToSend, aBlkPtr, bytesRead);
                aBlkSize = (uint)bytesRead;
                // Advanced by the bytes actually read, so the next call seeks past them.
                readTillNow += bytesRead;

                // The stream is closed before the files are deleted; while it is open the delete
                // would fail and DeleteFileAtPath would just return false.
                stream.Close();
                stream.Dispose();

                // Delete the 2 unnecessary files
                DeleteFileAtPath(strImagePath);
                DeleteFileAtPath(resizedPath);
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name + " (Exception)", e.ToString());
                aBlkSize = 0x0;
                aTotSize = 0x0;
                aLast = true;
            }
            return LOCERR_OK;
        }



        /// <summary>
        /// Only logs; no read state is cleared.
        /// </summary>
        public ushort EndDataRead(uint aContext)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return LOCERR_OK;
        }

        /// <summary>
        /// Only logs; writes go straight to Outlook in InsertItem, UpdateItem and DeleteItem.
        /// </summary>
        public ushort StartDataWrite(uint aContext)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return LOCERR_OK;
        }

        /// <summary>
        /// Creates a new Outlook contact, fills it from the item text with ExtractData and saves
        /// it, then returns its EntryID as the new id and adds it to both caches. Unparsable text
        /// and save failures both add a ContactInsertionUpdateError and return DB_Unsupported.
        /// </summary>
        public ushort InsertItem(uint aContext, string aItemData, ref ItemIDType newID)
        {
            ContactItem newContact = null;

            try
            {
                DBLogger.WriteLog("InsertItem", "newID.parent=" + newID.parent + "; newID.item=" + newID.item + "\r\n" + aItemData);
                DStoreContext ctx = MyContext(aContext);
                ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "data=" + SDK_util.Apo(aItemData) + " " + SDK_util.ItemIDInfo(ref newID, "newID"));

                newContact = (ContactItem)oApp.CreateItem(OlItemType.olContactItem);
                ExtractData(newContact, aItemData);

                try
                {
                    newContact.Save();
                }
                catch (COMException e)
                {
                    DBLogger.WriteLog("InsertItem (COM Exception)", e.ToString());
                    DBLogger.WriteLog("InsertItem (COM Exception)", e.StackTrace);
                    throw e;
                }
                catch (Exception e)
                {
                    DBLogger.WriteLog("InsertItem (Exception)", e.ToString());
                    throw e;
                }

                // The EntryID is read after Save, which gives the new item its id.
                newID.item = newContact.EntryID;
                this.prevItemId = newID.item;

                // The caches take the contact only after a successful Save, so a failed insert
                // leaves them unchanged.
                contactsIdsDictionary.Add(newContact.EntryID, newContact);
                contactsIdsList.Add(newContact);
            }
            catch (ItemUnparsableException ite)
            {
                // ExtractData carries the names it had already read in the exception, so the error
                // can name the contact.
                SyncInfo.processingErrors.Add(new ContactInsertionUpdateError(newID.item, string.Format("Item unparsable. {0}", ite.Message), ite.ContactFirstName, ite.ContactLastName));
                DBLogger.WriteLog("InsertItem (Exception) - item unparsable", ite.ToString());
                return syerror.DB_Unsupported;
            }
            catch (Exception e)
            {
                // Names are read from the half-filled contact on a best-effort basis; if reading
                // them throws too, they stay empty.
                string firstName = string.Empty;
                string lastName = string.Empty;
                if (newContact != null)
                {
                    try
                    {
                        firstName = newContact.FirstName;
                        lastName = newContact.LastName;
                    }
                    catch { }
                }
                SyncInfo.processingErrors.Add(new ContactInsertionUpdateError(newID.item, string.Format("Item could not be saved. {0}", e.Message), firstName, lastName));
                DBLogger.WriteLog("InsertItem (Exception)", e.ToString());
                return syerror.DB_Unsupported;
            }

            return LOCERR_OK;
        }

        /// <summary>
        /// Uses the index as the key and ":" as separator; the following keys passed on do not
        /// affect where the value ends.
        /// </summary>
        public string ExtractItemField(int index, string aItemData)
        {
            string info;
            try
            {
                info = ExtractItemField(index.ToString(), aItemData, (index + 1).ToString(), (index + 2).ToString(), ":");
            }
            catch (Exception e)
            {
                throw e;
            }
            return info;
        }

        /// <summary>
        /// Same as the two-argument form, but with a caller-chosen separator string that the final
        /// overload does not use.
        /// </summary>
        public string ExtractItemField(int index, string aItemData, string fieldSeparator)
        {
            string info;
            try
            {
                info = ExtractItemField(index.ToString(), aItemData, (index + 1).ToString(), (index + 2).ToString(), fieldSeparator);
            }
            catch (Exception e)
            {
                throw e;
            }
            return info;
        }

        /// <summary>
        /// Adds an empty second alternative key and delegates.
        /// </summary>
        public string ExtractItemField(string index, string aItemData, string nextIndex, string altNextIndex, string fieldSeparator)
        {
            try
            {
                return ExtractItemField(index, aItemData, nextIndex, altNextIndex, string.Empty, fieldSeparator);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns the trimmed value of the first line whose key matches, or "" when none does; the
        /// value runs to the next CRLF or the end of the text, whatever next keys are passed.
        /// </summary>
        public string ExtractItemField(string index, string aItemData, string nextIndex, string altNextIndex, string altNextIndex2, string fieldSeparator)
        {
            try
            {
                // The key counts only at the start of a line, so that "5:" is not found in
                // "35:a@b.example" or inside a value.
                int currentIndex = aItemData.Insert(0, "\r\n").IndexOf("\r\n" + index + ":");
                int endIndex = -1;
                if (currentIndex < 0)
                {
                    return "";
                }

                // The match found in the prefixed text starts at the key's own position in the
                // original text. For "2:Ann" CRLF "3:Lee" and key "3", the match is at 7 and the
                // "3" in the original is at 7, so adding length 1 plus 1 for the colon gives 9 and
                // the value is "Lee".
                currentIndex += index.ToString().Length + 1;
                endIndex = aItemData.IndexOf("\r\n", currentIndex);
                if (endIndex < 0)
                {
                    endIndex = aItemData.Length;
                }
                string value = aItemData.Substring(currentIndex, endIndex - currentIndex).Trim();
                return value;
            }
            catch (Exception e)
            {
                DBLogger.WriteLog("Exception in ExtractItemField", e.ToString());
                throw e;
            }
        }

        /* This method returns the separator to be used for extracting a value from an item that has
         * the respective key; for the photo/blob key it returns ";", for all other keys it
         * returns ":"
        */
        public string GetFieldSeparator(string index)
        {
            string photoIndex = "50";
            return index == photoIndex ? ";" : ":";
        }

        /// <summary>
        /// Writes every mapped field of the contact from the item text. A key that is absent yields
        /// "", so missing fields are cleared rather than kept. Any exception is rethrown as
        /// ItemUnparsableException carrying the first and last names read so far.
        /// </summary>
        public bool ExtractData(ContactItem contact, string aItemData)
        {
            string firstName = string.Empty;
            string lastName = string.Empty;
            try
            {
                firstName = ExtractItemField(2, aItemData);
                lastName = ExtractItemField(3, aItemData);

                // Names are set first so a failure on any later field can still report them.
                contact.FirstName = firstName;
                contact.LastName = lastName;

                contact.MiddleName = ExtractItemField(4, aItemData);
                contact.Title = ExtractItemField(5, aItemData);
                contact.Suffix = ExtractItemField(6, aItemData);

                contact.NickName = ExtractItemField(8, aItemData);

                contact.CompanyName = ExtractItemField(9, aItemData);
                contact.Department = ExtractItemField(10, aItemData);
                // Keys 11 and 47 pass explicit next keys, but ExtractItemField ends the value at
                // the line break either way.
                contact.OfficeLocation = ExtractItemField("11", aItemData, "12[0]", "14", ":");

                contact.HomeAddressPostOfficeBox = ExtractItemField(14, aItemData);
                // Turns the backslash-n written by CreateItemDataFromContactItem back into a real
                // line break.
                contact.HomeAddressStreet = ExtractItemField(16, aItemData).Replace("\\n", "\n");
                contact.HomeAddressCity = ExtractItemField(17, aItemData);
                contact.HomeAddressState = ExtractItemField(18, aItemData);
                contact.HomeAddressPostalCode = ExtractItemField(19, aItemData);
                contact.HomeAddressCountry = ExtractItemField(20, aItemData);

                contact.BusinessAddressPostOfficeBox = ExtractItemField(21, aItemData);
                contact.BusinessAddressStreet = ExtractItemField(23, aItemData).Replace("\\n", "\n");
                contact.BusinessAddressCity = ExtractItemField(24, aItemData);
                contact.BusinessAddressState = ExtractItemField(25, aItemData);
                contact.BusinessAddressPostalCode = ExtractItemField(26, aItemData);
                contact.BusinessAddressCountry = ExtractItemField(27, aItemData);

                contact.OtherAddressPostOfficeBox = ExtractItemField(28, aItemData);
                contact.OtherAddressStreet = ExtractItemField(30, aItemData).Replace("\\n", "\n");
                contact.OtherAddressCity = ExtractItemField(31, aItemData);
                contact.OtherAddressState = ExtractItemField(32, aItemData);
                contact.OtherAddressPostalCode = ExtractItemField(33, aItemData);
                contact.OtherAddressCountry = ExtractItemField(34, aItemData);

                contact.Email1Address = ExtractItemField(35, aItemData);
                contact.Email2Address = ExtractItemField(36, aItemData);
                contact.Email3Address = ExtractItemField(37, aItemData);

                contact.WebPage = ExtractItemField(38, aItemData);

                contact.Body = GeneralHelper.DeformatContactField(ExtractItemField(40, aItemData));

                contact.IMAddress = ExtractItemField(41, aItemData);
                contact.Profession = ExtractItemField(42, aItemData);
                contact.AssistantName = ExtractItemField(43, aItemData);
                contact.ManagerName = ExtractItemField(44, aItemData);
                contact.Spouse = ExtractItemField(45, aItemData);
                string date = ExtractItemField(46, aItemData);
                DateTime result;
                // An empty or unparsable date sets the "no date" value 1 January 4501, which
                // CreateItemDataFromContactItem leaves out when writing.
                if (DateTime.TryParse(date, out result))
                {
                    contact.Birthday = result;
                }
                else
                {
                    contact.Birthday = DateTime.Parse("4501-1-1");
                }
                contact.JobTitle = ExtractItemField("47", aItemData, "48[0]", "50", ":");

                int index = 48;
                int altIndex = 50;
                string data = string.Empty;
                string categories = string.Empty;
                int i = 0;
                // Reads 48[0], 48[1] and so on and joins them with commas, stopping at the first
                // index that is missing or empty; no categories gives an empty string.
                while (true)
                {
                    data = ExtractItemField(index + "[" + i + "]", aItemData, index + "[" + (i + 1) + "]", altIndex.ToString(), ":");
                    if (string.IsNullOrEmpty(data))
                    {
                        break;
                    }
                    if (categories.Length > 0)
                    {
                        categories += ",";
                    }
                    categories += data;
                    i++;
                }
                contact.Categories = categories;

                // The next-key arguments do not affect the result; only the key "49" matters.
                string dateA = ExtractItemField("49", aItemData, Fields.Anniversary.ToString() + "[1]", "50", ":");
                DateTime resultA;
                if (DateTime.TryParse(dateA, out resultA))
                {
                    contact.Anniversary = resultA;
                }
                else
                {
                    contact.Anniversary = DateTime.Parse("4501-1-1");
                }

                // Every phone field is emptied first, so numbers absent from the text are removed
                // from the contact.
                ClearTelephoneNumbers(contact);

                int val = 12;
                int type = 13;
                string phoneData;
                string phoneTypeData;
                int value = -1;
                int counter = 0;
                while (true)
                {
                    // Number and type are read as the pair 12[n] and 13[n].
                    phoneData = ExtractItemField(val + "[" + counter + "]", aItemData, val + "[" + (counter + 1) + "]", type.ToString() + "[0]", ":");
                    phoneTypeData = ExtractItemField(type + "[" + counter + "]", aItemData, type + "[" + (counter + 1) + "]", (type + 1).ToString(), ":");
                    // Stops at the first missing number or non-integer type, so pairs after a gap
                    // are not read.
                    if (string.IsNullOrEmpty(phoneData) || !int.TryParse(phoneTypeData, out value))
                    {
                        break;
                    }
                    SetNumber(contact, phoneData, value);
                    counter++;
                }
            }
            catch (Exception e)
            {
                DBLogger.WriteLog("ExtractData (Exception)", e.ToString());
                ItemUnparsableException iue = new ItemUnparsableException(e.Message);
                iue.ContactFirstName = firstName;
                iue.ContactLastName = lastName;
                throw iue;
            }
            return true;
        }

        /// <summary>
        /// The loop gives the 27 powers of two from 1 to 67108864; each reaches SetNumber with an
        /// empty value, clearing every field mapped to one of them. The next doubling is 134217728,
        /// which ends the loop without int overflow.
        /// </summary>
        private void ClearTelephoneNumbers(ContactItem contact)
        {
            for (int i = 1; i <= 67108864; i *= 2)
            {
                SetNumber(contact, string.Empty, i);
            }
        }


        /// <summary>
        /// Maps a type code to one phone field; codes with no field, such as 3, 4, 8, 32 and 128,
        /// and unknown values do nothing. Some fields have two codes: Home is 1 and 65536, Business
        /// 2 and 16777216, Mobile 16 and 4096, Pager 64 and 1048576, Primary 512 and 67108864.
        /// GetTelephoneNumbers writes only codes 256 to 33554432.
        /// </summary>
        public void SetNumber(ContactItem contact, string numberValue, int type)
        {
            switch (type)
            {
                case 1:
                    contact.HomeTelephoneNumber = numberValue;
                    break;
                case 2:
                    contact.BusinessTelephoneNumber = numberValue;
                    break;
                case 3:
                case 4:
                case 8:
                    break;
                case 16:
                    contact.MobileTelephoneNumber = numberValue;
                    break;
                case 32:
                    break;
                case 64:
                    contact.PagerNumber = numberValue;
                    break;
                case 128:
                    break;
                case 256:
                    contact.CompanyMainTelephoneNumber = numberValue;
                    break;
                case 512:
                    contact.PrimaryTelephoneNumber = numberValue;
                    break;
                case 1024:
                    contact.AssistantTelephoneNumber = numberValue;
                    break;
                case 2048:
                    contact.CarTelephoneNumber = numberValue;
                    break;
                case 4096:
                    contact.MobileTelephoneNumber = numberValue;
                    break;
                case 8192:
                    contact.HomeFaxNumber = numberValue;
                    break;
                case 16384:
                    contact.OtherFaxNumber = numberValue;
                    break;
                case 32768:
                    contact.BusinessFaxNumber = numberValue;
                    break;
                case 65536:
                    contact.HomeTelephoneNumber = numberValue;
                    break;
                case 131072:
                    contact.Home2TelephoneNumber = numberValue;
                    break;
                case 262144:
                    contact.ISDNNumber = numberValue;
                    break;
                case 524288:
                    contact.OtherTelephoneNumber = numberValue;
                    break;
                case 1048576:
                    contact.PagerNumber = numberValue;
                    break;
                case 2097152:
                    contact.RadioTelephoneNumber = numberValue;
                    break;
                case 4194304:
                    contact.TelexNumber = numberValue;
                    break;
                case 8388608:
                    contact.TTYTDDTelephoneNumber = numberValue;
                    break;
                case 16777216:
                    contact.BusinessTelephoneNumber = numberValue;
                    break;
                case 33554432:
                    contact.Business2TelephoneNumber = numberValue;
                    break;
                case 67108864:
                    contact.PrimaryTelephoneNumber = numberValue;
                    break;
            }
        }

        /// <summary>
        /// Uses its own index numbering, not the keys of the item text: index 10 sets CompanyName
        /// here, while key 10 in the text carries Department. Unlisted indices are ignored.
        /// </summary>
        public void SetOutlookContactField(ContactItem contact, int index, string fieldValue)
        {
            switch (index)
            {
                case 2:
                    contact.FirstName = fieldValue;
                    break;
                case 3:
                    contact.LastName = fieldValue;
                    break;
                case 4:
                    contact.MiddleName = fieldValue;
                    break;
                case 5:
                    contact.Title = fieldValue;
                    break;
                case 6:
                    contact.Suffix = fieldValue;
                    break;

                case 10:
                    contact.CompanyName = fieldValue;
                    break;
                case 11:
                    contact.Department = fieldValue;
                    break;

                case 13:
                    contact.PrimaryTelephoneNumber = fieldValue;
                    break;

                case 17:
                    contact.HomeTelephoneNumber = fieldValue;
                    break;
                case 18:
                    contact.MobileTelephoneNumber = fieldValue;
                    break;
                case 19:
                    contact.BusinessTelephoneNumber = fieldValue;
                    break;
                case 20:
                    contact.OtherTelephoneNumber = fieldValue;
                    break;

                case 21:
                    contact.HomeAddressPostOfficeBox = fieldValue;
                    break;
                case 23:
                    contact.HomeAddressStreet = fieldValue;
                    break;
                case 24:
                    contact.HomeAddressCity = fieldValue;
                    break;
                case 25:
                    contact.HomeAddressState = fieldValue;
                    break;
                case 26:
                    contact.HomeAddressPostalCode = fieldValue;
                    break;
                case 27:
                    contact.HomeAddressCountry = fieldValue;
                    break;

                case 35:
                    contact.OtherAddressPostOfficeBox = fieldValue;
                    break;
                case 37:
                    contact.OtherAddressStreet = fieldValue;
                    break;
                case 38:
                    contact.OtherAddressCity = fieldValue;
                    break;
                case 39:
                    contact.OtherAddressState = fieldValue;
                    break;
                case 40:
                    contact.OtherAddressPostalCode = fieldValue;
                    break;
                case 41:
                    contact.OtherAddressCountry = fieldValue;
                    break;

                case 42:
                    contact.Email1Address = fieldValue;
                    break;
                case 43:
                    contact.Email2Address = fieldValue;
                    break;

                case 44:
                    contact.WebPage = fieldValue;
                    break;

                case 46:
                    contact.Body = fieldValue;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Key-based insert is not supported.
        /// </summary>
        public ushort InsertItemAsKey(uint aContext, uint aItemKey, ref ItemIDType newID)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return LOCERR_NOTIMP;
        }

        /// <summary>
        /// The final id is the id given, copied into updID; errors are only logged and LOCERR_OK is
        /// returned.
        /// </summary>
        public ushort FinalizeLocalID(uint aContext, ref ItemIDType aID, ref ItemIDType updID)
        {
            try
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
                updID.item = aID.item;
                DStoreContext ctx = MyContext(aContext);
                ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, SDK_util.ItemIDInfo(ref aID, "aID") + " / " + SDK_util.ItemIDInfo(ref updID, "updID"));
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name + " (Exception)", e.ToString());
            }
            return LOCERR_OK;
        }

        /// <summary>
        /// Updates a cached contact in place. Its fields are cleared by
        /// OutlookInstance.ClearContactItemFields, refilled with ExtractData and saved, then the id
        /// is stored as LastRead and SyncInfo.xml is rewritten. An id not in the cache changes
        /// nothing and still returns LOCERR_OK, with updID echoing aID.
        /// </summary>
        public ushort UpdateItem(uint aContext, string aItemData, ref ItemIDType aID, ref ItemIDType updID)
        {
            ContactItem currentContact = null;

            try
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "ID = " + aID.parent + "; Itemdata = " + aItemData);
                updID.item = aID.item;
                DStoreContext ctx = MyContext(aContext);

                string itemID = aID.item;

                if (contactsIdsDictionary.ContainsKey(itemID))
                {
                    currentContact = contactsIdsDictionary[itemID];
                    OutlookInstance.ClearContactItemFields(currentContact);
                    DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "1) newContact.entryID = " + currentContact.EntryID);
                    DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "ContactItem in store: " + contactsIdsDictionary[itemID].FullName);
                    ExtractData(currentContact, aItemData);

                    try
                    {
                        currentContact.Save();
                    }
                    catch (Exception e)
                    {
                        // The save failure becomes a plain Exception, caught below and reported as
                        // DB_Unsupported with the contact's names.
                        throw new Exception("Could not save contacts to Outlook. Extra info: " + e.Message);
                    }

                    // The XML file is rewritten after every successful update, with row 0 of
                    // Contacts holding the last updated id.
                    myDS.Tables["Contacts"].Rows[0]["LastRead"] = itemID;
                    myDS.WriteXml(this.strSyncInfoFilePath);

                    DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "2) newContact.entryID = " + currentContact.EntryID);
                    DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "ContactItem in store: " + contactsIdsDictionary[itemID].FullName);
                }

                ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "data=" + SDK_util.Apo(aItemData) + " " + SDK_util.ItemIDInfo(ref aID, "aID") + " / " + SDK_util.ItemIDInfo(ref updID, "updID"));
            }
            catch (ItemUnparsableException ite)
            {
                SyncInfo.processingErrors.Add(new ContactInsertionUpdateError(aID.item, string.Format("Item unparsable. {0}", ite.Message), ite.ContactFirstName, ite.ContactLastName));
                DBLogger.WriteLog("UpdateItem (Exception) - item unparsable", ite.ToString());
                return syerror.DB_Unsupported;
            }
            catch (Exception e)
            {
                string firstName = string.Empty;
                string lastName = string.Empty;
                if (currentContact != null)
                {
                    try
                    {
                        firstName = currentContact.FirstName;
                        lastName = currentContact.LastName;
                    }
                    catch { }
                }
                SyncInfo.processingErrors.Add(new ContactInsertionUpdateError(aID.item, string.Format("Item could not be saved. {0}", e.Message), firstName, lastName));
                DBLogger.WriteLog("UpdateItem (Exception)", e.ToString());
                return syerror.DB_Unsupported;
            }

            return LOCERR_OK;
        }

        public ushort UpdateItemAsKey(uint aContext, uint aItemKey, ref ItemIDType aID, ref ItemIDType updID)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return LOCERR_NOTIMP;
        }

        /// <summary>
        /// No move is made; any new parent is ignored and LOCERR_OK returned.
        /// </summary>
        public ushort MoveItem(uint aContext, ref ItemIDType aID, string newParentID)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return LOCERR_OK;
        }

        /// <summary>
        /// Deletes the contact from Outlook and then from both caches. An id not in the cache
        /// returns LOCERR_OK with nothing done; a failing Delete returns DB_Error.
        /// </summary>
        public ushort DeleteItem(uint aContext, ref ItemIDType aID)
        {
            try
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, aID.item);
                DStoreContext ctx = MyContext(aContext);
                string itemID = aID.item;
                if (contactsIdsDictionary.ContainsKey(itemID))
                {
                    ContactItem current = contactsIdsDictionary[itemID];
                    // The contact leaves the cache only once Outlook has deleted it.
                    current.Delete();
                    contactsIdsDictionary.Remove(itemID);
                    contactsIdsList.Remove(current);
                }

                ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, SDK_util.ItemIDInfo(ref aID, "aID"));
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name + " (Exception)", e.ToString());
                return syerror.DB_Error;
            }
            return LOCERR_OK;
        }

        /// <summary>
        /// Only logs; no contacts are removed.
        /// </summary>
        public ushort DeleteSyncSet(uint aContext)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return LOCERR_OK;
        }

        /// <summary>
        /// Receives the photo as Base64 text in chunks, decodes each chunk and appends it to a temp
        /// file named after the item id. On the last chunk it replaces the contact's picture with
        /// that file and saves. A failing Save returns DB_Error; any other exception is only logged
        /// and LOCERR_OK returned.
        /// </summary>
        public ushort WriteBlob(uint aContext, ref ItemIDType aID, string aBlobID, byte[] aBlkPtr, uint aBlkSize, uint aTotSize, bool aFirst, bool aLast)
        {
            try
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Entering");

                // An empty block returns before the context or contact is looked up.
                if (aBlkSize <= 0)
                {
                    DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "No data to write.");
                    return LOCERR_OK; // no data to write
                }

                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "BlobId: " + aBlobID + "; Blk Size: " + aBlkSize + "; Total Size: " + aTotSize + "; Is First: " + aFirst + "; Is Last: " + aLast);

                DStoreContext ctx = MyContext(aContext);
                ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "size=" + aBlkSize.ToString("d") + " tot=" + aBlkSize.ToString("d") + " first=" + aFirst + " last=" + aLast);

                // An unknown id throws here and ends in the outer catch with LOCERR_OK.
                ContactItem contact = contactsIdsDictionary[aID.item];

                string strFolderPath = userFolder + "\\tempImg\\";
                string strImagePath = strFolderPath + aID.item + ".jpg";

                if (!Directory.Exists(strFolderPath))
                {
                    // Create the folder where we'll be saving the temporary image
                    Directory.CreateDirectory(strFolderPath);
                }

                // The first chunk deletes any file left from an earlier transfer, so appending
                // starts from an empty file.
                if (aFirst)
                {
                    if (File.Exists(strImagePath))
                    {
                        File.Delete(strImagePath);
                    }
                }

                // Each incoming byte becomes one char so the block can be decoded as Base64 text.
                char[] blk = new char[aBlkSize];

                Array.Copy(aBlkPtr, blk, aBlkSize);

                // Convert.FromBase64CharArray needs whole 4-character groups, so each block must
                // be a multiple of 4 characters; a 1024-character block decodes to 768 bytes.
                byte[] chunk = Convert.FromBase64CharArray(blk, 0, (int)aBlkSize);

                // FileMode.Append creates the file if it does not exist yet.
                FileStream fs = new FileStream(strImagePath, FileMode.Append);
                fs.Write(chunk, 0, chunk.Length);
                fs.Close();

                // The image is saved at last part
                if (aLast)
                {
                    // Any existing picture is removed before the new one is added.
                    if (contact.HasPicture)
                    {
                        // existing photo --> remove first then add new
                        contact.RemovePicture();
                    }
                    contact.AddPicture(strImagePath);

                    try
                    {
                        contact.Save();
                    }
                    catch (Exception e)
                    {
                        DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Problem when saving the contact: " + e.ToString());
                        return syerror.DB_Error;
                    }
                }

                ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "s");
            }
            catch (Exception e)
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name + " (Exception)", e.ToString());
            }

            return LOCERR_OK;
        }
        /// <summary>
        /// Only logs; the contact's picture is kept.
        /// </summary>
        public ushort DeleteBlob(uint aContext, ref ItemIDType aID, string blobID)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "");
            return LOCERR_OK;
        }

        /// <summary>
        /// Returns a fixed token whether or not the write session succeeded.
        /// </summary>
        public ushort EndDataWrite(uint aContext, bool success, out string newToken)
        {
            DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "");
            newToken = "newToken_XXX";
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, "success=" + success + " new=" + SDK_util.Apo(newToken));
            return LOCERR_OK;
        }

        /// <summary>
        /// Removes the datastore context from the list and deletes the whole tempImg folder with
        /// any photo files still in it.
        /// </summary>
        public ushort DeleteContext(uint aContext)
        {
            DBLogger.WriteLog("DeleteContext", "Entering");
            DStoreContext ctx = MyContext(aContext);
            ctx.d.DebugDB(MethodBase.GetCurrentMethod().Name, " " + ctx.fCtxName + " " + aContext.ToString("X"));
            mc.dl.Remove(ctx);

            DeleteTempImageFolder();
            return LOCERR_OK;
        }

        /// <summary>
        /// Deletes tempImg recursively; failures are logged and reported as false rather than
        /// thrown.
        /// </summary>
        private bool DeleteTempImageFolder()
        {
            try
            {
                string pathImage = Path.Combine(userFolder, "tempImg");

                if (Directory.Exists(pathImage))
                {
                    Directory.Delete(pathImage, true);
                }

                return true;
            }
            catch
            {
                DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Could not delete temp image folder");
                return false;
            }
        }

        /// <summary>
        /// Returns the contact's resized photo as a Base64 string, or "" when it has neither a
        /// picture nor attachments or when anything fails.
        /// </summary>
        public string GetB64StringDataForPhoto(ContactItem contact)
        {
            if (contact.HasPicture == false && contact.Attachments.Count == 0)
                return string.Empty;

            var aContactItem = Redemption.RedemptionLoader.new_SafeContactItem();
            aContactItem.Item = contact;
            try
            {
                // The picture is the attachment named ContactPicture.jpg, not always the first.
                int picture = 1;
                // Stops at the first ContactPicture.jpg or at the last attachment; with
                // attachments named a, b and c it ends at index 3 and uses c.
                while (picture < aContactItem.Attachments.Count && aContactItem.Attachments[picture].DisplayName != "ContactPicture.jpg")
                    picture++;
                string strFolderPath = userFolder + "\\tempImg\\";
                string strImagePath = strFolderPath + aContactItem.Attachments[picture].FileName;
                if (!Directory.Exists(strFolderPath))
                {
                    // Create the folder where we'll be saving the temporary image
                    Directory.CreateDirectory(strFolderPath);
                }

                aContactItem.Attachments[picture].SaveAsFile(strImagePath);
                // The resized copy is what is read and encoded; both files are deleted afterwards.
                string resizedPath = PhotoResizer.resizeImage(strImagePath, aContactItem.Attachments[picture].FileName);

                FileStream stream = new FileStream(resizedPath, FileMode.Open);

                byte[] b = new byte[stream.Length];

                stream.Read(b, 0, b.Length);

                string data = Convert.ToBase64String(b);
                stream.Close();

                DeleteFileAtPath(strImagePath);
                DeleteFileAtPath(resizedPath);

                return data;
            }
            catch (Exception ex)
            {
                DBLogger.WriteLog("GetB64StringDataForPhoto", ex.ToString());
                return string.Empty;
            }
        }

        /// <summary>
        /// Decodes the Base64 string, writes it to a temp file and makes that file the contact's
        /// picture, deleting the file after. Empty data changes nothing. The temp file takes its
        /// name from the first attachment, so a contact without attachments throws into the catch
        /// and is left unchanged.
        /// </summary>
        public void SetPhotoFromB64StringData(ContactItem contact, string data)
        {
            if (string.IsNullOrEmpty(data))
                return;

            var aContactItem = Redemption.RedemptionLoader.new_SafeContactItem();
            aContactItem.Item = contact;
            try
            {
                string strFolderPath = userFolder + "\\tempImg\\";
                string strImagePath = strFolderPath + aContactItem.Attachments[1].FileName;
                if (!Directory.Exists(strFolderPath))
                {
                    // Create the folder where we'll be saving the temporary image
                    Directory.CreateDirectory(strFolderPath);
                }

                byte[] photoData = Convert.FromBase64String(data);

                FileStream stream = new FileStream(strImagePath, FileMode.Create);

                stream.Write(photoData, 0, photoData.Length);

                stream.Close();

                // The old picture is removed before AddPicture attaches the new file.
                contact.RemovePicture();

                contact.AddPicture(strImagePath);

                File.Delete(strImagePath);
            }
            catch (Exception ex)
            {
                DBLogger.WriteLog("SetPhotoFromB64StringData", ex.ToString());
            }
        }

        /// <summary>
        /// Resets the file's attributes so a read-only file can still be deleted; any failure,
        /// including a file that does not exist, returns false instead of throwing.
        /// </summary>
        private bool DeleteFileAtPath(string imgPath)
        {
            try
            {
                File.SetAttributes(imgPath, FileAttributes.Normal);
                File.Delete(imgPath);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
