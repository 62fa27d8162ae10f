/*
 * Drives a SyncML client engine loaded from a native DLL. Open_Engine connects it, writes
 * configuration variables, initialises it from an INI file or an XML fallback, and fills the first
 * profile and its targets. DoSyncSession then runs one session as a step loop, and CloseEngine
 * disconnects. Engine settings are read and written through key handles on the static uiapp_calls
 * object u, using small helpers that turn integers into little-endian bytes and strings into
 * UTF-8. During a session the engine asks for data to be sent or received: DoPost posts the shared
 * fSyncBuffer over HTTP and keeps the request in a static field, and GetPostResponse later reads
 * the reply back into the same buffer. Static flags set from outside are read by these methods,
 * and progress goes to the UI form through wrappers that pump window messages.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Reflection;
using Logger;
using Helper;
using sysync_csharp;

namespace WelteNex
{
    /// <summary>
    /// Keeps all engine, session and transport state in static fields, so every caller shares one
    /// engine connection and one session's state.
    /// </summary>
    public class uiapp
    {
        public delegate void ActionWithOutError(uint profileKeyForThisProfile, out ushort theError);


    // error codes
    public const ushort CONNECTION_ERROR_SENDING = 1;
    /// <summary>
    /// DoSyncSession reports 1 when posting fails and 2 when receiving or handing over the response
    /// fails, unless the engine's own last code is LOCERR_TRANSPFAIL.
    /// </summary>
    public const ushort CONNECTION_ERROR_RECEIVING = 2;

    // internal von BuildNumber
    const int BuildNumber = 1;
    const string MyApp="Quarazo Sync Client";

    // locale error values
    const ushort LOCERR_OK = 0;

    const string cINT_textdb ="";
    
    // constants for Transportbuffer
    const uint cSyncBufferSize = 40000;
    /// <summary>
    /// Both DllImport declarations below load this library by name, so it must be found through the
    /// normal Windows DLL search when ConnectEngineS is first called.
    /// </summary>
    public const string SySyncClientDLLName = "sysync_client_engine.dll";

        /// <summary>
        /// Session handle from OpenSession. DoPost, SessionID and the step loop open keys on it,
        /// and it is closed at the end of DoSyncSession.
        /// </summary>
        static uint fSessionH;
        /// <summary>
        /// Engine's localSessionID for the running session. It is set once after OpenSession and
        /// used only to build message dump file names.
        /// </summary>
        static string fSessionID;
        /// <summary>
        /// Set to 1 at session start and placed in dump file names; the per-direction counters
        /// passed to WriteMsg tell the files of one session apart.
        /// </summary>
        static int fCnt;
        /// <summary>
        /// Created by DoPost for each outgoing message and read by the following GetPostResponse,
        /// so a send must come before the receive that answers it.
        /// </summary>
        static System.Net.HttpWebRequest request;

        /// <summary>
        /// Milliseconds, used as both Timeout and ReadWriteTimeout of each POST, so 300000 is five
        /// minutes.
        /// </summary>
        const int CONST_SESSION_TIMEOUT_PERIOD = 300000;
        
        // sizes of simple types
        const uint ByteSize = 1;
        /// <summary>
        /// These byte counts are what BSize returns for each integer value type, and so how many
        /// bytes ToByteArray writes and GetInt reads.
        /// </summary>
        const uint ShortSize = 2;
        const uint IntSize = 4;
        const uint LongSize = 8;


        // result of session step
        public static sysync_csharp.TEngineProgressInfo progressInformation ;        

        public static ushort fDebugFlags = 0;

        // these settings parameters will eventually be set from the ui
        public static string fPluginSession = "";
        /// <summary>
        /// Plugin names written to the configvars key as session, contacts and calendar; when
        /// contacts and calendar are both empty, Open_Engine also sets ian to 1.
        /// </summary>
        public static string fPluginContacts = "";
        public static string fPluginCalendar = "";
        /// <summary>
        /// The custom device id and firmware version are written to the engine only when they are
        /// non-empty.
        /// </summary>
        public static string fCustomDeviceId = "";
        public static string fCustomFirmwareVersion = "";
        /// <summary>
        /// When empty, Open_Engine writes a fixed model string as MOD instead.
        /// </summary>
        public static string fModel = "";
        /// <summary>
        /// These three are written into the profile as serverURI, serverUser and serverPassword by
        /// Open_Engine, so they must be set before it runs.
        /// </summary>
        public static string fServerURL = "https://sync.contactsync.example";
        public static string fUser = "sync.user@mail.example";
        public static string fPwd = "<PASSWORD>";
        /// <summary>
        /// Written to /licensing only when at least one of the two is non-empty.
        /// </summary>
        public static string fLicenseText = "";
        public static string fLicenseCode = "";
        /// <summary>
        /// DoSyncSession reads these at the start of each step. suspendPending turns the next
        /// command into SUSPEND, cancellationPending into ABORT, and each flag is cleared once
        /// used. outlookClosed is only consulted together with cancellationPending.
        /// </summary>
        public static bool suspendPending = false;
        public static bool cancellationPending = false;
        public static bool outlookClosed = false;
        /// <summary>
        /// Only set, on suspend, by DoSyncSession, so it stays true after the session for other
        /// code to read.
        /// </summary>
        public static bool syncWasPaused = false;
        /// <summary>
        /// Chooses profile encoding 2 over 1 and the .xml rather than .sml extension of dumped
        /// messages.
        /// </summary>
        public static bool fUseXML = true;
        /// <summary>
        /// When true, Open_Engine sets the exotic config variable to 1.
        /// </summary>
        public static bool fExotic = false;
        /// <summary>
        /// Transport buffer shared by the send and receive steps. GetPostResponse replaces it with
        /// a fresh array of cSyncBufferSize bytes for each reply.
        /// </summary>
        static byte[] fSyncBuffer = new byte[cSyncBufferSize];
        /// <summary>
        /// Number of valid bytes in fSyncBuffer. ReadSyncMLBuffer sets it before a send and
        /// GetPostResponse before a receive.
        /// </summary>
        static uint fSyncSize = 0;
        /// <summary>
        /// Path passed to InitEngineFile. If that fails, the built-in XML config is tried.
        /// </summary>
        public static string fConfigFile = "";
        /// <summary>
        /// When true, DoPost and GetPostResponse dump each message through WriteMsg.
        /// </summary>
        static bool fWriteLog=false;
        /// <summary>
        /// Passed to the engine as the logpath config variable.
        /// </summary>
        public static string fLogPath = "";
        /// <summary>
        /// Follows fDebugFlags once Open_Engine runs; when set, GetStr and SetStr log each value.
        /// </summary>
        public static bool dbg;
        /// <summary>
        /// Set after ConnectEngineS succeeds, so CloseEngine calls DisconnectEngine only for a
        /// connected engine.
        /// </summary>
        static bool fEngineConnected=false;

        /// <summary>
        /// Wrapper for all key, session and buffer calls; its fCB callback structure is passed by
        /// reference to connect and disconnect.
        /// </summary>
        static sysync_csharp.uiapp_calls u = new sysync_csharp.uiapp_calls();

    /// <summary>
    /// Connects the engine with the callback structure and callback version; the engine version
    /// comes back in aEngVersion, and a nonzero return is an error code.
    /// </summary>
    [DllImport(SySyncClientDLLName, CharSet = CharSet.Auto )]
    public static extern ushort ConnectEngineS(ref sysync_csharp.SDK_Interface_Struct aCB, ushort aCallbackVersion, out uint aEngVersion, uint aPrgVersion, ushort aDebugFlags);

    /// <summary>
    /// Releases the engine connected through the same callback structure.
    /// </summary>
    [DllImport(SySyncClientDLLName, CharSet = CharSet.Auto )]
    public static extern ushort DisconnectEngine(ref sysync_csharp.SDK_Interface_Struct aCB);
    
    #region "conversion routines"
    //-----------------------------
    static uint BSize(short aValType)
    {
      
      uint BSize = 0;
      // Any value type other than the four integer sizes gives 0, so ToByteArray then builds an
      // empty array and GetInt reads into an empty buffer.
      switch (aValType)
      {
        case engine_defs.VALTYPE_INT8: BSize = ByteSize; break;
        case engine_defs.VALTYPE_INT16: BSize = ShortSize; break;
        case engine_defs.VALTYPE_INT32: BSize = IntSize; break;
        case engine_defs.VALTYPE_INT64: BSize = LongSize; break;
      }
      return BSize;
    }// BSize
    
    /// <summary>
    /// Writes the low byte first: 258 as VALTYPE_INT16 gives {2, 1}. Higher bytes beyond the type's
    /// size are dropped, so 300 as VALTYPE_INT8 gives {44}.
    /// </summary>
    static byte[] ToByteArray(long aValue, short aValType)
    // conversion of a long value into a byte array
    {
      uint BSize = uiapp.BSize(aValType);
      byte[] Bytes = new byte[BSize];
      for (int i = 0; i < BSize; i++)
      {
        Bytes[i] = (byte)(aValue & 0xFF);
        aValue = aValue / 256;
      }
      return Bytes;
    }// ToByteArray
    
    /// <summary>
    /// Reads the bytes as little-endian, the reverse of ToByteArray: {2, 1} gives 2 + 1 * 256 =
    /// 258. An empty array gives 0.
    /// </summary>
    static long ToInt(byte[] b)
    // conversion of a byte array to an int value
    {
      int count = b.Length;
      int aIntValue=0;
      int aIntW=1;
      for (int p=0; p<count; p++) {
        aIntValue+=aIntW*b[p];
        aIntW=256*aIntW;
      }
      return aIntValue;
    }// ToInt


    /// <summary>
    /// err carries state in and out. A DB_NoContent coming in is cleared for the read and put back
    /// if the read worked. Any other nonzero code skips the read and returns 0. A missing or
    /// out-of-range value becomes DB_NoContent. One err variable can thus be threaded through
    /// several reads.
    /// </summary>
    static long GetInt(uint aKeyH, string aValName, short aValType, ref ushort err)
    {
      long GetInt = 0;
      bool wasNotFound = (err==syerror.DB_NoContent);
      if (wasNotFound) err = LOCERR_OK;
      if (err==LOCERR_OK) {
        byte[] buffer = new byte[BSize(aValType)];
        uint  aActSize;
        err = u.GetValue(aKeyH,aValName,aValType,buffer,out aActSize);
        if (err==LOCERR_OK) GetInt = ToInt(buffer);
        if ((err==syerror.LOCERR_OUTOFRANGE) || (err==syerror.DB_NotFound)) err = syerror.DB_NoContent;
      }
      if (wasNotFound && (err==LOCERR_OK)) err=syerror.DB_NoContent;
      return GetInt;
    }// GetInt

    /// <summary>
    /// Starts with err 0, so the read always runs; the value is cut to ushort.
    /// </summary>
    static ushort GetInt16(uint aKeyH, string aValName, out ushort aValue)
    {
      ushort err = 0;
      aValue = (ushort)GetInt(aKeyH, aValName, engine_defs.VALTYPE_INT16, ref err);
      return err;
    }// GetInt16
    
    
    /// <summary>
    /// Passes a zero-length buffer and takes actSize as the required size when the call returns
    /// LOCERR_OK; any other code gives 0.
    /// </summary>
    static uint GetSize(uint aKeyH, string aValName, short aValType)
    // gets the size needed for a string or binary value
    {
      byte[] Buffer = new byte[0];
      uint actSize;
      ushort err;
      err = u.GetValue(aKeyH,aValName,aValType,Buffer,out actSize);
      if (err==LOCERR_OK) {
        return actSize;
      }
      else {
        return 0;
      }
    }//GetSize

    static ushort GetStr(uint aKeyH, string aValName, out string aText)
    // gets a string type value
    {
      ushort err;
      aText = "";
      // The first try uses 80 bytes. On LOCERR_TRUNCATED the size is queried through GetSize, and
      // the read is repeated with a buffer one byte larger than that size.
      byte[] Buffer = new byte[80];
      uint actSize;
      err = u.GetValue(aKeyH,aValName,engine_defs.VALTYPE_TEXT,Buffer,out actSize);
      if (err == syerror.LOCERR_TRUNCATED) {
        actSize = GetSize(aKeyH,aValName,engine_defs.VALTYPE_TEXT);
        Buffer = new byte[actSize+1];
        err = u.GetValue(aKeyH,aValName, engine_defs.VALTYPE_TEXT, Buffer, out actSize);
      }
      if (err==LOCERR_OK) {
        System.Text.UTF8Encoding utf8Decoder = new System.Text.UTF8Encoding();
        // The engine does not give a terminated string, so only the actSize bytes it reports are
        // decoded.
        aText = utf8Decoder.GetString(Buffer, 0, (int)actSize);
      }
      // Logged even when the read failed, in which case aText is still empty.
      if (dbg) WriteLog("GET "+aValName+"="+sysync_csharp.SDK_util.Apo(aText));
      return err;
    } // GetStr

    /// <summary>
    /// Sends a one-byte buffer; ToByteArray with VALTYPE_INT8 keeps the low byte, which for a byte
    /// is the whole value.
    /// </summary>
    static ushort SetInt8(uint aKeyH, string aValName, byte aValue)
    {
      byte[] buffPtr;
      buffPtr = ToByteArray(aValue,engine_defs.VALTYPE_INT8);
      return u.SetValue(aKeyH,aValName,engine_defs.VALTYPE_INT8,buffPtr,(uint)buffPtr.Length);
    } // SetInt8


    static ushort SetStr(uint aKeyH, string aValName, string aText)
    // sets a string type value
    {
      ushort err = LOCERR_OK;
      if (dbg)
      {
        // In the debug log, values of serverPassword and licensecode are shown as ***; every other
        // value is logged as Apo returns it.
        bool isSecret = (aValName == "serverPassword") || (aValName == "licensecode");
        LogSetValue(aValName, isSecret ? "***" : sysync_csharp.SDK_util.Apo(aText));
      }
      System.Text.UTF8Encoding utf8Decoder = new System.Text.UTF8Encoding();
      // Strings are passed to the engine as UTF-8 bytes with no terminator. The length is given
      // separately. Value type VALTYPE_TEXT is used for strings throughout this class.
      byte [] utf8Str = utf8Decoder.GetBytes(aText);
      err = u.SetValue(aKeyH,aValName,engine_defs.VALTYPE_TEXT,utf8Str,(uint)utf8Str.Length);
      return err;
    }// SetStr

    static void LogSetValue(string aValName, string shownValue)
    {
      WriteLog("SET "+aValName+"="+shownValue);
    }

    #endregion
    /// <summary>
    /// This resets the resume alert code of the active profile's targets.
    /// </summary>
    public static ushort CancelResume()
    {
      uint key = 0;
      uint keyS = 0;
      uint keyT = 0;

      // The result of opening /profiles is overwritten by the settingsstatus read, so a failed
      // open shows up only as a failed read.
      ushort l_err = u.OpenKeyByPath(out key, "/profiles");
      ushort status;

      // Force settingsstatus to scrUpdated
      l_err = uiapp.GetInt16(key, "settingsstatus", out status);
      // When settingsstatus cannot be read or equals LOCERR_CFGPARSE, overwrite is set to 1 and
      // the status is read again; only the second read's code decides whether the profile is
      // opened.
      if (l_err != 0 || status == syerror.LOCERR_CFGPARSE)
      {
        l_err = uiapp.SetInt8(key, "overwrite", 1);
        l_err = uiapp.GetInt16(key, "settingsstatus", out status);
      }

      if (l_err == 0)
      {
        // KEYVAL_ID_FIRST is the same profile selector Open_Engine uses before it falls back to
        // KEYVAL_ID_NEW_DEFAULT.
        l_err = u.OpenSubkey(out keyS, key, engine_defs.KEYVAL_ID_FIRST);
        if (l_err == 0)
        {
          // Each key is closed after its inner work whether or not the next open worked, in
          // reverse order of opening. The value returned is the code of the last step that ran.
          l_err = u.OpenKeyByPath(out keyT, keyS, "targets");
          if (l_err == 0)
          {
            l_err = uiapp.SetInt8(keyT, "resumeAlertCode", 0);
          }
          u.CloseKey(keyT);
        }
        u.CloseKey(keyS);
      }
      u.CloseKey(key);

      return l_err;
    }

      /// <summary>
      /// Opens the subkey chosen by keyValue and passes the handle and open code to theAction even
      /// on failure, so the action must check the code. With closeKeyImmediately set, the handle is
      /// closed afterwards and the close code is returned instead of the open code. Otherwise the
      /// caller gets the handle through openKeyForOutside and must close it.
      /// </summary>
      private static ushort OpenSubKeyByValueFromParentKeyAndDoAction(int keyValue, uint parentKey, out uint openKeyForOutside, bool closeKeyImmediately, Action<uint, ushort> theAction)
      {
          uint subKey;
          ushort err = u.OpenSubkey(out subKey, parentKey, keyValue);
          openKeyForOutside = subKey;
          // we call this even if there is an error.
          theAction(subKey, err);
          if (closeKeyImmediately)
          {
              err = u.CloseKey(subKey);
          }
          return err;
      }

      /// <summary>
      /// parentKey 0 means an absolute path such as /profiles; otherwise keyName is opened below
      /// parentKey. Unlike the subkey helper, theAction runs only when opening worked, and a
      /// failure is logged. closeKeyImmediately again makes the close code the result, and false
      /// leaves the handle for the caller.
      /// </summary>
      private static ushort OpenKeyByPathAndDoAction(string keyName, uint parentKey, out uint openKeyForOutside, bool closeKeyImmediately, Action<uint> theAction)
      {
          uint key;
          ushort err;
          if (parentKey == 0)
          {
              err = u.OpenKeyByPath(out key, keyName);
          }
          else
          {
              err = u.OpenKeyByPath(out key, parentKey, keyName);
          }
          openKeyForOutside = key;
          if (err == 0)
          {
              theAction(key);
          }
          else
          {
              DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, string.Format("Failed when opening key {0} with code {1}", keyName, err));
          }
          if (closeKeyImmediately)
          {
              err = u.CloseKey(key);
          }
          return err;
      }

      /// <summary>
      /// Returns the failing code of ConnectEngineS or of engine initialisation. After that it
      /// returns the result of opening /profiles, and failures inside profile and target setup are
      /// only logged.
      /// </summary>
      public static ushort Open_Engine()
      {
          // ---------------------------
          // Connect Engine ---- OUTPUT : err (level 1) ; steps : Step0_OpenConfig (level 2) -> Step0_2_InitEngineFile (level 3)
          // ------------------------


          // local vars
          uint openKey;
          uint prtVersion;
          uint key;
          uint subkey;

          // This logger is closed on every return path, including the exception handler.
          LoggerObject loggerConnectEngine = new LoggerObject("open_engine_log");
          loggerConnectEngine.WriteLog(MethodBase.GetCurrentMethod().Name, "started open_engine method");
          try
          {
              // dbg follows fDebugFlags, so GET and SET logging is on whenever the engine is
              // connected with any debug flag.
              dbg = (fDebugFlags != 0);
              prtVersion = 17170945;
              // ian is true only when neither a contacts nor a calendar plugin name was given.
              bool ian = ((fPluginContacts == "") && (fPluginCalendar == ""));
             
              String targetDB = "CSHARP!example";


              // Connect engine ---------------------------------------------------------------

              ushort err = uiapp.ConnectEngineS(ref u.fCB, 11, out openKey, prtVersion, fDebugFlags);
              // Progress values 2, 4, 6 and 8 mark the stages of Open_Engine; DoSyncSession
              // continues from 10.
              UpdateProgressBar(2);
              // On a failed connect fEngineConnected stays false, so a later CloseEngine does not
              // call DisconnectEngine.
              if (err != 0)
              {
                  loggerConnectEngine.WriteLog(MethodBase.GetCurrentMethod().Name, "Error after ConnectEngineS: " + err.ToString());
                  loggerConnectEngine.CloseLog();
                  return err;
              }
              // Set before any key is opened, so CloseEngine disconnects even when a later step
              // fails or throws.
              fEngineConnected = true;

              // output engine info about engine version
              err = OpenKeyByPathAndDoAction("/engineinfo", 0, out openKey, true, theKey =>
                  {
                      // The version string is only logged; the codes of this read and of the open
                      // are overwritten by later assignments to err.
                      string vers = String.Empty;
                      uiapp.GetStr(theKey, "version", out vers);
                      WriteLog("Synthesis Client Engine V" + vers);
                  }
                  );    // get enginge info

              // write licensing info into engine
              if ((fLicenseText != String.Empty) || (fLicenseCode != String.Empty))
              {
                  // Both license values are written together, even if only one of them is
                  // non-empty.
                  err = OpenKeyByPathAndDoAction("/licensing", 0, out openKey, true, theKey =>
                      {
                          uiapp.SetStr(theKey, "licensetext", fLicenseText);
                          uiapp.SetStr(theKey, "licensecode", fLicenseCode);
                      }
                      );
              }

              // Engine parameter settings ---------------------------------------------------------------
              err = OpenKeyByPathAndDoAction("/configvars", 0, out key, true, theKey =>
              {
                  // appdata_path is read back from the engine and used both as userdir_path and as
                  // the base of datafilepath; an appdata_path of C:\Data gives
                  // C:\Data\syncml_client_CSHARP!example.
                  string appData = "";
                  string dataFilePath = "";

                  // get app data path from engine
                  // USED BY DBPLUGIN / SETTINGS and passed there where needed
                  uiapp.GetStr(theKey, "appdata_path", out appData);

                  // composite the data file path from app data + target
                  dataFilePath = appData + "\\syncml_client_" + targetDB;

                  // is textmode is set to legacy Outlook which cannot handle digits & email. 
                  u.SetTextMode(theKey, engine_defs.CHS_UTF8, engine_defs.LEM_CSTR, false); // set outlook/activsync textmode USED BY DBPLUGIN / SETTINGS and passed there where needed

                  // configration variables
                  uiapp.SetStr(theKey, "session", fPluginSession);
                  uiapp.SetStr(theKey, "contacts", fPluginContacts);
                  uiapp.SetStr(theKey, "calendar", fPluginCalendar);
                  uiapp.SetStr(theKey, "logpath", fLogPath);
                  uiapp.SetStr(theKey, "targetdb", targetDB);
                  uiapp.SetStr(theKey, "conferrpath", "console");       // Must be console or file !!
                  uiapp.SetStr(theKey, "userdir_path", appData);     // set appdata path for plugin to use for default paths
                  uiapp.SetStr(theKey, "datafilepath", dataFilePath); // where to store the file for a target
                  uiapp.SetStr(theKey, "timezone", "CET/CEST");      // devinf
                  uiapp.SetStr(theKey, "FWV", Application.ProductVersion);

                  // MOD falls back to a fixed model string when fModel is null or empty.
                  if (!string.IsNullOrEmpty(fModel))
                  {
                      uiapp.SetStr(theKey, "MOD", fModel);
                  }
                  else
                  {
                      uiapp.SetStr(theKey, "MOD", "Outlook on Windows");
                  }

                  // custom device id for VCARD21 SUM property and SyncML DevId
                  if (!string.IsNullOrEmpty(fCustomDeviceId))
                  {
                      uiapp.SetStr(theKey, "customdeviceid", fCustomDeviceId);
                  }
                  if (!string.IsNullOrEmpty(fCustomFirmwareVersion))
                  {
                      uiapp.SetStr(theKey, "customfirmwareversion", fCustomFirmwareVersion);
                  }

                  // Written only when both plugin names are empty; otherwise ian is not set at
                  // all.
                  if (ian)
                  {
                      uiapp.SetStr(theKey, "ian", "1");
                  }
                  if (fExotic) uiapp.SetStr(theKey, "exotic", "1"); // Enable exotic APIs for supporting low-level tools
              }
              ); //Engine Parameter Settings

              UpdateProgressBar(4);
              string LOCAL_INI_PROFILE = fConfigFile;
              loggerConnectEngine.WriteLog(MethodBase.GetCurrentMethod().Name, "Initializing from config file: " + LOCAL_INI_PROFILE);
              // Initialize Engine ---------------------------------------------------------------
              err = u.InitEngineFile(LOCAL_INI_PROFILE);
              UpdateProgressBar(6);
              // The INI file is tried first. InitEngineXML with the built-in config runs only when
              // that fails and the DB plugin recorded no error of its own.
              if (err!=0 && Helper.SyncInfo.LastErrorFromDBPlugin == 0)
              {
                  loggerConnectEngine.WriteLog(MethodBase.GetCurrentMethod().Name, "Problem with InitEngineFile, trying InitEngineXML. Error: " + err.ToString());
                // try with a XML config instead of using the INI file
                string LOCAL_CONFIG_XML = ConfigStringXML.GetConfigString();
                err = u.InitEngineXML(LOCAL_CONFIG_XML);
              }  

              // error? don't go on
              if (dbg) WriteLog("err=" + err + " " + LOCAL_INI_PROFILE);

              // If both init paths fail, the code of the last try is returned before any profile
              // is touched.
              if (err != 0)
              {
                  loggerConnectEngine.WriteLog(MethodBase.GetCurrentMethod().Name, "Problem also within InitEngineXML. Error: " + err.ToString());
                  loggerConnectEngine.CloseLog();
                  return err;
              }
              loggerConnectEngine.WriteLog(MethodBase.GetCurrentMethod().Name, "No Error on InitEngineXML");
              UpdateProgressBar(8);

              // Write target sync types ---------------------------------------------------------------

              uint profilesKey = 0;
              // keyForThisProfile and profilesKey stay open after their helpers return and are
              // closed after the whole block, once every nested action is done with them.
              uint keyForThisProfile = 0;
              // Because /profiles is opened with closeKeyImmediately false, err becomes the open
              // result of /profiles once this call returns. That replaces any code set inside the
              // actions and is what Open_Engine returns.
              err = OpenKeyByPathAndDoAction("/profiles", 0, out profilesKey, false, profilesKeyInner =>
                  {
                      ushort status;

                      // Force settingsstatus to scrUpdated
                      err = uiapp.GetInt16(profilesKeyInner, "settingsstatus", out status);
                      // Same settingsstatus handling as in CancelResume.
                      if (err != 0 || status == syerror.LOCERR_CFGPARSE)
                      {
                          err = uiapp.SetInt8(profilesKeyInner, "overwrite", 1);
                          err = uiapp.GetInt16(profilesKeyInner, "settingsstatus", out status);
                      }
                      // The profile handle also lands in keyForThisProfile through the out
                      // argument, so it can be closed at the end.
                      err = OpenSubKeyByValueFromParentKeyAndDoAction(engine_defs.KEYVAL_ID_FIRST, profilesKeyInner, out keyForThisProfile, false, (profileKeyForThisProfile, theError) =>
                          {


                              // If no profile is found, KEYVAL_ID_NEW_DEFAULT is tried. Its handle
                              // and code replace this action's parameters, so the checks below see
                              // the result of the second try.
                              if (theError == syerror.DB_NoContent)
                              {
                                  // This second call overwrites keyForThisProfile with the new
                                  // default's handle.
                                  OpenSubKeyByValueFromParentKeyAndDoAction(engine_defs.KEYVAL_ID_NEW_DEFAULT, profilesKeyInner, out keyForThisProfile, false, (newProfileKeyForThisProfile, theError2) =>
                                      {
                                          profileKeyForThisProfile = newProfileKeyForThisProfile;
                                          theError = theError2;
                                      }
                                      );
                              }
                              // A zero handle is treated like an error, so nothing is written to a
                              // profile that was not opened.
                              if (theError == 0 && profileKeyForThisProfile != 0)
                              {
                                  // encoding is 2 when fUseXML is set and 1 otherwise, matching
                                  // the .xml or .sml extension of dumped messages.
                                  byte encoding = 1; // WBXML
                                  if (fUseXML) { encoding = 2; } // XML
                                  uiapp.SetInt8(profileKeyForThisProfile, "encoding", encoding);
                                  uiapp.SetStr(profileKeyForThisProfile, "serverURI", fServerURL);
                                  uiapp.SetStr(profileKeyForThisProfile, "serverUser", fUser);
                                  uiapp.SetStr(profileKeyForThisProfile, "serverPassword", fPwd);
                                  uiapp.SetInt8(profileKeyForThisProfile, "syncmlvers", 3); // 3 for SyncML 1.2
                                  // open targets subkey under profile
                                  uint targetsKey;
                                  // The targets key is closed as soon as its action finishes, and
                                  // each target subkey inside it is closed likewise.
                                  ushort targetsErr = OpenKeyByPathAndDoAction("targets", profileKeyForThisProfile, out targetsKey, true, innerTargetsKey =>
                                  {

                                      // Target 1001 is the only one enabled, and the only one
                                      // given syncmode and forceslow from SyncInfo and a reset
                                      // resumeAlertCode. 1002 and 1003 only get a remote path and
                                      // enabled set to 0.
                                      ushort targetErr = OpenSubKeyByValueFromParentKeyAndDoAction(1001, innerTargetsKey, out subkey, true, (innerTarget, subKeyOpeningError) =>
                                      {
                                          if (subKeyOpeningError == 0)
                                          {
                                              uiapp.SetInt8(innerTarget, "resumeAlertCode", 0);
                                              uiapp.SetInt8(innerTarget, "syncmode", (byte)SyncInfo.SyncMode); // 200 = incremental two-way sync, 202 refresh only from here, 203 refresh only from remote
                                              uiapp.SetInt8(innerTarget, "forceslow", (byte)SyncInfo.ForceSlowSync);
                                              uiapp.SetStr(innerTarget, "remotepath", "Contacts");
                                              uiapp.SetStr(innerTarget, "enabled", "1");

                                          }
                                      }
                                      );
                                      targetErr = OpenSubKeyByValueFromParentKeyAndDoAction(1002, innerTargetsKey, out subkey, true, (innerTarget, subKeyOpeningError) =>
                                      {
                                          if (subKeyOpeningError == 0)
                                          {
                                              uiapp.SetStr(innerTarget, "remotepath", "Events");
                                              uiapp.SetStr(innerTarget, "enabled", "0");

                                          }

                                      }
                                      );

                                      targetErr = OpenSubKeyByValueFromParentKeyAndDoAction(1003, innerTargetsKey, out subkey, true, (innerTarget, subKeyOpeningError) =>
                                      {
                                          if (subKeyOpeningError == 0)
                                          {
                                              uiapp.SetStr(innerTarget, "remotepath", "Tasks");
                                              uiapp.SetStr(innerTarget, "enabled", "0");

                                          }

                                      }
                                      );

                                      // Each call overwrites targetErr, so here it holds the
                                      // result of the 1003 call, which with closeKeyImmediately
                                      // set is the close code.
                                      if (targetErr != 0)
                                      {
                                          DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, string.Format("Could not open key for profile {0}, failed with error {1}", 1001, targetErr));
                                      }
                                  }
                                  );
                                  if (targetsErr != 0)
                                  {
                                      DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, string.Format("Could not open key '{0}', failed with error {1}", "targets", targetsErr));
                                      // return only leaves this lambda; the keys kept open are
                                      // still closed after the outer call.
                                      return;
                                  }
                              }
                              else
                              {
                                  DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, string.Format("Could not open key {0}, failed with error {1}", -2, theError));
                              }

                          }
                          );
                  }
              );
              // Only nonzero handles are closed, the profile before the profiles key that contains
              // it.
              if (keyForThisProfile != 0) u.CloseKey(keyForThisProfile);
              if (profilesKey != 0) u.CloseKey(profilesKey);
              loggerConnectEngine.CloseLog();
              return err;
          }
          catch (System.Exception e)
          {
              loggerConnectEngine.WriteLog(MethodBase.GetCurrentMethod().Name, "Exception: " + e.ToString());
              loggerConnectEngine.CloseLog();
              // LOCERR_UNDEFINED is the general code for any exception. GetPostResponse uses the same value.
              return syerror.LOCERR_UNDEFINED;
          }
      }

    /// <summary>
    /// Clears the flag whether or not a disconnect happened, so a second call returns 0 without
    /// touching the engine.
    /// </summary>
    public static ushort CloseEngine()
    {
        DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "---- closing engine ----");
        ushort err = 0;
        if (fEngineConnected)
        {
            err = DisconnectEngine(ref u.fCB);
        }
        fEngineConnected = false;
        DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "---- closing engine end, err is: ----" + err.ToString());
        return err;
    }

    
    private static void WriteMsg(string direction)
    {

      String msgFile;
      msgFile = fLogPath + "/msglog_s" + fSessionID + "_" + fCnt + direction ;
      if (fUseXML) {
        msgFile = msgFile + ".xml";
      }
      else {
        msgFile = msgFile + ".sml";
      }
    } //writeMsg

  /// <summary>
  /// Counts posts over the process lifetime and numbers the send dumps; it is never reset between
  /// sessions.
  /// </summary>
  private static int sentCounter = 0;

      private static ushort DoPost()
      {
          sentCounter++;
          ushort err;
          uint newKey;
          String connectURI = "";
          String contentType = "";

          // connectURI and contenttype are read fresh from the session key for every message. The
          // returned code is that of the contenttype read. A failed open leaves both strings
          // empty, so WebRequest.Create throws and the catch reports CONNECTION_ERROR_SENDING.
          err = u.OpenSessionKey(fSessionH, out newKey, 0);
          if (err == LOCERR_OK)
          {
              // KeyChain tracks open handles; a handle is removed from it only when CloseKey
              // reports success.
              KeyChain.AddKeyToChain((int)newKey, new SyncKey("session key - from OpenSessionKey"));
              err = GetStr(newKey, "connectURI", out connectURI);
              err = GetStr(newKey, "contenttype", out contentType);
              ushort err2 = u.CloseKey(newKey);
              if (err2 == 0)
              {
                  KeyChain.RemoveKeyFromChain((int)newKey);
              }
          }
          if (fWriteLog) WriteMsg("snd", sentCounter);
          // A failed post is logged and returns CONNECTION_ERROR_SENDING; otherwise the return
          // value comes from the key reads.
          try
          {
              // Without Expect: 100-continue, the body follows the headers at once instead of
              // waiting for a server reply.
              System.Net.ServicePointManager.Expect100Continue = false;
              // Only the first fSyncSize bytes of the shared buffer, filled by ReadSyncMLBuffer in
              // the SENDDATA step, form the body.
              uint lnSize = uiapp.fSyncSize; // post that many bytes
              request = (System.Net.HttpWebRequest)WebRequest.Create(connectURI);
              request.Method = "POST";
              request.ContentType = contentType;
              request.KeepAlive = true;
              request.Timeout = CONST_SESSION_TIMEOUT_PERIOD;
              request.ReadWriteTimeout = CONST_SESSION_TIMEOUT_PERIOD;

              // A proxy is used only when ProxyServer has non-blank text. Its address is built as
              // server:port, local addresses bypass it, and the proxy user and password are passed
              // as its credentials.
              if (Settings.ProxyServer.Trim() != "")
              {
                  request.Proxy = new WebProxy(Settings.ProxyServer + ":" + Settings.ProxyPort, true);
                  request.Proxy.Credentials = new NetworkCredential(Settings.ProxyUser, Settings.ProxyPassword);
              }
              // now direct write buffer as post body
              using (Stream requestStream = request.GetRequestStream())
              {
                  requestStream.Write(fSyncBuffer, 0, (int)lnSize);
              }
          }
          catch (System.IO.IOException e)
          {
              DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "IOException triggered: " + e.ToString());
              err = CONNECTION_ERROR_SENDING;
          }
          catch (System.Exception e)
          {
              DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "General exception triggered: " + e.ToString());
              err = CONNECTION_ERROR_SENDING;
          }
          return err;
      }

    // ---------------

  private static int getCounter = 0;

      private static ushort GetPostResponse()
      {
          HttpWebResponse response = null;
          DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, " ---------------- Getting a POST response -------------------");
          try
          {
              getCounter++;
              // The buffer is replaced and fSyncSize zeroed before reading, so WriteSyncMLBuffer
              // gets only the bytes of this response.
              fSyncSize = 0;
              fSyncBuffer = new byte[cSyncBufferSize];

              uint readCounter;
              try
              {
                  // GetResponse completes the request DoPost wrote and waits for the reply. Any
                  // failure here, including a timeout, returns LOCERR_TRANSPFAIL, which
                  // DoSyncSession passes on in commandStep.
                  response = (HttpWebResponse)request.GetResponse();
              }
              catch
              {
                  return syerror.LOCERR_TRANSPFAIL;
              }
              Stream receiveStream = response.GetResponseStream();
              int i = 0;
              int readSize;
              // Reads until Read returns 0, with readSize shrinking as the buffer fills: after
              // 30000 bytes the next call may read at most 10000. Once all 40000 bytes are used,
              // readSize is 0, Read returns 0 and the loop stops, so at most cSyncBufferSize bytes
              // are kept.
              do
              {
                  readSize = fSyncBuffer.Length - i;
                  readCounter = (uint)receiveStream.Read(fSyncBuffer, i, readSize);
                  if (readCounter == 0) break;
                  i = i + (int)readCounter;
              } while (true);
              // for responses of less than 1000 bytes, display status message (in the case of Filemaker Pro takes a few minutes to sync)
              if (i < 1000) ShowSyncStatus("Server is processing your information...this might take a minute or two");
              receiveStream.Close();
              fSyncSize = (uint)i;
              if (dbg)
              {
                  Console.WriteLine("");
                  Console.WriteLine("POST <= " + fSyncSize);
              }
              // Dumped after fSyncSize is set, so the file holds exactly the received bytes.
              if (fWriteLog) WriteMsg("rcv", getCounter);
              return 0; // no error
          }
          catch (System.Exception e) // Exception or web-exception
          {
              DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "Something happened: " + e.ToString());
              // Closing the response closes its stream too and frees the connection.
              if (response != null) response.Close();
              return syerror.LOCERR_UNDEFINED;
          }
      }

    // ---------------

    /// <summary>
    /// Gets the session id of the current session.   
    /// </summary>
    /// <returns>The string session ID</returns>
    private static string SessionID()
    {
      ushort err;
      uint newKey;
      String aText="";
      
      // A failed open returns the empty string, and dump file names then carry no id.
      err = u.OpenSessionKey(fSessionH,out newKey);
      if (err==LOCERR_OK) 
      {
        KeyChain.AddKeyToChain((int)newKey, new SyncKey("in method SessionID"));
        GetStr(newKey,"localSessionID",out aText);
        if (u.CloseKey(newKey) == 0)
        {
            KeyChain.RemoveKeyFromChain((int)newKey);
        }
      } 
      return aText ;
    } // SessionID

  //------------

    /// <summary>
    /// Runs the Sync Session.
    /// </summary>
    /// <param name="commandStep">The command step. Errors, when they occur, are returned in this parameter.</param>
      /// <returns>Any errors occurred during the sync. 0 for no error occurrance.</returns>
    public static ushort DoSyncSession(out int commandStep)
    { // returns 0=ok, nonzero means error doing session
      // -1 means nothing has been reported yet. After the loop, any value of 0 or below is
      // replaced by the last step command.
      commandStep = -1;
      ushort opRetCode = LOCERR_OK;
      sysync_csharp.TEngineProgressInfo progressInfo = new sysync_csharp.TEngineProgressInfo();
      ushort err;
      ushort innerErr = 0;
      short stepCmd = 0;
      uint newKey;
      

      stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_CLIENTSTART; // first step starts the client session
      fCnt = 1;

      // The session handle is stored in fSessionH for DoPost and SessionID and is closed at the
      // end of this method once it was opened.
      err = u.OpenSession(out fSessionH,0,"mySyncSession");

      UpdateProgressBar(10);
      if (err!=LOCERR_OK)
      {
        // error, couldn't open session!
        commandStep = -1;
        return err;
      }

      // get the session ID
      fSessionID = SessionID();

      // Each pass sends stepCmd to the engine, which replaces it with what it wants next. The
      // switch answers that and sets the command for the following pass. The loop ends on DONE or
      // ERROR.
      do 
      {
          // A cancel request is turned into one ABORT step for the engine, and the flag is reset
          // so the abort is sent only once. If the mail client was closed, the caller gets the
          // retry-session code instead. A pause request becomes one SUSPEND step the same way.
          if (cancellationPending)
          {
              stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_ABORT;

              if (!outlookClosed)
              {
                  commandStep = stepCmd;
              }
              else
              {
                  commandStep = (int)ERRORS.SCAL_DATAIMPACT_RETRYSESSION;
                  outlookClosed = false;
              }
              cancellationPending = false;
          }
          else if (suspendPending)
          {
              stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_SUSPEND;
              commandStep = stepCmd;
              syncWasPaused = true;
              suspendPending = false;
          }

          // execute the session step
          err = u.SessionStep(fSessionH, ref stepCmd, ref progressInfo);
          // LOCERR_WRONGUSAGE from SessionStep is taken as the end of the session, not as an
          // error.
          if (err == syerror.LOCERR_WRONGUSAGE)
          {
              stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_DONE;
              err = 0;
          }
          if (err == syerror.DB_NoContent)
          {
              Console.WriteLine("GOT HERE");
          }
          // progressInformation exposes the last step's progress info to other code while the
          // session runs.
          progressInformation = progressInfo;
          string evType = ((sysync_csharp.TProgressEventEnum)progressInfo.eventtype).ToString();
          WriteLog("err="+err+" stepCmd="+stepCmd+" eventType="+progressInfo.eventtype+" eventTypeDesc="+evType);
                
          // Any remaining error code forces STEPCMD_ERROR, which the switch ignores and the loop
          // condition ends on.
          if (err != 0) stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_ERROR;

          switch (stepCmd)
          {
              // OK, PROGRESS and RESTART are all answered with STEP, so the engine just continues.
              case (short)sysync_csharp.TEngine_StepCmd.STEPCMD_OK:
                  stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_STEP;
                  break;
              case (short)sysync_csharp.TEngine_StepCmd.STEPCMD_PROGRESS:
                  switch (progressInfo.eventtype)
              {
                      case (short)sysync_csharp.TProgressEventEnum.PEV_PREPARING:
                          switch (progressInfo.extra1)
                          {
                              case 0: ShowSyncStatus("Preparing for two-way sync..."); break;
                              case 1: ShowSyncStatus("Preparing for sync..."); break;
                              case 2: ShowSyncStatus("Preparing for first time sync..."); break;
                          }    
                          break;
                      case (short)sysync_csharp.TProgressEventEnum.PEV_DBAPCOUNT:
                          WriteLog("Checking contacts: " + progressInfo.extra1.ToString() + "/" + progressInfo.extra2.ToString() + "");
                          ShowSyncStatus("Checking: " + progressInfo.extra1.ToString() + "/" + progressInfo.extra2.ToString() + "");
                          // Each counted phase fills a third of the bar: checking 0 to 33, sending
                          // 30 to 63, receiving 60 to 93. An extra2 of 0 skips the update, since
                          // CalculatePercentage divides by it.
                          if (progressInfo.extra2 != 0) UpdateProgressBar(CalculatePercentage(progressInfo.extra1, progressInfo.extra2, 1));   // calculate chunk
                          break;
                      case (short)sysync_csharp.TProgressEventEnum.PEV_RECEIVING:
                          WriteLog("Receiving: " + progressInfo.extra1.ToString() + "/" + progressInfo.extra2.ToString() + "");
                          ShowSyncStatus("Receiving: " + progressInfo.extra1.ToString() + "/" + progressInfo.extra2.ToString() + "");
                          if (progressInfo.extra2 != 0) UpdateProgressBar(CalculatePercentage(progressInfo.extra1, progressInfo.extra2, 3));
                          break;
                      case (short)sysync_csharp.TProgressEventEnum.PEV_SENDING:
                          WriteLog("Sending: " + progressInfo.extra1.ToString() + "/" + progressInfo.extra2.ToString() + "");
                          ShowSyncStatus("Sending: " + progressInfo.extra1.ToString() + "/" + progressInfo.extra2.ToString() + "");
                          if (progressInfo.extra2 != 0) UpdateProgressBar(CalculatePercentage(progressInfo.extra1, progressInfo.extra2, 2));   // calculate chunk
                          break;
                      case (short)sysync_csharp.TProgressEventEnum.PEV_DELETING:
                          WriteLog("Deleting: " + progressInfo.extra1.ToString() + "/" + progressInfo.extra2.ToString() + "");
                          ShowSyncStatus("Deleting: " + progressInfo.extra1.ToString() + "/" + progressInfo.extra2.ToString() + "");
                          break;
                      case (short)sysync_csharp.TProgressEventEnum.PEV_CHANGETOTALS: // Outlook specific
                          WriteLog("Added: " + progressInfo.extra1.ToString() + ", Updated: " + progressInfo.extra2.ToString() + ", Deleted: " + progressInfo.extra3.ToString());
                          ShowSyncStatus2("Added: " + progressInfo.extra1.ToString() + ", Updated: " + progressInfo.extra2.ToString() + ", Deleted: " + progressInfo.extra3.ToString());
                          break;
                      case (short)sysync_csharp.TProgressEventEnum.PEV_DISPLAY100: // Not Outlook specific
                          string display;
                          // The session key is opened on each PEV_DISPLAY100 event only to read
                          // and log displayalert; a failed open leaves err nonzero until the next
                          // SessionStep overwrites it.
                          err = u.OpenSessionKey(fSessionH, out newKey, 0);
                          if (err == LOCERR_OK)
                          {
                              KeyChain.AddKeyToChain((int)newKey, new SyncKey("open session key - in case engine_defs.PEV_DISPLAY100"));
                              WriteLog("PEV_DISPLAY100 ---> Extra1: " + progressInfo.extra1.ToString() + "; Extra 2: " + progressInfo.extra2.ToString() + "; Extra 3: " + progressInfo.extra3.ToString() + "");

                              uiapp.GetStr(newKey, "displayalert", out display);
                              WriteLog("display='" + display + "'");
                              if (u.CloseKey(newKey) == LOCERR_OK)
                              {
                                  KeyChain.RemoveKeyFromChain((int)newKey);
                              }
                          }
                          break;
                      case (short)sysync_csharp.TProgressEventEnum.PEV_SYNCEND:
                          // Only the first nonzero extra1 of a PEV_SYNCEND event is kept in
                          // innerErr; it becomes the result when the session itself ended without
                          // error.
                          if (progressInfo.extra1 != 0)
                          { // show error
                              WriteLog("PEV_SYNCEND ---> Extra1: " + progressInfo.extra1.ToString() + "; Extra 2: " + progressInfo.extra2.ToString() + "; Extra 3: " + progressInfo.extra3.ToString() + "");
                              WriteLog("targetID=" + progressInfo.targetID + " err=" + progressInfo.extra1 + "");
                              if (innerErr == LOCERR_OK) innerErr = (ushort)progressInfo.extra1;
                          }
                          break;
                      default:
                          WriteLog("DEFAULT ---> Extra1: " + progressInfo.extra1.ToString() + "; Extra 2: " + progressInfo.extra2.ToString() + "; Extra 3: " + progressInfo.extra3.ToString() + "");
                          Console.Write(".");
                          break;
              }
                        stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_STEP;
                  break;
              case (short)sysync_csharp.TEngine_StepCmd.STEPCMD_RESTART:
                  stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_STEP;
                  break;
              // ReadSyncMLBuffer copies the engine's outgoing message into fSyncBuffer and sets
              // fSyncSize, which DoPost then posts. On failure, TRANSPFAIL is sent to the engine
              // on the next pass and opRetCode records a send failure.
              case (short)sysync_csharp.TEngine_StepCmd.STEPCMD_SENDDATA:
                  // Get the bytes to send:
                  err = u.ReadSyncMLBuffer(fSessionH, fSyncBuffer, out fSyncSize);
                  // post the buffer
                  if (err == 0) err = DoPost();
                  // set new command
                  if (err != 0)
                  {
                      stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_TRANSPFAIL;
                      opRetCode = uiapp.CONNECTION_ERROR_SENDING;
                  }
                  else
                  {
                      stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_SENTDATA;
                  }
                  break;
              // GetPostResponse fills fSyncBuffer with the reply, WriteSyncMLBuffer hands those
              // fSyncSize bytes to the engine, and GOTDATA then tells it the data is in place.
              case (short)sysync_csharp.TEngine_StepCmd.STEPCMD_NEEDDATA:
                      // get the response
                      err = GetPostResponse();
                      // if no error, give back response to engine
                      if (err == 0) err = u.WriteSyncMLBuffer(fSessionH, fSyncBuffer, fSyncSize);
                      // set new command
                      if (err != 0)
                      {
                          // Any failure ends the session as a failed receive. 20043 also sets
                          // commandStep so the caller can tell it apart from other errors.
                          stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_TRANSPFAIL;
                          if (err == syerror.LOCERR_TRANSPFAIL)
                          {
                              commandStep = syerror.LOCERR_TRANSPFAIL;
                          }
                          opRetCode = uiapp.CONNECTION_ERROR_RECEIVING;
                      }
                      else
                      {
                          stepCmd = (short)sysync_csharp.TEngine_StepCmd.STEPCMD_GOTDATA;
                      }
                  break;
              case (short)sysync_csharp.TEngine_StepCmd.STEPCMD_ERROR:
                  // don't care here
                  break;
          } // switch
      } while (stepCmd != (short)sysync_csharp.TEngine_StepCmd.STEPCMD_DONE && stepCmd != (short)sysync_csharp.TEngine_StepCmd.STEPCMD_ERROR);

      // A cancel leaves commandStep at the ABORT command value; a normal run leaves -1, which
      // becomes DONE or ERROR, the only values that end the loop.
      if (commandStep <= 0) commandStep = stepCmd;

      // this happens in case an error happened in SessionStep function
      if (err == LOCERR_OK)
      {
        err = innerErr;      
      }
      else
      {
        // err is the code left by the last pass. On an error, opRetCode (1 for sending, 2 for
        // receiving) replaces it unless it is LOCERR_TRANSPFAIL.
        if (err != syerror.LOCERR_TRANSPFAIL && opRetCode!=0) err = opRetCode;
      }

        WriteLog("");
        WriteLog("sync done: err=" + err + " cmd=" + stepCmd + "");
        DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "----- closing session ----");
      // Reached on every path past a successful OpenSession, after the result is fixed.
      u.CloseSession(fSessionH);
        DBLogger.WriteLog(MethodBase.GetCurrentMethod().Name, "----- session closed----");

      return err;
    } // doSyncSession
    
    // ----------------
    private static void WriteMsg(string direction, int fileNumber)
    {
        String msgFile;
        // Session id abc, fCnt 1, direction rcv and number 4 give msglog_sabc_1rcv_4.xml in the
        // application folder when fUseXML is set. Only the first fSyncSize bytes are written, and
        // File.WriteAllBytes replaces any file of the same name.
        msgFile = System.AppDomain.CurrentDomain.BaseDirectory + "msglog_s" + fSessionID + "_" + fCnt + direction + "_" + fileNumber.ToString();
        if (fUseXML)
        {
            msgFile = msgFile + ".xml";
        }
        else
        {
            msgFile = msgFile + ".sml";
        }

        Byte[] msgbytes = new byte[fSyncSize];
        Array.Copy(fSyncBuffer, msgbytes, fSyncSize);
        File.WriteAllBytes(msgFile, msgbytes);
    } //writeMsg


    // ----------------
    /// <summary>
    /// Writes a log message via the UI form.
    /// </summary>
    /// <param name="log"></param>
    private static void WriteLog(string log)
    {
        // Application.DoEvents processes queued window messages, so the form repaints and its
        // handlers can run in the middle of a sync step.
        QuarazoSyncClient.Instance.WriteLog(log);
        Application.DoEvents();
    } //writeLog

    // ----------------
    /// <summary>
    /// Sets the Sync Status message via the UI form.
    /// </summary>
    /// <param name="status"></param>
    private static void ShowSyncStatus(string status)
    {
        // Pumps messages like WriteLog so the status text appears during the blocking loop.
        QuarazoSyncClient.Instance.ShowSyncStatus(status);
        Application.DoEvents();
    } //showSyncStatus

    /// <summary>
    /// Sets the Sync Status message via the UI form.
    /// </summary>
    /// <param name="status"></param>
    private static void ShowSyncStatus2(string status)
    {
        // Goes to the form's second status line, which DoSyncSession uses for the added, updated
        // and deleted totals.
        QuarazoSyncClient.Instance.ShowSyncStatus2(status);
        Application.DoEvents();
    }

    /// <summary>
    /// Sets the progress bar.
    /// </summary>
    /// <param name="toPercentage"></param>
    private static void UpdateProgressBar(int toPercentage)
    {
        // Values come from Open_Engine's fixed stages and from CalculatePercentage during the
        // session.
        QuarazoSyncClient.Instance.UpdateProgressBar(toPercentage);
        Application.DoEvents();
    } //updateProgressBar

    #region Progress calculation
    /// <summary>
    /// chunk is the processed share scaled to a third of the bar, then shifted by 0, 30 or 60 for
    /// stage 1, 2 or 3; any other stage returns 0. For 50 of 100 in stage 2, chunk is 5000 / 300 =
    /// 16, giving 46. When the sum passes 100, only the offset is returned: 200 of 100 in stage 3
    /// gives 60 + 66 = 126, so 60.
    /// </summary>
    private static int CalculatePercentage(int numberOfProcessedChanges, int fromTotal, int stageOfSyncing)
    {
        int percentToShow = 0;

        int chunk = (100 * numberOfProcessedChanges) / (3 * fromTotal);

        switch (stageOfSyncing)
        {
            case 1: // first pass
                percentToShow = chunk;
                break;
            case 2: // second pass
                percentToShow = 30 + chunk;
                break;
            case 3: // third path
                percentToShow = 60 + chunk;
                break;
        }

        if (percentToShow > 100) // should never happen but just in case
            return percentToShow - chunk;
        else
            return percentToShow;
    }
    #endregion

    } // uiapp

}
