namespace WelteNex
{
    /// <summary>
    /// The client's own result codes, in the range of private status codes.
    /// </summary>
    public enum ERRORS
    {
        /// <summary>
        /// The session was cancelled because Outlook was closed; the client restarts and syncs again.
        /// </summary>
        SCAL_DATAIMPACT_RETRYSESSION = sysync_csharp.syerror.LOCAL_STATUS_CODE + 1
    }
}
