/*
 * Makes the calling thread impersonate a Windows account given by user name, password and domain.
 * It drops any impersonation already in effect, logs the account on through advapi32, duplicates
 * the resulting token and impersonates through a WindowsIdentity built from the copy. Both token
 * handles are closed before returning, whether the call succeeds or fails.
 */
using System;
using System.Runtime.InteropServices;

// This class overcomes the lack of exposed LogonUser() and RevertToSelf
// WIN32 functions.  By DLLImporting these APIs, we can do what is
// advertised in:
//
// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/security/Security/impersonating_a_user.asp

class Auth
{
    public const int LOGON32_LOGON_INTERACTIVE = 2;
    public const int LOGON32_PROVIDER_DEFAULT = 0;

    [DllImport("advapi32.dll")]
    public static extern int LogonUserA(String lpszUserName,
        String lpszDomain,
        String lpszPassword,
        int dwLogonType,
        int dwLogonProvider,
        ref IntPtr phToken);
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern int DuplicateToken(IntPtr hToken,
        int impersonationLevel,
        ref IntPtr hNewToken);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool RevertToSelf();

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    public static extern bool CloseHandle(IntPtr handle);

    public static bool impersonateValidUser(String userName, String password, String domain)
    {
        IntPtr tokenHandle = IntPtr.Zero;
        IntPtr dupeTokenHandle = IntPtr.Zero;
        // RevertToSelf makes the logon run under the process's own identity, so a second
        // successful call replaces the first impersonation instead of building on it.
        if (RevertToSelf())
        {
            if (LogonUserA(userName, domain, password, LOGON32_LOGON_INTERACTIVE,
              LOGON32_PROVIDER_DEFAULT, ref tokenHandle) != 0)
            {
                // DuplicateToken returns nonzero on success and makes the impersonation token that
                // the WindowsIdentity below is built from.
                if (DuplicateToken(tokenHandle, 2, ref dupeTokenHandle) != 0)
                {
                    System.Security.Principal.WindowsIdentity newId =
                            new System.Security.Principal.WindowsIdentity(dupeTokenHandle);
                    System.Security.Principal.WindowsImpersonationContext impersonatedUser
                            = newId.Impersonate();
                    // The impersonation context is neither kept nor undone, so impersonation lasts
                    // after return until the thread reverts.
                    if (null != impersonatedUser)
                    {
                        CloseHandle(tokenHandle);
                        CloseHandle(dupeTokenHandle);
                        return true;
                    }
                }
            }
        }
        // When any step fails, only the handles that were actually opened are closed; IntPtr.Zero
        // marks a handle that was never set.
        if (tokenHandle != IntPtr.Zero)
            CloseHandle(tokenHandle);
        if (dupeTokenHandle != IntPtr.Zero)
            CloseHandle(dupeTokenHandle);

        return false; // Impersonation failed.
    }
}
