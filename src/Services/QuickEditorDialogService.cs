/*
 * Opens the quick editor for one date: builds its view model over the shared repositories, loads
 * it, shows QuickEditorWindow modally over the main window and reports whether anything was saved.
 */
using System.Windows;
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.ViewModels;
using DesktopSmartCalendar.Views;

namespace DesktopSmartCalendar.Services;

public sealed class QuickEditorDialogService : IQuickEditorDialogService
{
    private readonly ICalendarItemRepository _calendarItemRepository;
    private readonly IKoreanCalendarService _koreanCalendarService;
    private readonly IAppSettingRepository _appSettingRepository;

    public QuickEditorDialogService(
        ICalendarItemRepository calendarItemRepository,
        IKoreanCalendarService koreanCalendarService,
        IAppSettingRepository appSettingRepository)
    {
        _calendarItemRepository = calendarItemRepository;
        _koreanCalendarService = koreanCalendarService;
        _appSettingRepository = appSettingRepository;
    }

    /// <summary>
    /// Returns the view model's HasChanges once the window closes, so the caller reloads the month
    /// only when an entry was added, edited, ticked or deleted.
    /// </summary>
    public async Task<bool> ShowQuickEditorAsync(DateOnly date)
    {
        var viewModel = new QuickEditorViewModel(date, _calendarItemRepository, _koreanCalendarService, _appSettingRepository);
        await viewModel.LoadAsync().ConfigureAwait(true);

        var window = new QuickEditorWindow(viewModel);
        // Owner can only be a window that has been shown; before that the editor centres on the
        // screen instead.
        var owner = Application.Current?.MainWindow;
        if (owner is not null && owner != window && owner.IsLoaded)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        window.ShowDialog();
        return viewModel.HasChanges;
    }
}
