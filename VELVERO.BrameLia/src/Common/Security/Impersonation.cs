/*
 * Logs on a Windows account through advapi32 and makes the current thread impersonate it. The
 * logon token is kept until Dispose reverts the thread to its own identity and closes the token.
 * LogonUser is the only way to get an instance. Any failure on the way, including a non-Windows
 * platform, is rethrown as an ImpersonationException built from the cause. RevertToSelf acts on
 * the calling thread, so Dispose belongs on the thread that logged on.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using VELVERO.BrameLia.Common.Exceptions;

namespace VELVERO.BrameLia.Common.Security
{
    /// <summary>
    /// Runs the current thread as another Windows account until disposed (Windows only: elsewhere LogonUser throws
    /// an <see cref="ImpersonationException"/>).
    /// </summary>
    public class Impersonation : IDisposable
    {
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        /// <summary>
        /// Set to zero once disposed, so a second Dispose does nothing.
        /// </summary>
        private IntPtr token;

        private Impersonation(IntPtr token)
        {
            this.token = token;
        }

        public static Impersonation LogonUser(string domain, string username, string password, LogonType logonType)
        {
            try
            {
                if (!OperatingSystem.IsWindows())
                {
                    throw new PlatformNotSupportedException("Impersonation needs Windows.");
                }

                // SetLastError on the import is what lets GetLastWin32Error report why the logon
                // failed.
                if (!logonUser(username, domain, password, (int)logonType, LOGON32_PROVIDER_WINNT50, out var token))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // No instance will own the token if impersonation fails, so it is closed here. The
                // error code is read first because closeHandle may overwrite the last error.
                if (!impersonateLoggedOnUser(token))
                {
                    var error = Marshal.GetLastWin32Error();
                    closeHandle(token);
                    throw new Win32Exception(error);
                }

                return new Impersonation(token);
            }
            catch (Exception ex)
            {
                // This also wraps the PlatformNotSupportedException and Win32Exceptions thrown
                // above, so callers handle a single exception type.
                throw new ImpersonationException(ex);
            }
        }

        public void Dispose()
        {
            if (token != IntPtr.Zero)
            {
                // Reverting comes first: closing the token alone would leave the thread
                // impersonating.
                revertToSelf();
                closeHandle(token);
                token = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The W entry point with CharSet.Unicode passes the three strings as UTF-16.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "LogonUserW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool logonUser(string username, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("advapi32.dll", EntryPoint = "ImpersonateLoggedOnUser", SetLastError = true)]
        private static extern bool impersonateLoggedOnUser(IntPtr token);

        [DllImport("advapi32.dll", EntryPoint = "RevertToSelf", SetLastError = true)]
        private static extern bool revertToSelf();

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool closeHandle(IntPtr handle);
    }
}
