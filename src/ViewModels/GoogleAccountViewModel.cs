/*
 * Holds the state and commands for the account panel, and hands sign-in, sync and sign-out to the
 * injected auth and sync services. The constructor fills the account fields from the auth
 * service's cached account. InitializeAsync should then be awaited to restore a saved session, the
 * stored two-way setting and the last sync time. Sign-in and manual sync both sync the month
 * returned by the focus-month provider, then await the reload callback so the calendar view
 * redraws. Every await resumes on the captured context, so observable properties are set on the
 * calling thread, and SyncAuthFields is the only code that changes the signed-in flag, email and
 * display name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DesktopSmartCalendar.Services;

namespace DesktopSmartCalendar.ViewModels;

public sealed partial class GoogleAccountViewModel : ViewModelBase
{
    private readonly IGoogleAuthService _authService;
    private readonly IGoogleCalendarSyncService _syncService;
    private readonly Func<DateOnly> _focusMonthProvider;
    private readonly Func<Task> _reloadCalendarCallback;
    /// <summary>
    /// Token source for the running interactive sign-in. Each SignInAsync replaces it, and
    /// CancelSignIn cancels it.
    /// </summary>
    private CancellationTokenSource? _signInCts;
    /// <summary>
    /// While true, the change handler skips saving, so loading the stored value in InitializeAsync
    /// neither writes it back nor shows a status message.
    /// </summary>
    private bool _suppressBidirectionalSave;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSignedOut))]
    [NotifyPropertyChangedFor(nameof(ConnectionBadgeText))]
    private bool _isSignedIn;

    public bool IsSignedOut => !IsSignedIn;

    /// <summary>
    /// Shows the email only while signed in; otherwise a fixed not-connected text.
    /// </summary>
    public string ConnectionBadgeText => IsSignedIn ? "연결됨 · " + AccountEmail : "연결되지 않음";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionBadgeText))]
    private string _accountEmail = string.Empty;

    [ObservableProperty]
    private string _accountDisplayName = string.Empty;

    [ObservableProperty]
    private string _credentialsSourceLabel = string.Empty;

    [ObservableProperty]
    private bool _isBidirectionalSyncEnabled = true;

    [ObservableProperty]
    private string _lastSyncLabel = "아직 동기화하지 않음";

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isAwaitingBrowserSignIn;

    public GoogleAccountViewModel(
        IGoogleAuthService authService,
        IGoogleCalendarSyncService syncService,
        Func<DateOnly> focusMonthProvider,
        Func<Task> reloadCalendarCallback)
    {
        _authService = authService;
        _syncService = syncService;
        _focusMonthProvider = focusMonthProvider;
        _reloadCalendarCallback = reloadCalendarCallback;
        // Set through the backing field because constructor-time notifications have no listeners
        // yet.
        _credentialsSourceLabel = _authService.CredentialsSourceLabel;
        SyncAuthFields(_authService.CurrentAccount);
    }

    public async Task InitializeAsync()
    {
        CredentialsSourceLabel = _authService.CredentialsSourceLabel;

        GoogleAccountInfo? account = _authService.CurrentAccount;
        if (account is null)
        {
            // The auth service is asked to initialize only when it has no cached account. A null
            // result leaves the panel signed out.
            account = await _authService.InitializeAsync().ConfigureAwait(true);
        }

        SyncAuthFields(account);

        // The flag is raised around the load and cleared in finally, so a failed load cannot leave
        // later user toggles unsaved.
        _suppressBidirectionalSave = true;
        try
        {
            IsBidirectionalSyncEnabled = await _syncService
                .GetBidirectionalEnabledAsync()
                .ConfigureAwait(true);
        }
        finally
        {
            _suppressBidirectionalSave = false;
        }

        DateTimeOffset? lastSyncedAt = await _syncService
            .GetLastSyncedAtUtcAsync()
            .ConfigureAwait(true);
        // A null timestamp keeps the not-yet-synced text.
        UpdateLastSyncLabel(lastSyncedAt);
    }

    [RelayCommand]
    public async Task SignInAsync()
    {
        ErrorMessage = null;
        StatusMessage = "기본 브라우저에서 Google 로그인 창이 열렸습니다. 로그인 및 권한 허용을 완료해 주세요...";
        IsBusy = true;
        IsAwaitingBrowserSignIn = true;

        // Cancelling the previous source ends any sign-in still waiting in the browser. The new
        // source is the one CancelSignIn will reach.
        _signInCts?.Cancel();
        _signInCts?.Dispose();
        _signInCts = new CancellationTokenSource();

        try
        {
            GoogleAccountInfo account = await _authService
                .SignInInteractiveAsync(_signInCts.Token)
                .ConfigureAwait(true);
            SyncAuthFields(account);
            // Cleared as soon as the browser step returns, so the waiting state disappears while
            // the first sync runs. The finally block clears it again on every path.
            IsAwaitingBrowserSignIn = false;
            StatusMessage = $"✓ '{account.Email}' 계정이 연결되었습니다! 첫 캘린더 동기화를 진행 중...";

            GoogleCalendarSyncResult syncResult = await _syncService
                .SyncAsync(_focusMonthProvider())
                .ConfigureAwait(true);
            UpdateLastSyncLabel(syncResult.CompletedAtUtc);
            await _reloadCalendarCallback().ConfigureAwait(true);

            StatusMessage = $"✓ 연결 및 동기화 완료! ({syncResult.SummaryText})";
        }
        catch (OperationCanceledException)
        {
            // Cancellation from CancelSignIn, or any cancellation the services raise, is caught
            // before the general handler, so it shows a fixed message instead of the exception
            // text.
            ErrorMessage = "Google 로그인이 취소되었거나 시간(3분)이 초과되었습니다.";
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusMessage = null;
        }
        finally
        {
            IsAwaitingBrowserSignIn = false;
            IsBusy = false;
        }
    }

    [RelayCommand]
    public void CancelSignIn()
    {
        _signInCts?.Cancel();
    }

    [RelayCommand]
    public async Task SyncNowAsync()
    {
        // Checks only the local flag, so no service call is made while signed out.
        if (!IsSignedIn)
        {
            ErrorMessage = "먼저 Google 계정으로 로그인해 주세요.";
            return;
        }

        ErrorMessage = null;
        StatusMessage = "Google 캘린더와 동기화 중...";
        IsBusy = true;

        try
        {
            GoogleCalendarSyncResult result = await _syncService
                .SyncAsync(_focusMonthProvider())
                .ConfigureAwait(true);

            UpdateLastSyncLabel(result.CompletedAtUtc);
            await _reloadCalendarCallback().ConfigureAwait(true);

            StatusMessage = $"✓ 동기화 완료 ({result.SummaryText})";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusMessage = null;
            // Re-reads the cached account after a failure. If the auth service no longer holds an
            // account, the panel switches to signed out.
            SyncAuthFields(_authService.CurrentAccount);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task SignOutAsync()
    {
        ErrorMessage = null;
        IsBusy = true;
        try
        {
            await _authService.SignOutAsync().ConfigureAwait(true);
            // Fields are cleared only after the service sign-out succeeds. On failure the panel
            // stays signed in and only the error is shown.
            SyncAuthFields(null);
            StatusMessage = "✓ Google 계정 로그아웃 완료 (로컬 달력 일정은 그대로 유지됩니다).";
        }
        catch (Exception ex)
        {
            ErrorMessage = "로그아웃 처리 중 오류: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void SyncAuthFields(GoogleAccountInfo? account)
    {
        if (account is null)
        {
            IsSignedIn = false;
            AccountEmail = string.Empty;
            AccountDisplayName = string.Empty;
        }
        else
        {
            IsSignedIn = true;
            AccountEmail = account.Email;
            AccountDisplayName = account.DisplayName;
        }
    }

    private void UpdateLastSyncLabel(DateTimeOffset? lastUtc)
    {
        // Converts the UTC instant to local time and formats it as year-month-day and 24-hour time
        // with seconds. Null gives the same text as the field's initial value.
        LastSyncLabel = lastUtc is null
            ? "아직 동기화하지 않음"
            : $"마지막 동기화: {lastUtc.Value.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
    }

    partial void OnIsBidirectionalSyncEnabledChanged(bool value)
    {
        if (_suppressBidirectionalSave)
        {
            return;
        }

        // The returned task is not awaited, so the status text changes at once without waiting for
        // the save to finish.
        _ = _syncService.SetBidirectionalEnabledAsync(value);
        StatusMessage = value
            ? "양방향 동기화 활성: 로컬 일정 변경사항도 구글 캘린더에 반영됩니다."
            : "읽기 전용 동기화: 구글 캘린더 일정만 달력으로 가져옵니다.";
    }
}
