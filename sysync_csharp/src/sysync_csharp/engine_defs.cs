using System;
using System.Security.Permissions;

namespace sysync_csharp
{
    public class engine_defs
    {

        // Character Encoding configuration values
        public const short CHS_UTF8 = 4;

        // Local Encoding Method
        public const short LEM_CSTR = 4;

        // Special KeyValue ID values for ReadNextKeyValue()
        public const int KEYVAL_ID_FIRST = -2;
        /// <summary>
        /// Special IDs for ReadNextKeyValue(): FIRST starts an enumeration and NEXT continues it,
        /// so a caller passes FIRST once and NEXT afterwards.
        /// </summary>
        public const int KEYVAL_ID_NEXT = -3;
        
        // Values ID values for ReadNextKeyValue/ReadNextValue()
        public const int KEYVAL_ID_NEW_DEFAULT = -5;

        // Virtual Value name suffixes
        public const string VALNAME_FIRST = ".FIRST";
        /// <summary>
        /// Suffixes are appended to a value name to address a derived virtual value rather than the
        /// value itself.
        /// </summary>
        public const string VALNAME_NEXT = ".NEXT";
        public const string VALNAME_FLAG = ".FLAG";

        // Keyvalue name suffixes
        public const string VALSUFF_NAME = ".VALNAME";
        public const string VALSUFF_TYPE = ".VALTYPE";
        public const string VALSUFF_ARRSZ = ".ARRAYSIZE";
        public const string VALSUFF_TZNAME = ".TZNAME";
        public const string VALSUFF_TZOFFS = ".TZOFFS";
        public const string VALSUFF_NORM = ".NORM";


        // Value Type Descriptors
        public const short VALTYPE_UNKNOWN = 0;
        public const short VALTYPE_INT8 = 1;
        public const short VALTYPE_INT16 = 2;
        public const short VALTYPE_INT32 = 3;
        public const short VALTYPE_INT64 = 4;
        public const short VALTYPE_ENUM = 5;
        public const short VALTYPE_NULL = 6;
        public const short VALTYPE_BUF = 10;
        public const short VALTYPE_TEXT = 20;
        public const short VALTYPE_TEXT_OBFUS = 21;
        public const short VALTYPE_TIME64 = 30;
        public const short VALTYPE_TIME32 = 31;

        // Session Step commands
        public const short STEPCMD_CLIENTSTART = 1;
        public const short STEPCMD_CLIENTAUTOSTART = 2;

        // Session Step commands
        public const short STEPCMD_STEP = 10;
        public const short STEPCMD_GOTDATA = 11;
        public const short STEPCMD_SENTDATA = 12;
        public const short STEPCMD_SUSPEND = 20;
        public const short STEPCMD_ABORT = 21;
        public const short STEPCMD_TRANSPFAIL = 22;
        public const short STEPCMD_TIMEOUT = 23;
        public const short STEPCMD_SAN_CHECK = 40;
        public const short STEPCMD_AUTOSYNC_CHECK = 41;
        // Session Step responses
        public const short STEPCMD_OK = 100;
        public const short STEPCMD_PROGRESS = 101;
        public const short STEPCMD_ERROR = 102;
        // Session Step results, when STEPCMD_OK is returned from UAP step
        public const short STEPCMD_SENDDATA = 110; // engine has data to be sent
        public const short STEPCMD_NEEDDATA = 111; // engine needs incoming data
        public const short STEPCMD_DONE = 120; // session done
        public const short STEPCMD_RESTART = 121; // session done but SyncML session should restart at once
        public const short STEPCMD_NEEDSYNC = 130; // slow sync required: client can change preferences or abort, ServerAlerted() restarts after preset time
        /// <summary>
        /// Same number as syerror.DB_Full, so a bare 420 cannot say which one it is; compare it
        /// only against the constant of the class that produced it.
        /// </summary>
        public const short STEPCMD_OUTLOOKCLOSED = 420; // the outlook has been closed

        // progress event types
        public const short PEV_DISPLAY100 = 14;
        public const short PEV_SYNCEND = 24;
    }

    /// <summary>
    /// The session step commands and responses of engine_defs as an enum.
    /// </summary>
    public enum TEngine_StepCmd : short
    {
        STEPCMD_CLIENTSTART = engine_defs.STEPCMD_CLIENTSTART,
        STEPCMD_CLIENTAUTOSTART = engine_defs.STEPCMD_CLIENTAUTOSTART,
        STEPCMD_STEP = engine_defs.STEPCMD_STEP,
        STEPCMD_GOTDATA = engine_defs.STEPCMD_GOTDATA,
        STEPCMD_SENTDATA = engine_defs.STEPCMD_SENTDATA,
        STEPCMD_SUSPEND = engine_defs.STEPCMD_SUSPEND,
        STEPCMD_ABORT = engine_defs.STEPCMD_ABORT,
        STEPCMD_TRANSPFAIL = engine_defs.STEPCMD_TRANSPFAIL,
        STEPCMD_TIMEOUT = engine_defs.STEPCMD_TIMEOUT,
        STEPCMD_SAN_CHECK = engine_defs.STEPCMD_SAN_CHECK,
        STEPCMD_AUTOSYNC_CHECK = engine_defs.STEPCMD_AUTOSYNC_CHECK,
        STEPCMD_OK = engine_defs.STEPCMD_OK,
        STEPCMD_PROGRESS = engine_defs.STEPCMD_PROGRESS,
        STEPCMD_ERROR = engine_defs.STEPCMD_ERROR,
        STEPCMD_SENDDATA = engine_defs.STEPCMD_SENDDATA,
        STEPCMD_NEEDDATA = engine_defs.STEPCMD_NEEDDATA,
        STEPCMD_DONE = engine_defs.STEPCMD_DONE,
        STEPCMD_RESTART = engine_defs.STEPCMD_RESTART,
        STEPCMD_NEEDSYNC = engine_defs.STEPCMD_NEEDSYNC,
        STEPCMD_OUTLOOKCLOSED = engine_defs.STEPCMD_OUTLOOKCLOSED
    }
}
