/*
 * Shows one sticky note whose placement is stored in its view model, writes the user's moves and
 * resizes back to that view model, and snaps the note during a native drag. The constructor
 * applies the stored placement. Once the window handle exists, a message hook rewrites the
 * proposed drag rectangle using MagneticSnapCalculator. The _isApplyingLayout flag keeps layout
 * that the code sets itself from being captured as user geometry. The monitor list and other-note
 * bounds are cached between the start and end of each move loop. OnClosed removes the hook and
 * event handlers and disposes the view model.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using DesktopSmartCalendar.ViewModels;
using DesktopSmartCalendar.Services;

namespace DesktopSmartCalendar.Views;

public partial class StickyNoteWindow : Window
{
    /// <summary>
    /// For WM_MOVING, lParam points to a RECT holding the proposed window bounds in physical
    /// pixels, and the hook may rewrite it. The enter and exit messages bracket the modal move or
    /// size loop.
    /// </summary>
    private const int WmMoving = 0x0216;
    private const int WmEnterSizeMove = 0x0231;
    private const int WmExitSizeMove = 0x0232;

    private readonly IMonitorPlacementService _monitorPlacementService;
    /// <summary>
    /// Given this note's Id, returns the bounds used as snap targets besides the monitors. When it
    /// is null, the note snaps only to monitors.
    /// </summary>
    private readonly Func<string, IReadOnlyList<SnapRect>>? _otherNoteBoundsProvider;
    private HwndSource? _hwndSource;
    private IReadOnlyList<MonitorWorkArea>? _cachedMonitorsDuringDrag;
    private IReadOnlyList<SnapRect>? _cachedOtherNotesDuringDrag;
    /// <summary>
    /// True while the code itself sets Left, Top, Width or Height, so the resulting LocationChanged
    /// and SizeChanged events are not written back through CaptureGeometry.
    /// </summary>
    private bool _isApplyingLayout;

    public StickyNoteViewModel ViewModel => (StickyNoteViewModel)DataContext;

    public StickyNoteWindow(
        StickyNoteViewModel viewModel,
        IMonitorPlacementService monitorPlacementService,
        Func<string, IReadOnlyList<SnapRect>>? otherNoteBoundsProvider = null)
    {
        InitializeComponent();
        _monitorPlacementService = monitorPlacementService;
        _otherNoteBoundsProvider = otherNoteBoundsProvider;
        DataContext = viewModel;

        viewModel.RollUpChanged += OnRollUpChanged;
        viewModel.DeleteRequested += OnDeleteRequested;

        // 必须在 HWND 创建后才能挂 hook（此时 HwndSource 才可用），否则拖动无磁吸
        SourceInitialized += OnSourceInitialized;

        // This runs before the window is loaded, and CaptureGeometry also ignores events until
        // IsLoaded is true.
        ApplyPlacementFromViewModel();
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle != IntPtr.Zero)
        {
            _hwndSource = HwndSource.FromHwnd(handle);
            _hwndSource?.AddHook(WndProc);
        }
    }

    public void ApplyPlacementFromViewModel()
    {
        _isApplyingLayout = true;
        try
        {
            // Manual startup location is required so that the stored Left and Top are used instead
            // of a computed startup position.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = ViewModel.PosX;
            Top = ViewModel.PosY;
            Width = ViewModel.ExpandedWidth;
            ApplyRollUpHeight();
        }
        finally
        {
            _isApplyingLayout = false;
        }
    }

    private void ApplyRollUpHeight()
    {
        if (ViewModel.IsRolledUp)
        {
            // MinHeight is lowered before Height is set, because a Height of 36 would otherwise be
            // clamped by the earlier 160 minimum.
            MinHeight = StickyNoteViewModel.RolledUpHeight;
            Height = StickyNoteViewModel.RolledUpHeight;
            ResizeMode = ResizeMode.NoResize;
            return;
        }

        MinHeight = 160;
        // A stored ExpandedHeight of 120 gives 160, while 300 stays 300.
        Height = Math.Max(160, ViewModel.ExpandedHeight);
        ResizeMode = ResizeMode.CanResizeWithGrip;
    }

    private void OnRollUpChanged(object? sender, EventArgs e)
    {
        // The same guard applies here so that the roll-up height change is not saved as a user
        // resize.
        _isApplyingLayout = true;
        try
        {
            ApplyRollUpHeight();
        }
        finally
        {
            _isApplyingLayout = false;
        }
    }

    private void OnDeleteRequested(object? sender, EventArgs e)
    {
        Close();
    }

    private async void HeaderBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Double-click toggles roll-up
        if (e.ClickCount == 2)
        {
            // The event is marked handled before the await, so this second click does not continue
            // routing.
            e.Handled = true;
            await ViewModel.ToggleRollUpCommand.ExecuteAsync(null);
            return;
        }

        if (e.ButtonState == MouseButtonState.Pressed)
        {
            try
            {
                // DragMove runs the modal move loop, which produces the WM_ENTERSIZEMOVE,
                // WM_MOVING and WM_EXITSIZEMOVE messages that WndProc handles. It throws
                // InvalidOperationException if the left button is no longer down.
                DragMove();
            }
            catch (InvalidOperationException)
            {
                // 忽略 DragMove 期间鼠标状态已变化的竞态
            }
        }
    }

    private void EditTitleButton_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The TextBlock and TextBox share one grid column, so only one of them is visible at a
        // time. SelectAll lets typing replace the whole title.
        TitleDisplayText.Visibility = Visibility.Collapsed;
        TitleBox.Visibility = Visibility.Visible;
        TitleBox.Focus();
        TitleBox.SelectAll();
    }

    private void TitleBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter and Escape take the same path, and this code only switches visibility back.
        if (e.Key is Key.Enter or Key.Escape)
        {
            e.Handled = true;
            FinishTitleEdit();
        }
    }

    private void TitleBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Losing focus also ends editing. If Enter already ended it, running this again only
        // repeats the same visibility settings.
        FinishTitleEdit();
    }

    private void FinishTitleEdit()
    {
        TitleBox.Visibility = Visibility.Collapsed;
        TitleDisplayText.Visibility = Visibility.Visible;
    }

    private void Window_LocationChanged(object? sender, EventArgs e)
    {
        CaptureGeometry();
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        CaptureGeometry();
    }

    private void CaptureGeometry()
    {
        if (_isApplyingLayout || !IsLoaded)
        {
            return;
        }

        // The monitor is resolved from the current rectangle, so its device name and DPI scale are
        // stored together with the position.
        var monitor = _monitorPlacementService.GetMonitorForRect(Left, Top, ActualWidth, ActualHeight);
        ViewModel.UpdateGeometry(Left, Top, ActualWidth, ActualHeight, monitor.DeviceName, monitor.DpiScale);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmEnterSizeMove)
        {
            // The monitors and other notes are queried once per move loop instead of on every
            // WM_MOVING message.
            _cachedMonitorsDuringDrag = _monitorPlacementService.GetMonitors();
            _cachedOtherNotesDuringDrag = _otherNoteBoundsProvider?.Invoke(ViewModel.Id)
                ?? Array.Empty<SnapRect>();
        }
        else if (msg == WmExitSizeMove)
        {
            _cachedMonitorsDuringDrag = null;
            _cachedOtherNotesDuringDrag = null;
        }
        else if (msg == WmMoving && lParam != IntPtr.Zero)
        {
            var rect = Marshal.PtrToStructure<NativeRect>(lParam);
            // WM_MOVING coordinates are physical pixels, so they are divided by the DPI scale to
            // get DIPs. At a scale of 1.5, Left 300 px becomes 200 DIP. A scale that is not
            // positive falls back to 1.0 to avoid dividing by zero.
            var dpi = VisualTreeHelper.GetDpi(this);
            var scaleX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1.0;
            var scaleY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1.0;

            // Width and height stay in pixels so the window can be shifted without changing its
            // size.
            var width = rect.Right - rect.Left;
            var height = rect.Bottom - rect.Top;
            var proposed = new SnapRect(
                rect.Left / scaleX,
                rect.Top / scaleY,
                width / scaleX,
                height / scaleY);

            // If a WM_MOVING message arrives with no cache, the values are queried directly.
            var monitors = _cachedMonitorsDuringDrag ?? _monitorPlacementService.GetMonitors();
            var otherNotes = _cachedOtherNotesDuringDrag
                ?? _otherNoteBoundsProvider?.Invoke(ViewModel.Id)
                ?? Array.Empty<SnapRect>();

            var snap = MagneticSnapCalculator.CalculateSnap(
                proposed,
                otherNotes,
                monitors,
                thresholdDip: 14);

            if (snap.SnappedX || snap.SnappedY)
            {
                if (snap.SnappedX)
                {
                    // The snapped value is converted back to pixels: 200 DIP at 1.5 gives 300 px.
                    // Right is set to Left plus the original pixel width, and each axis is
                    // adjusted independently.
                    var physicalLeft = (int)Math.Round(snap.Left * scaleX);
                    rect.Left = physicalLeft;
                    rect.Right = physicalLeft + width;
                }

                if (snap.SnappedY)
                {
                    var physicalTop = (int)Math.Round(snap.Top * scaleY);
                    rect.Top = physicalTop;
                    rect.Bottom = physicalTop + height;
                }

                // The changed RECT is written back into lParam, and returning 1 with handled set
                // tells Windows the rectangle was modified. Moves that do not snap return zero
                // with handled left false.
                Marshal.StructureToPtr(rect, lParam, false);
                handled = true;
                return (IntPtr)1;
            }
        }

        return IntPtr.Zero;
    }

    protected override void OnClosed(EventArgs e)
    {
        SourceInitialized -= OnSourceInitialized;
        _hwndSource?.RemoveHook(WndProc);
        _hwndSource = null;
        ViewModel.RollUpChanged -= OnRollUpChanged;
        ViewModel.DeleteRequested -= OnDeleteRequested;
        // The view model is disposed here, so it must not be used after this window closes.
        ViewModel.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// The sequential layout of four ints matches the Win32 RECT, so lParam can be read and written
    /// directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
