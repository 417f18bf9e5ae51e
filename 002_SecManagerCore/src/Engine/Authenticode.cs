using System.Runtime.InteropServices;

namespace SecManager.Core.Engine;

/// <summary>
/// Authenticode signature check via WinVerifyTrust — the same validation the Windows loader runs
/// when it maps a DLL. This is the trust anchor, and it is deliberately
/// independent of Wagley: a product's self-integrity that relied on Wagley would be circular.
///
/// Revocation checking is off on purpose. A hook runs inside arbitrary processes, possibly
/// offline, and a network round-trip to a CA there is both slow and a DoS lever. Expired,
/// untrusted-root and tampered certificates are still rejected.
/// </summary>
public static class Authenticode
{
    /// <summary>
    /// The status comes back as the return value, so there is no last-error value to capture.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = false, CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern uint WinVerifyTrust(nint hwnd, ref Guid action, ref WintrustData data);

    /// <summary>
    /// These layouts must match the native structs field for field. cbStruct, filled from
    /// Marshal.SizeOf, tells the API which struct size it received.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WintrustFileInfo
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WintrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    public static bool IsTrusted(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path)) return false;

        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2

        // This runs before the try, so if it throws there is nothing to free.
        var pathHandle = Marshal.StringToHGlobalUni(path);
        // Zero marks "not allocated", so the finally block frees this only when the allocation
        // succeeded.
        nint fileInfoPtr = 0;
        try
        {
            var fi = new WintrustFileInfo
            {
                cbStruct     = (uint)Marshal.SizeOf<WintrustFileInfo>(),
                pcwszFilePath = pathHandle,
            };
            fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
            // The memory is freshly allocated, so there is no old struct to release.
            Marshal.StructureToPtr(fi, fileInfoPtr, false);

            var data = new WintrustData
            {
                cbStruct            = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice          = 2,          // WTD_UI_NONE
                fdwRevocationChecks = 0,          // WTD_REVOKE_NONE — offline-safe, see class doc
                dwUnionChoice       = 1,          // WTD_CHOICE_FILE
                pFile               = fileInfoPtr,
                dwProvFlags         = 0x00001000, // WTD_CACHE_ONLY_URL_RETRIEVAL
            };

            // A zero window together with no UI means no prompt is ever shown. dwStateAction is
            // left at 0, so no state handle comes back that would need closing.
            var result = WinVerifyTrust(nint.Zero, ref action, ref data);
            // 0 == TRUST_S_SUCCESS; everything else (bad signature, untrusted root, expired, tampered).
            return result == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Must never become "trusted" by omission.
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(pathHandle);
            if (fileInfoPtr != 0) Marshal.FreeHGlobal(fileInfoPtr);
        }
    }
}
