/*
 * Shows a notification-area icon through Shell_NotifyIcon and routes its mouse messages into the
 * owning WPF window's message hook. A double-click runs the restore callback, and releasing the
 * right button opens a WPF context menu with show and exit items at the cursor. Initialize needs a
 * window that already has a handle, and Dispose deletes the icon, destroys an icon handle loaded
 * from the file and removes the hook. _nid is kept as a field because deleting the icon requires
 * the same window handle and id that were used to add it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Interop;

namespace tsk.Services;

/// <summary>
/// システムトレイ（タスクトレイ）アイコンの管理
/// </summary>
public class TrayIconService : IDisposable
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint dwMessage, ref NOTIFYICONDATA lpData);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadIcon(IntPtr hInstance, IntPtr lpIconName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadImage(IntPtr hInst, string name, uint type, int cx, int cy, uint fuLoad);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT lpPoint);

    private const uint NIM_ADD = 0x00000000;
    private const uint NIM_DELETE = 0x00000002;
    private const uint NIF_MESSAGE = 0x00000001;
    private const uint NIF_ICON = 0x00000002;
    private const uint NIF_TIP = 0x00000004;
    private const int WM_USER = 0x0400;
    /// <summary>
    /// A private message id in the WM_USER range; the shell posts icon events to the window under
    /// it.
    /// </summary>
    private const int TRAY_MSG = WM_USER + 0x58;
    private const int WM_LBUTTONDBLCLK = 0x0203;
    private const int WM_RBUTTONUP = 0x0205;
    private const uint IMAGE_ICON = 1;
    private const uint LR_LOADFROMFILE = 0x00000010;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        /// <summary>
        /// cbSize is filled from Marshal.SizeOf of this declaration so the shell knows how much of
        /// the structure was supplied.
        /// </summary>
        public int cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public IntPtr hIcon;
        /// <summary>
        /// The tip is marshalled inline as a fixed 128-character buffer, and longer strings are cut
        /// to fit.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
    }

    private struct POINT
    {
        public int X;
        public int Y;
    }

    private NOTIFYICONDATA _nid;
    private HwndSource? _hwndSource;
    private Window? _window;
    private Action? _onRestore;
    private Action? _onExit;
    private bool _initialized;
    private bool _ownsIcon;
    private ContextMenu? _contextMenu;

    /// <summary>
    /// トレイアイコンを初期化
    /// </summary>
    public void Initialize(Window window, Action onRestore, Action onExit)
    {
        _window = window;
        _onRestore = onRestore;
        _onExit = onExit;

        var hwnd = new WindowInteropHelper(window).Handle;
        _hwndSource = HwndSource.FromHwnd(hwnd);
        // The hook is attached before the icon is added, so the icon's first messages already
        // reach WndProc.
        _hwndSource.AddHook(WndProc);

        // tsk.ico をAssetsフォルダから読み込み
        IntPtr hIcon = LoadIconFromFile();

        _nid = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA)),
            hWnd = hwnd,
            uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = TRAY_MSG,
            hIcon = hIcon,
            szTip = "tsk - タスク管理"
        };

        Shell_NotifyIcon(NIM_ADD, ref _nid);
        // _initialized lets Dispose issue the delete only after the add has been made.
        _initialized = true;

        // 右クリック時のコンテキストメニュー
        _contextMenu = new ContextMenu();
        var showItem = new MenuItem { Header = "表示" };
        // The menu is built once and reused. Its items call the callbacks captured in fields.
        showItem.Click += (_, _) => _onRestore();
        _contextMenu.Items.Add(showItem);
        _contextMenu.Items.Add(new Separator());
        var exitItem = new MenuItem { Header = "終了" };
        exitItem.Click += (_, _) => _onExit();
        _contextMenu.Items.Add(exitItem);
    }

    private IntPtr LoadIconFromFile()
    {
        // Assets/tsk.ico を探す
        string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "tsk.ico");
        if (File.Exists(iconPath))
        {
            // 16x16 でロード
            IntPtr hIcon = LoadImage(IntPtr.Zero, iconPath, IMAGE_ICON, 16, 16, LR_LOADFROMFILE);
            _ownsIcon = hIcon != IntPtr.Zero;
            if (hIcon != IntPtr.Zero)
                return hIcon;
        }
        // フォールバック: デフォルトアイコン
        return LoadIcon(IntPtr.Zero, new IntPtr(32512));
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != TRAY_MSG) return IntPtr.Zero;

        // The low word of lParam holds the mouse message that triggered this callback.
        int mouseMsg = lParam.ToInt32() & 0xFFFF;
        if (mouseMsg == WM_LBUTTONDBLCLK)
        {
            _onRestore?.Invoke();
            handled = true;
        }
        else if (mouseMsg == WM_RBUTTONUP)
        {
            ShowContextMenu();
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// 右クリックメニューを表示
    /// </summary>
    private void ShowContextMenu()
    {
        if (_contextMenu == null || _window == null) return;

        // アクティブにしないとメニューが閉じない
        SetForegroundWindow(new WindowInteropHelper(_window).Handle);

        // カーソル位置（物理ピクセル）
        GetCursorPos(out var point);

        // DPI変換で論理ピクセルに変換
        var source = PresentationSource.FromVisual(_window);
        // Defaults of 1.0 leave positions unscaled when the window has no presentation source yet.
        double dpiX = 1.0, dpiY = 1.0;
        if (source?.CompositionTarget != null)
        {
            // TransformFromDevice scales physical pixels to WPF units. At 150% scaling the factor
            // is about 0.667, so a cursor X of 300 becomes 200.
            dpiX = source.CompositionTarget.TransformFromDevice.M11;
            dpiY = source.CompositionTarget.TransformFromDevice.M22;
        }

        _contextMenu.HorizontalOffset = point.X * dpiX;
        _contextMenu.VerticalOffset = point.Y * dpiY;
        // AbsolutePoint places the menu at the offsets measured from the screen origin, not
        // relative to a target element.
        _contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.AbsolutePoint;
        _contextMenu.IsOpen = true;
    }

    public void Dispose()
    {
        if (_initialized)
        {
            Shell_NotifyIcon(NIM_DELETE, ref _nid);
            // A handle loaded from the file is ours to destroy; the shared default icon is not.
            if (_ownsIcon) DestroyIcon(_nid.hIcon);
            _initialized = false;
        }
        // The hook is removed even when the icon was never added.
        if (_hwndSource != null)
            _hwndSource.RemoveHook(WndProc);
    }
}
