namespace sysync_csharp
{

    public class syerror
    {

        // API Status Codes (returned from callback function or by engine functions)
        public const ushort LOCERR_OK = 0;
        // synthesis-specific aliases for http error constants
        public const ushort DB_NoContent = 204; // same as http
        public const ushort DB_DataMerged = 207; // same as http
        public const ushort DB_Unauthorized = 401; // same as http
        public const ushort DB_Forbidden = 403; // same as http
        public const ushort DB_NotFound = 404; // same as http
        public const ushort DB_NotAllowed = 405; // same as http
        public const ushort DB_ProxyAuth = 407; // same as http
        public const ushort DB_Unsupported = 415; // same as http
        public const ushort DB_Fatal = 500; // same as http
        public const ushort DB_Error = 510; // same as http
        // special datastore errors
        public const ushort DB_Full = 420;
        public const ushort DB_Unaccessible = 421;
        public const ushort DB_OutlookIsHanging = 422;
        // synthesis-specific errors
        public const ushort LOCERR_BADPROTO = 20001;
        public const ushort LOCERR_SMLFATAL = 20002;
        public const ushort LOCERR_COMMOPEN = 20003;
        public const ushort LOCERR_SENDDATA = 20004;
        public const ushort LOCERR_RECVDATA = 20005;
        public const ushort LOCERR_BADCONTENT = 20006;
        public const ushort LOCERR_PROCESSMSG = 20007;
        public const ushort LOCERR_COMMCLOSE = 20008;
        public const ushort LOCERR_AUTHFAIL = 20009;
        public const ushort LOCERR_CFGPARSE = 20010;
        public const ushort LOCERR_CFGREAD = 20011;
        public const ushort LOCERR_NOCFG = 20012;
        public const ushort LOCERR_NOCFGFILE = 20013;
        public const ushort LOCERR_EXPIRED = 20014;
        public const ushort LOCERR_WRONGUSAGE = 20015;
        public const ushort LOCERR_BADHANDLE = 20016;
        public const ushort LOCERR_USERABORT = 20017;
        public const ushort LOCERR_BADREG = 20018;
        public const ushort LOCERR_LIMITED = 20019;
        public const ushort LOCERR_TIMEOUT = 20020;
        public const ushort LOCERR_CERT_EXPIRED = 20021;
        public const ushort LOCERR_CERT_INVALID = 20022;
        public const ushort LOCERR_INCOMPLETE = 20023;
        public const ushort LOCERR_RETRYMSG = 20024;	// retry message later
        public const ushort LOCERR_OUTOFMEM = 20025;
        public const ushort LOCERR_NOCONN = 20026;
        public const ushort LOCERR_CONN = 20027;
        public const ushort LOCERR_ALREADY = 20028;
        public const ushort LOCERR_TOONEW = 20029;
        public const ushort LOCERR_NOTIMP = 20030;
        public const ushort LOCERR_WRONGPROD = 20031;
        public const ushort LOCERR_USERSUSPEND = 20032;
        public const ushort LOCERR_TOOOLD = 20033;
        public const ushort LOCERR_UNKSUBSYSTEM = 20034;
        public const ushort LOCERR_SESSIONRST = 20035;
        public const ushort LOCERR_LOCDBNOTRDY = 20036;
        public const ushort LOCERR_RESTART = 20037;
        public const ushort LOCERR_PIPECOMM = 20038;
        public const ushort LOCERR_BUFTOOSMALL = 20039;
        public const ushort LOCERR_TRUNCATED = 20040;
        public const ushort LOCERR_BADPARAM = 20041;
        public const ushort LOCERR_OUTOFRANGE = 20042;
        public const ushort LOCERR_TRANSPFAIL = 20043; // sync aborted because of transport problem
        public const ushort LOCERR_CLASSNOTREG = 20044;
        public const ushort LOCERR_IIDNOTREG = 20045;
        public const ushort LOCERR_BADURL = 20046;
        public const ushort LOCERR_SRVNOTFOUND = 20047;
        // dummy status values (never returned from engine or plugins, used internally only)
        public const ushort LOCERR_SIGNAL = 20500;
        public const ushort LOCERR_MYOWN = 20501; // an internal error prefixed by the engine
        // Default status values
        public const ushort LOCERR_EXCEPTION = 20998; // C++ exception caught, but no status code available!
        public const ushort LOCERR_UNDEFINED = 20999;
        public const ushort LOCERR_CURL = 21000;

        // local specific status code
        public const ushort LOCAL_STATUS_CODE = 10000; // private status codes start from here
    }

}
