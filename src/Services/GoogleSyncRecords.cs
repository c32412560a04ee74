/*
 * Holds the OAuth client settings, the connected account details and the per-run counts for online
 * calendar sync.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Task = System.Threading.Tasks.Task;

namespace DesktopSmartCalendar.Services;

public sealed record GoogleOAuthClientConfig(string ClientId, string ClientSecret, string AuthUri, string TokenUri, string SourceLabel);

public sealed record GoogleAccountInfo(string Email, string DisplayName, DateTimeOffset ConnectedAtUtc);

public sealed record GoogleCalendarSyncResult(
    int PulledCreatedOrUpdated,
    int PulledDeleted,
    int PushedUploaded,
    int PushedDeleted,
    DateTimeOffset CompletedAtUtc)
{
    /// <summary>
    /// Only pulled counts decide this, so a run that only uploaded or deleted remotely leaves it
    /// false.
    /// </summary>
    public bool HasLocalDataChanges => PulledCreatedOrUpdated > 0 || PulledDeleted > 0;
    /// <summary>
    /// Deletions add both directions: 2 pulled plus 1 pushed shows 3.
    /// </summary>
    public string SummaryText => $"가져옴 {PulledCreatedOrUpdated}건 · 업로드 {PushedUploaded}건 · 삭제 반영 {PulledDeleted + PushedDeleted}건";
}
