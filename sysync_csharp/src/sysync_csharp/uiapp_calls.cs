/*
 * Wraps the engine's C function table for managed callers. Each method reads one function pointer
 * from fCB, turns it into a delegate of the matching type and calls it at once, passing fCB by ref
 * as the first argument. Overloads fill an omitted parent handle or mode with 0. DBCallback also
 * uses Func for the debug pointers, after first screening out zero pointers.
 */
namespace sysync_csharp
{
    using System;
    using System.Runtime.InteropServices;

    // The engine's function types, in the argument order of its C API: the callback struct first,
    // then out handles, parent, names, buffers, sizes and modes. An engine fills the function
    // pointers of SDK_Interface_Struct with delegates of exactly these types.
    public delegate ushort InitEngineXML_Func(ref SDK_Interface_Struct aCB, string aConfigXML);
    public delegate ushort InitEngineFile_Func(ref SDK_Interface_Struct aCB, string aConfigFilePath);
    public delegate ushort OpenSession_Func(ref SDK_Interface_Struct aCB, out uint aSessionH, uint aSelector, string aSessionName);
    public delegate ushort OpenSessionKey_Func(ref SDK_Interface_Struct aCB, uint aSessionH, out uint aKeyH, short aMode);
    /// <summary>
    /// aStepCmd goes by ref in both directions: the caller supplies a step command, and the engine
    /// may overwrite it and fill aInfo before returning.
    /// </summary>
    public delegate ushort SessionStep_Func(ref SDK_Interface_Struct aCB, uint aSessionH, ref short aStepCmd, ref TEngineProgressInfo aInfo);
    /// <summary>
    /// aBufSize gives the buffer's capacity, and aValSize returns how many bytes were actually
    /// filled.
    /// </summary>
    public delegate ushort ReadSyncMLBuffer_Func(ref SDK_Interface_Struct aCB, uint aSessionH, byte[] aBuffer, uint aBufSize, out uint aValSize);
    public delegate ushort WriteSyncMLBuffer_Func(ref SDK_Interface_Struct aCB, uint aSessionH, byte[] aBuffer, uint aValSize);
    public delegate ushort CloseSession_Func(ref SDK_Interface_Struct aCB, uint aSessionH);
    public delegate ushort OpenKeyByPath_Func(ref SDK_Interface_Struct aCB, out uint aKeyH, uint aParentKeyH, string aPath, short aMode);
    public delegate ushort OpenSubkey_Func(ref SDK_Interface_Struct aCB, out uint aKeyH, uint aParentKeyH, int aID, short aMode);
    public delegate ushort SetTextMode_Func(ref SDK_Interface_Struct aCB, uint aKeyH, short aCharSet, short aLineEndMode, bool aBigEndian);
    public delegate ushort CloseKey_Func(ref SDK_Interface_Struct aCB, uint aKeyH);
    public delegate ushort GetValue_Func(ref SDK_Interface_Struct aCB, uint aKeyH, string aValName, short aValType, byte[] aBuffer, uint aBufSize, out uint aValSize);
    public delegate ushort SetValue_Func(ref SDK_Interface_Struct aCB, uint aKeyH, string aValName, short aValType, byte[] aBuffer, uint aValSize);

    // The engine's debug output, called with the struct's callbackRef.
    public delegate void DB_DebugPuts_Func(uint aCallbackRef, string aText);
    public delegate void DB_DebugBlock_Func(uint aCallbackRef, string aTag, string aDesc, string aAttrText);
    public delegate void DB_DebugEndBlock_Func(uint aCallbackRef, string aTag);

    /// <summary>
    /// The calls of a user application into the engine. ConnectEngineS fills fCB, and each call
    /// goes through the function pointer of its name.
    /// </summary>
    public class uiapp_calls
    {
        /// <summary>
        /// This field is passed by ref into every engine call, so the engine reads and may write
        /// the field itself, and any change it makes stays in this object.
        /// </summary>
        public SDK_Interface_Struct fCB;

        /// <summary>
        /// A new delegate is built on every call, and none is cached. GetDelegateForFunctionPointer
        /// throws on a zero pointer, which is why DBCallback checks for zero before calling this.
        /// </summary>
        internal static T Func<T>(IntPtr function) where T : class
        {
            return Marshal.GetDelegateForFunctionPointer(function, typeof(T)) as T;
        }

        public ushort InitEngineXML(string aConfigXML)
        {
            // Every wrapper below has this shape: build the delegate from its pointer field, then
            // invoke it at once with ref fCB.
            return Func<InitEngineXML_Func>(fCB.InitEngineXML)(ref fCB, aConfigXML);
        }

        public ushort InitEngineFile(string aConfigFilePath)
        {
            return Func<InitEngineFile_Func>(fCB.InitEngineFile)(ref fCB, aConfigFilePath);
        }

        public ushort OpenSession(out uint aSessionH, uint aSelector, string aSessionName)
        {
            return Func<OpenSession_Func>(fCB.OpenSession)(ref fCB, out aSessionH, aSelector, aSessionName);
        }

        public ushort OpenSessionKey(uint aSessionH, out uint aKeyH, short aMode)
        {
            return Func<OpenSessionKey_Func>(fCB.OpenSessionKey)(ref fCB, aSessionH, out aKeyH, aMode);
        }

        public ushort OpenSessionKey(uint aSessionH, out uint aKeyH)
        {
            // Mode 0 is filled in when the caller omits it. The OpenKeyByPath and OpenSubkey
            // wrappers likewise pass 0 as the mode and never any other value.
            return OpenSessionKey(aSessionH, out aKeyH, 0);
        }

        public ushort SessionStep(uint aSessionH, ref short aStepCmd, ref TEngineProgressInfo aInfo)
        {
            return Func<SessionStep_Func>(fCB.SessionStep)(ref fCB, aSessionH, ref aStepCmd, ref aInfo);
        }

        public ushort ReadSyncMLBuffer(uint aSessionH, byte[] aBuffer, out uint aValSize)
        {
            // The capacity sent is aBuffer.Length, so the whole array is offered. A null aBuffer
            // throws NullReferenceException here, before the engine is reached.
            return Func<ReadSyncMLBuffer_Func>(fCB.ReadSyncMLBuffer)(ref fCB, aSessionH, aBuffer, (uint)aBuffer.Length, out aValSize);
        }

        public ushort WriteSyncMLBuffer(uint aSessionH, byte[] aBuffer, uint aValSize)
        {
            // The byte count is the caller's aValSize rather than the array length, so only the
            // first aValSize bytes are meant to be sent.
            return Func<WriteSyncMLBuffer_Func>(fCB.WriteSyncMLBuffer)(ref fCB, aSessionH, aBuffer, aValSize);
        }

        public ushort CloseSession(uint aSessionH)
        {
            return Func<CloseSession_Func>(fCB.CloseSession)(ref fCB, aSessionH);
        }

        public ushort OpenKeyByPath(out uint aKeyH, uint aParentKeyH, string aPath)
        {
            return Func<OpenKeyByPath_Func>(fCB.OpenKeyByPath)(ref fCB, out aKeyH, aParentKeyH, aPath, 0);
        }

        public ushort OpenKeyByPath(out uint aKeyH, string aPath)
        {
            // A parent handle of 0 is passed when no parent is given.
            return OpenKeyByPath(out aKeyH, 0, aPath);
        }

        public ushort OpenSubkey(out uint aKeyH, uint aParentKeyH, int aID)
        {
            return Func<OpenSubkey_Func>(fCB.OpenSubkey)(ref fCB, out aKeyH, aParentKeyH, aID, 0);
        }

        public ushort SetTextMode(uint aKeyH, short aCharSet, short aLineEndMode, bool aBigEndian)
        {
            return Func<SetTextMode_Func>(fCB.SetTextMode)(ref fCB, aKeyH, aCharSet, aLineEndMode, aBigEndian);
        }

        public ushort CloseKey(uint aKeyH)
        {
            return Func<CloseKey_Func>(fCB.CloseKey)(ref fCB, aKeyH);
        }

        public ushort GetValue(uint aKeyH, string aValName, short aValType, byte[] aBuffer, out uint aValSize)
        {
            // As with ReadSyncMLBuffer, the capacity is aBuffer.Length and aValSize reports the
            // size of the value.
            return Func<GetValue_Func>(fCB.GetValue)(ref fCB, aKeyH, aValName, aValType, aBuffer, (uint)aBuffer.Length, out aValSize);
        }

        public ushort SetValue(uint aKeyH, string aValName, short aValType, byte[] aBuffer, uint aValSize)
        {
            // The size is given explicitly, as in WriteSyncMLBuffer.
            return Func<SetValue_Func>(fCB.SetValue)(ref fCB, aKeyH, aValName, aValType, aBuffer, aValSize);
        }
    }
}
