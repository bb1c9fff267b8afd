using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

internal sealed class SelectedCloudPilotSavedLoginV1
{
    internal string Login;
    internal string Password;
}

/// <summary>
/// Keeps the login only after the server has accepted it. A backend that cannot be reached reads
/// as nothing saved and saves as false; it never breaks sign-in.
/// </summary>
internal sealed class SelectedCloudPilotLoginMemoryV1
{
    private readonly ISelectedCloudPilotCredentialBackendV1 backend;

    internal SelectedCloudPilotLoginMemoryV1(ISelectedCloudPilotCredentialBackendV1 backend) { this.backend = backend; }

    internal bool TryRead(out SelectedCloudPilotSavedLoginV1 saved)
    {
        saved = null;
        try { return backend.TryRead(out saved) && saved != null && !String.IsNullOrEmpty(saved.Login) && saved.Password != null; }
        catch (Exception) { saved = null; return false; }
    }

    internal bool SaveAfterVerifiedLogin(bool verified, string login, string password)
    {
        if (!verified || String.IsNullOrEmpty(login) || password == null) return false;
        try { backend.Write(new SelectedCloudPilotSavedLoginV1 { Login = login, Password = password }); return true; }
        catch (Exception) { return false; }
    }
}

/// <summary>
/// The saved login as one generic credential in the Windows Credential Manager, named by Target
/// (set from the origin and prefix in LauncherEndpoints).
/// </summary>
internal sealed class SelectedCloudPilotWindowsCredentialBackendV1 : ISelectedCloudPilotCredentialBackendV1
{
    internal static string Target;
    private const uint GenericType = 1, PersistLocalMachine = 2, NotFound = 1168;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags; public uint Type; public string TargetName; public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize; public IntPtr CredentialBlob; public uint Persist;
        public uint AttributeCount; public IntPtr Attributes; public string TargetAlias; public string UserName;
    }
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredReadW(string target, uint type, uint flags, out IntPtr credential);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredWriteW(ref CREDENTIAL credential, uint flags);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CredDeleteW(string target, uint type, uint flags);
    [DllImport("advapi32.dll")] private static extern void CredFree(IntPtr buffer);

    public bool TryRead(out SelectedCloudPilotSavedLoginV1 login)
    {
        login = null;
        IntPtr handle;
        if (!CredReadW(Target, GenericType, 0, out handle)) return false;
        try
        {
            CREDENTIAL value = (CREDENTIAL)Marshal.PtrToStructure(handle, typeof(CREDENTIAL));
            // The blob is the password in UTF-16, without a terminating NUL.
            string password = value.CredentialBlob == IntPtr.Zero ? "" : Marshal.PtrToStringUni(value.CredentialBlob, (int)value.CredentialBlobSize / 2);
            login = new SelectedCloudPilotSavedLoginV1 { Login = value.UserName, Password = password };
            return true;
        }
        finally { CredFree(handle); }
    }

    public void Write(SelectedCloudPilotSavedLoginV1 login)
    {
        IntPtr blob = Marshal.StringToCoTaskMemUni(login.Password);
        try
        {
            CREDENTIAL value = new CREDENTIAL { Type = GenericType, TargetName = Target, UserName = login.Login, CredentialBlob = blob, CredentialBlobSize = (uint)(login.Password.Length * 2), Persist = PersistLocalMachine };
            if (!CredWriteW(ref value, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.ZeroFreeCoTaskMemUnicode(blob); }
    }

    // For the uninstaller: true when a saved login was removed, false when there was none.
    internal static bool Delete()
    {
        if (CredDeleteW(Target, GenericType, 0)) return true;
        int error = Marshal.GetLastWin32Error();
        if (error == NotFound) return false;
        throw new Win32Exception(error);
    }
}
