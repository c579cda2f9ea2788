/*
 * Keeps a window's content out of screen capture where the system offers it (Windows' display
 * affinity); on any other system it does nothing.
 */
using System.Runtime.InteropServices;

namespace SyteNor.UI.Exam;

internal static class CaptureGuard
{
    private const uint ExcludeFromCapture = 0x11;

    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(IntPtr window, uint affinity);

    public static void Protect(Form form)
    {
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        form.HandleCreated += (_, _) => SetWindowDisplayAffinity(form.Handle, ExcludeFromCapture);
    }
}
