/*
 * Switches the current thread's Windows identity to another account for the object's lifetime. The
 * constructor logs on and impersonates, and Dispose reverts, so the object belongs in a using
 * block around the work that needs the other account.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Obtarix.Dext5.Common
{
    /// <summary>
    /// Runs the request as another Windows account (credentials method "impersonate"),
    /// from construction until Dispose.
    /// </summary>
    public class Dext5Impersonator : IDisposable
    {
        /// <summary>
        /// Logon type and provider values passed to LogonUser: an interactive logon through the
        /// system's default provider.
        /// </summary>
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private WindowsImpersonationContext _impersonationContext = null;

        public Dext5Impersonator(string userId, string domain, string password)
        {
            IntPtr token = IntPtr.Zero;
            // A failed logon throws with the Win32 error code before any identity has changed, so
            // nothing needs undoing.
            if (!LogonUser(userId, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                _impersonationContext = new WindowsIdentity(token).Impersonate();
            }
            finally
            {
                CloseHandle(token);
            }
        }

        public void Dispose()
        {
            if (_impersonationContext != null)
            {
                // Undo returns to the identity in force before construction, and clearing the
                // field makes a second Dispose do nothing.
                _impersonationContext.Undo();
                _impersonationContext = null;
            }
        }
    }
}
