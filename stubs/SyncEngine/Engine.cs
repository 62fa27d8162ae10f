// Stand-in for the native SyncML client engine "sysync_client_engine.dll" (a whole engine with a C
// function table). The real engine cannot be had here, so this plain managed stand-in, reached
// through the shim libsysync_client_engine.so (shim.c), fills the function pointers of
// SDK_Interface_Struct that uiapp_calls uses, keeps the settings keys the client reads and writes,
// creates the DB plugin named in the engine configuration and runs the sync sessions (Session.cs)
// against the sync server stand-in (stubs/SyncServer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using sysync_csharp;

namespace SyncEngine
{
    /// <summary>
    /// The engine of one connection: its settings keys and sessions by handle (small nonzero
    /// numbers) and its DB plugin. ConnectEngineS and DisconnectEngine of the shim call Connect and
    /// Disconnect.
    /// </summary>
    public static class Engine
    {
        private const string Version = "1.0.0.0";

        // The delegates behind the function pointers, held here so that they stay alive.
        private static readonly InitEngineXML_Func initEngineXML = InitEngineXML;
        private static readonly InitEngineFile_Func initEngineFile = InitEngineFile;
        private static readonly OpenSession_Func openSession = OpenSession;
        private static readonly OpenSessionKey_Func openSessionKey = OpenSessionKey;
        private static readonly SessionStep_Func sessionStep = SessionStep;
        private static readonly ReadSyncMLBuffer_Func readSyncMLBuffer = ReadSyncMLBuffer;
        private static readonly WriteSyncMLBuffer_Func writeSyncMLBuffer = WriteSyncMLBuffer;
        private static readonly CloseSession_Func closeSession = CloseSession;
        private static readonly OpenKeyByPath_Func openKeyByPath = OpenKeyByPath;
        private static readonly OpenSubkey_Func openSubkey = OpenSubkey;
        private static readonly SetTextMode_Func setTextMode = SetTextMode;
        private static readonly CloseKey_Func closeKey = CloseKey;
        private static readonly GetValue_Func getValue = GetValue;
        private static readonly SetValue_Func setValue = SetValue;

        private static Key root;
        private static readonly Dictionary<uint, Key> keys = new Dictionary<uint, Key>();
        private static readonly Dictionary<uint, Session> sessions = new Dictionary<uint, Session>();
        private static uint lastHandle;
        private static dbapi_csharp plugin;
        private static uint moduleContext;
        private static string datastore;

        public static ushort Connect(IntPtr aCB, ushort aCallbackVersion, out uint aEngVersion, uint aPrgVersion, ushort aDebugFlags)
        {
            SDK_Interface_Struct cb = (SDK_Interface_Struct)Marshal.PtrToStructure(aCB, typeof(SDK_Interface_Struct));
            cb.InitEngineXML = Marshal.GetFunctionPointerForDelegate(initEngineXML);
            cb.InitEngineFile = Marshal.GetFunctionPointerForDelegate(initEngineFile);
            cb.OpenSession = Marshal.GetFunctionPointerForDelegate(openSession);
            cb.OpenSessionKey = Marshal.GetFunctionPointerForDelegate(openSessionKey);
            cb.SessionStep = Marshal.GetFunctionPointerForDelegate(sessionStep);
            cb.ReadSyncMLBuffer = Marshal.GetFunctionPointerForDelegate(readSyncMLBuffer);
            cb.WriteSyncMLBuffer = Marshal.GetFunctionPointerForDelegate(writeSyncMLBuffer);
            cb.CloseSession = Marshal.GetFunctionPointerForDelegate(closeSession);
            cb.OpenKeyByPath = Marshal.GetFunctionPointerForDelegate(openKeyByPath);
            cb.OpenSubkey = Marshal.GetFunctionPointerForDelegate(openSubkey);
            cb.SetTextMode = Marshal.GetFunctionPointerForDelegate(setTextMode);
            cb.CloseKey = Marshal.GetFunctionPointerForDelegate(closeKey);
            cb.GetValue = Marshal.GetFunctionPointerForDelegate(getValue);
            cb.SetValue = Marshal.GetFunctionPointerForDelegate(setValue);
            Marshal.StructureToPtr(cb, aCB, false);
            aEngVersion = 0x01000000;

            // Settings live only in memory and start afresh at each Connect, whereas the real
            // engine keeps its profiles and targets in its settings files between runs.
            keys.Clear();
            sessions.Clear();
            root = new Key("");
            root.Add("engineinfo").Values["version"] = Version;
            root.Add("licensing");
            root.Add("configvars").Values["appdata_path"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Quarazo";
            root.Add("profiles", NewProfile).Values["settingsstatus"] = 0L;
            return 0;
        }

        public static ushort Disconnect(IntPtr aCB)
        {
            ushort err = plugin == null ? syerror.LOCERR_OK : plugin.Module_DeleteContext(moduleContext);
            plugin = null;
            return err;
        }

        /// <summary>
        /// A profile as KEYVAL_ID_NEW_DEFAULT makes it under /profiles, with its three targets.
        /// </summary>
        private static Key NewProfile(string name)
        {
            Key profile = new Key(name);
            Key targets = profile.Add("targets");
            // Every new profile gets the same three targets in this stub, whereas the real engine
            // makes a profile's targets from the datastores of its configuration.
            for (int id = 1001; id <= 1003; id++)
                targets.Add(id.ToString());
            return profile;
        }

        #region configuration and plugin
        private static ushort InitEngineFile(ref SDK_Interface_Struct aCB, string aConfigFilePath)
        {
            if (string.IsNullOrEmpty(aConfigFilePath) || !File.Exists(aConfigFilePath))
                return syerror.LOCERR_NOCFGFILE;
            return InitEngineXML(ref aCB, File.ReadAllText(aConfigFilePath));
        }

        /// <summary>
        /// Reads the datastore of the configuration
        /// (&lt;sysync_config&gt;&lt;client&gt;&lt;datastore name="..."&gt;&lt;plugin_module&gt;ProgId...),
        /// creates its DB plugin and opens the plugin's module context; the plugin's error is the
        /// answer.
        /// </summary>
        private static ushort InitEngineXML(ref SDK_Interface_Struct aCB, string aConfigXML)
        {
            XElement config;
            try
            {
                // Only the first datastore of the configuration is used in this stub; the real
                // engine sets up each datastore its configuration holds.
                config = XElement.Parse(aConfigXML).Descendants("datastore").FirstOrDefault();
            }
            catch (XmlException)
            {
                return syerror.LOCERR_CFGPARSE;
            }
            string progId = (string)config?.Element("plugin_module");
            if (string.IsNullOrEmpty(progId))
                return syerror.LOCERR_NOCFG;
            Type type = FindPlugin(progId);
            if (type == null)
                return syerror.LOCERR_CLASSNOTREG;
            datastore = (string)config.Attribute("name");
            plugin = (dbapi_csharp)Activator.CreateInstance(type);
            ushort err;
            try
            {
                err = plugin.Module_CreateContext(out moduleContext, progId, "", datastore, ref aCB);
            }
            catch (Exception)
            {
                err = syerror.LOCERR_EXCEPTION;
            }
            if (err != 0)
                plugin = null;
            return err;
        }

        /// <summary>
        /// The class with the given ProgId among the assemblies beside this one, those already
        /// loaded first.
        /// </summary>
        private static Type FindPlugin(string progId)
        {
            string folder = Path.GetDirectoryName(new Uri(typeof(Engine).Assembly.CodeBase).LocalPath);
            IEnumerable<Assembly> assemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.GlobalAssemblyCache && !a.IsDynamic)
                .Concat(Directory.GetFiles(folder, "*.dll").Concat(Directory.GetFiles(folder, "*.exe")).Select(LoadAssembly));
            foreach (Assembly assembly in assemblies)
            {
                try
                {
                    Type type = assembly?.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
                    if (type != null)
                        return type;
                }
                catch (Exception)
                {
                    // an assembly whose types can't all be loaded holds no plugin
                }
            }
            return null;
        }

        private static Assembly LoadAssembly(string path)
        {
            try
            {
                return Assembly.LoadFrom(path);
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        #region sessions
        private static ushort OpenSession(ref SDK_Interface_Struct aCB, out uint aSessionH, uint aSelector, string aSessionName)
        {
            aSessionH = 0;
            Key profile = root.Find("profiles").Subkeys.FirstOrDefault();
            if (plugin == null || profile == null)
                return syerror.LOCERR_NOCFG;
            uint sContext;
            try
            {
                ushort err = plugin.Session_CreateContext(out sContext, aSessionName, ref aCB);
                if (err != 0)
                    return err;
            }
            catch (Exception)
            {
                return syerror.LOCERR_EXCEPTION;
            }
            aSessionH = ++lastHandle;
            sessions[aSessionH] = new Session(plugin, sContext, datastore, aCB, profile);
            return 0;
        }

        private static ushort OpenSessionKey(ref SDK_Interface_Struct aCB, uint aSessionH, out uint aKeyH, short aMode)
        {
            Session session;
            aKeyH = 0;
            return sessions.TryGetValue(aSessionH, out session) ? OpenKey(session.Key, out aKeyH) : syerror.LOCERR_BADHANDLE;
        }

        private static ushort SessionStep(ref SDK_Interface_Struct aCB, uint aSessionH, ref short aStepCmd, ref TEngineProgressInfo aInfo)
        {
            Session session;
            return sessions.TryGetValue(aSessionH, out session) ? session.Step(ref aStepCmd, ref aInfo) : syerror.LOCERR_BADHANDLE;
        }

        private static ushort ReadSyncMLBuffer(ref SDK_Interface_Struct aCB, uint aSessionH, byte[] aBuffer, uint aBufSize, out uint aValSize)
        {
            Session session;
            aValSize = 0;
            return sessions.TryGetValue(aSessionH, out session) ? session.Read(aBuffer, aBufSize, out aValSize) : syerror.LOCERR_BADHANDLE;
        }

        private static ushort WriteSyncMLBuffer(ref SDK_Interface_Struct aCB, uint aSessionH, byte[] aBuffer, uint aValSize)
        {
            Session session;
            return sessions.TryGetValue(aSessionH, out session) ? session.Write(aBuffer, aValSize) : syerror.LOCERR_BADHANDLE;
        }

        private static ushort CloseSession(ref SDK_Interface_Struct aCB, uint aSessionH)
        {
            Session session;
            if (!sessions.TryGetValue(aSessionH, out session))
                return syerror.LOCERR_BADHANDLE;
            sessions.Remove(aSessionH);
            return session.Close();
        }
        #endregion

        #region settings keys
        private static ushort OpenKey(Key key, out uint aKeyH)
        {
            aKeyH = 0;
            if (key == null)
                return syerror.DB_NotFound;
            aKeyH = ++lastHandle;
            keys[aKeyH] = key;
            return 0;
        }

        private static Key KeyOf(uint aKeyH)
        {
            Key key;
            return keys.TryGetValue(aKeyH, out key) ? key : null;
        }

        /// <summary>
        /// A path starting with "/" (or parent 0) starts at the root, any other at the parent key.
        /// </summary>
        private static ushort OpenKeyByPath(ref SDK_Interface_Struct aCB, out uint aKeyH, uint aParentKeyH, string aPath, short aMode)
        {
            Key key = aParentKeyH == 0 || aPath.StartsWith("/") ? root : KeyOf(aParentKeyH);
            foreach (string name in aPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                key = key?.Find(name);
            return OpenKey(key, out aKeyH);
        }

        /// <summary>
        /// KEYVAL_ID_FIRST opens the first subkey (204 when there is none), KEYVAL_ID_NEW_DEFAULT
        /// makes a new one where the key can, any other ID opens the subkey of that number.
        /// </summary>
        private static ushort OpenSubkey(ref SDK_Interface_Struct aCB, out uint aKeyH, uint aParentKeyH, int aID, short aMode)
        {
            aKeyH = 0;
            Key parent = KeyOf(aParentKeyH);
            if (parent == null)
                return syerror.LOCERR_BADHANDLE;
            if (aID == engine_defs.KEYVAL_ID_FIRST)
                return parent.Subkeys.Count == 0 ? syerror.DB_NoContent : OpenKey(parent.Subkeys[0], out aKeyH);
            if (aID == engine_defs.KEYVAL_ID_NEW_DEFAULT && parent.Create != null)
                return OpenKey(parent.Add(parent.Create((parent.Subkeys.Count + 1).ToString())), out aKeyH);
            return OpenKey(parent.Find(aID.ToString()), out aKeyH);
        }

        private static ushort SetTextMode(ref SDK_Interface_Struct aCB, uint aKeyH, short aCharSet, short aLineEndMode, bool aBigEndian)
        {
            // The character set, line-end mode and byte order are ignored in this stub, where text
            // values stay UTF-8; the real engine converts text values to the mode set here.
            return KeyOf(aKeyH) == null ? syerror.LOCERR_BADHANDLE : syerror.LOCERR_OK;
        }

        private static ushort CloseKey(ref SDK_Interface_Struct aCB, uint aKeyH)
        {
            return keys.Remove(aKeyH) ? syerror.LOCERR_OK : syerror.LOCERR_BADHANDLE;
        }

        /// <summary>
        /// Types 1 to 4 give a little-endian integer of 1, 2, 4 or 8 bytes, type 20 UTF-8 text
        /// without terminator. A zero-length buffer only gets the size, a short one 20040.
        /// </summary>
        private static ushort GetValue(ref SDK_Interface_Struct aCB, uint aKeyH, string aValName, short aValType, byte[] aBuffer, uint aBufSize, out uint aValSize)
        {
            aValSize = 0;
            Key key = KeyOf(aKeyH);
            object value;
            long number;
            if (key == null)
                return syerror.LOCERR_BADHANDLE;
            if (!key.Values.TryGetValue(aValName, out value))
                return syerror.DB_NotFound;
            byte[] bytes;
            if (aValType == engine_defs.VALTYPE_TEXT)
                bytes = Encoding.UTF8.GetBytes(Convert.ToString(value));
            else if (aValType >= engine_defs.VALTYPE_INT8 && aValType <= engine_defs.VALTYPE_INT64 && long.TryParse(Convert.ToString(value), out number))
                bytes = BitConverter.GetBytes(number).Take(1 << (aValType - 1)).ToArray();
            else
                return syerror.LOCERR_BADPARAM;
            aValSize = (uint)bytes.Length;
            if (aBufSize == 0)
                return syerror.LOCERR_OK;
            if (aBufSize < bytes.Length)
                return syerror.LOCERR_TRUNCATED;
            Array.Copy(bytes, aBuffer, bytes.Length);
            return syerror.LOCERR_OK;
        }

        private static ushort SetValue(ref SDK_Interface_Struct aCB, uint aKeyH, string aValName, short aValType, byte[] aBuffer, uint aValSize)
        {
            Key key = KeyOf(aKeyH);
            if (key == null)
                return syerror.LOCERR_BADHANDLE;
            if (aValType == engine_defs.VALTYPE_TEXT)
                key.Values[aValName] = Encoding.UTF8.GetString(aBuffer, 0, (int)aValSize);
            else if (aValType >= engine_defs.VALTYPE_INT8 && aValType <= engine_defs.VALTYPE_INT64)
                key.Values[aValName] = aBuffer.Take((int)aValSize).Reverse().Aggregate(0L, (n, b) => n * 256 + b);
            else
                return syerror.LOCERR_BADPARAM;
            return syerror.LOCERR_OK;
        }
        #endregion
    }

    /// <summary>
    /// A settings key: named values (long or string) and named subkeys; Create makes a new subkey
    /// for KEYVAL_ID_NEW_DEFAULT.
    /// </summary>
    internal class Key
    {
        public readonly string Name;
        public readonly Func<string, Key> Create;
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        public readonly List<Key> Subkeys = new List<Key>();

        public Key(string name, Func<string, Key> create = null)
        {
            Name = name;
            Create = create;
        }

        public Key Add(string name, Func<string, Key> create = null)
        {
            return Add(new Key(name, create));
        }

        public Key Add(Key key)
        {
            Subkeys.Add(key);
            return key;
        }

        public Key Find(string name)
        {
            return Subkeys.Find(k => k.Name == name);
        }
    }
}
