/*
 * Binds the shell32 call that sets this process's explicit AppUserModelID.
 */
using System.Runtime.InteropServices;

public static class GhostSentinelAppIdentity
{
    [DllImport("shell32.dll",CharSet=CharSet.Unicode)]
    public static extern int SetCurrentProcessExplicitAppUserModelID(string id);
}
