namespace sysync_csharp
{
    using System;
    using System.Security.Permissions;

    // s<->C conversion function pointer type
    internal delegate int TXMLConfigReadFunc(IntPtr aBuffer, uint aMaxSize, ref uint aReadChars, uint aContext);

    // progress event types
    public enum TProgressEventEnum
        : int
    {
        // predefined progress event types
        PEV_ERROR,        // An error has occurred  	       [Targetid=null]  [Extra1=error opt] [Extra2=problem string ID (in SML_XX format)] [Extra3=lineno]
        PEV_MESSAGE,      // A message has to be displayed   [Targetid=msgref/null] [Extra1=msg opt] [Extra2=more msgs]  [Extra3=lineno]
        PEV_ERRCODE,      // An error code has to be decoded [Targetid=null/domain] [Extra1=errorcode] [Extra2=string msgtype] [Extra3=lineno]
        PEV_NOP,          // A NOP progress event		       [Targetid=null]  [Extra1=nop opt] [Extra2=progress ID (!=0 for events generated for specific item)] [Extra3=lineno]
        PEV_WAIT,         // A winwait has occurred          [Targetid=null]  [Extra1=wait opt] [Extra2..3=null]:
        PEV_DEBUG,        // Debug Message has to be written [Extra1=debug opt] [Extra2=maskbit] [Extra3=lineno]
        PEV_SENDSTART,    // Starting to send a message      [Targetid=null/URL]
        PEV_SENDEND,      // Done sending a message
        PEV_RECVSTART,    // Starting to receive a message   [Targetid=null/proxy URL] [Extra1=timeout opt (1 onwards or 255 for infinity)] [Extra2..3=null]
        PEV_RECVEND,      // Done receiving a message
        PEV_SSL_EXPIRED,  // SSL Certificate expired         [Targetid=null]  [Extra1=appverdecision opt (UAP may store decision here: bit 0 = true: certificate is User-independent)] [Extra2..3=null]
        PEV_SSL_NOTRUST,  // SSL Certificate not trusted     [Targetid=null]  [Extra1=appverdecision opt (UAP may store decision here: bit 0 = true: certificate is User-independent)] [Extra2..3=null]
        PEV_CONNCHECK,    // Connection check                [Extra1=appverdecision opt (UAP may store decision here: bit0=YES/~bit0=CANCEL)] [Extra2..3=null]
        PEV_SUSPENDCHECK,  // Check if suspend is appropriate [Extra1=appverdecision opt (UAO may store decision here: bit 0 = true: open new session immediately on reconnect)] [Extra2..3=null]
        PEV_DISPLAY100,	  // Display 100% progress bar	     [Targetid=null]  [Extra1..4=null]
        PEV_SESSIONSTART,	// Session has started (client or server)	[Targetid=null=we are client,sessionidasstring=server] [Extra1..3 unused]
        PEV_SESSIONEND,		// Session has ended (client or server)	    [Targetid=null=we were client,sessionidasstring=server] [Extra1=sessionstatus,Extra2=HTTP status (or 0) ,Extra3=CustomStatus (or 0)]
        PEV_PREPARING,		// preparing sync											(Extra1=whatprepared) 1=inbound 2=outbound
        PEV_DELETING,		// deleting a record										(Extra1=localid) 
        PEV_ALERTED,		// alerted by server										(Extra1=alertcode,Extra2=putflags)
        PEV_SYNCSTART,		// starting the actual sync									(Extra1 = totaltotransfer)
        PEV_ITEMRECEIVED,	// received an item											(Extra1=localID)
        PEV_ITEMSENT,		// sent an item												(Extra1=remoteID)
        PEV_ITEMPROCESSED,	// processed an item										(Extra1=localID,Extra2=remoteID,Extra3 = action)
        PEV_SYNCEND,	    // the actual sync is over									(Extra1..3=?)
        // former DS Status events
        PEV_DSSTATS_L,  // Local DBApi DataStore Stats	    [Extra1=locadds] [Extra2=locupds] [Extra3=locdels]
        PEV_DSSTATS_R,  // Remote DataStore Stats	        [Extra1=remadds] [Extra2=remupds] [Extra3=remdels]
        PEV_DSSTATS_E,  // Error DataStore Stats	        [Extra1=rejects] [Extra2=confls] [Extra3=resumed]
        PEV_DSSTATS_S,  // File Size DataStore Stats	    [Extra1=outgoing] [Extra2=received] [Extra3=total]
        PEV_DSSTATS_C,  // xfer processing.. %d of .. (speed)xx/s records	            [Extra1=now] [Extra2=total] [Extra3=speed]
        PEV_DSSTATS_D,  // Current/Total Statistics of Size PEV_DISPLAY100	  [Extra1=pctcur] [Extra2=pcttot] [Extra3=?]
        PEV_SUSPENDING,  // session is suspending            [Extra1=EngTransResume=&1, EngProgReset=&2...TBD...]
        // events in the range from 128 to 255 are reserved
        PEV_CUSTOM_START = 128,
        // custom events of this client's engine
        PEV_DBAPCOUNT,      // reading the local datastore     [Extra1=items read] [Extra2=items in all]
        PEV_RECEIVING,      // applying the server's changes   [Extra1=items done] [Extra2=items in all]
        PEV_SENDING,        // sending local items             [Extra1=items sent] [Extra2=items in all]
        PEV_CHANGETOTALS,   // local changes made by the sync  [Extra1=added] [Extra2=updated] [Extra3=deleted]
        PEV_CUSTOM_END = 255
    }

    /// <summary>
    /// eventtype is a short while TProgressEventEnum is an int, so enum values need a cast; every
    /// defined value up to 255 fits.
    /// </summary>
    public struct TEngineProgressInfo
    {
        public short eventtype;
        public int targetID;
        public int extra1;
        public int extra2;
        public int extra3;
    }

    /// <summary>
    /// A C# struct lays out its fields sequentially by default, so field order and width make up
    /// the layout shared across the interface. Adding, removing or reordering a field shifts every
    /// later offset. IntPtr fields are 4 or 8 bytes depending on process bitness, while uint and
    /// ushort fields keep a fixed width.
    /// </summary>
    public struct SDK_Interface_Struct
    {
        public ushort callbackVersion;
        public uint callbackRef;
        public ushort debugFlags;
        public IntPtr DB_DebugPuts;
        public uint cContext;
        public uint mContext;
        public uint sContext;
        public IntPtr DB_DebugBlock;
        public IntPtr DB_DebugEndBlock;
        public IntPtr DB_DebugEndThread;
        public uint lCount;
        public IntPtr DB_DebugExotic;
        public ushort allow_DLL_legacy;
        public ushort allow_DLL;
        /// <summary>
        /// Reserved fields hold their place in the layout even when unused; dropping them shifts
        /// every entry below.
        /// </summary>
        public uint reserved1;
        public uint reserved2;
        public uint reserved3;
        public uint reserved4;
        public uint thisCB;
        public uint logCount;
        public uint thisBase;
        public uint jRef;
        public uint gContext;
        public IntPtr SetStringMode;
        public IntPtr InitEngineXML;
        public IntPtr InitEngineFile;
        public IntPtr InitEngineCB;
        public IntPtr OpenSession;
        public IntPtr OpenSessionKey;
        public IntPtr SessionStep;
        public IntPtr GetSyncMLBuffer;
        public IntPtr RetSyncMLBuffer;
        public IntPtr ReadSyncMLBuffer;
        public IntPtr WriteSyncMLBuffer;
        public IntPtr CloseSession;
        public IntPtr OpenKeyByPath;
        public IntPtr OpenSubkey;
        public IntPtr DeleteSubkey;
        public IntPtr GetKeyID;
        public IntPtr SetTextMode;
        public IntPtr SetTimeMode;
        public IntPtr CloseKey;
        public IntPtr GetValue;
        public IntPtr GetValueByID;
        public IntPtr GetValueID;
        public IntPtr SetValue;
        public IntPtr SetValueByID;
        public uint SDK_Interface_size;
        public IntPtr StartDataRead;
        public IntPtr ReadNextItem;
        public IntPtr ReadItem;
        public IntPtr EndDataRead;
        public IntPtr StartDataWrite;
        public IntPtr InsertItem;
        public IntPtr UpdateItem;
        public IntPtr MoveItem;
        public IntPtr DeleteItem;
        public IntPtr EndDataWrite;
        public IntPtr ReadNextItemAsKey;
        public IntPtr ReadItemAsKey;
        public IntPtr InsertItemAsKey;
        public IntPtr UpdateItemAsKey;
    }
}
