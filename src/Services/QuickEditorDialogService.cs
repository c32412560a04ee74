using System.Threading.Tasks;

namespace DesktopSmartCalendar.Services;

// PLACEHOLDER: to be replaced by the real implementation.
public sealed class QuickEditorDialogService : IQuickEditorDialogService
{
    public QuickEditorDialogService() { }

    public Task<bool> ShowQuickEditorAsync(System.DateOnly date) => throw new NotImplementedException();
}
