/*
 * Registers Ctrl+Alt+T as a system-wide hotkey tied to a WPF window's handle and runs a callback
 * when that window receives the hotkey message. Register must come after the window has a handle,
 * and Dispose removes the hook and unregisters the key.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace tsk.Services;

/// <summary>
/// グローバルホットキー(Ctrl+Alt+T)の登録/解除
/// </summary>
public class GlobalHotkeyService : IDisposable
{
    /// <summary>
    /// This id is passed to both register and unregister and is matched against wParam in the hook.
    /// </summary>
    private const int HOTKEY_ID = 9001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_ALT = 0x0001;
    private const uint VK_T = 0x54;

    private IntPtr _windowHandle;
    private HwndSource? _source;
    private Action? _onHotkeyPressed;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// ホットキーを登録する
    /// </summary>
    public bool Register(Window window, Action onHotkeyPressed)
    {
        _onHotkeyPressed = onHotkeyPressed;

        // Handle is IntPtr.Zero until the window's handle has been created, so Register needs to
        // be called after that.
        _windowHandle = new WindowInteropHelper(window).Handle;
        _source = HwndSource.FromHwnd(_windowHandle);
        _source?.AddHook(HwndHook);

        // Returns false when the combination cannot be registered. The message hook stays attached
        // either way.
        return RegisterHotKey(_windowHandle, HOTKEY_ID, MOD_CONTROL | MOD_ALT, VK_T);
    }

    private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        const int WM_HOTKEY = 0x0312;

        // wParam carries the registration id, so only this hotkey triggers the callback.
        if (msg == WM_HOTKEY && wParam.ToInt32() == HOTKEY_ID)
        {
            _onHotkeyPressed?.Invoke();
            handled = true;
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        _source?.RemoveHook(HwndHook);
        UnregisterHotKey(_windowHandle, HOTKEY_ID);
    }
}
