using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TVBrowser.Utility;

/// <summary>What Windows itself offers around a window with its own title bar.</summary>
public static class WindowsLook
{
    private const byte VK_LWIN = 0x5B;
    private const byte VK_Z = 0x5A;
    private const uint KEYEVENTF_KEYUP = 0x0002;

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

    /// <summary>
    /// Windows 11 opens snap layouts when the pointer rests on a maximize button, unless the user
    /// has turned that off; a title bar of our own has to do the same.
    /// </summary>
    public static bool SnapLayoutsOnHover =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)
        && Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
            "EnableSnapAssistFlyout", 1) is not 0;

    /// <summary>Opens the snap layouts flyout for the window, as Win+Z does for the window in front.</summary>
    public static void ShowSnapLayouts(IntPtr hwnd)
    {
        SetForegroundWindow(hwnd);
        keybd_event(VK_LWIN, 0, 0, UIntPtr.Zero);
        keybd_event(VK_Z, 0, 0, UIntPtr.Zero);
        keybd_event(VK_Z, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        keybd_event(VK_LWIN, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
    }
}
