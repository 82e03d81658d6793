/*
 * Opens a disk connection to a share with given credentials and, on Dispose, force-cancels only a
 * connection that NetUseWithCredentials actually opened. Callers check the returned Win32 code,
 * where 0 means success.
 */
using System;
using System.Runtime.InteropServices;

namespace Obtarix.Dext5.Common
{
    /// <summary>
    /// Connects to a UNC share with other credentials (credentials method "netuse"), and
    /// cancels that connection on Dispose.
    /// </summary>
    public class Dext5UNCAccessWithCredentials : IDisposable
    {
        private const int RESOURCETYPE_DISK = 1;

        /// <summary>
        /// Sequential Unicode layout, so the marshaller passes the fields in the order the Win32
        /// NETRESOURCE expects; only the type and remote name are set.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE lpNetResource, string lpPassword, string lpUserName, int dwFlags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);

        private string _str_uncPath = null;

        public Dext5UNCAccessWithCredentials()
        {
        }

        public int NetUseWithCredentials(string uncPath, string userId, string domain, string password)
        {
            NETRESOURCE resource = new NETRESOURCE();
            resource.dwType = RESOURCETYPE_DISK;
            resource.lpRemoteName = uncPath;

            string strUser = string.IsNullOrEmpty(domain) ? userId : domain + "\\" + userId;
            int iResult = WNetAddConnection2(resource, password, strUser, 0);
            // The path is remembered only on success, so Dispose never cancels a connection this
            // object did not make.
            if (iResult == 0)
            {
                _str_uncPath = uncPath;
            }

            return iResult;
        }

        public void Dispose()
        {
            if (_str_uncPath != null)
            {
                // Force is true, so the connection is dropped even while files on it are open.
                WNetCancelConnection2(_str_uncPath, 0, true);
                _str_uncPath = null;
            }
        }
    }
}
