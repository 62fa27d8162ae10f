/*
 * Finds the Outlook processes owned by the current Windows user. GetOutlookProcessesFromThisUser
 * lists processes named OUTLOOK and keeps those whose owner SID string matches the current
 * identity's SID. The owner is read through Win32: DumpUserInfo opens the process token for query,
 * and ProcessTokenToSid reads its TokenUser data and copies the SID into a new unmanaged block.
 * ExGetProcessInfoByPID then turns that block into a string SID and frees it. A process whose
 * token cannot be read ends up with an empty SID.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections.Generic;





namespace Helper
{
    public class ProcessFilter
    {
        /// <summary>
        /// TOKEN_QUERY access right, which DumpUserInfo asks for.
        /// </summary>
        public const int TOKEN_QUERY = 8;
        private const Int32 ERROR_NO_MORE_ITEMS = 259;
        /// <summary>
        /// Opens a process's access token; the handle written to TokenHandle must be closed with
        /// CloseHandle.
        /// </summary>
        [DllImport("advapi32")]
        static extern bool OpenProcessToken(IntPtr ProcessHandle, Int32 DesiredAccess, ref IntPtr TokenHandle);

        [DllImport("kernel32")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32", CharSet = CharSet.Auto)]
        static extern bool GetTokenInformation(IntPtr hToken, TOKEN_INFORMATION_CLASS tokenInfoClass, IntPtr TokenInformation, Int32 tokeInfoLength, ref Int32 reqLength);

        /// <summary>
        /// Managed mirror of the TOKEN_USER layout, read straight out of the token buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct TOKEN_USER
        {
            public _SID_AND_ATTRIBUTES User;
        }
        

        [StructLayout(LayoutKind.Sequential)]
        public struct _SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public int Attributes;
        }

        [DllImport("kernel32")]
        static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32", CharSet = CharSet.Auto)]
        static extern bool ConvertSidToStringSid(IntPtr pSID, [In, Out, MarshalAs(UnmanagedType.LPTStr)] ref String pStringSid);

        [DllImport("advapi32", CharSet = CharSet.Auto)]
        static extern bool ConvertStringSidToSid([In, MarshalAs(UnmanagedType.LPTStr)] string pStringSid, ref IntPtr pSID);

        /// <summary>
        /// Numbered from 1 upward so each member matches the Win32 class value passed to
        /// GetTokenInformation.
        /// </summary>
        enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups,
            TokenPrivileges,
            TokenOwner,
            TokenPrimaryGroup,
            TokenDefaultDacl,
            TokenSource,
            TokenType,
            TokenImpersonationLevel,
            TokenStatistics,
            TokenRestrictedSids,
            TokenSessionId
        }


        #region PUBLIC METHODS
        /// <summary>
        /// this method make use of System.Diagnotics.Process to get all the 
        /// instances of Outlook running on this machine, after that it will
        /// check is the current one instance belongs to current user, and 
        /// gathers all of them in a List
        /// </summary>
        /// <returns></returns>
        public static List<Process> GetOutlookProcessesFromThisUser()
        {
            List<Process> listOfOutlookProcessesForThisUser = new List<Process>();

            WindowsIdentity current = WindowsIdentity.GetCurrent();
            // Matches the process name without extension and returns every user's Outlook
            // processes, so ownership is filtered below.
            Process[] procs = Process.GetProcessesByName("OUTLOOK");
            foreach (Process proc in procs)
            {
                if (ProcessBelongsToCurrentUser(proc.Id, current.User.Value))
                {
                    listOfOutlookProcessesForThisUser.Add(proc);
                }
            }

            return listOfOutlookProcessesForThisUser;
        }
        #endregion PUBLIC METHODS


        #region PRIVATE METHODS
        /// <summary>
        /// The returned SID is a copy that the caller frees with Marshal.FreeHGlobal.
        /// </summary>
        public static Boolean DumpUserInfo(IntPtr processHandle, out IntPtr SID)
        {
            IntPtr token_to_process = IntPtr.Zero;
            Boolean result = false;

            SID = IntPtr.Zero;

            try
            {
                // TOKEN_QUERY suffices to read the owner; if the token cannot be opened, result
                // stays false and SID stays zero.
                if (OpenProcessToken(processHandle, TOKEN_QUERY, ref token_to_process))
                {
                    result = ProcessTokenToSid(token_to_process, out SID);
                    CloseHandle(token_to_process);
                }

                return result;
            }
            catch (Exception)
            {
                return false;
            }


        }


        private static Boolean ProcessTokenToSid(IntPtr token, out IntPtr SID)
        {
            TOKEN_USER tokUser;
            const int bufLength = 256;
            // A fixed 256-byte buffer holds the TOKEN_USER record and the SID it points to; if the
            // call needs more, it fails and the method returns false without retrying.
            IntPtr tu = Marshal.AllocHGlobal(bufLength);
            Boolean result = false;

            SID = IntPtr.Zero;

            try
            {

                Int32 cb = bufLength;

                result = GetTokenInformation(token, TOKEN_INFORMATION_CLASS.TokenUser, tu, cb, ref cb);

                if (result)
                {
                    tokUser = (TOKEN_USER)Marshal.PtrToStructure(tu, typeof(TOKEN_USER));
                    // The SID lies inside tu, which is freed below, so a copy of it is handed out.
                    byte[] sid = new byte[new SecurityIdentifier(tokUser.User.Sid).BinaryLength];
                    // The SID length comes from SecurityIdentifier parsing the in-buffer SID; its
                    // bytes go through a managed array into a new HGlobal block.
                    Marshal.Copy(tokUser.User.Sid, sid, 0, sid.Length);
                    SID = Marshal.AllocHGlobal(sid.Length);
                    Marshal.Copy(sid, 0, SID, sid.Length);
                }

                return result;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Runs on every path, which is why the SID had to be copied out before this point.
                Marshal.FreeHGlobal(tu);
            }
        }

        private static String ExGetProcessInfoByPID(int PID, out String SID)
        {
            IntPtr pSID = IntPtr.Zero;

            SID = String.Empty;

            try
            {
                using (Process process = Process.GetProcessById(PID))
                {
                    if (DumpUserInfo(process.Handle, out pSID))
                    {
                        // On success the unmanaged copy is freed right after conversion; if
                        // DumpUserInfo fails, SID keeps its empty value.
                        ConvertSidToStringSid(pSID, ref SID);
                        Marshal.FreeHGlobal(pSID);
                    }

                    // Returns the process name, or "Unknown" on any exception, such as when the
                    // process has already exited; ProcessBelongsToCurrentUser ignores this and
                    // uses only SID.
                    return process.ProcessName;
                }
            }
            catch
            {
                return "Unknown";
            }
        }

        public static Boolean ProcessBelongsToCurrentUser(int ProcessID, String userID)
        {
            String SID = String.Empty;

            ExGetProcessInfoByPID(ProcessID, out SID);

            // The comparison ignores case; a process whose owner could not be read keeps an empty
            // SID and so does not match a real user SID.
            return (String.Compare(SID, userID, true) == 0);
        }
        #endregion PRIVATE METHODS
    }
}
