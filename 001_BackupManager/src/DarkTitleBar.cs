/*
 * Switches a window's native title bar to dark mode through a DWM window attribute, using an older
 * attribute id as a fallback.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows;

namespace BackupManager;

/// <summary>
/// Force la barre de titre native (DWM) en mode sombre, comme le reste de
/// l'interface. Appelé depuis SourceInitialized : à ce stade le HWND de la
/// fenêtre existe déjà mais n'est pas encore visible.
/// </summary>
public static class DarkTitleBar
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    public static void Apply(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // The handle is zero until the window's native source exists, so there is nothing to
        // change yet.
        if (hwnd == IntPtr.Zero) return;
        int value = 1;
        // A nonzero HRESULT means the newer attribute was refused, so the older id is tried.
        if (DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int)) != 0)
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref value, sizeof(int));
    }
}
