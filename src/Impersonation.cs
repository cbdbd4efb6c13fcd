using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

/// <summary>
/// Runs code under another account's network credentials, so that files on a host's admin
/// share are reached as that account while local access stays the current user's.
/// </summary>
public static class Impersonation
{
    private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
    private const int LOGON32_PROVIDER_WINNT50 = 3;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(string username, string domain, string password, int logonType, int logonProvider, out SafeAccessTokenHandle token);

    /// <summary>
    /// Logs on with the new-credentials logon type and runs action impersonated. Work that
    /// action starts synchronously runs under the account; a failed logon throws.
    /// </summary>
    public static void RunAsUser(string user, string domain, string password, Action action)
    {
        if (!LogonUser(user, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out SafeAccessTokenHandle token))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        using (token)
        {
            WindowsIdentity.RunImpersonated(token, action);
        }
    }
}
