/*
 * Opens the quick editor for one date and returns a bool asynchronously.
 */
using System.Threading.Tasks;

namespace DesktopSmartCalendar.Services;

public interface IQuickEditorDialogService
{
    Task<bool> ShowQuickEditorAsync(System.DateOnly date);
}
