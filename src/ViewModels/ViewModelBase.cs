/*
 * Shared view-model base whose generated IsBusy property raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DesktopSmartCalendar.ViewModels;

public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool _isBusy;
}
