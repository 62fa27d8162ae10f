/*
 * Holds the state each DB plugin context keeps: module, session and datastore contexts each carry
 * their own DBCallback and a uint ID, and sessions and datastores also keep device and user keys.
 * DBCallback builds a delegate from the engine's debug function pointer on every call and skips
 * any pointer left at zero, so debug output needs nothing set up beyond fCB and fName.
 */
namespace sysync_csharp
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A context's link to the engine: its callback struct and its name; the debug text goes to
    /// the engine's debug callbacks when they are set.
    /// </summary>
    public class DBCallback
    {
        public SDK_Interface_Struct fCB;
        public string fName;

        /// <summary>
        /// The zero test comes first because Marshal.GetDelegateForFunctionPointer throws on a null
        /// pointer. A null result lets the methods below skip an unset callback through ?.Invoke.
        /// </summary>
        private static T Func<T>(IntPtr function) where T : class
        {
            return function == IntPtr.Zero ? null : uiapp_calls.Func<T>(function);
        }

        public void DebugDB(string method, string text)
        {
            // The text is built from fName, method and text, e.g. fName "contacts", method
            // "ReadItem" and text "3 items" give "contacts ReadItem: 3 items".
            Func<DB_DebugPuts_Func>(fCB.DB_DebugPuts)?.Invoke(fCB.callbackRef, fName + " " + method + ": " + text);
        }

        public void DebugExotic(string method, string text)
        {
            Func<DB_DebugPuts_Func>(fCB.DB_DebugExotic)?.Invoke(fCB.callbackRef, fName + " " + method + ": " + text);
        }

        public void DebugBlock(string tag, string desc, string attr)
        {
            Func<DB_DebugBlock_Func>(fCB.DB_DebugBlock)?.Invoke(fCB.callbackRef, tag, desc, attr);
        }

        public void DebugEndBlock(string tag)
        {
            Func<DB_DebugEndBlock_Func>(fCB.DB_DebugEndBlock)?.Invoke(fCB.callbackRef, tag);
        }
    }

    public class ModuleContext
    {
        public DBCallback d = new DBCallback();
        public uint fID;
        public string fNonce = "";
        public List<SessionContext> sl = new List<SessionContext>();
        public uint sCnt;
        public List<DStoreContext> dl = new List<DStoreContext>();
        public uint dCnt;
    }

    public class SessionContext
    {
        public DBCallback d = new DBCallback();
        public uint fID;
        public string fCtxName;
        public string fDevKey;
        public string fUsrKey;
    }

    public class DStoreContext
    {
        public DBCallback d = new DBCallback();
        public uint fID;
        public string fCtxName;
        public string fDevKey;
        public string fUsrKey;
        public uint fNthMap;
        public uint fNthItem;
    }
}
