/*
 * Declares the plugin side of the engine's database API as calls that each return a ushort status.
 * Module, session and datastore contexts are created and deleted in pairs, and a datastore context
 * has a read phase bracketed by StartDataRead and EndDataRead and a write phase bracketed by
 * StartDataWrite and EndDataWrite.
 */
namespace sysync_csharp
{
    /// <summary>
    /// The calls through which the engine drives its DB plugin in a client sync session.
    /// </summary>
    public interface dbapi_csharp
    {
        /// <summary>
        /// Each context comes back as a uint handle through an out parameter, and each later call
        /// names its context by that handle.
        /// </summary>
        ushort Module_CreateContext(out uint mContext, string moduleName, string subName, string mContextName, ref SDK_Interface_Struct mCB);
        ushort Module_DeleteContext(uint mContext);
        ushort Session_CreateContext(out uint sContext, string sessionName, ref SDK_Interface_Struct sCB);
        ushort Session_DeleteContext(uint sContext);
        ushort CreateContext(out uint aContext, string aContextName, ref SDK_Interface_Struct aCB, string sDevKey, string sUsrKey);
        ushort DeleteContext(uint aContext);
        ushort StartDataRead(uint aContext, string lastToken, string resumeToken);
        ushort ReadNextItem(uint aContext, ref ItemIDType aID, out string aItemData, out uint aStatus, bool aFirst);
        ushort ReadItem(uint aContext, ref ItemIDType aID, out string aItemData);
        /// <summary>
        /// Blobs move in blocks: aFirst marks the first block, aBlkSize is passed by ref next to
        /// the buffer, and aTotSize and aLast come back with each block.
        /// </summary>
        ushort ReadBlob(uint aContext, ref ItemIDType aID, string aBlobID, ref byte[] aBlkPtr, ref uint aBlkSize, out uint aTotSize, bool aFirst, out bool aLast);
        ushort EndDataRead(uint aContext);
        ushort StartDataWrite(uint aContext);
        ushort InsertItem(uint aContext, string aItemData, ref ItemIDType newID);
        ushort UpdateItem(uint aContext, string aItemData, ref ItemIDType aID, ref ItemIDType updID);
        ushort DeleteItem(uint aContext, ref ItemIDType aID);
        ushort WriteBlob(uint aContext, ref ItemIDType aID, string aBlobID, byte[] aBlkPtr, uint aBlkSize, uint aTotSize, bool aFirst, bool aLast);
        ushort EndDataWrite(uint aContext, bool success, out string newToken);
    }
}
