using System.Windows.Forms;
using DesktopSmartCalendar.Domain.Enums;

namespace DesktopSmartCalendar.Services;

/// <summary>
/// 창 없이 동작하는 앱이 다시 창으로 돌아갈 수 있도록 Windows 알림 영역(System Tray)
/// 아이콘과 우클릭 메뉴를 제공합니다.
/// </summary>
public sealed class SystemTrayService : ISystemTrayService, IDisposable
{
    /// <summary>
    /// Supplies the theme list, the accent presets and the current selections used to build the
    /// submenus.
    /// </summary>
    private readonly IThemeService _themeService;
    /// <summary>
    /// Stays null until Initialize and is set back to null by Dispose; Initialize and
    /// ShowNotification both test it.
    /// </summary>
    private NotifyIcon? _notifyIcon;
    private ToolStripMenuItem? _privacyMenuItem;
    private ToolStripMenuItem? _desktopPinMenuItem;
    private ToolStripMenuItem? _autoStartMenuItem;
    private ToolStripMenuItem? _themeParentMenuItem;
    private ToolStripMenuItem? _googleAccountMenuItem;
    private ToolStripMenuItem? _googleSyncNowMenuItem;
    /// <summary>
    /// Owned by this service: it is either loaded from resources or drawn here, and Dispose
    /// releases it.
    /// </summary>
    private System.Drawing.Icon? _trayIcon;
    private bool _disposed;

    public event EventHandler? ShowCalendarRequested;
    public event EventHandler? NewStickyNoteRequested;
    public event EventHandler? TodayQuickMemoRequested;
    public event EventHandler? TogglePrivacyBlurRequested;
    public event EventHandler? ToggleDesktopPinRequested;
    public event EventHandler? ToggleAutoStartRequested;
    public event EventHandler? BringNotesToFrontRequested;
    /// <summary>
    /// Raised only for built-in themes; ThemeKeySelected is raised for both built-in and custom
    /// skins.
    /// </summary>
    public event EventHandler<AppThemeId>? ThemeSelected;
    /// <summary>키 단위 스킨(테마) 선택(사용자 정의 스킨 포함)</summary>
    public event EventHandler<string>? ThemeKeySelected;
    public event EventHandler<string>? AccentColorSelected;
    public event EventHandler? OpenAiSkinGeneratorRequested;
    public event EventHandler? OpenGoogleAccountRequested;
    public event EventHandler? SyncGoogleCalendarRequested;
    public event EventHandler? ExitRequested;

    /// <summary>
    /// Map keys to menu items so check marks can be moved later without rebuilding the menu.
    /// Lookups ignore case, so keys differing only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, ToolStripMenuItem> _themeMenuItems = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ToolStripMenuItem> _accentMenuItems = new(StringComparer.OrdinalIgnoreCase);

    public SystemTrayService(IThemeService? themeService = null)
    {
        // With no service passed in, it falls back to a ThemeService built with a null argument.
        _themeService = themeService ?? new ThemeService(null);
    }

    public void Initialize()
    {
        // Makes repeated calls harmless, so the menu and icon are created only once.
        if (_notifyIcon is not null)
        {
            return;
        }

        // The drawn fallback shows the day of the month at Initialize time and is never redrawn
        // afterwards.
        _trayIcon = LoadEmbeddedAppIcon() ?? CreateCalendarTrayIcon(DateTime.Today.Day);

        var contextMenu = new ContextMenuStrip();
        contextMenu.Items.Add("달력 열기", image: null, (_, _) => ShowCalendarRequested?.Invoke(this, EventArgs.Empty));
        contextMenu.Items.Add("새 포스트잇 (Ctrl+Alt+N)", image: null, (_, _) => NewStickyNoteRequested?.Invoke(this, EventArgs.Empty));
        contextMenu.Items.Add("오늘 빠른 메모 (Ctrl+Alt+T)", image: null, (_, _) => TodayQuickMemoRequested?.Invoke(this, EventArgs.Empty));
        contextMenu.Items.Add("모든 포스트잇 앞으로", image: null, (_, _) => BringNotesToFrontRequested?.Invoke(this, EventArgs.Empty));
        contextMenu.Items.Add(new ToolStripSeparator());

        // CheckOnClick is false, so clicking only raises the event; the check mark follows
        // UpdateDesktopPinState.
        _desktopPinMenuItem = new ToolStripMenuItem("바탕화면 고정 (WorkerW)") { CheckOnClick = false };
        _desktopPinMenuItem.Click += (_, _) => ToggleDesktopPinRequested?.Invoke(this, EventArgs.Empty);
        contextMenu.Items.Add(_desktopPinMenuItem);

        _privacyMenuItem = new ToolStripMenuItem("프라이버시 블러 모드 (Ctrl+Alt+B)") { CheckOnClick = false };
        _privacyMenuItem.Click += (_, _) => TogglePrivacyBlurRequested?.Invoke(this, EventArgs.Empty);
        contextMenu.Items.Add(_privacyMenuItem);

        _autoStartMenuItem = new ToolStripMenuItem("Windows 시작 시 자동 실행") { CheckOnClick = false };
        _autoStartMenuItem.Click += (_, _) => ToggleAutoStartRequested?.Invoke(this, EventArgs.Empty);
        contextMenu.Items.Add(_autoStartMenuItem);

        _themeParentMenuItem = new ToolStripMenuItem("스킨 선택 (테마)");
        // Must come after _themeParentMenuItem is assigned, because RebuildThemeDropdown returns
        // early while that field is null.
        RebuildThemeDropdown(_themeService.CurrentThemeKey);
        contextMenu.Items.Add(_themeParentMenuItem);

        var accentParentMenuItem = new ToolStripMenuItem("포인트 컬러");
        _accentMenuItems.Clear();
        foreach (var preset in _themeService.AccentPresets)
        {
            // Each click handler captures its own preset's hex, so it reports the colour that was
            // clicked.
            var hex = preset.Hex;
            var colorItem = new ToolStripMenuItem($"{preset.Name} ({preset.Hex})")
            {
                CheckOnClick = false,
                Checked = string.Equals(hex, _themeService.CurrentAccentHex, StringComparison.OrdinalIgnoreCase)
            };
            colorItem.Click += (_, _) => AccentColorSelected?.Invoke(this, hex);
            // If two presets share a hex (ignoring case), only the later item is tracked for check
            // updates.
            _accentMenuItems[hex] = colorItem;
            accentParentMenuItem.DropDownItems.Add(colorItem);
        }
        contextMenu.Items.Add(accentParentMenuItem);
        contextMenu.Items.Add(new ToolStripSeparator());

        _googleAccountMenuItem = new ToolStripMenuItem("Google 계정 로그인 · 연동...");
        _googleAccountMenuItem.Click += (_, _) => OpenGoogleAccountRequested?.Invoke(this, EventArgs.Empty);
        contextMenu.Items.Add(_googleAccountMenuItem);

        // Stays disabled until UpdateGoogleAccountState receives a non-null account.
        _googleSyncNowMenuItem = new ToolStripMenuItem("지금 Google 캘린더 동기화") { Enabled = false };
        _googleSyncNowMenuItem.Click += (_, _) => SyncGoogleCalendarRequested?.Invoke(this, EventArgs.Empty);
        contextMenu.Items.Add(_googleSyncNowMenuItem);
        contextMenu.Items.Add(new ToolStripSeparator());
        contextMenu.Items.Add("종료", image: null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        _notifyIcon = new NotifyIcon
        {
            Icon = _trayIcon,
            Text = "DesktopSmartCalendar",
            ContextMenuStrip = contextMenu,
            Visible = true
        };
        _notifyIcon.DoubleClick += (_, _) => ShowCalendarRequested?.Invoke(this, EventArgs.Empty);
        // A single left click also opens the calendar; the right button is left to show the
        // context menu.
        _notifyIcon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left)
            {
                ShowCalendarRequested?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    public void UpdatePrivacyBlurState(bool isEnabled)
    {
        if (_privacyMenuItem is not null)
        {
            _privacyMenuItem.Checked = isEnabled;
        }

        if (_notifyIcon is not null)
        {
            // The tooltip reflects the blur state, so it can be seen without opening the menu.
            _notifyIcon.Text = isEnabled
                ? "DesktopSmartCalendar (프라이버시 블러 ON)"
                : "DesktopSmartCalendar";
        }
    }

    public void UpdateDesktopPinState(DesktopAttachMode mode)
    {
        if (_desktopPinMenuItem is null)
        {
            return;
        }

        // Both attached modes show as checked; any other mode clears the check and restores the
        // default text.
        _desktopPinMenuItem.Checked = mode is DesktopAttachMode.WorkerWAttached or DesktopAttachMode.BottomMostFallback;
        _desktopPinMenuItem.Text = mode switch
        {
            DesktopAttachMode.WorkerWAttached => "바탕화면 고정 (WorkerW 활성)",
            DesktopAttachMode.BottomMostFallback => "바탕화면 고정 (바닥 창 Fallback)",
            _ => "바탕화면 고정 (WorkerW)"
        };
    }

    public void UpdateAutoStartState(bool isEnabled)
    {
        if (_autoStartMenuItem is not null)
        {
            _autoStartMenuItem.Checked = isEnabled;
        }
    }

    public void UpdateGoogleAccountState(GoogleAccountInfo? account)
    {
        if (_googleAccountMenuItem is not null)
        {
            // A signed-in account shows its email and a check mark; null returns the item to the
            // sign-in prompt.
            _googleAccountMenuItem.Text = account is not null
                ? $"Google 계정 ({account.Email})..."
                : "Google 계정 로그인 · 연동...";
            _googleAccountMenuItem.Checked = account is not null;
        }

        if (_googleSyncNowMenuItem is not null)
        {
            _googleSyncNowMenuItem.Enabled = account is not null;
        }
    }

    public void UpdateThemeState(string themeKey, string accentHex)
    {
        // Checks exactly the item whose key matches, ignoring case, and clears all the others.
        foreach (var (key, subItem) in _themeMenuItems)
        {
            subItem.Checked = string.Equals(key, themeKey, StringComparison.OrdinalIgnoreCase);
        }

        foreach (var (hex, item) in _accentMenuItems)
        {
            item.Checked = string.Equals(hex, accentHex, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>사용자 정의 스킨 목록 변경 등으로 스킨 드롭다운을 처음부터 다시 그립니다.</summary>
    public void RefreshThemeMenu(string activeThemeKey, string activeAccentHex)
    {
        // The rebuild only checks the theme, so the following call re-marks the accent items as
        // well.
        RebuildThemeDropdown(activeThemeKey);
        UpdateThemeState(activeThemeKey, activeAccentHex);
    }

    private void RebuildThemeDropdown(string activeThemeKey)
    {
        if (_themeParentMenuItem is null)
        {
            return;
        }

        // Both the items and the lookup are cleared, so keys of removed custom skins do not stay
        // behind.
        _themeParentMenuItem.DropDownItems.Clear();
        _themeMenuItems.Clear();

        foreach (var theme in _themeService.Themes)
        {
            var key = theme.Key;
            var id = theme.Id;
            var item = new ToolStripMenuItem(theme.DisplayName)
            {
                CheckOnClick = false,
                Checked = string.Equals(key, activeThemeKey, StringComparison.OrdinalIgnoreCase)
            };
            // Built-in items raise both events, id first and then key.
            item.Click += (_, _) =>
            {
                ThemeSelected?.Invoke(this, id);
                ThemeKeySelected?.Invoke(this, key);
            };
            _themeMenuItems[key] = item;
            _themeParentMenuItem.DropDownItems.Add(item);
        }

        var customThemes = _themeService.CustomThemes;
        // The separator and custom section appear only when at least one custom skin exists; names
        // get a star prefix.
        if (customThemes.Count > 0)
        {
            _themeParentMenuItem.DropDownItems.Add(new ToolStripSeparator());
            foreach (var custom in customThemes)
            {
                var key = custom.Key;
                var item = new ToolStripMenuItem($"★ {custom.DisplayName}")
                {
                    CheckOnClick = false,
                    Checked = string.Equals(key, activeThemeKey, StringComparison.OrdinalIgnoreCase)
                };
                item.Click += (_, _) => ThemeKeySelected?.Invoke(this, key);
                // A custom key that matches a built-in key replaces it in the lookup, so later
                // check updates reach only the custom item.
                _themeMenuItems[key] = item;
                _themeParentMenuItem.DropDownItems.Add(item);
            }
        }

        // The AI generator entry is always added last, after a separator.
        _themeParentMenuItem.DropDownItems.Add(new ToolStripSeparator());
        var aiItem = new ToolStripMenuItem("✨ AI 스킨 만들기...");
        aiItem.Click += (_, _) => OpenAiSkinGeneratorRequested?.Invoke(this, EventArgs.Empty);
        _themeParentMenuItem.DropDownItems.Add(aiItem);
    }

    public void ShowNotification(string title, string message)
    {
        // The balloon is requested for 2500 ms. Before Initialize or after Dispose this does
        // nothing.
        _notifyIcon?.ShowBalloonTip(2500, title, message, ToolTipIcon.Info);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before cleanup, so a second Dispose returns at once.
        _disposed = true;
        if (_notifyIcon is not null)
        {
            // Hides the icon before disposing it, so it is removed from the notification area.
            _notifyIcon.Visible = false;
            _notifyIcon.ContextMenuStrip?.Dispose();
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        _trayIcon?.Dispose();
        _trayIcon = null;
    }

    /// <summary>WPF 패킹된 앱 리소스(Assets/...ico)에서 작은 트레이 아이콘을 로드합니다.</summary>
    private static System.Drawing.Icon? LoadEmbeddedAppIcon()
    {
        try
        {
            // Reads the icon through the WPF resource system; any failure, including having no WPF
            // application, ends in the catch block and returns null.
            var resourceInfo = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/DesktopSmartCalendar.ico", UriKind.Absolute));
            if (resourceInfo?.Stream is not { } stream)
            {
                return null;
            }

            using (stream)
            {
                // Asks for the system small-icon size, so the closest image in the .ico file is
                // used.
                return new System.Drawing.Icon(stream, SystemInformation.SmallIconSize);
            }
        }
        catch
        {
            // 리소스를 읽을 수 없는 환경에서는 오늘 날짜 아이콘으로 폴백합니다.
            return null;
        }
    }

    /// <summary>캘린더 모양에 오늘 날짜를 그린 트레이 아이콘을 만듭니다.</summary>
    private static System.Drawing.Icon CreateCalendarTrayIcon(int day)
    {
        // Draws a 32×32 calendar page: a header band on top, the page below it, and an outline.
        using var bitmap = new System.Drawing.Bitmap(32, 32);
        using var g = System.Drawing.Graphics.FromImage(bitmap);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(System.Drawing.Color.Transparent);

        using var paperBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(248, 250, 252));
        using var borderPen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(30, 41, 59), 1.5f);
        g.FillRectangle(paperBrush, 2, 4, 28, 26);

        using var headerBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(59, 130, 246));
        g.FillRectangle(headerBrush, 2, 4, 28, 9);
        // Width and height are one less than the fill, because a GDI+ outline covers one extra
        // pixel and should match the filled area.
        g.DrawRectangle(borderPen, 2, 4, 27, 25);

        using var font = new System.Drawing.Font("Segoe UI", 11f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel);
        using var textBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(15, 23, 42));
        using var format = new System.Drawing.StringFormat
        {
            Alignment = System.Drawing.StringAlignment.Center,
            LineAlignment = System.Drawing.StringAlignment.Center
        };
        // The day number is centred in the 28×16 area below the header, for example "7" or "31".
        g.DrawString(day.ToString(), font, textBrush, new System.Drawing.RectangleF(2, 13, 28, 16), format);

        // GetHicon creates an unmanaged icon handle that must be released with DestroyIcon.
        var handle = bitmap.GetHicon();
        try
        {
            using var icon = System.Drawing.Icon.FromHandle(handle);
            return (System.Drawing.Icon)icon.Clone();
        }
        finally
        {
            // 복제본만 사용하므로 원본 핸들은 즉시 해제합니다.
            DestroyIcon(handle);
        }
    }

    /// <summary>
    /// Native user32 call used to free the handle made by GetHicon.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
