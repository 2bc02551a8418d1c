using System.Diagnostics;

namespace VFXReviewWorker;

/// <summary>
/// Interactive-AE detection. aerender.exe is a headless render-only process and cannot
/// be attached to a running interactive After Effects session. The only check available
/// from outside the app is whether AfterFX.exe is currently open on this machine.
/// </summary>
public static class AeSession
{
    public static bool InteractiveRunning()
    {
        // Any open AfterFX process counts as interactive; if processes can't be listed, it reports
        // running.
        try { return Process.GetProcessesByName("AfterFX").Length > 0; }
        catch { return true; /* can't tell → fail closed */ }
    }
}
