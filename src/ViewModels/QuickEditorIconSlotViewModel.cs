/*
 * Marked fields become generated Icon and IsSelected properties that raise change notifications,
 * while Index stays fixed after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DesktopSmartCalendar.ViewModels;

/// Lightweight swatch for quick-editor icon flyouts (avoids a VM with side effects per slot).
public sealed partial class QuickEditorIconSlotViewModel : ObservableObject
{
    public int Index { get; }

    [ObservableProperty]
    private string _icon;

    [ObservableProperty]
    private bool _isSelected;

    public QuickEditorIconSlotViewModel(int index, string icon)
    {
        Index = index;
        // Setting the field directly stores the starting icon without raising a change
        // notification.
        _icon = icon;
    }
}
