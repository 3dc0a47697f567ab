/*
 * Connects to a UNC share under given credentials through the Win32 NetUseAdd call, and removes
 * the connection again through NetUseDel. The connect methods store the path and credentials in
 * fields, and deletion reads the stored path, so Dispose or the finalizer drops the connection
 * opened last. Each native call records its outcome in LastError and reports failure by returning
 * false instead of throwing.
 */
namespace Com.Evdanor.Evdanor_transfer.Account
{
    using System;
    using System.IO.Pipes;
    using System.Runtime.InteropServices;
    using System.Security;

    using Logging;
    using Utils;
    using Utils.Task;

    public class NetApiConnection : IDisposable
    {
        /// <summary>
        /// Sequential Unicode layout marshals the string fields as wide-character pointers in
        /// declaration order, so the field order must match the native level-2 use record or
        /// NetUseAdd reads the wrong values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct UseInfo2
        {
            internal string ui2_local;
            internal string ui2_remote;
            internal string ui2_password;
            internal uint ui2_status;
            internal uint ui2_asg_type;
            internal uint ui2_refcount;
            internal uint ui2_usecount;
            internal string ui2_username;
            internal string ui2_domainname;
        }
        
        private bool _disposed;
        private string _sUncPath;
        private string _sUser;
        private string _sPassword;
        private string _sDomain;
        private int _iLastError;

        [DllImport("NetApi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint NetUseAdd(string uncServerName, uint level,
            ref UseInfo2 buf, out uint parmError);
        [DllImport("NetApi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint NetUseDel(string uncServerName, string useName,
            uint forceCond);

        /// <summary>
        /// Holds the code returned by the latest NetUseAdd or NetUseDel, where 0 means success, or
        /// the saved Win32 error when the call itself threw.
        /// </summary>
        public int LastError
        {
            get { return _iLastError; }
        }

        /// <summary>
        /// The connection is deleted on the first call only, whether it comes from Dispose or from
        /// the finalizer; later calls just set the flag again.
        /// </summary>
        protected virtual void Dispose(bool dispose)
        {
            if (!_disposed)
            {
                NetUseDelete();
            }
            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool NetUseWithCredentials(
            string uncPath, SecuredCredentials credentials)
        {
             // The secure password becomes a plain string here and stays in a field for the life
             // of the object.
             return
                NetUseWithCredentials(
                    uncPath, credentials.User, credentials.Domain, credentials.SecurePassword.ToUnsecureString());
        }

        public bool NetUseWithCredentials(
                string uncPath, string user, string domain, string password)
        {
            _sUncPath = uncPath;
            _sUser = user;
            _sPassword = password;
            _sDomain = domain;
            return NetUseWithCredentials();
        }

        private bool NetUseWithCredentials()
        {
            try
            {
                uint returncode;
                UseInfo2 useinfo = new UseInfo2();

                useinfo.ui2_remote = _sUncPath;
                useinfo.ui2_local = null;
                useinfo.ui2_asg_type = 0xFFFFFFFF;
                useinfo.ui2_username = _sUser;
                useinfo.ui2_domainname = _sDomain;
                useinfo.ui2_password = _sPassword;
                useinfo.ui2_usecount = 1;
                uint paramErrorIndex;
                // A null server name runs the call on the local computer, and level 2 tells it the
                // buffer is a UseInfo2.
                returncode = NetUseAdd(null, 2, ref useinfo, out paramErrorIndex);
                _iLastError = (int)returncode;

                return returncode == 0;
            }
            catch 
            {
                // Reached when the interop call throws, for example when the DLL cannot be loaded;
                // SetLastError on the import keeps the Win32 error readable here.
                _iLastError = Marshal.GetLastWin32Error();
                return false;
            }
        }

        public bool NetUseDelete()
        {
            try
            {
                uint returncode;
                // Uses the path from the last connect call, which is still null if none was made.
                returncode = NetUseDel(null, this._sUncPath, 2);
                _iLastError = (int)returncode;
                return returncode == 0;
            }
            catch
            {
                _iLastError = Marshal.GetLastWin32Error();
                return false;
            }
        }
        
        
        /// <summary>
        /// Runs only when Dispose was never called, so a forgotten connection is still deleted.
        /// </summary>
        ~NetApiConnection()
        {
            Dispose(false);
        }

    }
}
