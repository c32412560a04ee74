/*
 * String key-value settings store: read one key or all of them, set a value, and delete a key,
 * with DeleteAsync reporting its outcome as a bool.
 */
namespace DesktopSmartCalendar.Data.Repositories;

public interface IAppSettingRepository
{
    Task<string?> GetAsync(string key, CancellationToken cancellationToken = default);
    Task<IReadOnlyDictionary<string, string>> GetAllAsync(CancellationToken cancellationToken = default);
    Task SetAsync(string key, string value, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default);
}
