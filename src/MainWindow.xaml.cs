/*
 * Hosts the whole UI of the task window. It turns the view model's rows into hand-built text
 * elements, sends key presses and mouse clicks to view-model, database, CSV and config calls, and
 * redraws after each change. A set of mode flags decides how Window_PreviewKeyDown and
 * InputBox_KeyDown read input: editing, note editing, archive, help, config with a sub-step, and a
 * pending purge, delete or clear confirmation. ExitToNormal resets all of these flags together.
 * Timers drive a per-minute promotion and reminder check, a debounced save of the window position,
 * and auto-hiding messages. A window-procedure hook snaps the window to monitor work-area edges
 * while it is dragged.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;
using tsk.ViewModels;
using tsk.Parsers;
using tsk.Services;
using tsk.Models;

namespace tsk;

public partial class MainWindow : Window
{
    /// <summary>
    /// Supplies the display rows, the cursor, undo and the confirm state; its Database is shared
    /// with the reminder and CSV services created in the constructor.
    /// </summary>
    private readonly MainViewModel _vm;
    private readonly DateParser _parser;
    private readonly ReminderService _reminder;
    private readonly GlobalHotkeyService _hotkey;
    private readonly TrayIconService _trayService;
    private readonly WindowProfileService _windowProfile;
    private readonly CsvService _csvService;
    private readonly ConfigService _configService;
    /// <summary>
    /// Starts true to match Topmost in the window markup; PinButton_Click keeps the two in step.
    /// </summary>
    private bool _isPinned = true;
    /// <summary>
    /// True while InputBox holds a task being edited after StartEdit; HandleEditing then takes
    /// Enter and Escape.
    /// </summary>
    private bool _isEditing;
    /// <summary>
    /// Set by the /config command; while true, keys go to HandleConfigKey and text submitted with
    /// Enter goes to HandleConfigInput.
    /// </summary>
    private bool _isConfigMode;
    /// <summary>
    /// Null at the settings menu; otherwise one of opacity, todayTime, weekDay, weekTime, fontSize,
    /// tagMenu, tagSelectColor or theme, naming what the next Enter supplies.
    /// </summary>
    private string? _configStep;
    /// <summary>
    /// Font size in pixels, kept between 8 and 24 by ChangeFontSize and the config step; most
    /// widths in the render methods are multiples of it.
    /// </summary>
    private int _fontSize;

    /// <summary>
    /// Used for overdue titles, and for the status bar while any task is overdue.
    /// </summary>
    private static readonly SolidColorBrush OverdueColor = new(System.Windows.Media.Color.FromRgb(0xFF, 0xAA, 0x00));
    private static readonly SolidColorBrush TransparentBrush = Brushes.Transparent;

    /// <summary>
    /// Compared with DateTime.Today on every tick to detect that the calendar day has changed.
    /// </summary>
    private DateTime _lastKnownDate;
    private DispatcherTimer? _tickTimer;
    /// <summary>
    /// Restarted on each move or resize, so the position is saved only after 300 ms without further
    /// changes.
    /// </summary>
    private DispatcherTimer? _saveDebounceTimer;

    // Theme
    private SolidColorBrush ThemeMain = null!;
    /// <summary>
    /// These theme brushes are null until ApplyTheme runs; the constructor calls it through
    /// ApplyConfig before anything is rendered.
    /// </summary>
    private SolidColorBrush ThemeDim = null!;
    private SolidColorBrush ThemeScroll = null!;
    private SolidColorBrush ThemeThumb = null!;
    private SolidColorBrush ThemeSelectBg = null!;


    /// <summary>
    /// True while InputBox holds the selected task's note; Window_PreviewKeyDown commits it on
    /// Enter and discards it on Escape.
    /// </summary>
    private bool _isEditingNote;
    /// <summary>
    /// True while the archive list is shown; InputBox_KeyDown then treats a typed number as a
    /// restore request.
    /// </summary>
    private bool _isArchiveMode;
    /// <summary>
    /// While true, every key goes to HandlePurgeConfirm before any other handling.
    /// </summary>
    private bool _isConfirmingPurge;
    /// <summary>
    /// Archive count captured when the purge prompt opens, used only in the prompt text.
    /// </summary>
    private int _purgeTargetCount;

    // Auto-refresh state
    private DateTime _lastPromoteCheck;
    /// <summary>
    /// Single shared timer for ShowAutoHideMessage; ShowConfirm and HideConfirm stop it so a
    /// pending tick cannot hide a newer prompt.
    /// </summary>
    private DispatcherTimer? _autoHideTimer;

    // Input history
    private List<string> _inputHistory = new();
    /// <summary>
    /// -1 means the box is not showing a history entry; 0 is the most recent entry.
    /// </summary>
    private int _historyIndex = -1;

    // Help mode state
    private bool _isHelpMode;

    // WM_MOVING snap logic
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromRect(ref RECT lprc, uint dwFlags);

    /// <summary>
    /// Together with MonitorFromRect, used only by SnapHook to find the work area of the monitor
    /// under the dragged window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    /// <summary>
    /// Sent while the window is being dragged; its lParam points at the proposed window rectangle,
    /// which the handler may rewrite.
    /// </summary>
    private const int WM_MOVING = 0x0216;
    /// <summary>
    /// In pixels; an edge closer than this to a work-area edge is pulled onto that edge.
    /// </summary>
    private const int SNAP_DISTANCE = 15;
    /// <summary>
    /// Makes MonitorFromRect return the nearest monitor even when the rectangle lies off every
    /// screen.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>
    /// Sequential layout matches the native four-int rectangle, so PtrToStructure and
    /// StructureToPtr can copy it to and from lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Native layout read by GetMonitorInfo; cbSize must hold the struct size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// Five colours per theme. In ThemeDefs the Dim, Scroll, Thumb and Select entries reuse Main's
    /// RGB and differ only in alpha.
    /// </summary>
    private struct ThemeColors
    {
        public System.Windows.Media.Color Main;
        public System.Windows.Media.Color Dim;
        public System.Windows.Media.Color Scroll;
        public System.Windows.Media.Color Thumb;
        public System.Windows.Media.Color Select;
    }

    // Tag autocomplete state
    private List<string> _tagCandidates = new();
    /// <summary>
    /// Index into _tagCandidates of the highlighted entry, or -1 while the popup is closed.
    /// </summary>
    private int _tagPopupIndex = -1;
    private int _tagHashPosition = -1; // Position of # in the text

    // Tag color config state
    private int _tagEditIndex = -1;

    /// <summary>
    /// Archived tasks in display order. A number typed in archive mode is a 1-based index into this
    /// list, so it is fetched again after every restore.
    /// </summary>
    private List<TaskItem> _archiveList = new();

    /// <summary>
    /// Creates the services, loads saved settings and input history, and wires window events.
    /// ApplyConfig runs here so the theme brushes exist before OnLoaded renders.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        _vm = new MainViewModel();
        _parser = new DateParser();
        // The reminder and CSV services share the view model's database.
        _reminder = new ReminderService(_vm.Database);
        _hotkey = new GlobalHotkeyService();
        _trayService = new TrayIconService();
        _windowProfile = new WindowProfileService();
        _csvService = new CsvService(_vm.Database);
        _configService = new ConfigService();
        _lastKnownDate = DateTime.Today;
        // Read before ApplyConfig, which applies the size to InputBox.
        _fontSize = _configService.Config.FontSize;

        ApplyConfig();

        // Setup debounce timer for Save() calls from LocationChanged/SizeChanged
        _saveDebounceTimer = new DispatcherTimer();
        _saveDebounceTimer.Interval = TimeSpan.FromMilliseconds(300);
        _saveDebounceTimer.Tick += SaveDebounce_Tick;

        // Load input history
        _inputHistory = new List<string>(_configService.Config.InputHistory);

        // Restoring the position, the first render, the timers, the hotkey and the snap hook all
        // wait for Loaded, when the window handle is available.
        Loaded += OnLoaded;
        Closed += OnClosed;
        LocationChanged += OnLocationChanged;

        // Tag autocomplete: monitor text changes in InputBox
        InputBox.TextChanged += InputBox_TextChanged;
    }

    /// <summary>
    /// Rebuilds the five theme brushes from ThemeDefs and recolours the fixed controls. Rows, menus
    /// and screens take the new brushes only when they are next rendered. A null or unknown theme
    /// name falls back to Green.
    /// </summary>
    private void ApplyTheme()
    {
        string theme = _configService.Config.Theme ?? "Green";
        if (!ThemeDefs.ContainsKey(theme)) theme = "Green";
        var td = ThemeDefs[theme];

        // New brush objects are created rather than recoloured, so elements built before this call
        // keep their old colours until they are rerendered.
        ThemeMain = new SolidColorBrush(td.Main);
        ThemeDim = new SolidColorBrush(td.Dim);
        ThemeScroll = new SolidColorBrush(td.Scroll);
        ThemeThumb = new SolidColorBrush(td.Thumb);
        ThemeSelectBg = new SolidColorBrush(td.Select);

        // Apply to static controls
        InputBox.Foreground = ThemeMain;
        InputBox.CaretBrush = ThemeMain;
        StatusBar.Foreground = ThemeMain;
        ConfirmLine.Foreground = ThemeMain;
        TitleLabel.Foreground = ThemeMain;
        PinButton.Foreground = ThemeMain;
        MinButton.Foreground = ThemeMain;
        CloseButton.Foreground = ThemeMain;
    }

    /// <summary>
    /// The keys must match the names ProcessConfigValue stores for theme choices 1-4.
    /// </summary>
    private static readonly Dictionary<string, ThemeColors> ThemeDefs = new()
    {
        ["Green"] = new ThemeColors
        {
            Main = System.Windows.Media.Color.FromRgb(0x00, 0xFF, 0x00),
            Dim = System.Windows.Media.Color.FromArgb(0x4D, 0x00, 0xFF, 0x00),
            Scroll = System.Windows.Media.Color.FromArgb(0x64, 0x00, 0xFF, 0x00),
            Thumb = System.Windows.Media.Color.FromArgb(0xB4, 0x00, 0xFF, 0x00),
            Select = System.Windows.Media.Color.FromArgb(0x28, 0x00, 0xFF, 0x00),
        },
        ["Amber"] = new ThemeColors
        {
            Main = System.Windows.Media.Color.FromRgb(0xFF, 0xBF, 0x00),
            Dim = System.Windows.Media.Color.FromArgb(0x4D, 0xFF, 0xBF, 0x00),
            Scroll = System.Windows.Media.Color.FromArgb(0x64, 0xFF, 0xBF, 0x00),
            Thumb = System.Windows.Media.Color.FromArgb(0xB4, 0xFF, 0xBF, 0x00),
            Select = System.Windows.Media.Color.FromArgb(0x28, 0xFF, 0xBF, 0x00),
        },
        ["Blue"] = new ThemeColors
        {
            Main = System.Windows.Media.Color.FromRgb(0x64, 0xB4, 0xFF),
            Dim = System.Windows.Media.Color.FromArgb(0x4D, 0x64, 0xB4, 0xFF),
            Scroll = System.Windows.Media.Color.FromArgb(0x64, 0x64, 0xB4, 0xFF),
            Thumb = System.Windows.Media.Color.FromArgb(0xB4, 0x64, 0xB4, 0xFF),
            Select = System.Windows.Media.Color.FromArgb(0x28, 0x64, 0xB4, 0xFF),
        },
        ["White"] = new ThemeColors
        {
            Main = System.Windows.Media.Color.FromRgb(0xDC, 0xDC, 0xDC),
            Dim = System.Windows.Media.Color.FromArgb(0x4D, 0xDC, 0xDC, 0xDC),
            Scroll = System.Windows.Media.Color.FromArgb(0x64, 0xDC, 0xDC, 0xDC),
            Thumb = System.Windows.Media.Color.FromArgb(0xB4, 0xDC, 0xDC, 0xDC),
            Select = System.Windows.Media.Color.FromArgb(0x28, 0xDC, 0xDC, 0xDC),
        },
    };

    #region Tag Autocomplete

    /// <summary>
    /// Opens the tag popup while the caret sits inside a #word. It scans back from the caret for
    /// '#', takes the text between it and the caret as a keyword, and lists every known tag that
    /// contains it, ignoring case; an empty keyword lists all tags. Example: '資料 #wo' with the
    /// caret at the end gives the keyword 'wo', so a tag 'work' is listed.
    /// </summary>
    private void InputBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Don't show popup during edit/config mode
        if (_isEditingNote || _isConfigMode || _isEditing)
        {
            CloseTagPopup();
            return;
        }

        string text = InputBox.Text;
        int caret = InputBox.CaretIndex;

        // Find the last # before caret
        int hashPos = -1;
        // The scan stops at a space unless that space is the character just before the caret. So
        // '#a b' with the caret after b finds no '#', while '#tag ' still yields the keyword 'tag
        // '.
        for (int i = caret - 1; i >= 0; i--)
        {
            if (text[i] == '#') { hashPos = i; break; }
            if (text[i] == ' ' && i < caret - 1) break; // Stop at space (keyword boundary)
        }

        if (hashPos < 0)
        {
            CloseTagPopup();
            return;
        }

        string keyword = text.Substring(hashPos + 1, caret - hashPos - 1);
        // Remembered so ConfirmTagSelection knows where the replacement starts.
        _tagHashPosition = hashPos;

        // Filter tags
        var allTags = _configService.GetAllTags();
        _tagCandidates = new List<string>();
        foreach (var tag in allTags)
        {
            if (string.IsNullOrEmpty(keyword) ||
                tag.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                _tagCandidates.Add(tag);
            }
        }

        if (_tagCandidates.Count == 0)
        {
            CloseTagPopup();
            return;
        }

        // Each text change resets the highlight to the first candidate.
        _tagPopupIndex = 0;
        RenderTagPopup();
        TagPopup.IsOpen = true;
    }

    /// <summary>
    /// Rebuilds one clickable line per candidate, each in its tag's configured colour, with the
    /// entry at _tagPopupIndex highlighted; it runs again after every selection move.
    /// </summary>
    private void RenderTagPopup()
    {
        TagPopupPanel.Children.Clear();
        var font = (FontFamily)FindResource("TerminalFont");

        for (int i = 0; i < _tagCandidates.Count; i++)
        {
            string tag = _tagCandidates[i];
            var (r, g, b) = _configService.GetTagColor(tag);

            var tb = new TextBlock
            {
                FontFamily = font,
                FontSize = _fontSize,
                Padding = new Thickness(4, 2, 4, 2),
                Cursor = System.Windows.Input.Cursors.Hand,
            };

            if (i == _tagPopupIndex)
            {
                tb.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0x3C, 0x00, 0xFF, 0x00));
            }
            else
                tb.Background = Brushes.Transparent;

            var tagBrush = new SolidColorBrush(
                System.Windows.Media.Color.FromRgb(r, g, b));
            tb.Foreground = tagBrush;
            tb.Text = $"#{tag}";

            // Copied into a local so each click handler captures its own index rather than the
            // shared loop variable's final value.
            int index = i;
            tb.MouseLeftButtonDown += (s, ev) =>
            {
                _tagPopupIndex = index;
                ConfirmTagSelection();
            };

            TagPopupPanel.Children.Add(tb);
        }
    }

    /// <summary>
    /// Replaces the span from '#' to the caret with '#' plus the chosen tag and keeps everything
    /// after the caret. Example: '報告 #wo' with the caret at 6 and tag 'work' becomes '報告 #work',
    /// with the caret at 3+1+4 = 8.
    /// </summary>
    private void ConfirmTagSelection()
    {
        // Covers an index that no longer matches the candidate list, for instance after the list
        // was cleared.
        if (_tagPopupIndex < 0 || _tagPopupIndex >= _tagCandidates.Count)
        {
            CloseTagPopup();
            return;
        }

        string selectedTag = _tagCandidates[_tagPopupIndex];
        string text = InputBox.Text;
        string before = text.Substring(0, _tagHashPosition);
        // After the keyword = rest of text after caret
        int caret = InputBox.CaretIndex;
        string after = caret < text.Length ? text.Substring(caret) : "";

        // The handler is detached while the text is replaced, so the edit does not reopen the
        // popup for the new #word.
        InputBox.TextChanged -= InputBox_TextChanged;
        InputBox.Text = before + "#" + selectedTag + after;
        InputBox.CaretIndex = _tagHashPosition + 1 + selectedTag.Length;
        InputBox.TextChanged += InputBox_TextChanged;

        CloseTagPopup();
    }

    /// <summary>
    /// Clearing the candidates makes later selection moves do nothing until the popup is filled
    /// again.
    /// </summary>
    private void CloseTagPopup()
    {
        TagPopup.IsOpen = false;
        _tagCandidates.Clear();
        _tagPopupIndex = -1;
        _tagHashPosition = -1;
    }

    /// <summary>
    /// Moves the highlight by direction and wraps around: up from the first entry selects the last,
    /// and down from the last selects the first.
    /// </summary>
    private void MoveTagPopupSelection(int direction)
    {
        if (_tagCandidates.Count == 0) return;
        _tagPopupIndex += direction;
        if (_tagPopupIndex < 0) _tagPopupIndex = _tagCandidates.Count - 1;
        if (_tagPopupIndex >= _tagCandidates.Count) _tagPopupIndex = 0;
        RenderTagPopup();
    }

    #endregion

    /// <summary>
    /// Pushes the stored settings to the window and the reminder service. Opacity is stored as a
    /// percentage, so 85 becomes 0.85.
    /// </summary>
    private void ApplyConfig()
    {
        Opacity = _configService.Config.Opacity / 100.0;
        _reminder.ReminderHour = _configService.Config.TodayReminderHour;
        _reminder.ReminderMinute = _configService.Config.TodayReminderMinute;
        _reminder.WeekReminderHour = _configService.Config.WeekReminderHour;
        _reminder.WeekReminderMinute = _configService.Config.WeekReminderMinute;
        // The week reminder takes a DayOfWeek, converted by the config service from its stored day
        // string.
        _reminder.WeekReminderDay = _configService.GetWeekReminderDayOfWeek();
        InputBox.FontSize = _fontSize;
        ApplyTheme();
    }

    /// <summary>
    /// Window-procedure hook used while the window is dragged. It pulls each edge of the proposed
    /// rectangle onto the matching work-area edge when it is less than SNAP_DISTANCE pixels away,
    /// and keeps width and height unchanged. Example: a work-area left of 0 and a proposed left of
    /// 10 give |10-0| &lt; 15, so left becomes 0 and right becomes 0 + width. It returns zero and
    /// never sets handled, so normal processing of the message continues.
    /// </summary>
    private nint SnapHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WM_MOVING)
        {
            var rectObj = Marshal.PtrToStructure<RECT>(lParam);
            int width = rectObj.Right - rectObj.Left;
            int height = rectObj.Bottom - rectObj.Top;

            var hMonitor = MonitorFromRect(ref rectObj, MONITOR_DEFAULTTONEAREST);
            var monitorInfo = new MONITORINFO();
            monitorInfo.cbSize = Marshal.SizeOf<MONITORINFO>();
            GetMonitorInfo(hMonitor, ref monitorInfo);
            // The work area is used rather than the full monitor, so the window snaps against the
            // taskbar edge instead of under it.
            var work = monitorInfo.rcWork;

            // Snap left
            if (Math.Abs(rectObj.Left - work.Left) < SNAP_DISTANCE)
            {
                rectObj.Left = work.Left;
                rectObj.Right = rectObj.Left + width;
            }
            // Snap right
            if (Math.Abs(rectObj.Right - work.Right) < SNAP_DISTANCE)
            {
                // This is tested after the left snap, so when both edges are in range, as with a
                // window nearly as wide as the work area, the right edge wins.
                rectObj.Right = work.Right;
                rectObj.Left = rectObj.Right - width;
            }
            // Snap top
            if (Math.Abs(rectObj.Top - work.Top) < SNAP_DISTANCE)
            {
                rectObj.Top = work.Top;
                rectObj.Bottom = rectObj.Top + height;
            }
            // Snap bottom
            if (Math.Abs(rectObj.Bottom - work.Bottom) < SNAP_DISTANCE)
            {
                // Like the right edge, the bottom edge is tested last and overrides a top snap
                // when both apply.
                rectObj.Bottom = work.Bottom;
                rectObj.Top = rectObj.Bottom - height;
            }

            // Writing the adjusted rectangle back into lParam is what makes the snapped position
            // take effect.
            Marshal.StructureToPtr(rectObj, lParam, true);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Restores the saved position and sets up the tray with callbacks marshalled onto the UI
    /// thread through Dispatcher.Invoke. It then draws the list and starts the per-minute timer and
    /// the global hotkey. The snap hook is added last, once PresentationSource can return the
    /// window's HwndSource.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _windowProfile.RestorePosition(this);
        _trayService.Initialize(this, () => Dispatcher.Invoke(RestoreFromTray), () => Dispatcher.Invoke(Close));
        RenderDisplay();
        ShowPromotionMessage();
        FocusList();
        StartTickTimer();
        RegisterGlobalHotkey();

        // Shows a first-use hint only when there are no tasks at all.
        if (_vm.TotalCount == 0)
            ShowAutoHideMessage("💡 タスクを入力して Enter / help でヘルプ表示");

        var source = PresentationSource.FromVisual(this) as HwndSource;
        source?.AddHook(SnapHook);
    }

    /// <summary>
    /// Saves the final position directly rather than through the debounce, then stops the timers
    /// and releases the hotkey, the tray icon and the notifications.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _windowProfile.SavePosition(this);
        _tickTimer?.Stop();
        _saveDebounceTimer!.Stop();
        _hotkey.Dispose();
        _trayService.Dispose();
        NotificationService.Cleanup();
    }

    /// <summary>
    /// Restarting the timer on every move means only the last position of a drag is saved.
    /// </summary>
    private void OnLocationChanged(object? sender, EventArgs e)
    {
        _saveDebounceTimer!.Stop();
        _saveDebounceTimer.Start();
    }

    /// <summary>
    /// Stops itself first, so each burst of moves leads to exactly one save.
    /// </summary>
    private void SaveDebounce_Tick(object? sender, EventArgs e)
    {
        _saveDebounceTimer!.Stop();
        _windowProfile.SavePosition(this);
    }

    private void RegisterGlobalHotkey()
    {
        _hotkey.Register(this, ToggleWindowVisibility);
    }

    /// <summary>
    /// The hotkey hides the window when it is shown normally and restores it otherwise;
    /// Window_StateChanged keeps WindowState at Normal so this test stays meaningful.
    /// </summary>
    private void ToggleWindowVisibility()
    {
        if (IsVisible && WindowState == WindowState.Normal)
            MinimizeToTray();
        else
            RestoreFromTray();
    }

    /// <summary>
    /// Hiding keeps the window out of view until the tray icon or the hotkey calls RestoreFromTray.
    /// </summary>
    private void MinimizeToTray()
    {
        Hide();
    }

    /// <summary>
    /// Ends with FocusList so keys go straight to list navigation after a restore. App calls it
    /// too when a reminder toast is clicked.
    /// </summary>
    internal void RestoreFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        FocusList();
    }

    private void MinimizeButton_Click(object sender, MouseButtonEventArgs e)
    {
        MinimizeToTray();
    }

    private void CloseButton_Click(object sender, MouseButtonEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// A minimize from the system becomes a Hide, and the state is set back to Normal so a later
    /// Show displays the window at its normal size.
    /// </summary>
    private void Window_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            MinimizeToTray();
            WindowState = WindowState.Normal;
        }
    }

    /// <summary>
    /// Checks once a minute. _lastPromoteCheck starts now, so the first hourly recheck comes an
    /// hour after load.
    /// </summary>
    private void StartTickTimer()
    {
        _tickTimer = new DispatcherTimer();
        _tickTimer.Interval = TimeSpan.FromMinutes(1);
        _tickTimer.Tick += TickTimer_Tick;
        _tickTimer.Start();
        _lastPromoteCheck = DateTime.Now;
    }

    /// <summary>
    /// On the first tick of a new day it resets the reminder flags, runs a full promotion and
    /// always redraws. On other ticks it promotes again once 60 minutes have passed since the last
    /// check, and redraws only if something was promoted. Reminders are checked on every tick
    /// either way.
    /// </summary>
    private void TickTimer_Tick(object? sender, EventArgs e)
    {
        var today = DateTime.Today;
        var now = DateTime.Now;

        if (today != _lastKnownDate)
        {
            _lastKnownDate = today;
            // Reminder flags are reset once per calendar day, on the first tick that sees the new
            // date.
            _reminder.ResetFlags();
            // Full promote cycle on date change
            int count = _vm.PromoteAndReload();
            RenderDisplay();
            if (count > 0)
                ShowAutoHideMessage($"📅 日付変更: {count}件のタスクを昇格しました");
            _lastPromoteCheck = now;
        }
        else
        {
            // Periodic re-check every 60 minutes
            if ((now - _lastPromoteCheck).TotalMinutes >= 60)
            {
                // The redraw is skipped when nothing was promoted, so the hourly check does not
                // rebuild the list needlessly.
                int count = _vm.PromoteAndReload();
                if (count > 0)
                {
                    RenderDisplay();
                    ShowAutoHideMessage($"📅 {count}件のタスクを昇格しました");
                }
                _lastPromoteCheck = now;
            }
        }

        _reminder.Check();
    }

    /// <summary>
    /// Reports the view model's last promotion count once at load, when it is above zero.
    /// </summary>
    private void ShowPromotionMessage()
    {
        if (_vm.LastPromotedCount > 0)
            ShowAutoHideMessage($"📅 {_vm.LastPromotedCount}件のタスクを昇格しました");
    }

    /// <summary>
    /// Shows message on the confirm line for three seconds. Any running timer is dropped first, so
    /// a new message always gets its full three seconds instead of vanishing with the earlier one.
    /// </summary>
    private void ShowAutoHideMessage(string message)
    {
        if (_autoHideTimer != null)
        {
            _autoHideTimer.Stop();
            _autoHideTimer = null;
        }

        ConfirmLine.Text = message;
        ConfirmLine.Visibility = Visibility.Visible;

        _autoHideTimer = new DispatcherTimer();
        _autoHideTimer.Interval = TimeSpan.FromSeconds(3);
        _autoHideTimer.Tick += (s, e) =>
        {
            _autoHideTimer.Stop();
            _autoHideTimer = null;
            ConfirmLine.Visibility = Visibility.Collapsed;
        };
        _autoHideTimer.Start();
    }

    /// <summary>
    /// Steps the font size by delta, clamped to 8-24, and saves it. At 24, Ctrl++ leaves the size
    /// at 24 but still rerenders and shows the message.
    /// </summary>
    private void ChangeFontSize(int delta)
    {
        _fontSize = Math.Clamp(_fontSize + delta, 8, 24);
        _configService.SetFontSize(_fontSize);
        InputBox.FontSize = _fontSize;
        RenderDisplay();
        ShowAutoHideMessage($"✅ Font: {_fontSize}px");
    }

    /// <summary>
    /// Rebuilds the whole list from _vm.Rows and adds exactly one TaskPanel child per row, in
    /// order; ScrollToSelected relies on this to map the selected row index to a child. Headers and
    /// memos are plain text. Task rows are three-column grids that carry their DisplayRow in Tag
    /// for the click handlers.
    /// </summary>
    private void RenderDisplay()
    {
        TaskPanel.Children.Clear();
        var font = (FontFamily)FindResource("TerminalFont");

        foreach (var row in _vm.Rows)
        {
            if (row.Type == DisplayRow.RowType.Header)
            {
                var headerText = new TextBlock
                {
                    Text = row.ToDisplayString(),
                    FontFamily = font,
                    FontSize = _fontSize,
                    Padding = new Thickness(0, 1, 0, 1),
                    Background = TransparentBrush,
                    Foreground = ThemeMain
                };
                TaskPanel.Children.Add(headerText);
            }
            else if (row.Type == DisplayRow.RowType.Memo)
            {
                var memoColor = ThemeMain.Color;
                // Memo text uses the theme colour at a reduced alpha, worked out on each render so
                // it follows theme changes.
                var memoBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xB4, memoColor.R, memoColor.G, memoColor.B));
                var memoText = new TextBlock
                {
                    Text = "📝 " + row.MemoText,
                    FontFamily = font,
                    FontSize = Math.Max(8, _fontSize - 1),
                    Padding = new Thickness(0, 0, 0, 1),
                    Margin = new Thickness(_fontSize * 2, 0, 0, 0),
                    Foreground = memoBrush,
                    Background = TransparentBrush
                };
                TaskPanel.Children.Add(memoText);
            }
            else
            {
                var rowGrid = new Grid
                {
                    Tag = row,
                    Background = row.IsSelected ? ThemeSelectBg : TransparentBrush
                };

                // Column widths scale with the font. At 14 px the cursor column is 16 px wide and
                // the check-and-date column 49 px, and the title takes the rest.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_fontSize + 2) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_fontSize * 3.5) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var cursor = new TextBlock
                {
                    Text = row.IsSelected ? "▸" : "",
                    FontFamily = font,
                    FontSize = _fontSize,
                    Foreground = ThemeMain,
                    Padding = new Thickness(0, 1, 0, 1),
                    TextAlignment = TextAlignment.Center
                };
                Grid.SetColumn(cursor, 0);
                rowGrid.Children.Add(cursor);

                // The check mark and the display date form the clickable left column that
                // Row_CheckClick handles.
                var checkChar = row.Task!.IsCompleted ? "[x]" : "[ ]";
                var dateText = row.Task!.DisplayDate;
                var leftSide = $"{checkChar} {dateText} ";

                var checkText = new TextBlock
                {
                    Text = leftSide,
                    FontFamily = font,
                    FontSize = _fontSize,
                    Foreground = row.Task!.IsCompleted ? ThemeDim : ThemeMain,
                    Padding = new Thickness(0, 1, 0, 1),
                    Tag = row
                };
                checkText.MouseLeftButtonDown += Row_CheckClick;
                Grid.SetColumn(checkText, 1);
                rowGrid.Children.Add(checkText);

                // A non-negative OverdueDays adds a day-count marker after the title; a negative
                // value adds nothing.
                var overdueMarker = "";
                if (row.Task!.OverdueDays >= 0)
                    overdueMarker = $" ⚠+{row.Task!.OverdueDays}d";

                var repeatIcon = row.Task!.RepeatIcon;
                if (repeatIcon.Length > 0) repeatIcon = " " + repeatIcon;

                var titleText = new TextBlock
                {
                    FontFamily = font,
                    FontSize = _fontSize,
                    Padding = new Thickness(0, 1, 0, 1)
                };

                // Completed beats overdue: a finished overdue task is drawn dimmed, not in the
                // overdue colour.
                var titleBrush = row.Task!.IsCompleted ? ThemeDim
                    : (row.IsOverdue ? OverdueColor : ThemeMain);

                // Title (clickable — toggles memo)
                var titleRun = new System.Windows.Documents.Run
                {
                    Text = row.Task!.Title + overdueMarker + repeatIcon,
                    Foreground = titleBrush
                };
                titleText.Inlines.Add(titleRun);

                // Memo icon (if memo exists)
                if (!string.IsNullOrEmpty(row.Task!.Note))
                {
                    // The arrow shows whether this task's memo row is currently expanded.
                    var memoRun = new System.Windows.Documents.Run
                    {
                        Text = _vm.IsMemoVisible(row.Task!.Id) ? " 📝▼" : " 📝▶",
                        Foreground = ThemeDim
                    };
                    var memoColor = ThemeMain.Color;
                    memoRun.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xC8, memoColor.R, memoColor.G, memoColor.B));
                    titleText.Inlines.Add(memoRun);
                }

                // Tag (if set)
                if (!string.IsNullOrEmpty(row.Task!.Tag))
                {
                    // Each tag is drawn in the colour the config service returns for it.
                    var (tr, tg, tb) = _configService.GetTagColor(row.Task!.Tag);
                    var tagBrush = new SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(tr, tg, tb));
                    var tagRun = new System.Windows.Documents.Run
                    {
                        Text = $" #{row.Task!.Tag}",
                        Foreground = tagBrush
                    };
                    titleText.Inlines.Add(tagRun);
                }

                titleText.Tag = row;
                // A hand cursor on the title shows that a click toggles a memo; without a note the
                // click only selects the row.
                titleText.Cursor = !string.IsNullOrEmpty(row.Task!.Note)
                    ? System.Windows.Input.Cursors.Hand
                    : System.Windows.Input.Cursors.Arrow;
                titleText.MouseLeftButtonDown += Row_TitleClick;
                Grid.SetColumn(titleText, 2);
                rowGrid.Children.Add(titleText);

                rowGrid.Cursor = System.Windows.Input.Cursors.Hand;
                // A left-click anywhere on the row selects it; a right-click opens the context
                // menu.
                rowGrid.MouseLeftButtonDown += Row_CursorMove;
                rowGrid.MouseRightButtonUp += Row_RightClick;

                TaskPanel.Children.Add(rowGrid);
            }
        }

        StatusBar.FontSize = Math.Max(8, _fontSize - 2);
        // Search takes priority over sort in the status bar. When neither is active, it shows the
        // date, done/total, the overdue count and [H] while completed tasks are hidden.
        if (_vm.IsSearching)
        {
            StatusBar.Text = $"🔍 '{_vm.SearchFilter}' {_vm.MatchCount} matches  Esc解除";
            StatusBar.Foreground = ThemeMain;
        }
        else if (_vm.IsSorted)
        {
            StatusBar.Text = $"📊 {_vm.SortLabel}  Esc解除";
            StatusBar.Foreground = ThemeMain;
        }
        else
        {
            var now = DateTime.Now.ToString("M/d (ddd)");
            var overdueText = _vm.OverdueCount > 0 ? $"⚠{_vm.OverdueCount}" : "⚠0";
            var hideText = _vm.HideCompleted ? " [H]" : "";
            StatusBar.Text = $"{now}  {_vm.DoneCount}/{_vm.TotalCount} done  {overdueText}{hideText}";
            // The summary turns the overdue colour whenever any task is overdue.
            StatusBar.Foreground = _vm.OverdueCount > 0 ? OverdueColor : ThemeMain;
        }

        // Queued at Loaded priority so the scrollbar is worked out after layout has measured the
        // new rows and updated the scroller's extent.
        Dispatcher.InvokeAsync(() => RenderScrollbar(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Selects the clicked row, toggles its memo when it has a note, then redraws and returns focus
    /// to the list. Marking the event handled stops Row_CursorMove on the parent grid from handling
    /// the same click.
    /// </summary>
    private void Row_TitleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBlock tb) return;
        if (tb.Tag is not DisplayRow row || row.Type != DisplayRow.RowType.Task || row.Task == null) return;

        // Select this row
        for (int i = 0; i < _vm.Rows.Count; i++)
        {
            if (_vm.Rows[i] == row)
            {
                // The cursor is walked one step at a time, first down and then up, until it
                // reaches the row's index. Each loop stops early when a move fails, so an
                // unreachable index leaves the cursor where the walk ended.
                while (_vm.SelectedRowIndex != i && _vm.MoveCursorDown()) { }
                while (_vm.SelectedRowIndex != i && _vm.MoveCursorUp()) { }
                break;
            }
        }

        // Toggle memo display
        if (!string.IsNullOrEmpty(row.Task?.Note))
        {
            _vm.ToggleMemoVisible(row.Task!.Id);
        }

        RenderDisplay();
        FocusList();
        e.Handled = true;
    }

    /// <summary>
    /// Selects the clicked row without toggling anything. It handles clicks on the row background,
    /// because the title and check handlers mark their own clicks handled.
    /// </summary>
    private void Row_CursorMove(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Grid rowGrid) return;
        if (rowGrid.Tag is not DisplayRow row || row.Type != DisplayRow.RowType.Task || row.Task == null) return;

        for (int i = 0; i < _vm.Rows.Count; i++)
        {
            if (_vm.Rows[i] == row)
            {
                while (_vm.SelectedRowIndex != i && _vm.MoveCursorDown()) { }
                while (_vm.SelectedRowIndex != i && _vm.MoveCursorUp()) { }
                break;
            }
        }

        RenderDisplay();
        FocusList();
        e.Handled = true;
    }

    /// <summary>
    /// Selects the row and completes it only if it is still open; clicking [x] on a finished task
    /// just selects it.
    /// </summary>
    private void Row_CheckClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TextBlock tb) return;
        if (tb.Tag is not DisplayRow row || row.Type != DisplayRow.RowType.Task || row.Task == null) return;

        for (int i = 0; i < _vm.Rows.Count; i++)
        {
            if (_vm.Rows[i] == row)
            {
                while (_vm.SelectedRowIndex != i && _vm.MoveCursorDown()) { }
                while (_vm.SelectedRowIndex != i && _vm.MoveCursorUp()) { }
                break;
            }
        }

        // 未完了 → 完了 のみ。完了済みはクリックしても変化なし。
        if (row.Task.IsCompleted)
        {
            RenderDisplay();
            FocusList();
            e.Handled = true;
            return;
        }

        // The row was made the selection above, so the toggle acts on it.
        _vm.ToggleSelectedCompleted();
        RenderDisplay();
        FocusList();
        e.Handled = true;
    }

    /// <summary>
    /// Selects the row, redraws, and opens a context menu built afresh each time with the current
    /// theme, font size and task. The complete, edit, memo and delete items act on the selection
    /// set here; the copy items use the captured row directly.
    /// </summary>
    private void Row_RightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.Tag is not DisplayRow row || row.Type != DisplayRow.RowType.Task || row.Task == null) return;

        for (int i = 0; i < _vm.Rows.Count; i++)
        {
            if (_vm.Rows[i] == row)
            {
                while (_vm.SelectedRowIndex != i && _vm.MoveCursorDown()) { }
                while (_vm.SelectedRowIndex != i && _vm.MoveCursorUp()) { }
                break;
            }
        }
        RenderDisplay();

        // Build custom styled context menu
        var darkBg = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x1E, 0x1E));
        var font = (FontFamily)FindResource("TerminalFont");

        var menu = new ContextMenu
        {
            HasDropShadow = false
        };

        // Custom style via control template
        var template = new ControlTemplate(typeof(ContextMenu));
        // The replacement template draws only a bordered panel. The StackPanel marked as items
        // host is where the menu items are laid out; without IsItemsHost the items would have
        // nowhere to go.
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, darkBg);
        border.SetValue(Border.BorderBrushProperty, ThemeMain);
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.PaddingProperty, new Thickness(0, 4, 0, 4));

        var stackPanel = new FrameworkElementFactory(typeof(StackPanel));
        stackPanel.SetValue(StackPanel.IsItemsHostProperty, true);
        border.AppendChild(stackPanel);
        template.VisualTree = border;
        menu.Template = template;

        // Style for items
        menu.Resources[typeof(MenuItem)] = CreateMenuItemStyle(font, darkBg);

        // Separator style
        var separatorStyle = new Style(typeof(Separator));
        // Styles keyed by type in the menu's resources apply to every MenuItem and Separator
        // inside it.
        separatorStyle.Setters.Add(new Setter(Control.TemplateProperty, CreateSeparatorTemplate()));
        menu.Resources[typeof(Separator)] = separatorStyle;

        // Menu items
        var completeItem = new MenuItem { Header = row.Task.IsCompleted ? "未完了にする" : "完了にする" };
        // Completes or reopens the task, unlike Row_CheckClick, which only completes.
        completeItem.Click += (s, ev) => { _vm.ToggleSelectedCompleted(); RenderDisplay(); };
        menu.Items.Add(completeItem);

        var editItem = new MenuItem { Header = "編集 (F2)" };
        editItem.Click += (s, ev) => StartEdit();
        menu.Items.Add(editItem);

        var memoItem = new MenuItem { Header = "メモ編集 (F3)" };
        memoItem.Click += (s, ev) => StartNoteEdit();
        menu.Items.Add(memoItem);

        menu.Items.Add(new Separator());

        var copyTitleItem = new MenuItem { Header = "タイトルをコピー" };
        copyTitleItem.Click += (s, ev) =>
        {
            Clipboard.SetText(row.Task.Title);
            ShowAutoHideMessage($"✅ Copied: {row.Task.Title}");
        };
        menu.Items.Add(copyTitleItem);

        var copyLineItem = new MenuItem { Header = "行をコピー" };
        copyLineItem.Click += (s, ev) =>
        {
            var checkChar = row.Task.IsCompleted ? "[x]" : "[ ]";
            // Same layout as a rendered row: check mark, display date, title and an optional #tag.
            var lineText = $"{checkChar} {row.Task.DisplayDate} {row.Task.Title}";
            if (!string.IsNullOrEmpty(row.Task.Tag))
                lineText += $" #{row.Task.Tag}";
            Clipboard.SetText(lineText);
            ShowAutoHideMessage("✅ Line copied");
        };
        menu.Items.Add(copyLineItem);

        menu.Items.Add(new Separator());

        var deleteItem = new MenuItem { Header = "削除 (Del)" };
        deleteItem.Click += (s, ev) => RequestDelete();
        menu.Items.Add(deleteItem);

        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Builds a style whose template is a border around the header. The border's background and
    /// padding are bound to the item's own, so the background set by the IsHighlighted trigger
    /// shows on hover.
    /// </summary>
    private Style CreateMenuItemStyle(FontFamily font, SolidColorBrush darkBg)
    {
        var style = new Style(typeof(MenuItem));
        style.Setters.Add(new Setter(ForegroundProperty, ThemeMain));
        style.Setters.Add(new Setter(BackgroundProperty, darkBg));
        style.Setters.Add(new Setter(FontFamilyProperty, font));
        // Cast to double because FontSize is a double property, and a setter value of the wrong
        // type is rejected.
        style.Setters.Add(new Setter(FontSizeProperty, (double)_fontSize));
        style.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 4, 8, 4)));
        style.Setters.Add(new Setter(HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));

        // Hover trigger
        var template = new ControlTemplate(typeof(MenuItem));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        border.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);

        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // ContentSource Header makes the presenter display the item's Header text.
        contentPresenter.SetValue(ContentPresenter.ContentSourceProperty, "Header");
        contentPresenter.SetValue(VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
        contentPresenter.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
        border.AppendChild(contentPresenter);

        template.VisualTree = border;
        var trigger = new Trigger { Property = MenuItem.IsHighlightedProperty, Value = true };
        trigger.Setters.Add(new Setter(BackgroundProperty, ThemeSelectBg));
        template.Triggers.Add(trigger);

        style.Setters.Add(new Setter(Control.TemplateProperty, template));

        return style;
    }

    /// <summary>
    /// A separator becomes a one-pixel line in the dim theme colour with a 4 px margin on every
    /// side.
    /// </summary>
    private ControlTemplate CreateSeparatorTemplate()
    {
        var template = new ControlTemplate(typeof(Separator));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(HeightProperty, 1.0);
        border.SetValue(Border.BackgroundProperty, ThemeDim);
        border.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 4, 4, 4));
        template.VisualTree = border;
        return template;
    }

    #region Config

    /// <summary>
    /// Replaces the list with the numbered settings and their current values; the numbers are what
    /// HandleConfigInput expects. It does not switch modes itself: callers set _isConfigMode and
    /// _configStep.
    /// </summary>
    private void RenderConfigScreen()
    {
        TaskPanel.Children.Clear();
        var font = (FontFamily)FindResource("TerminalFont");

        AddConfigLine("SETTINGS", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        var configItems = new[]
        {
            ("1. ホットキー", _configService.Config.Hotkey),
            ("2. 透過度", $"{_configService.Config.Opacity}%"),
            ("3. 自動起動", _configService.Config.AutoStart ? "ON" : "OFF"),
            ("4. TODAY通知時刻", $"{_configService.Config.TodayReminderHour:D2}:{_configService.Config.TodayReminderMinute:D2}"),
            ("5. WEEK通知曜日", _configService.GetWeekReminderDayJapanese()),
            ("6. WEEK通知時刻", $"{_configService.Config.WeekReminderHour:D2}:{_configService.Config.WeekReminderMinute:D2}"),
            ("7. フォントサイズ", $"{_fontSize}px"),
            ("8. タグ色設定", ""),
            ("9. テーマ", _configService.Config.Theme),
        };

        foreach (var (label, value) in configItems)
        {
            var rowGrid = new Grid();
            // The label column is nine font sizes wide, 126 px at 14 px.
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_fontSize * 9) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var labelText = new TextBlock
            {
                Text = label,
                FontFamily = font,
                FontSize = _fontSize,
                Foreground = ThemeMain,
                Padding = new Thickness(0, 1, 0, 1)
            };
            Grid.SetColumn(labelText, 0);
            rowGrid.Children.Add(labelText);

            var valueText = new TextBlock
            {
                Text = value,
                FontFamily = font,
                FontSize = _fontSize,
                Foreground = ThemeMain,
                Padding = new Thickness(0, 1, 0, 1)
            };
            Grid.SetColumn(valueText, 1);
            rowGrid.Children.Add(valueText);

            TaskPanel.Children.Add(rowGrid);
        }

        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddConfigLine("番号で選択 / Esc で戻る", font, ThemeMain);

        StatusBar.Text = "[CONFIG]";
        StatusBar.Foreground = ThemeMain;
    }

    /// <summary>
    /// Fills TaskPanel with static help rows. Scrolling is done by the help branch of
    /// Window_PreviewKeyDown, and in this mode the scrollbar counts TaskPanel's children.
    /// </summary>
    private void RenderHelpScreen()
    {
        TaskPanel.Children.Clear();
        var font = (FontFamily)FindResource("TerminalFont");

        double col1 = _fontSize * 10; // column 1 width

        // Header
        AddConfigLine("tsk v1.0 - Terminal-style Task Manager", font, ThemeMain);
        AddConfigLine("", font, ThemeMain);

        // COMMANDS
        AddConfigLine("COMMANDS", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddHelpRow("(日付) (タイトル)", "タスク追加", font, col1);
        AddHelpRow("(日付) (タイトル) #タグ", "タグ付き", font, col1);
        AddConfigLine("", font, ThemeMain);

        // ACTION
        AddConfigLine("ACTION (即実行)", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddHelpRow("clear", "完了済みをアーカイブ", font, col1);
        AddHelpRow("purge", "アーカイブ完全削除", font, col1);
        AddHelpRow("export", "CSV出力", font, col1);
        AddHelpRow("import", "CSV読み込み", font, col1);
        AddHelpRow("help", "このヘルプ", font, col1);
        AddConfigLine("", font, ThemeMain);

        // SCREEN (search/sort/archive/config)
        AddConfigLine("SCREEN (画面切替 /付き)", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddHelpRow("/search (keyword)", "絞り込み表示", font, col1);
        AddHelpRow("/search #(tag)", "タグでフィルタ", font, col1);
        AddHelpRow("/sort date|name|status", "一時ソート", font, col1);
        AddHelpRow("/archive", "アーカイブ一覧", font, col1);
        AddHelpRow("/config", "設定画面", font, col1);
        AddConfigLine("", font, ThemeMain);

        // KEYS
        AddConfigLine("KEYS", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddHelpRow("↑↓", "カーソル移動", font, col1);
        AddHelpRow("Tab", "次のカテゴリにジャンプ", font, col1);
        AddHelpRow("Space", "完了/未完了トグル", font, col1);
        AddHelpRow("F2", "編集（タグ保持）", font, col1);
        AddHelpRow("F3", "メモ編集", font, col1);
        AddHelpRow("Del", "削除", font, col1);
        AddHelpRow("/", "入力欄にフォーカス", font, col1);
        AddHelpRow("Esc", "検索/ソート解除/入力解除", font, col1);
        AddHelpRow("Ctrl+C", "タイトルをコピー", font, col1);
        AddHelpRow("Ctrl+H", "完了タスク表示/非表示", font, col1);
        AddHelpRow("Ctrl+Z", "元に戻す (Undo)", font, col1);
        AddHelpRow("Ctrl+↑", "タスクを上に移動", font, col1);
        AddHelpRow("Ctrl+↓", "タスクを下に移動", font, col1);
        AddHelpRow("Ctrl++", "フォント拡大", font, col1);
        AddHelpRow("Ctrl+-", "フォント縮小", font, col1);
        AddHelpRow("Ctrl+Alt+T", "表示/非表示", font, col1);
        AddConfigLine("", font, ThemeMain);
        AddHelpRow("入力欄 ↑↓", "入力履歴を呼び出し", font, col1);
        AddHelpRow("入力欄 #", "タグ補完", font, col1);
        AddConfigLine("", font, ThemeMain);

        // MOUSE
        AddConfigLine("MOUSE", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddHelpRow("[ ] クリック", "未完了タスクを完了", font, col1);
        AddHelpRow("タイトル クリック", "メモ表示/非表示", font, col1);
        AddHelpRow("右クリック", "メニュー表示", font, col1);
        AddConfigLine("", font, ThemeMain);

        // CATEGORIES
        AddConfigLine("CATEGORY", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddHelpRow("TODAY", "今日以前", font, col1);
        AddHelpRow("THIS WEEK", "今週中", font, col1);
        AddHelpRow("NEXT WEEK", "来週", font, col1);
        AddHelpRow("SOMEDAY", "再来週以降 / 日付なし", font, col1);
        AddConfigLine("", font, ThemeMain);

        // DATE INPUT + REPEAT
        AddConfigLine("DATE INPUT", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddHelpRow("0502 資料作成", "→ 5/2", font, col1);
        AddHelpRow("金 レビュー", "→ 今週金曜", font, col1);
        AddHelpRow("来週 企画書", "→ 来週月曜", font, col1);
        AddHelpRow("今月末 報告", "→ 今月末日", font, col1);
        AddHelpRow("月末 報告", "→ 月末", font, col1);
        AddHelpRow("来月末 レビュー", "→ 来月末日", font, col1);
        AddHelpRow("3d レビュー", "→ 3日後", font, col1);
        AddHelpRow("2w 中間報告", "→ 2週間後", font, col1);
        AddHelpRow("資料まとめ", "→ 日付なし(SOMEDAY)", font, col1);
        AddConfigLine("", font, ThemeMain);

        AddConfigLine("REPEAT (繰り返し)", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddHelpRow("毎日 日報", "→ 毎日繰り返し", font, col1);
        AddHelpRow("毎週金 週報", "→ 毎週金曜", font, col1);
        AddHelpRow("毎月15 経費精算", "→ 毎月15日", font, col1);
        AddHelpRow("毎月末 月次報告", "→ 毎月末日", font, col1);
        AddConfigLine("", font, ThemeMain);

        // ARCHIVE
        AddConfigLine("ARCHIVE", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddHelpRow("clear", "完了済み → アーカイブ", font, col1);
        AddHelpRow("/archive", "一覧表示 → 番号で復元", font, col1);
        AddHelpRow("purge", "完全削除（y/n確認）", font, col1);
        AddConfigLine("", font, ThemeMain);

        // THEME
        AddConfigLine("THEME", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddHelpRow("/config → 9", "テーマ変更", font, col1);
        AddHelpRow("", "green/amber/blue/white", font, col1);
        AddConfigLine("", font, ThemeMain);

        // NOTE
        AddConfigLine("NOTE", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddConfigLine("英数字のみの入力はタスク登録されません", font, ThemeMain);
        AddConfigLine("/で始まる未定義入力はエラー表示されます", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddConfigLine("Esc で戻る", font, ThemeMain);

        StatusBar.Text = "[HELP] Esc で戻る";
        StatusBar.Foreground = ThemeMain;
        Dispatcher.InvokeAsync(() => RenderScrollbar(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Adds a two-column row with a fixed-width left column so the descriptions line up.
    /// </summary>
    private void AddHelpRow(string left, string right, FontFamily font, double col1Width)
    {
        var rowGrid = new Grid();
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(col1Width, GridUnitType.Pixel) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftText = new TextBlock
        {
            Text = left,
            FontFamily = font,
            FontSize = _fontSize,
            Foreground = ThemeMain,
            Padding = new Thickness(0, 1, 0, 1)
        };
        Grid.SetColumn(leftText, 0);
        rowGrid.Children.Add(leftText);

        var rightText = new TextBlock
        {
            Text = right,
            FontFamily = font,
            FontSize = _fontSize,
            Foreground = ThemeMain,
            Padding = new Thickness(0, 1, 0, 1)
        };
        Grid.SetColumn(rightText, 1);
        rowGrid.Children.Add(rightText);

        TaskPanel.Children.Add(rowGrid);
    }

    #endregion

    #region Scrollbar

    /// <summary>
    /// Draws a text scrollbar, one character per row height. It estimates a row's height as the
    /// extent divided by the row count, and fits that many characters into the viewport, less two
    /// for the arrows. The thumb is sized by the visible fraction and placed by the scroll ratio.
    /// Nothing is drawn when everything fits.
    /// </summary>
    private void RenderScrollbar()
    {
        ScrollbarPanel.Children.Clear();
        // In help, config and archive modes the rows are TaskPanel's children; otherwise they are
        // the view model's rows.
        int childCount = (_isHelpMode || _isConfigMode || _isArchiveMode) ? TaskPanel.Children.Count : _vm.Rows.Count;
        double viewportHeight = TaskScroller.ViewportHeight;
        double extentHeight = TaskScroller.ExtentHeight;

        if (extentHeight <= viewportHeight || childCount == 0 || viewportHeight <= 0) return;

        // Example: an extent of 1000 over 50 rows gives 20 px per row. A 400 px viewport fits 20
        // characters, and 2 fewer for the arrows leaves 18.
        double charPixelHeight = extentHeight / childCount;
        if (charPixelHeight <= 0) return;
        int totalChars = Math.Max(3, (int)Math.Floor(viewportHeight / charPixelHeight)) - 2;
        if (totalChars < 1) totalChars = 1;

        // Continuing: 18 × 400/1000 = 7.2, which rounds to a thumb of 7 characters.
        int thumbChars = Math.Max(1, (int)Math.Round(totalChars * (viewportHeight / extentHeight)));
        double scrollableHeight = extentHeight - viewportHeight;
        double scrollRatio = scrollableHeight > 0 ? TaskScroller.VerticalOffset / scrollableHeight : 0;
        int availableRange = totalChars - thumbChars;
        // Continuing: an offset of 300 out of 600 scrollable gives a ratio of 0.5 and a range of
        // 11, so thumbTop is round(5.5) = 6, clamped into 0..11.
        int thumbTop = Math.Clamp((int)Math.Round(availableRange * scrollRatio), 0, Math.Max(0, availableRange));

        AddScrollChar("▲", ThemeScroll);
        for (int i = 0; i < totalChars; i++)
        {
            bool isThumb = i >= thumbTop && i < thumbTop + thumbChars;
            AddScrollChar(isThumb ? "█" : "│", isThumb ? ThemeThumb : ThemeScroll);
        }
        AddScrollChar("▼", ThemeScroll);
    }

    /// <summary>
    /// Each scrollbar character is a separate centred TextBlock at the current font size, stacked
    /// in ScrollbarPanel.
    /// </summary>
    private void AddScrollChar(string ch, System.Windows.Media.SolidColorBrush color)
    {
        var font = (FontFamily)FindResource("TerminalFont");
        var tb = new TextBlock
        {
            Text = ch,
            FontFamily = font,
            FontSize = _fontSize,
            Foreground = color,
            Padding = new Thickness(0, 1, 0, 1),
            TextAlignment = System.Windows.TextAlignment.Center
        };
        ScrollbarPanel.Children.Add(tb);
    }

    #endregion

    /// <summary>
    /// Clicking empty list space takes focus off InputBox and back to list navigation.
    /// </summary>
    private void TaskPanel_BackgroundClick(object sender, MouseButtonEventArgs e)
    {
        FocusList();
    }

    /// <summary>
    /// Redraws the thumb on every scroll change, including those caused by BringIntoView.
    /// </summary>
    private void TaskScroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        RenderScrollbar();
    }

    /// <summary>
    /// A resize both redraws the scrollbar after layout and restarts the position-save debounce.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Dispatcher.InvokeAsync(() => RenderScrollbar(), DispatcherPriority.Loaded);
        _saveDebounceTimer!.Stop();
        _saveDebounceTimer.Start();
    }

    /// <summary>
    /// Relies on RenderDisplay adding one TaskPanel child per row, so the selected row index is
    /// also the child index. Out-of-range indices, including -1, are ignored.
    /// </summary>
    private void ScrollToSelected()
    {
        int childIndex = _vm.SelectedRowIndex;
        if (childIndex < 0 || childIndex >= TaskPanel.Children.Count) return;
        if (TaskPanel.Children[childIndex] is FrameworkElement fe)
            fe.BringIntoView();
    }

    /// <summary>
    /// Moves keyboard focus from InputBox to the focusable root grid, so later keys are read as
    /// list commands instead of text. The tag popup is closed first because it only belongs to
    /// typing.
    /// </summary>
    private void FocusList()
    {
        CloseTagPopup();
        Keyboard.ClearFocus();
        RootGrid.Focusable = true;
        RootGrid.Focus();
        Keyboard.Focus(RootGrid);
    }

    /// <summary>
    /// Only the title row and the thin strip below it drag the window, since there is no system
    /// title bar.
    /// </summary>
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    /// <summary>
    /// Toggles always-on-top and swaps the pin glyph to show the new state.
    /// </summary>
    private void PinButton_Click(object sender, MouseButtonEventArgs e)
    {
        _isPinned = !_isPinned;
        Topmost = _isPinned;
        PinButton.Text = _isPinned ? "📌 " : "○ ";
    }

    private void Row_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.Tag is DisplayRow row && row.Type == DisplayRow.RowType.Task && row.Task != null)
        {
            for (int i = 0; i < _vm.Rows.Count; i++)
            {
                if (_vm.Rows[i] == row)
                {
                    while (_vm.SelectedRowIndex != i && _vm.MoveCursorDown()) { }
                    while (_vm.SelectedRowIndex != i && _vm.MoveCursorUp()) { }
                    break;
                }
            }
            // 完了済みはクリックしても変化なし
            if (row.Task.IsCompleted)
            {
                RenderDisplay();
                FocusList();
                return;
            }
            _vm.ToggleSelectedCompleted();
            RenderDisplay();
            FocusList();
        }
        e.Handled = true;
    }

    /// <summary>
    /// Central key router, checked in a fixed order. First come Ctrl shortcuts, then pending purge,
    /// delete and clear confirmations, note editing, task editing, and the archive, help and config
    /// modes. List keys and InputBox keys come last. The order matters: a pending confirmation
    /// captures every key even while InputBox has focus, and each mode returns before normal list
    /// handling can act.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            if (e.Key == Key.OemPlus || e.Key == Key.Add) { ChangeFontSize(+1); e.Handled = true; return; }
            if (e.Key == Key.OemMinus || e.Key == Key.Subtract) { ChangeFontSize(-1); e.Handled = true; return; }
            // Ctrl+C = Copy selected title
            if (e.Key == Key.C) {
                // Nothing is copied when no task is selected, but the key is still consumed.
                if (_vm.SelectedTask != null) {
                    Clipboard.SetText(_vm.SelectedTask.Title);
                    ShowAutoHideMessage($"✅ Copied: {_vm.SelectedTask.Title}");
                }
                e.Handled = true; return;
            }
            // Ctrl+Z = Undo
            if (e.Key == Key.Z)
            {
                if (_vm.CanUndo)
                {
                    // Undo may return null; the list is then redrawn without a message.
                    var undoMsg = _vm.Undo();
                    RenderDisplay();
                    if (undoMsg != null) ShowAutoHideMessage($"↩ {undoMsg}");
                }
                e.Handled = true; return;
            }
            // Ctrl+H = Toggle hide completed
            if (e.Key == Key.H) {
                _vm.ToggleHideCompleted();
                RenderDisplay();
                ShowAutoHideMessage(_vm.HideCompleted ? "✅ 完了タスク: 非表示" : "✅ 完了タスク: 表示");
                e.Handled = true; return;
            }
            // Ctrl+Up/Down = Move task
            if (e.Key == Key.Up) {
                // Reorders the selected task; the view redraws only when the view model reports a
                // move.
                if (_vm.MoveTaskUp()) { RenderDisplay(); ScrollToSelected(); }
                e.Handled = true; return;
            }
            if (e.Key == Key.Down) {
                if (_vm.MoveTaskDown()) { RenderDisplay(); ScrollToSelected(); }
                e.Handled = true; return;
            }
            // Any other Ctrl combination is consumed here, so it never reaches InputBox or the
            // handlers below.
            e.Handled = true;
            return;
        }

        if (_isConfirmingPurge) { HandlePurgeConfirm(e); return; }
        if (_vm.IsConfirmingDelete) { HandleDeleteConfirm(e); return; }
        if (_vm.IsConfirmingClear) { HandleClearConfirm(e); return; }

        if (_isEditingNote)
        {
            // Enter saves the trimmed text as the note, and, as its prompt says, an empty note
            // removes it. Enter and Escape both clear the box and return to the list; other keys
            // pass on unhandled so the note can be typed.
            if (e.Key == Key.Return) { var note = InputBox.Text.Trim(); _vm.CommitNote(note); _isEditingNote = false; InputBox.Text = ""; HideConfirm(); RenderDisplay(); FocusList(); e.Handled = true; }
            else if (e.Key == Key.Escape) { _isEditingNote = false; InputBox.Text = ""; HideConfirm(); FocusList(); e.Handled = true; }
            return;
        }

        if (_isEditing) { HandleEditing(e); return; }

        // Only Escape and Up/Down are acted on here. Other keys are left unhandled so a number or
        // purge can be typed into InputBox.
        if (_isArchiveMode)
        {
            // Only Esc returns to normal mode
            if (e.Key == Key.Escape) { ExitToNormal(); e.Handled = true; return; }
            // Scrolls by two font heights per key press.
            if (e.Key == Key.Up) { TaskScroller.ScrollToVerticalOffset(TaskScroller.VerticalOffset - (_fontSize * 2)); RenderScrollbar(); e.Handled = true; return; }
            if (e.Key == Key.Down) { TaskScroller.ScrollToVerticalOffset(TaskScroller.VerticalOffset + (_fontSize * 2)); RenderScrollbar(); e.Handled = true; return; }
            return;
        }

        if (_isHelpMode)
        {
            if (e.Key == Key.Escape) { ExitToNormal(); e.Handled = true; return; }
            if (e.Key == Key.Up) { TaskScroller.ScrollToVerticalOffset(TaskScroller.VerticalOffset - (_fontSize * 2)); RenderScrollbar(); e.Handled = true; return; }
            if (e.Key == Key.Down) { TaskScroller.ScrollToVerticalOffset(TaskScroller.VerticalOffset + (_fontSize * 2)); RenderScrollbar(); e.Handled = true; return; }
            // Home and End jump to the two ends of the help text.
            if (e.Key == Key.Home) { TaskScroller.ScrollToTop(); RenderScrollbar(); e.Handled = true; return; }
            if (e.Key == Key.End) { TaskScroller.ScrollToEnd(); RenderScrollbar(); e.Handled = true; return; }
            return;
        }

        if (_isConfigMode)
        {
            HandleConfigKey(e);
            return;
        }

        if (InputBox.IsFocused)
        {
            // Tag popup navigation
            if (TagPopup.IsOpen)
            {
                if (e.Key == Key.Up) { MoveTagPopupSelection(-1); e.Handled = true; return; }
                if (e.Key == Key.Down) { MoveTagPopupSelection(+1); e.Handled = true; return; }
                if (e.Key == Key.Tab) { ConfirmTagSelection(); e.Handled = true; return; }
                if (e.Key == Key.Escape) { CloseTagPopup(); e.Handled = true; return; }
            }

            if (e.Key == Key.Up) { NavigateHistory(-1); e.Handled = true; return; }
            if (e.Key == Key.Down) { NavigateHistory(+1); e.Handled = true; return; }

            // Escape from InputBox first undoes an active search, or else an active sort, and
            // always empties the box and returns focus to the list.
            if (e.Key == Key.Escape)
            {
                if (_vm.IsSearching) { _vm.ClearSearch(); RenderDisplay(); }
                else if (_vm.IsSorted) { _vm.ClearSort(); RenderDisplay(); }
                InputBox.Text = ""; _historyIndex = -1; FocusList(); e.Handled = true;
            }
            return;
        }

        // With the list focused, Up and Down move the list cursor; in InputBox they were taken
        // above by the tag popup or the input history.
        if (e.Key == Key.Up) { if (_vm.MoveCursorUp()) { RenderDisplay(); ScrollToSelected(); } FocusList(); e.Handled = true; return; }
        if (e.Key == Key.Down) { if (_vm.MoveCursorDown()) { RenderDisplay(); ScrollToSelected(); } FocusList(); e.Handled = true; return; }

        // With the list focused, Escape clears search before sort, one per press.
        if (e.Key == Key.Escape)
        {
            if (_vm.IsSearching) { _vm.ClearSearch(); RenderDisplay(); e.Handled = true; return; }
            if (_vm.IsSorted) { _vm.ClearSort(); RenderDisplay(); e.Handled = true; return; }
            return;
        }

        switch (e.Key)
        {
            case Key.Space: _vm.ToggleSelectedCompleted(); RenderDisplay(); e.Handled = true; break;
            case Key.Tab: if (_vm.JumpToNextCategory()) { RenderDisplay(); ScrollToSelected(); } e.Handled = true; break;
            case Key.F2: StartEdit(); e.Handled = true; break;
            case Key.F3: StartNoteEdit(); e.Handled = true; break;
            case Key.Delete: RequestDelete(); e.Handled = true; break;
            // The slash key opens an empty input line for typing a command.
            case Key.OemQuestion: InputBox.Focus(); InputBox.Text = ""; e.Handled = true; break;
            // A letter, digit or punctuation key moves focus to InputBox without marking the event
            // handled.
            default: if (IsTextInputKey(e.Key)) InputBox.Focus(); break;
        }
    }

    /// <summary>
    /// y deletes every archived task and returns to the normal list. n or Escape cancels and, if
    /// the archive screen was showing, reloads and redraws it. Every other key is swallowed while
    /// the prompt is up.
    /// </summary>
    private void HandlePurgeConfirm(KeyEventArgs e)
    {
        if (e.Key == Key.Y)
        {
            int purgedCount = _vm.Database.PurgeArchived();
            _isConfirmingPurge = false;
            _archiveList.Clear();
            ExitToNormal();
            ShowAutoHideMessage($"🗑 {purgedCount}件のアーカイブを完全削除");
            e.Handled = true;
        }
        else if (e.Key == Key.N || e.Key == Key.Escape)
        {
            _isConfirmingPurge = false;
            HideConfirm();
            if (_isArchiveMode)
            {
                _archiveList = _vm.Database.GetArchivedTasks();
                RenderArchiveScreen();
                InputBox.Focus();
            }
            else
                FocusList();
            e.Handled = true;
        }
        else
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Keys that start typing from the list: letters, top-row and numpad digits, period, comma and
    /// minus.
    /// </summary>
    private static bool IsTextInputKey(Key key)
    {
        return (key >= Key.A && key <= Key.Z) || (key >= Key.D0 && key <= Key.D9)
            || (key >= Key.NumPad0 && key <= Key.NumPad9) || key == Key.OemPeriod
            || key == Key.OemComma || key == Key.OemMinus;
    }

    /// <summary>
    /// Handles Enter only, and an open tag popup takes Enter first. Otherwise the trimmed text goes
    /// into history and is matched in order against archive-mode input and config input. Next come
    /// the commands clear, export, import, /search, /sort, /archive, purge, /config and help, then
    /// any other slash text and ASCII-only text. Whatever is left is parsed as a new task.
    /// </summary>
    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        // Let popup handle Return when open
        if (TagPopup.IsOpen)
        {
            ConfirmTagSelection();
            e.Handled = true;
            return;
        }
        string text = InputBox.Text.Trim();
        if (string.IsNullOrEmpty(text)) return;
        // Note text is committed by Window_PreviewKeyDown, not here.
        if (_isEditingNote) return;

        // Add to input history
        AddToHistory(text);
        _historyIndex = -1;

        // Archive mode: restore by number, purge
        if (_isArchiveMode)
        {
            // Number input: restore that archived task
            if (int.TryParse(text, out int archiveNum) && archiveNum >= 1 && archiveNum <= _archiveList.Count)
            {
                // Numbers are 1-based, as shown on the archive screen; an out-of-range number
                // falls to the hint below.
                var restoredTask = _archiveList[archiveNum - 1];
                _vm.Database.Unarchive(restoredTask.Id);
                _archiveList = _vm.Database.GetArchivedTasks();
                // Restoring the last archived task leaves archive mode instead of showing an empty
                // screen.
                if (_archiveList.Count == 0)
                {
                    ExitToNormal();
                    ShowAutoHideMessage($"↩ 復元: {restoredTask.Title}（アーカイブは空になりました）");
                }
                else
                {
                    RenderArchiveScreen();
                    ShowAutoHideMessage($"↩ 復元: {restoredTask.Title}");
                    InputBox.Text = "";
                    InputBox.Focus();
                }
            }
            else if (text.Equals("purge", StringComparison.OrdinalIgnoreCase))
            {
                _archiveList = _vm.Database.GetArchivedTasks();
                _purgeTargetCount = _archiveList.Count;
                if (_purgeTargetCount == 0)
                {
                    ShowAutoHideMessage("💡 アーカイブは空です");
                }
                else
                {
                    _isConfirmingPurge = true;
                    ShowConfirm($"Purge {_purgeTargetCount} archived tasks? (y/n)");
                    FocusList();
                }
            }
            else
            {
                ShowAutoHideMessage("💡 番号で復元 / purge で完全削除 / Esc で戻る");
            }
            InputBox.Text = "";
            e.Handled = true;
            return;
        }

        if (_isConfigMode)
        {
            HandleConfigInput(text);
            InputBox.Text = "";
            e.Handled = true;
            return;
        }

        // Check clear
        if (text.Equals("clear", StringComparison.OrdinalIgnoreCase))
        {
            // RequestClear sets the confirming state only when there are completed tasks; the y/n
            // answer is then taken by HandleClearConfirm.
            _vm.RequestClear();
            if (_vm.IsConfirmingClear)
            {
                ShowConfirm($"Clear {_vm.ClearTargetCount} completed tasks? (y/n)");
                InputBox.Text = "";
                FocusList();
            }
            else
            {
                ShowAutoHideMessage("💡 完了済みタスクはありません");
                InputBox.Text = "";
            }
            e.Handled = true;
            return;
        }

        // Check export
        if (text.Equals("export", StringComparison.OrdinalIgnoreCase))
        {
            string csvPath = _csvService.Export();
            // The count reported is the view model's total task count.
            int exportedCount = _vm.TotalCount;
            ShowAutoHideMessage($"✅ {exportedCount}件をCSV出力: {csvPath}");
            InputBox.Text = "";
            FocusList();
            e.Handled = true;
            return;
        }

        // Check import
        if (text.Equals("import", StringComparison.OrdinalIgnoreCase))
        {
            InputBox.Text = "";
            DoImport();
            e.Handled = true;
            return;
        }

        // Check /search keyword
        if (text.StartsWith("/search ", StringComparison.OrdinalIgnoreCase))
        {
            // 8 is the length of '/search ', so '/search 会議' filters by '会議'. A bare '/search' has
            // no trailing space after trimming and falls through to the unknown-command branch.
            string keyword = text.Substring(8).Trim();
            if (!string.IsNullOrEmpty(keyword))
            {
                _vm.SearchFilter = keyword;
                _vm.Reload();
                RenderDisplay();
            }
            InputBox.Text = "";
            FocusList();
            e.Handled = true;
            return;
        }

        // Check /sort [date|name|status]
        if (text.StartsWith("/sort", StringComparison.OrdinalIgnoreCase))
        {
            // Whatever follows '/sort' is trimmed and lowercased, so '/sort Name' selects name.
            // Anything else, including a bare '/sort', only shows the usage hint.
            string mode = text.Length > 5 ? text.Substring(5).Trim().ToLower() : "";
            if (mode == "date" || mode == "name" || mode == "status")
            {
                _vm.SortMode = mode;
                _vm.Reload();
                RenderDisplay();
            }
            else
            {
                ShowAutoHideMessage("⚠ /sort date|name|status");
            }
            InputBox.Text = "";
            FocusList();
            e.Handled = true;
            return;
        }

        // Check /archive (enter archive mode)
        if (text.Equals("/archive", StringComparison.OrdinalIgnoreCase))
        {
            _archiveList = _vm.Database.GetArchivedTasks();
            if (_archiveList.Count == 0)
            {
                ShowAutoHideMessage("💡 アーカイブは空です");
                InputBox.Text = "";
                FocusList();
            }
            else
            {
                // Archive mode is entered only when there is something to show; otherwise a hint
                // is shown and the list keeps focus.
                _isArchiveMode = true;
                RenderArchiveScreen();
                InputBox.Text = "";
                InputBox.Focus();
            }
            e.Handled = true;
            return;
        }

        // Check purge
        if (text.Equals("purge", StringComparison.OrdinalIgnoreCase))
        {
            // Get archived count and show confirmation
            var archived = _vm.Database.GetArchivedTasks();
            _purgeTargetCount = archived.Count;
            if (_purgeTargetCount == 0)
            {
                ShowAutoHideMessage("💡 アーカイブは空です");
            }
            else
            {
                _isConfirmingPurge = true;
                ShowConfirm($"Purge {_purgeTargetCount} archived tasks? (y/n)");
            }
            InputBox.Text = "";
            FocusList();
            e.Handled = true;
            return;
        }

        // Check /config
        if (text.Equals("/config", StringComparison.OrdinalIgnoreCase))
        {
            // _configStep is reset so the next number picks a menu item rather than supplying a
            // value.
            _isConfigMode = true;
            _configStep = null;
            RenderConfigScreen();
            InputBox.Text = "";
            InputBox.Focus();
            e.Handled = true;
            return;
        }

        // Check help
        if (text.Equals("help", StringComparison.OrdinalIgnoreCase) || text.Equals("/help", StringComparison.OrdinalIgnoreCase))
        {
            _isHelpMode = true;
            RenderHelpScreen();
            InputBox.Text = "";
            FocusList();
            e.Handled = true;
            return;
        }

        // Check unknown commands (begins with /)
        if (text.StartsWith("/"))
        {
            ShowAutoHideMessage($"⚠ 不明なコマンド: {text}  (help で一覧表示)");
            InputBox.Text = "";
            FocusList();
            e.Handled = true;
            return;
        }

        // Check ASCII-only input → reject task creation
        if (IsAsciiOnly(text))
        {
            // This check comes after all commands, so English command words still work; a task
            // title must contain at least one non-ASCII character.
            ShowAutoHideMessage("⚠ 日本語を含むテキストを入力してください");
            InputBox.Text = "";
            FocusList();
            e.Handled = true;
            return;
        }

        // Normal task add
        var result = _parser.Parse(text);
        // The parser takes out the date and repeat words, and the tag is then split off what
        // remains of the title.
        var (cleanTitle, tag) = TagHelper.ExtractTag(result.Title);
        if (tag != null) _configService.GetTagColorName(tag); // ensure default assigned
        // Dates are stored as yyyy-MM-dd text, or null for tasks without a date.
        string? dueDateStr = result.DueDate.HasValue ? result.DueDate.Value.ToString("yyyy-MM-dd") : null;
        _vm.AddTask(cleanTitle, result.Category, dueDateStr, result.RepeatRule, tag);
        InputBox.Text = "";
        RenderDisplay();
        // Scrolls to whichever row the view model selected after the add.
        ScrollToSelected();
        FocusList();
        e.Handled = true;
    }

    /// <summary>
    /// Any character above 127 makes the text non-ASCII, so full-width and Japanese characters all
    /// count.
    /// </summary>
    private static bool IsAsciiOnly(string text)
    {
        foreach (var ch in text)
        {
            if (ch > 127) return false;
        }
        return true;
    }

    /// <summary>
    /// Shows _archiveList with 1-based numbers that match the restore input. Each row gives the due
    /// date, the title with a faded tag, and the creation date as MM/dd, right-aligned.
    /// </summary>
    private void RenderArchiveScreen()
    {
        TaskPanel.Children.Clear();
        var font = (FontFamily)FindResource("TerminalFont");
        // At 14 px the number, date and creation columns are 35, 42 and 70 px wide.
        double numWidth = _fontSize * 2.5;
        double dateWidth = _fontSize * 3;
        double createdWidth = _fontSize * 5;

        AddConfigLine($"ARCHIVE ({_archiveList.Count}件)", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);

        var themeColor = ThemeMain.Color;
        // Two alphas of the theme colour: the brighter for number, date and title, the fainter for
        // the creation date.
        var archBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xC8, themeColor.R, themeColor.G, themeColor.B));
        var archDimBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x78, themeColor.R, themeColor.G, themeColor.B));

        for (int i = 0; i < _archiveList.Count; i++)
        {
            var task = _archiveList[i];
            string dateStr = task.DisplayDate;
            string createdStr = task.CreatedAt.ToString("MM/dd");

            var rowGrid = new Grid();
            // Col0: line number (2.5 chars)
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(numWidth, GridUnitType.Pixel) });
            // Col1: date (3 chars)
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(dateWidth, GridUnitType.Pixel) });
            // Col2: title (star)
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Col3: created_at (5 chars, right aligned)
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(createdWidth, GridUnitType.Pixel) });

            var numText = new TextBlock
            {
                Text = $"{i + 1}.",
                FontFamily = font,
                FontSize = _fontSize,
                Foreground = archBrush,
                Padding = new Thickness(0, 1, 0, 1)
            };

            // Col1: date
            var dateText = new TextBlock
            {
                Text = dateStr,
                FontFamily = font,
                FontSize = _fontSize,
                Foreground = archBrush,
                Padding = new Thickness(0, 1, 0, 1)
            };

            Grid.SetColumn(numText, 0);
            rowGrid.Children.Add(numText);

            Grid.SetColumn(dateText, 1);
            rowGrid.Children.Add(dateText);

            // Col2: title + tag
            var titleText = new TextBlock
            {
                FontFamily = font,
                FontSize = _fontSize,
                Padding = new Thickness(0, 1, 0, 1)
            };

            var titleRun = new System.Windows.Documents.Run
            {
                Text = task.Title,
                Foreground = archBrush
            };
            titleText.Inlines.Add(titleRun);

            if (!string.IsNullOrEmpty(task.Tag))
            {
                var (tr, tg, tb) = _configService.GetTagColor(task.Tag);
                var tagRun = new System.Windows.Documents.Run
                {
                    Text = $" #{task.Tag}",
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x80, tr, tg, tb))
                };
                titleText.Inlines.Add(tagRun);
            }

            Grid.SetColumn(titleText, 2);
            rowGrid.Children.Add(titleText);

            // Col3: created_at
            var createdText = new TextBlock
            {
                Text = createdStr,
                FontFamily = font,
                FontSize = _fontSize,
                Foreground = archDimBrush,
                Padding = new Thickness(0, 1, 0, 1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            Grid.SetColumn(createdText, 3);
            rowGrid.Children.Add(createdText);

            TaskPanel.Children.Add(rowGrid);
        }

        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddConfigLine("番号で復元 / purge で完全削除 / Esc で戻る", font, ThemeMain);
        StatusBar.Text = $"[ARCHIVE] {_archiveList.Count}件";
        StatusBar.Foreground = ThemeMain;
        Dispatcher.InvokeAsync(() => RenderScrollbar(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Asks for a CSV file, imports it once confirmed, reloads, and reports the added and skipped
    /// counts. Cancelling the dialog only returns focus to the list.
    /// </summary>
    private void DoImport()
    {
        var dialog = new OpenFileDialog
        {
            Title = "CSVインポート",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv"
        };

        if (dialog.ShowDialog(this) == true)
        {
            var (added, skipped) = _csvService.Import(dialog.FileName);
            _vm.Reload();
            RenderDisplay();
            ShowAutoHideMessage($"✅ {added}件追加 / {skipped}件スキップ");
        }
        FocusList();
    }

    /// <summary>
    /// Only Escape is handled here, stepping back one level: from the palette to the tag list, from
    /// the tag list to the settings menu, and otherwise out of config mode. Enter and digits go
    /// through InputBox to HandleConfigInput.
    /// </summary>
    private void HandleConfigKey(KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            if (_configStep == "tagSelectColor") { _configStep = "tagMenu"; _tagEditIndex = -1; RenderTagColorScreen(); e.Handled = true; return; }
            if (_configStep == "tagMenu") { _configStep = null; RenderConfigScreen(); e.Handled = true; return; }
            ExitConfigMode(); e.Handled = true;
        }
    }

    /// <summary>
    /// With no step pending, the text picks a menu item. Items that need a value set _configStep
    /// and prompt for it, and the next Enter is routed to ProcessConfigValue.
    /// </summary>
    private void HandleConfigInput(string text)
    {
        if (_configStep != null) { ProcessConfigValue(text); return; }
        switch (text)
        {
            case "1": ShowConfirm($"ホットキーは現在 {_configService.Config.Hotkey}（変更は将来対応）"); break;
            case "2": _configStep = "opacity"; ShowConfirm("透過度 (50-100): "); break;
            // Auto-start toggles at once, with no value step.
            case "3": _configService.SetAutoStart(!_configService.Config.AutoStart); RenderConfigScreen(); ShowAutoHideMessage($"✅ 自動起動: {(_configService.Config.AutoStart ? "ON" : "OFF")}"); break;
            case "4": _configStep = "todayTime"; ShowConfirm("TODAY通知時刻 (HH:MM): "); break;
            case "5": _configStep = "weekDay"; ShowConfirm("WEEK通知曜日 (月〜日): "); break;
            case "6": _configStep = "weekTime"; ShowConfirm("WEEK通知時刻 (HH:MM): "); break;
            case "7": _configStep = "fontSize"; ShowConfirm("フォントサイズ (8-24): "); break;
            case "8": _configStep = "tagMenu"; RenderTagColorScreen(); break;
            case "9": _configStep = "theme"; ShowConfirm("1.Green  2.Amber  3.Blue  4.White"); break;
            default: ShowConfirm("1-9の番号を入力 / Escで戻る"); break;
        }
    }

    /// <summary>
    /// Checks the value for the pending step and applies it. Invalid input re-prompts and returns
    /// early, keeping the step so the user can retry; a valid value falls through to clear the
    /// step. Example: for opacity, '120' keeps the step, while '80' saves 80 and sets Opacity to
    /// 0.8.
    /// </summary>
    private void ProcessConfigValue(string text)
    {
        switch (_configStep)
        {
            case "opacity":
                if (int.TryParse(text, out int opacity) && opacity >= 50 && opacity <= 100)
                { _configService.SetOpacity(opacity); Opacity = opacity / 100.0; HideConfirm(); RenderConfigScreen(); ShowAutoHideMessage($"✅ 透過度: {opacity}%"); }
                else { ShowConfirm("50-100の数値を入力: "); return; }
                break;
            case "todayTime":
                if (TryParseTime(text, out int th, out int tm))
                { _configService.SetTodayReminder(th, tm); _reminder.ReminderHour = th; _reminder.ReminderMinute = tm; HideConfirm(); RenderConfigScreen(); ShowAutoHideMessage($"✅ TODAY通知: {th:D2}:{tm:D2}"); }
                else { ShowConfirm("HH:MM形式で入力: "); return; }
                break;
            case "weekDay":
                var dayStr = ConfigService.JapaneseToDayString(text);
                if (dayStr != null)
                { _configService.SetWeekReminderDay(dayStr); _reminder.WeekReminderDay = _configService.GetWeekReminderDayOfWeek(); HideConfirm(); RenderConfigScreen(); ShowAutoHideMessage($"✅ WEEK通知曜日: {_configService.GetWeekReminderDayJapanese()}"); }
                else { ShowConfirm("曜日を入力 (月/火/水/木/金/土/日): "); return; }
                break;
            case "weekTime":
                if (TryParseTime(text, out int wh, out int wm))
                { _configService.SetWeekReminder(wh, wm); _reminder.WeekReminderHour = wh; _reminder.WeekReminderMinute = wm; HideConfirm(); RenderConfigScreen(); ShowAutoHideMessage($"✅ WEEK通知: {wh:D2}:{wm:D2}"); }
                else { ShowConfirm("HH:MM形式で入力: "); return; }
                break;
            case "fontSize":
                if (int.TryParse(text, out int fs) && fs >= 8 && fs <= 24)
                { _fontSize = fs; _configService.SetFontSize(fs); InputBox.FontSize = _fontSize; HideConfirm(); RenderConfigScreen(); ShowAutoHideMessage($"✅ フォント: {fs}px"); }
                else { ShowConfirm("8-24の数値を入力: "); return; }
                break;
            // The tag steps return without clearing _configStep because their handlers manage it.
            case "tagMenu":
                HandleTagMenuInput(text);
                return;
            case "tagSelectColor":
                HandleTagColorSelect(text);
                return;
            case "theme":
                // The order matches the '1.Green 2.Amber 3.Blue 4.White' prompt.
                string[] themes = new[] { "Green", "Amber", "Blue", "White" };
                if (int.TryParse(text, out int themeIdx) && themeIdx >= 1 && themeIdx <= 4)
                {
                    string sel = themes[themeIdx - 1];
                    _configService.Config.Theme = sel;
                    _configService.Save();
                    // ApplyTheme makes new brushes, so the settings screen is redrawn afterwards
                    // to pick them up.
                    ApplyTheme();
                    HideConfirm();
                    RenderConfigScreen();
                    ShowAutoHideMessage($"✅ Theme: {sel}");
                }
                else { ShowConfirm("1-4の番号を入力"); return; }
                break;
        }
        _configStep = null;
    }

    /// <summary>
    /// Lists every known tag, numbered from 1, with its current colour name; HandleTagMenuInput
    /// fetches the same list to map those numbers back to tags.
    /// </summary>
    private void RenderTagColorScreen()
    {
        TaskPanel.Children.Clear();
        var font = (FontFamily)FindResource("TerminalFont");
        var allTags = _configService.GetAllTags();

        AddConfigLine("TAG COLOR SETTINGS", font, ThemeMain);
        AddConfigLine("─────────────────────────────", font, ThemeMain);

        if (allTags.Count == 0)
        {
            AddConfigLine("  (登録されたタグはありません)", font, ThemeDim);
        }
        else
        {
            for (int i = 0; i < allTags.Count; i++)
            {
                string tag = allTags[i];
                string colorName = _configService.GetTagColorName(tag);
                var (r, g, b) = _configService.GetTagColor(tag);
                var tagBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));

                var tagText = new TextBlock
                {
                    FontFamily = font,
                    FontSize = _fontSize,
                    Padding = new Thickness(0, 1, 0, 1)
                };
                var numRun = new System.Windows.Documents.Run { Text = $"  {i + 1}. ", Foreground = ThemeMain };
                var tagRun = new System.Windows.Documents.Run { Text = $"#{tag}", Foreground = tagBrush };
                var colorRun = new System.Windows.Documents.Run { Text = $"  → {colorName}", Foreground = ThemeMain };
                tagText.Inlines.Add(numRun);
                tagText.Inlines.Add(tagRun);
                tagText.Inlines.Add(colorRun);
                TaskPanel.Children.Add(tagText);
            }
        }

        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddConfigLine("番号で色変更 / [d番号]で削除 / Escで戻る", font, ThemeMain);

        StatusBar.Text = "[TAG COLOR]";
        StatusBar.Foreground = ThemeMain;
        HideConfirm();
    }

    /// <summary>
    /// Adds one plain line to TaskPanel; every screen other than the task list uses it for
    /// headings, rules and hints.
    /// </summary>
    private void AddConfigLine(string text, FontFamily font, SolidColorBrush color)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontFamily = font,
            FontSize = _fontSize,
            Foreground = color,
            Padding = new Thickness(0, 1, 0, 1)
        };
        TaskPanel.Children.Add(tb);
    }

    /// <summary>
    /// 'd' or 'D' plus a number removes that tag's colour entry and redraws; a bare number opens
    /// the palette for that tag. Example: 'd2' removes the second listed tag, and '3' edits the
    /// colour of the third.
    /// </summary>
    private void HandleTagMenuInput(string text)
    {
        var allTags = _configService.GetAllTags();

        // [d番号] = delete
        if (text.StartsWith("d") || text.StartsWith("D"))
        {
            if (int.TryParse(text.Substring(1), out int delIdx) && delIdx >= 1 && delIdx <= allTags.Count)
            {
                string tag = allTags[delIdx - 1];
                _configService.RemoveTagColor(tag);
                RenderTagColorScreen();
                ShowAutoHideMessage($"🗑 削除: #{tag}");
            }
            else { ShowConfirm("番号が無効です"); }
            return;
        }

        if (int.TryParse(text, out int idx) && idx >= 1 && idx <= allTags.Count)
        {
            // The chosen index is kept for HandleTagColorSelect, which looks the tag up again by
            // it.
            _tagEditIndex = idx - 1;
            _configStep = "tagSelectColor";
            RenderColorPalette(allTags[_tagEditIndex]);
        }
        else
        {
            ShowConfirm("番号で色変更 / [d番号]で削除 / Escで戻る");
        }
    }

    /// <summary>
    /// Shows the tag in its current colour and every palette entry as a numbered swatch drawn in
    /// its own colour.
    /// </summary>
    private void RenderColorPalette(string tag)
    {
        TaskPanel.Children.Clear();
        var font = (FontFamily)FindResource("TerminalFont");
        var (cr, cg, cb) = _configService.GetTagColor(tag);
        var tagColorBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(cr, cg, cb));

        var titleText = new TextBlock
        {
            FontFamily = font,
            FontSize = _fontSize,
            Padding = new Thickness(0, 1, 0, 1)
        };
        var titleRun = new System.Windows.Documents.Run { Text = "色を選択: ", Foreground = ThemeMain };
        var tagRun = new System.Windows.Documents.Run { Text = $"#{tag}", Foreground = tagColorBrush };
        titleText.Inlines.Add(titleRun);
        titleText.Inlines.Add(tagRun);
        TaskPanel.Children.Add(titleText);

        AddConfigLine("─────────────────────────────", font, ThemeMain);

        for (int i = 0; i < TagHelper.Palette.Length; i++)
        {
            var (colorName, r, g, b) = TagHelper.Palette[i];
            var swatchBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));

            var lineText = new TextBlock
            {
                FontFamily = font,
                FontSize = _fontSize,
                Padding = new Thickness(0, 1, 0, 1)
            };
            // PadLeft(2) aligns one-digit and two-digit numbers.
            var numRun = new System.Windows.Documents.Run { Text = $"  {(i + 1).ToString().PadLeft(2)}. ", Foreground = ThemeMain };
            var swatch = new System.Windows.Documents.Run { Text = "■ " + colorName, Foreground = swatchBrush };
            lineText.Inlines.Add(numRun);
            lineText.Inlines.Add(swatch);
            TaskPanel.Children.Add(lineText);
        }

        AddConfigLine("─────────────────────────────", font, ThemeMain);
        AddConfigLine("番号で選択 / Escでタグ一覧に戻る", font, ThemeMain);

        StatusBar.Text = $"[TAG COLOR] #{tag}";
        StatusBar.Foreground = ThemeMain;
        HideConfirm();
    }

    /// <summary>
    /// Assigns palette entry idx to the tag chosen in the tag menu, then returns to the tag list.
    /// Item1 of a palette entry is its colour name.
    /// </summary>
    private void HandleTagColorSelect(string text)
    {
        var allTags = _configService.GetAllTags();
        if (int.TryParse(text, out int idx) && idx >= 1 && idx <= TagHelper.Palette.Length)
        {
            string tag = allTags[_tagEditIndex];
            string colorName = TagHelper.Palette[idx - 1].Item1;
            _configService.SetTagColor(tag, colorName);
            _configStep = "tagMenu";
            _tagEditIndex = -1;
            RenderTagColorScreen();
            ShowAutoHideMessage($"✅ #{tag} → {colorName}");
        }
        else
        {
            ShowConfirm("1-10の番号を入力");
        }
    }

    /// <summary>
    /// Collects ASCII and full-width digits and ignores everything else. It then reads 4 digits as
    /// HHMM, 3 as HMM, and 1-2 as an hour with minute 0, and rejects an hour over 23 or a minute
    /// over 59. Examples: '18:30' → 1830 → 18:30, '900' → 9:00, '8' → 8:00; '2460' fails on minute
    /// 60, and five digits always fail.
    /// </summary>
    private bool TryParseTime(string text, out int hour, out int minute)
    {
        hour = 0; minute = 0;
        string digits = "";
        foreach (var ch in text)
        {
            if (ch >= '0' && ch <= '9')
                digits += ch;
            // Full-width digits are mapped to their ASCII counterparts by offset.
            if (ch >= '\uFF10' && ch <= '\uFF19')
                digits += (char)(ch - '\uFF10' + '0');
        }
        // Support: "0900"/"18:30", "900", "8"
        if (digits.Length == 4 && int.TryParse(digits.Substring(0, 2), out hour) && int.TryParse(digits.Substring(2, 2), out minute) && hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59) return true;
        if (digits.Length == 3 && int.TryParse(digits.Substring(0, 1), out hour) && int.TryParse(digits.Substring(1, 2), out minute) && hour >= 0 && hour <= 23 && minute >= 0 && minute <= 59) return true;
        if (digits.Length >= 1 && digits.Length <= 2 && int.TryParse(digits, out hour) && hour >= 0 && hour <= 23) { minute = 0; return true; }
        // The outputs are reset so a failed parse never leaves partial values.
        hour = 0; minute = 0;
        return false;
    }

    /// <summary>
    /// Leaves config mode and reloads the list, since settings such as font size and theme change
    /// how rows are drawn.
    /// </summary>
    private void ExitConfigMode()
    {
        _isConfigMode = false;
        _configStep = null;
        HideConfirm();
        _vm.Reload();
        RenderDisplay();
        FocusList();
    }

    /// <summary>
    /// Loads the selected task's edit text into InputBox, selected so that typing replaces it. A
    /// null edit text means nothing can be edited, and no mode is entered.
    /// </summary>
    private void StartEdit()
    {
        string? editText = _vm.GetEditText();
        if (editText == null) return;
        _isEditing = true;
        InputBox.Text = editText;
        InputBox.Focus();
        InputBox.SelectAll();
        ShowConfirm("Editing... Enter=確定 Esc=キャンセル");
    }

    /// <summary>
    /// Enter parses the text again as for a new task, date words and #tag included, and commits it
    /// to the selected task; empty text ends editing with no change. Escape discards the edit. Both
    /// close the popup and return to the list.
    /// </summary>
    private void HandleEditing(KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            CloseTagPopup();
            var text = InputBox.Text.Trim();
            if (!string.IsNullOrEmpty(text))
            {
                var result = _parser.Parse(text);
                var (cleanTitle, tag) = TagHelper.ExtractTag(result.Title);
                if (tag != null) _configService.GetTagColorName(tag);
                string? dueDateStr = result.DueDate.HasValue ? result.DueDate.Value.ToString("yyyy-MM-dd") : null;
                // No repeat rule is passed here, unlike in AddTask.
                _vm.CommitEdit(cleanTitle, result.Category, dueDateStr, tag);
            }
            _isEditing = false;
            InputBox.Text = "";
            HideConfirm();
            RenderDisplay();
            FocusList();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseTagPopup();
            _isEditing = false;
            InputBox.Text = "";
            HideConfirm();
            RenderDisplay();
            FocusList();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Puts the view model into delete confirmation for the selected task; the next key goes to
    /// HandleDeleteConfirm.
    /// </summary>
    private void RequestDelete()
    {
        if (_vm.SelectedTask == null) return;
        _vm.RequestDelete();
        ShowConfirm($"Delete \"{_vm.SelectedTask.Title}\"? (y/n)");
    }

    /// <summary>
    /// y deletes and n or Escape cancels; every other key is swallowed until one of these is
    /// pressed.
    /// </summary>
    private void HandleDeleteConfirm(KeyEventArgs e)
    {
        if (e.Key == Key.Y)
        {
            _vm.ConfirmDelete();
            HideConfirm();
            RenderDisplay();
            e.Handled = true;
        }
        else if (e.Key == Key.N || e.Key == Key.Escape)
        {
            _vm.CancelDelete();
            HideConfirm();
            e.Handled = true;
        }
        else { e.Handled = true; }
    }

    /// <summary>
    /// Same pattern as the delete confirmation, applied to clearing the completed tasks.
    /// </summary>
    private void HandleClearConfirm(KeyEventArgs e)
    {
        if (e.Key == Key.Y)
        {
            _vm.ConfirmClear();
            HideConfirm();
            RenderDisplay();
            e.Handled = true;
        }
        else if (e.Key == Key.N || e.Key == Key.Escape)
        {
            _vm.CancelClear();
            HideConfirm();
            e.Handled = true;
        }
        else { e.Handled = true; }
    }

    /// <summary>
    /// Shows a message that stays until HideConfirm, since any pending auto-hide timer is stopped
    /// first.
    /// </summary>
    private void ShowConfirm(string message)
    {
        if (_autoHideTimer != null)
        {
            _autoHideTimer.Stop();
            _autoHideTimer = null;
        }
        ConfirmLine.Text = message;
        ConfirmLine.FontSize = Math.Max(8, _fontSize - 1);
        ConfirmLine.Foreground = ThemeMain;
        ConfirmLine.Visibility = Visibility.Visible;
    }

    private void HideConfirm()
    {
        if (_autoHideTimer != null)
        {
            _autoHideTimer.Stop();
            _autoHideTimer = null;
        }
        ConfirmLine.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Enters note editing with the selected task's note preloaded and selected; Enter and Escape
    /// are then handled near the top of Window_PreviewKeyDown.
    /// </summary>
    private void StartNoteEdit()
    {
        if (_vm.SelectedTask == null) return;
        _isEditingNote = true;
        var note = _vm.GetSelectedNote();
        InputBox.Text = note;
        InputBox.Focus();
        InputBox.SelectAll();
        ShowConfirm("📝 メモ編集: Enter=確定 Esc=キャンセル (空欄で削除)");
    }

    /// <summary>
    /// Keeps at most 30 distinct entries, newest first; entering an existing text again moves it to
    /// the front. The list is copied into the config and saved on every entry.
    /// </summary>
    private void AddToHistory(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        _inputHistory.Remove(text);
        _inputHistory.Insert(0, text);
        if (_inputHistory.Count > 30) _inputHistory.RemoveAt(_inputHistory.Count - 1);
        _historyIndex = -1;
        _configService.Config.InputHistory = new List<string>(_inputHistory);
        _configService.Save();
    }

    /// <summary>
    /// Steps the history index by direction, clamped between -1 and the oldest entry. +1 moves to
    /// older entries, and reaching -1 empties the box. The caret goes to the end of a recalled
    /// entry.
    /// </summary>
    private void NavigateHistory(int direction)
    {
        if (_inputHistory.Count == 0) return;
        int next = _historyIndex + direction;
        if (next < -1) next = -1;
        if (next >= _inputHistory.Count) next = _inputHistory.Count - 1;
        _historyIndex = next;
        if (_historyIndex < 0) { InputBox.Text = ""; }
        else { InputBox.Text = _inputHistory[_historyIndex]; InputBox.CaretIndex = InputBox.Text.Length; }
    }

    /// <summary>
    /// Clears every mode flag and the pending purge, closes the popup and the prompt, and empties
    /// the input, then reloads and redraws the task list.
    /// </summary>
    private void ExitToNormal()
    {
        _isArchiveMode = false;
        _isHelpMode = false;
        _isConfigMode = false;
        _isEditingNote = false;
        _isEditing = false;
        _isConfirmingPurge = false;
        _configStep = null;
        _tagEditIndex = -1;
        CloseTagPopup();
        HideConfirm();
        InputBox.Text = "";
        _historyIndex = -1;
        _vm.Reload();
        RenderDisplay();
        FocusList();
    }
}
