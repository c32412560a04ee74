/*
 * Starts the calendar app in one of three modes, picked from the command-line flags. The normal
 * mode builds the service container, migrates the database, wires tray, hotkey, privacy,
 * desktop-pin and Google events to the main window's view model, and keeps the process alive until
 * an explicit exit. The verify mode only migrates and initializes the view model, then exits. The
 * capture-preview mode builds its own container over a temporary SQLite file, seeds sample items,
 * and renders each main screen and theme to PNG files through off-screen windows. Most handlers
 * run their work through the Dispatcher so they touch windows on the UI thread.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using DesktopSmartCalendar.Data;
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.Domain.Enums;
using DesktopSmartCalendar.Services;
using DesktopSmartCalendar.ViewModels;
using DesktopSmartCalendar.Views;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Threading;

namespace DesktopSmartCalendar;

/// <summary>현재 WPF 데스크톱 맥락 로컬 프로그램(System Tray).</summary>
public partial class App : Application
{
    /// <summary>
    /// Root container for normal startup. It stays null in capture-preview mode, which builds its
    /// own local provider, and when startup fails before it is built; OnExit and the exit path both
    /// check for that.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    /// <summary>
    /// Holds at most one AI skin generator window. The Closed handler resets it to null so the next
    /// open builds a fresh window.
    /// </summary>
    private AiSkinGeneratorWindow? _aiSkinWindow;
    /// <summary>
    /// Holds at most one Google account window, with the same open-once and reset-on-Closed rule as
    /// the skin window.
    /// </summary>
    private GoogleAccountWindow? _googleAccountWindow;
    /// <summary>
    /// Ten-minute silent Google sync timer. It is created only after normal startup completes and
    /// is stopped in ExitApplicationGracefullyAsync.
    /// </summary>
    private DispatcherTimer? _googleAutoSyncTimer;
    /// <summary>
    /// Never reset, so the tray hint appears at most once per process run, on the first minimize to
    /// tray.
    /// </summary>
    private bool _hasShownTrayHint;
    /// <summary>
    /// Set on the first exit request so later requests return at once while the first one is still
    /// awaiting note flushing.
    /// </summary>
    private bool _isShuttingDown;

    /// <summary>
    /// This is async void, so an exception escaping here could not be awaited by anyone; every step
    /// is inside the try, and a failure ends in the catch with exit code 1.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // The output folder must be the argument right after the flag, matched
            // case-insensitively. With args ["--capture-preview", "out"], the index is 0 and 0+1 <
            // 2, so PNGs go to "out". If the flag is the last argument, this branch is skipped and
            // normal startup runs.
            int captureIdx = Array.FindIndex(e.Args, a => a.Equals("--capture-preview", StringComparison.OrdinalIgnoreCase));
            if (captureIdx >= 0 && captureIdx + 1 < e.Args.Length)
            {
                await RunCapturePreviewAsync(e.Args[captureIdx + 1]);
                Shutdown(0);
                return;
            }

            // The Core and Views registrations together give the real user database path, unlike
            // the preview path, which passes an override path.
            var services = new ServiceCollection();
            services.AddDesktopSmartCalendarCore().AddDesktopSmartCalendarViews();
            _serviceProvider = services.BuildServiceProvider();

            // The migration must finish before anything reads items or settings, including the
            // verify path just below.
            await _serviceProvider.GetRequiredService<IDatabaseMigrator>().InitializeAsync();

            // Verify mode exercises migration and view-model initialization without showing any
            // window, then exits 0. A failure in either step reaches the catch, which exits 1.
            if (e.Args.Contains("--verify-startup", StringComparer.OrdinalIgnoreCase))
            {
                await _serviceProvider.GetRequiredService<ViewModels.MainViewModel>().InitializeAsync();
                Shutdown(0);
                return;
            }

            // Closing the last window no longer ends the process, so the app keeps running in the
            // tray. Only an explicit Shutdown call, as in ExitApplicationGracefullyAsync, ends it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var mainWindow = _serviceProvider.GetRequiredService<MainWindow>();
            // Set to true here and back to false in ExitApplicationGracefullyAsync before the real
            // Close, so only the exit path truly closes the main window.
            mainWindow.MinimizeToTrayOnClose = true;
            MainWindow = mainWindow;

            var trayService = _serviceProvider.GetRequiredService<ISystemTrayService>();
            var hotkeyService = _serviceProvider.GetRequiredService<IGlobalHotkeyService>();
            var privacyService = _serviceProvider.GetRequiredService<IPrivacyModeService>();
            var stickyNoteManager = _serviceProvider.GetRequiredService<IStickyNoteManager>();
            var desktopHostService = _serviceProvider.GetRequiredService<IDesktopHostService>();
            var googleAuthService = _serviceProvider.GetRequiredService<IGoogleAuthService>();
            var googleSyncService = _serviceProvider.GetRequiredService<IGoogleCalendarSyncService>();

            // The host service must be bound to the window before
            // ApplySavedDesktopPinPreferenceAsync and before the tray reads CurrentMode further
            // down.
            desktopHostService.BindWindow(mainWindow);
            // Dispatcher.Invoke runs the tray update on the UI thread, whichever thread raises
            // ModeChanged. When the event is already on the UI thread, the call runs
            // synchronously.
            desktopHostService.ModeChanged += (_, mode) => Dispatcher.Invoke(() => trayService.UpdateDesktopPinState(mode));
            // One auth change updates both the tray menu and the main view model, so the two never
            // disagree about the signed-in account.
            googleAuthService.AuthStateChanged += (_, account) =>
                Dispatcher.Invoke(() =>
                {
                    trayService.UpdateGoogleAccountState(account);
                    mainWindow.ViewModel.UpdateGoogleAuthState(account);
                });
            mainWindow.ViewModel.OpenGoogleAccountRequested += (_, _) => Dispatcher.Invoke(OpenGoogleAccountWindow);
            // Raised when the window is closed while MinimizeToTrayOnClose is set. The
            // notification shows only on the first such event because _hasShownTrayHint is
            // latched.
            mainWindow.MinimizedToTray += (_, _) =>
            {
                if (!_hasShownTrayHint)
                {
                    _hasShownTrayHint = true;
                    trayService.ShowNotification("DesktopSmartCalendar", "시스템 트레이에서 실행 중입니다. 단축키(Ctrl+Alt+N/T/B)와 포스트잇이 계속 동작합니다.");
                }
            };
            // Unlike the other handlers, this one is not marshalled through the Dispatcher. It
            // runs on whatever thread raises PrivacyModeChanged.
            privacyService.PrivacyModeChanged += (_, isBlurred) =>
                trayService.UpdatePrivacyBlurState(isBlurred);

            trayService.ShowCalendarRequested += (_, _) => Dispatcher.Invoke(mainWindow.ShowAndActivate);
            // InvokeAsync queues the async lambda on the UI thread and is not awaited, so the tray
            // click returns at once while the note is created.
            trayService.NewStickyNoteRequested += (_, _) =>
                Dispatcher.InvokeAsync(async () => await stickyNoteManager.CreateNewNoteAsync());
            // The window is shown and activated before the quick memo opens, so the memo appears
            // over a visible calendar even when the app was in the tray.
            trayService.TodayQuickMemoRequested += (_, _) =>
                Dispatcher.InvokeAsync(async () =>
                {
                    mainWindow.ShowAndActivate();
                    await mainWindow.ViewModel.OpenTodayQuickMemoAsync();
                });
            trayService.TogglePrivacyBlurRequested += (_, _) =>
                Dispatcher.Invoke(() => privacyService.TogglePrivacyBlur());
            trayService.ToggleDesktopPinRequested += (_, _) =>
                Dispatcher.InvokeAsync(async () => await mainWindow.ViewModel.ToggleDesktopPinAsync());
            // After toggling, the tray reads IsAutoStartEnabled back from the view model instead
            // of flipping its own check mark, so it shows the state the view model reports.
            trayService.ToggleAutoStartRequested += (_, _) => Dispatcher.Invoke(() =>
            {
                mainWindow.ViewModel.ToggleAutoStart();
                trayService.UpdateAutoStartState(mainWindow.ViewModel.IsAutoStartEnabled);
            });
            trayService.BringNotesToFrontRequested += (_, _) => Dispatcher.Invoke(stickyNoteManager.BringAllToFront);
            // After the await, the tray is given the view model's resulting SelectedThemeKey and
            // SelectedAccentHex rather than the requested key. Both theme handlers keep the tray
            // in step with what was actually applied.
            trayService.ThemeKeySelected += (_, themeKey) =>
                Dispatcher.InvokeAsync(async () =>
                {
                    await mainWindow.ViewModel.SelectThemeByKeyAsync(themeKey);
                    trayService.UpdateThemeState(mainWindow.ViewModel.SelectedThemeKey, mainWindow.ViewModel.SelectedAccentHex);
                });
            trayService.AccentColorSelected += (_, accentHex) =>
                Dispatcher.InvokeAsync(async () =>
                {
                    await mainWindow.ViewModel.SelectAccentColorAsync(accentHex);
                    trayService.UpdateThemeState(mainWindow.ViewModel.SelectedThemeKey, mainWindow.ViewModel.SelectedAccentHex);
                });
            trayService.OpenAiSkinGeneratorRequested += (_, _) => Dispatcher.Invoke(OpenAiSkinGeneratorWindow);
            trayService.OpenGoogleAccountRequested += (_, _) => Dispatcher.Invoke(OpenGoogleAccountWindow);
            // Sync always targets the month on screen, as day 1 of the view model's CurrentYear
            // and CurrentMonth. Example: when March 2024 is shown, it targets DateOnly(2024, 3,
            // 1).
            trayService.SyncGoogleCalendarRequested += (_, _) =>
                Dispatcher.InvokeAsync(async () =>
                {
                    // Without a signed-in account, the tray command opens the account window
                    // instead of syncing.
                    if (!googleAuthService.IsSignedIn)
                    {
                        OpenGoogleAccountWindow();
                        return;
                    }

                    try
                    {
                        var result = await googleSyncService.SyncAsync(
                            new DateOnly(mainWindow.ViewModel.CurrentYear, mainWindow.ViewModel.CurrentMonth, 1));
                        // The displayed month is reloaded after sync so that pulled events show
                        // up. Any exception from either await is turned into a failure
                        // notification carrying ex.Message.
                        await mainWindow.ViewModel.LoadMonthAsync(
                            mainWindow.ViewModel.CurrentYear,
                            mainWindow.ViewModel.CurrentMonth);
                        trayService.ShowNotification("Google 캘린더 동기화 완료", result.SummaryText);
                    }
                    catch (Exception ex)
                    {
                        trayService.ShowNotification("Google 캘린더 동기화 실패", ex.Message);
                    }
                });
            // All exits from the tray go through ExitApplicationGracefullyAsync, queued on the UI
            // thread.
            trayService.ExitRequested += (_, _) => Dispatcher.InvokeAsync(ExitApplicationGracefullyAsync);

            // Only three actions are handled; any other GlobalHotkeyAction value falls through the
            // switch and does nothing.
            hotkeyService.HotkeyPressed += (_, action) => Dispatcher.InvokeAsync(async () =>
            {
                switch (action)
                {
                    case GlobalHotkeyAction.NewStickyNote:
                        await stickyNoteManager.CreateNewNoteAsync();
                        break;
                    case GlobalHotkeyAction.TodayQuickMemo:
                        mainWindow.ShowAndActivate();
                        await mainWindow.ViewModel.OpenTodayQuickMemoAsync();
                        break;
                    case GlobalHotkeyAction.TogglePrivacyBlur:
                        privacyService.TogglePrivacyBlur();
                        break;
                }
            });

            // Tray setup and hotkey registration come after every handler is attached, so no event
            // raised by them is lost.
            trayService.Initialize();
            hotkeyService.RegisterDefaultHotkeys();

            // InitializeAsync must finish before the next lines read SelectedThemeKey,
            // SelectedAccentHex and IsAutoStartEnabled. Otherwise the tray would show view-model
            // defaults instead of loaded settings.
            await mainWindow.ViewModel.InitializeAsync();
            trayService.RefreshThemeMenu(mainWindow.ViewModel.SelectedThemeKey, mainWindow.ViewModel.SelectedAccentHex);
            trayService.UpdateAutoStartState(mainWindow.ViewModel.IsAutoStartEnabled);
            mainWindow.Show();
            // The saved pin preference is applied only after Show. The tray then reads CurrentMode
            // back from the host service, so its pin state matches the mode actually reached.
            await mainWindow.ViewModel.ApplySavedDesktopPinPreferenceAsync();
            trayService.UpdateDesktopPinState(desktopHostService.CurrentMode);
            await stickyNoteManager.RestoreAllNotesAsync();
            // InitializeAsync returns the restored account or null. Tray and view model receive
            // the same value, mirroring the AuthStateChanged handler.
            var googleAccount = await googleAuthService.InitializeAsync();
            trayService.UpdateGoogleAccountState(googleAccount);
            mainWindow.ViewModel.UpdateGoogleAuthState(googleAccount);
            if (googleAccount is not null)
            {
                // The first sync runs fire-and-forget through the discard. Startup does not wait
                // on the network, and a failure here is not seen by this method.
                _ = mainWindow.ViewModel.SyncGoogleCalendarSilentAsync();
            }

            // DispatcherTimer ticks on the UI thread, so the view model is updated there. The
            // timer starts even when no account is signed in, and each tick calls
            // SyncGoogleCalendarSilentAsync.
            _googleAutoSyncTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(10),
            };
            // The async lambda becomes an async void handler. A slow sync does not block the UI
            // thread, and the timer goes on ticking while one is in progress.
            _googleAutoSyncTimer.Tick += async (_, _) =>
                await mainWindow.ViewModel.SyncGoogleCalendarSilentAsync();
            _googleAutoSyncTimer.Start();
        }
        catch (Exception ex)
        {
            // In the headless modes, the full exception goes to standard error with exit code 1
            // for a calling script. This check uses whole-argument matching, unlike the FindIndex
            // above.
            if (e.Args.Contains("--verify-startup", StringComparer.OrdinalIgnoreCase) ||
                e.Args.Contains("--capture-preview", StringComparer.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine(ex.ToString());
                Shutdown(1);
                return;
            }

            // Interactive startups report only ex.Message in a dialog before exiting with code 1.
            MessageBox.Show(
                "애플리케이션 초기화 중 오류가 발생했습니다.\n\n" + ex.Message,
                "DesktopSmartCalendar",
                MessageBoxButton.OK,
                MessageBoxImage.Error);

            Shutdown(1);
        }
    }

    /// <summary>
    /// Shuts down in order: notes are flushed first, then the desktop host, hotkeys and tray are
    /// released, then the open windows close, and finally the app shuts down.
    /// </summary>
    private async Task ExitApplicationGracefullyAsync()
    {
        if (_isShuttingDown)
        {
            return;
        }

        _isShuttingDown = true;

        if (_serviceProvider is not null)
        {
            // Notes are flushed before any service is disposed, so their content is saved while
            // the repositories are still usable.
            await _serviceProvider.GetRequiredService<IStickyNoteManager>().FlushAndCloseAllAsync();
            var desktopHostService = _serviceProvider.GetRequiredService<IDesktopHostService>();
            // The window is detached from the desktop before the host service is disposed, so it
            // is returned to a normal window while the host can still act on it.
            desktopHostService.DetachToNormalWindow();
            desktopHostService.Dispose();
            _serviceProvider.GetRequiredService<IGlobalHotkeyService>().Dispose();
            _serviceProvider.GetRequiredService<ISystemTrayService>().Dispose();
            // The timer is stopped so no sync tick runs during teardown.
            if (_googleAutoSyncTimer is not null)
            {
                _googleAutoSyncTimer.Stop();
                _googleAutoSyncTimer = null;
            }

            if (_googleAccountWindow is not null)
            {
                _googleAccountWindow.Close();
                _googleAccountWindow = null;
            }

            if (_aiSkinWindow is not null)
            {
                _aiSkinWindow.Close();
                _aiSkinWindow = null;
            }

            // MinimizeToTrayOnClose is cleared first, so Close ends the window instead of sending
            // it to the tray.
            if (MainWindow is MainWindow mainWindow)
            {
                mainWindow.MinimizeToTrayOnClose = false;
                mainWindow.Close();
            }
        }

        // Called even when _serviceProvider is null. OnExit then disposes the container.
        Shutdown(0);
    }

    /// <summary>사용자 퀄리티 승인 검증 및 메모 본문 프로 — 캘린더(다크/라이트), 포스트잇, 퀵에디터(매끄러운 안티앨리어싱 보류지), 퀵 에디터의 본문/내용 펼치기, 월간달력 본문 2줄, 프린트 미리보기(A4 가로 및 고해상도)의 실제 픽셀 스냅샷을 실제 SQLite 영속 계층 위에서 렌더링하여 PNG 로 저장합니다(검증 전용 인수).</summary>
    private static async Task RunCapturePreviewAsync(string outputDir)
    {
        // The output folder is created if missing; this has no effect if it already exists.
        Directory.CreateDirectory(outputDir);

        // 검증 전용 임시 SQLite — 실제 사용자 DB(%LOCALAPPDATA%)를 기본값으로 여는 DI 경로를 건드리지 않도록 리포지토리·서비스 전부를 이 경로로 주입한다.
        string tempDbDir = Path.Combine(Path.GetTempPath(), "DesktopSmartCalendar_Preview", Guid.NewGuid().ToString("N"));
        // The "N" format gives 32 hex digits with no dashes, so every run gets its own database
        // folder under the temp path. The finally block deletes that folder.
        string tempDbPath = Path.Combine(tempDbDir, "preview.db");
        try
        {
            var services = new ServiceCollection();
            // The override path makes every repository and service in this local container use the
            // temporary file.
            services.AddDesktopSmartCalendarCore(customDatabasePath: tempDbPath);

            // This provider lives only inside this method and is disposed when the try block ends.
            // It is separate from _serviceProvider.
            using var provider = services.BuildServiceProvider();

            var migrator = provider.GetRequiredService<IDatabaseMigrator>();
            await migrator.InitializeAsync();

            var itemRepo = provider.GetRequiredService<ICalendarItemRepository>();
            var settingRepo = provider.GetRequiredService<IAppSettingRepository>();
            var monitorService = provider.GetRequiredService<IMonitorPlacementService>();
            var desktopHostService = provider.GetRequiredService<IDesktopHostService>();
            var koreanService = provider.GetRequiredService<IKoreanCalendarService>();
            var printService = provider.GetRequiredService<ICalendarPrintService>();

            // A fixed day, passed later as the clock delegate to the main, quick editor and Google
            // view models, so every snapshot shows the same month and the same "today" however the
            // run is timed.
            var today = new DateOnly(2026, 12, 4);
            string todayIso = today.ToString("yyyy-MM-dd");

            // 대표적인 일정·메모 표본 (본문 2줄 캡처 검증을 위해 긴 본문 포함, 장기 일정 점선 검증용 기간 일정, 체크박스 및 중요 메모 검증용)
            await itemRepo.CreateAsync(new CalendarItem
            {
                Title = "부산 본사 장기 워크숍 및 현장 실사",
                StartDate = "2026-12-03",
                EndDate = "2026-12-08",
                IsAllDay = true,
                ItemType = CalendarItemType.Schedule,
                ColorHex = "#4D8EFF",
                SortOrder = 0,
            });
            // The samples cover overlapping multi-day all-day schedules, important memos, open and
            // completed to-dos with start times, a long memo body, and titles that begin with a
            // symbol, so one month view shows each kind of item.
            await itemRepo.CreateAsync(new CalendarItem
            {
                Title = "연말 프로모션 점검",
                StartDate = "2026-12-04",
                EndDate = "2026-12-06",
                IsAllDay = true,
                ItemType = CalendarItemType.Schedule,
                ColorHex = "#A78BFA",
                SortOrder = 1,
            });
            await itemRepo.CreateAsync(new CalendarItem
            {
                Title = "분기 결산 보고 마감일 반드시 확인",
                StartDate = todayIso,
                ItemType = CalendarItemType.ImportantMemo,
                ColorHex = "#EF4444",
                SortOrder = 2,
            });
            await itemRepo.CreateAsync(new CalendarItem
            {
                Title = "중요 계약 갱신일",
                StartDate = "2026-12-15",
                ItemType = CalendarItemType.ImportantMemo,
                ColorHex = "#EF4444",
                SortOrder = 0,
            });
            await itemRepo.CreateAsync(new CalendarItem
            {
                Title = "법인카드 영수증 제출 및 정산 확인",
                StartDate = todayIso,
                EndDate = "2026-12-05",
                StartTime = "14:30",
                IsAllDay = false,
                ItemType = CalendarItemType.Todo,
                IsCompleted = false,
                ColorHex = "#34D399",
                SortOrder = 3,
            });
            await itemRepo.CreateAsync(new CalendarItem
            {
                Title = "오전 스탠드업 회의록 공유",
                StartDate = todayIso,
                StartTime = "09:30",
                IsAllDay = false,
                ItemType = CalendarItemType.Todo,
                IsCompleted = true,
                ColorHex = "#34D399",
                SortOrder = 4,
            });
            await itemRepo.CreateAsync(new CalendarItem
            {
                Title = "오늘 할일은 계란 시키기랑 우유 주문하고 거래처 회신 보내기",
                StartDate = todayIso,
                ItemType = CalendarItemType.Memo,
                ColorHex = "#F59E0B",
                SortOrder = 5,
            });

            // [제목 맨 앞 별표 프리픽스] 미리보기 표본: 중요 메모/일정 처리 버튼 없이 포맷팅 마커 ⭐ 테마 색만 반영되는지 스냅샷 캡처 검증에 쓴다.
            await itemRepo.CreateAsync(new CalendarItem
            {
                Title = "⭐ 팀 주간 리뷰",
                StartDate = "2026-12-10",
                ItemType = CalendarItemType.Memo,
                ColorHex = "#F59E0B",
                SortOrder = 1,
            });

            // [월간달력 다중 이모지 및 표지 전용 이모지 대응 럭셔리 리팩토링 검증 표본]
            await itemRepo.CreateAsync(new CalendarItem
            {
                Title = "🎂 생일 파티",
                StartDate = "2026-12-10",
                ItemType = CalendarItemType.Memo,
                ColorHex = "#A78BFA",
                SortOrder = 2,
            });
            await itemRepo.CreateAsync(new CalendarItem
            {
                Title = "🔥 긴급 보고서 마감",
                StartDate = "2026-12-10",
                ItemType = CalendarItemType.Memo,
                ColorHex = "#EF4444",
                SortOrder = 3,
            });

            // The view model is built by hand instead of from the container so the fixed-day
            // delegate can replace the real clock.
            var mainVm = new MainViewModel(
                migrator,
                itemRepo,
                provider.GetRequiredService<IStickyNoteRepository>(),
                settingRepo,
                koreanService,
                provider.GetRequiredService<IQuickEditorDialogService>(),
                provider.GetRequiredService<IStickyNoteManager>(),
                provider.GetRequiredService<IPrivacyModeService>(),
                desktopHostService,
                () => today,
                provider.GetRequiredService<IThemeService>(),
                provider.GetRequiredService<IStartupShortcutService>(),
                printService);
            // Placed at -20000 and kept off the taskbar, the window lays out and renders normally
            // but stays off-screen. The same placement is used for every capture window below.
            var mainWindow = new MainWindow(mainVm, settingRepo, monitorService)
            {
                ShowInTaskbar = false,
                Left = -20000,
                Top = -20000,
            };
            desktopHostService.BindWindow(mainWindow);
            await mainVm.InitializeAsync();
            mainWindow.Show();

            // Attached to the desktop before the first capture, so the snapshot shows the pinned
            // window.
            desktopHostService.AttachToDesktop();
            mainWindow.UpdateLayout();
            // UpdateLayout alone does not wait for every queued render pass. The delay lets
            // pending dispatcher work run before the pixels are read; 250 ms here, and shorter
            // delays for the later changes.
            await Task.Delay(250);

            SaveWindowSnapshot(mainWindow, Path.Combine(outputDir, "ux_main_dark_glass.png"));

            // Each theme capture uses the same sequence: select, UpdateLayout, short delay,
            // snapshot. Each one produces its own PNG file name.
            await mainVm.SelectThemeAsync(AppThemeId.LightPaper);
            mainWindow.UpdateLayout();
            await Task.Delay(180);
            SaveWindowSnapshot(mainWindow, Path.Combine(outputDir, "ux_main_light_paper.png"));

            await mainVm.SelectThemeAsync(AppThemeId.PastelMint);
            mainWindow.UpdateLayout();
            await Task.Delay(180);
            SaveWindowSnapshot(mainWindow, Path.Combine(outputDir, "ux_main_pastel_mint.png"));

            await mainVm.SelectThemeAsync(AppThemeId.HighContrast);
            mainWindow.UpdateLayout();
            await Task.Delay(180);
            SaveWindowSnapshot(mainWindow, Path.Combine(outputDir, "ux_main_high_contrast.png"));

            // Back on the default theme before the quick editor, so its first captures use the
            // same theme as the first main capture.
            await mainVm.SelectThemeAsync(AppThemeId.DarkGlass);
            mainWindow.UpdateLayout();

            // Built over the same repository and fixed day, so LoadAsync sees the sample items
            // seeded above.
            var quickVm = new QuickEditorViewModel(today, itemRepo, koreanService);
            await quickVm.LoadAsync();
            var quickWindow = new QuickEditorWindow(quickVm)
            {
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000,
                Top = -20000,
            };
            quickWindow.Show();
            quickWindow.UpdateLayout();
            await Task.Delay(180);
            SaveWindowSnapshot(quickWindow, Path.Combine(outputDir, "ux_quick_editor_memo.png"));

            // Switching the item type in the view model is enough; the open window is re-laid out
            // and captured again under a new file name.
            quickVm.SelectItemTypeCommand.Execute(CalendarItemType.Todo);
            quickWindow.UpdateLayout();
            await Task.Delay(150);
            SaveWindowSnapshot(quickWindow, Path.Combine(outputDir, "ux_quick_editor_todo.png"));

            // 중요 메모(중요 체크) 캡처 검증 — 본문 앞에 별표(!) 시각 표시가 렌더되는지 스냅샷에 반영합니다.
            quickVm.SelectItemTypeCommand.Execute(CalendarItemType.Memo);
            // The type goes back to Memo before the important flag is set, so the capture shows an
            // important memo rather than an important to-do.
            quickVm.IsImportantMemoChecked = true;
            quickWindow.UpdateLayout();
            await Task.Delay(150);
            SaveWindowSnapshot(quickWindow, Path.Combine(outputDir, "ux_quick_editor_important.png"));

            // 월별 캘린더 인쇄 미리보기 — PrintDialog/PageMediaSize 없이 가상 A4 가로(297x210mm, 1122.52x793.7dip @96dpi) FrameworkElement 만 직접 구성·렌더합니다.
            // 스냅샷 1회에 "실제 물리 프린터 출력"이 유발되지 않도록 WPF Measure/Arrange/UpdateLayout 경로만 사용합니다. 일반 화면 보기(150dpi) + 고해상도 영수증/보고서(300dpi) 이중 캡처.
            FrameworkElement printPreview = printService.BuildPrintableVisual(mainVm.BuildPrintModel(), pageWidth: 1122.52, pageHeight: 793.7);
            // The element is not placed in any window, so Measure and Arrange must be called by
            // hand. Without them its size stays zero and the bitmap would come out blank. Width is
            // 297 mm ÷ 25.4 × 96 ≈ 1122.52 DIP and height is 210 mm ÷ 25.4 × 96 ≈ 793.70 DIP.
            printPreview.Measure(new Size(1122.52, 793.7));
            printPreview.Arrange(new Rect(0, 0, 1122.52, 793.7));
            printPreview.UpdateLayout();
            // At 150 dpi, 1122.52 × 150/96 = 1753.94 rounds to 1754 pixels and 793.7 × 150/96 =
            // 1240.16 rounds to 1240, giving a 1754×1240 PNG.
            SaveFrameworkElementSnapshot(printPreview, 1122.52, 793.7, Path.Combine(outputDir, "ux_print_preview_a4.png"), dpi: 150.0);
            // The same laid-out element is rendered again at 300 dpi: 1122.52 × 3.125 = 3507.875
            // rounds to 3508 and 793.7 × 3.125 = 2480.31 rounds to 2480.
            SaveFrameworkElementSnapshot(
                printPreview,
                1122.52,
                793.7,
                Path.Combine(outputDir, "ux_print_preview_a4_300dpi.png"),
                dpi: 300.0);

            // =====================================================================
            // AI 스킨 자동 저장, 액티브 스킨/투명도 즉시 반영, 물리 폴더 열기 및 플레이스홀더 미리보기 검증
            // =====================================================================
            string tempSkinsDir = Path.Combine(tempDbDir, "Skins");
            // The skin store is rooted under the temporary database folder, so the saved JSON and
            // images are removed by the finally block along with the database.
            var tempSkinStore = new CustomSkinStore(tempSkinsDir);
            Directory.CreateDirectory(tempSkinStore.SkinsImagesDirectoryPath);

            // 가벼운 에셋 PNG 생성(저장 경로 인라인 대응; 로드 오류 방지)
            string sampleTopPngPath = Path.Combine(tempSkinStore.SkinsImagesDirectoryPath, "sakura-top.png");
            string sampleBottomPngPath = Path.Combine(tempSkinStore.SkinsImagesDirectoryPath, "sakura-bottom.png");

            // The images are written before the skin JSON that names them is saved, so the files
            // that topImageFileName and bottomImageFileName point to already exist.
            CreateSampleDecorativeBannerPng(sampleTopPngPath, isTop: true);
            CreateSampleDecorativeBannerPng(sampleBottomPngPath, isTop: false);

            var previewThemeService = provider.GetRequiredService<IThemeService>();
            string sampleSkinJson = """
            {
              "id": "sakura-evening",
              "name": "벚꽃 야경",
              "subtitle": "밤하늘에 흩날리는 은은한 벚꽃",
              "isLightTheme": false,
              "defaultOpacity": 0.88,
              "accentHex": "#F472B6",
              "windowGlassBaseHex": "#1B1522",
              "gridBodyBaseHex": "#120D18",
              "gridHeaderBaseHex": "#241B2E",
              "modalBgHex": "#F01E1727",
              "surfaceElevatedHex": "#CC251C30",
              "surfaceHighHex": "#BF312640",
              "surfaceHighestHex": "#D9403252",
              "inputBgHex": "#D9120D18",
              "hairlineHex": "#667A5F94",
              "textPrimaryHex": "#FCE7F3",
              "textSecondaryHex": "#E2C6D9",
              "textMutedHex": "#A68BA0",
              "sundayHex": "#FB7185",
              "saturdayHex": "#93C5FD",
              "importantRingHex": "#F43F5E",
              "stickyBodyHex": "#33233D",
              "stickyHeaderHex": "#4A3159",
              "stickyTextHex": "#FCE7F3",
              "stickyBorderHex": "#80F472B6",
              "topImageFileName": "sakura-top.png",
              "bottomImageFileName": "sakura-bottom.png",
              "headerFooterImageOpacity": 0.45
            }
            """;

            // 저장 로직(경로/피처) 및 액션 라우팅 결합 점검
            ThemeDefinition savedSample = tempSkinStore.SaveSkinJson(sampleSkinJson, out _);
            // A separate ThemeService over the temporary store, built here rather than taken from
            // the container, so it knows the skin just saved there.
            var customThemeSvc = new ThemeService(tempSkinStore);
            // The skin is applied with its own default accent and opacity, which SaveSkinJson
            // returned in the ThemeDefinition.
            customThemeSvc.ApplyThemeByKey(savedSample.Key, savedSample.DefaultAccentHex, savedSample.DefaultOpacity);

            // 8개의 기존 프리셋에 커스텀 스킨이 고스란히 병합되어 ApplyTheme 커미트될 수 있음을 실제 경로 인잭션 검증
            var baseStore = new CustomSkinStore();
            // Acts only when the default store's skins folder already exists. It then makes sure
            // the images subfolder exists.
            if (Directory.Exists(baseStore.SkinsDirectoryPath))
            {
                Directory.CreateDirectory(baseStore.SkinsImagesDirectoryPath);
                string storeTopPath = Path.Combine(baseStore.SkinsImagesDirectoryPath, "sakura-top.png");
                string storeBottomPath = Path.Combine(baseStore.SkinsImagesDirectoryPath, "sakura-bottom.png");
                // File.Copy without overwrite throws if the target exists, so each copy is
                // guarded. Existing files of the same name are never replaced.
                if (!File.Exists(storeTopPath))
                {
                    File.Copy(Path.Combine(tempSkinStore.SkinsImagesDirectoryPath, "sakura-top.png"), storeTopPath);
                }
                if (!File.Exists(storeBottomPath))
                {
                    File.Copy(Path.Combine(tempSkinStore.SkinsImagesDirectoryPath, "sakura-bottom.png"), storeBottomPath);
                }
            }

            // 저장된 커스텀 스킨이 적용된 메인 윈도우 캡처 (sakura-evening 활성화 상태)
            mainWindow.UpdateLayout();
            await Task.Delay(180);
            SaveWindowSnapshot(mainWindow, Path.Combine(outputDir, "ux_custom_skin_calendar.png"));

            // 라이트모드 커스텀 스킨 + 상하단 꾸미기 띠 + 앱 배경 막대 테마 색 전환 검증 픽셀 스냅샷 (전체 배경 커스텀 골드/크림 라이트 스킨)
            CreateSampleFullBackgroundPng(Path.Combine(tempSkinStore.SkinsImagesDirectoryPath, "cheese-cat-bg.png"));
            string sampleLightSkinJson = """
            {
              "id": "cheese-cat-cream",
              "name": "치즈냥이 크림",
              "subtitle": "따뜻한 크림과 치즈 오렌지 포인트",
              "isLightTheme": true,
              "defaultOpacity": 0.94,
              "accentHex": "#D97706",
              "windowGlassBaseHex": "#FFF9EE",
              "gridBodyBaseHex": "#FFFFFF",
              "gridHeaderBaseHex": "#FDF1DC",
              "modalBgHex": "#FFF9EE",
              "surfaceElevatedHex": "#FCEFD9",
              "surfaceHighHex": "#F7E4C3",
              "surfaceHighestHex": "#EED4A7",
              "inputBgHex": "#FFFFFF",
              "hairlineHex": "#D4B88C",
              "textPrimaryHex": "#2C1D11",
              "textSecondaryHex": "#5C422B",
              "textMutedHex": "#8C6F54",
              "sundayHex": "#DC2626",
              "saturdayHex": "#2563EB",
              "importantRingHex": "#DC2626",
              "stickyBodyHex": "#FEF3C7",
              "stickyHeaderHex": "#FCD34D",
              "stickyTextHex": "#2C1D11",
              "stickyBorderHex": "#80D97706",
              "backgroundImageFileName": "cheese-cat-bg.png",
              "backgroundImageOpacity": 0.92,
              "topImageFileName": "",
              "bottomImageFileName": "",
              "headerFooterImageOpacity": 0.65
            }
            """;
            ThemeDefinition savedLightSample = tempSkinStore.SaveSkinJson(sampleLightSkinJson, out _);
            // customThemeSvc was constructed before this second skin was saved, so it is reloaded
            // from the store before the new key is applied.
            customThemeSvc.ReloadCustomSkins();
            customThemeSvc.ApplyThemeByKey(savedLightSample.Key, savedLightSample.DefaultAccentHex, savedLightSample.DefaultOpacity);

            mainWindow.UpdateLayout();
            await Task.Delay(180);
            SaveWindowSnapshot(mainWindow, Path.Combine(outputDir, "ux_custom_light_skin_calendar.png"));

            // 다시 sakura-evening 커스텀 스킨을 활성 상태로 되돌립니다.
            customThemeSvc.ApplyThemeByKey(savedSample.Key, savedSample.DefaultAccentHex, savedSample.DefaultOpacity);

            // 저장된 커스텀 스킨이 적용된 퀵에디터 캡처
            quickWindow.UpdateLayout();
            await Task.Delay(150);
            SaveWindowSnapshot(quickWindow, Path.Combine(outputDir, "ux_custom_skin_quick_editor.png"));

            // 저장된 커스텀 스킨이 적용된 스티커 메모 캡처
            var stickyRepo = provider.GetRequiredService<IStickyNoteRepository>();
            // The note is saved through the repository first, so the view model gets the stored
            // entity.
            var stickyNote = await stickyRepo.CreateAsync(new DesktopSmartCalendar.Domain.Entities.StickyNote
            {
                Title = "벚꽃 야경 포스트잇",
                Content = "스킨 전환 시 열려 있는 포스트잇에도\n즉시 색상이 반영됩니다!",
                ColorHex = "#F6E05E",
                Opacity = 0.96,
                Width = 280,
                Height = 220,
            });
            var stickyVm = new DesktopSmartCalendar.ViewModels.StickyNoteViewModel(
                stickyNote,
                stickyRepo,
                provider.GetRequiredService<IPrivacyModeService>());
            // 현재 sakura-evening 스킨 팔레트로 즉시 동기화
            stickyVm.ApplyThemePalette(savedSample);

            // The snap-rectangle callback returns an empty array, so this window has no other
            // windows to snap to while captured.
            var stickyWin = new DesktopSmartCalendar.Views.StickyNoteWindow(
                stickyVm,
                monitorService,
                _ => Array.Empty<DesktopSmartCalendar.Services.SnapRect>())
            {
                ShowInTaskbar = false,
                Left = -20000,
                Top = -20000,
            };
            stickyWin.Show();
            stickyWin.UpdateLayout();
            await Task.Delay(150);
            SaveWindowSnapshot(stickyWin, Path.Combine(outputDir, "ux_custom_skin_sticky.png"));
            // Closed right after its capture, like the AI skin and Google windows, so only the
            // main and quick editor windows are still open at the end.
            stickyWin.Close();

            // AI 스킨 생성 창 및 플레이스홀더, 100vh 사이드바 여백 없이 꽉 찬 렌더링 검증
            var aiVm = new DesktopSmartCalendar.ViewModels.AiSkinGeneratorViewModel(
                provider.GetRequiredService<IGeminiSkinGeneratorService>(),
                provider.GetRequiredService<IDpapiSecureStorageService>(),
                tempSkinStore,
                customThemeSvc,
                _ => Task.CompletedTask)
            {
                IsApiMode = false,
                ConceptPrompt = "세균맨 테마 (보라색, 어둡고 장난스러운 밤 분위기)",
                SkinJsonText = sampleSkinJson,
            };
            // IsApiMode is false, so the capture shows the paste-JSON path. Running the validate
            // command before Show fills the preview from SkinJsonText. The callback does nothing,
            // so nothing is applied back to the main view model.
            aiVm.ValidateAndPreviewJsonCommand.Execute(null);

            var aiWin = new DesktopSmartCalendar.Views.AiSkinGeneratorWindow(aiVm)
            {
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000,
                Top = -20000,
            };
            aiWin.Show();
            aiWin.UpdateLayout();
            await Task.Delay(180);
            SaveWindowSnapshot(aiWin, Path.Combine(outputDir, "ux_ai_skin_generator.png"));

            // 컨셉문 비움 시 플레이스홀더 노출 여부 캡처
            aiVm.ConceptPrompt = string.Empty;
            aiWin.UpdateLayout();
            await Task.Delay(120);
            SaveWindowSnapshot(aiWin, Path.Combine(outputDir, "ux_ai_skin_generator_placeholder.png"));
            aiWin.Close();

            // Google 계정 창 캡처
            var googleAuthSvc = provider.GetRequiredService<IGoogleAuthService>();
            var googleSyncSvc = provider.GetRequiredService<IGoogleCalendarSyncService>();
            // The reload delegate is a completed task, so nothing is refreshed in this mode.
            var googleVm = new DesktopSmartCalendar.ViewModels.GoogleAccountViewModel(
                googleAuthSvc,
                googleSyncSvc,
                () => today,
                () => Task.CompletedTask);

            var googleWin = new DesktopSmartCalendar.Views.GoogleAccountWindow(googleVm)
            {
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000,
                Top = -20000,
            };
            googleWin.Show();
            googleWin.UpdateLayout();
            await Task.Delay(150);
            SaveWindowSnapshot(googleWin, Path.Combine(outputDir, "ux_google_account_window.png"));

            googleWin.Close();

            // 전역 테마를 기본 다크 글래스로 되돌립니다.
            previewThemeService.ApplyTheme(AppThemeId.DarkGlass, "#4D8EFF", MainViewModel.DefaultCalendarOpacity);

            // Teardown mirrors the exit path: the host detaches and is disposed before the main
            // window closes.
            quickWindow.Close();
            desktopHostService.DetachToNormalWindow();
            desktopHostService.Dispose();
            mainWindow.Close();
        }
        finally
        {
            // Pooled SQLite connections can keep the database file open. Clearing the pools
            // releases them so the folder can be deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (Directory.Exists(tempDbDir))
            {
                try
                {
                    // A failed delete is swallowed so that a leftover temporary folder never turns
                    // a finished capture into a failure.
                    Directory.Delete(tempDbDir, recursive: true);
                }
                catch
                {
                    // 전용 임시 경로이므로 정리 실패가 실제 DB를 오염시키지는 않습니다.
                }
            }
        }
    }

    private static void SaveWindowSnapshot(Window window, string filePath)
    {
        // Window captures are always 96 dpi, so one pixel equals one DIP.
        int dpi = 96;
        // The size is rounded up and kept at least 1, because RenderTargetBitmap rejects a zero
        // size. Example: ActualWidth 980.4 gives 981, and a window never laid out gives 1.
        int width = Math.Max(1, (int)Math.Ceiling(window.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(window.ActualHeight));

        var bitmap = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);

        // When the content is a Visual, it is drawn into a new DrawingVisual over the window
        // background. Otherwise the whole window is rendered as it is.
        if (window.Content is Visual visualContent)
        {
            var dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // 창의 바탕 색(투명이 아닌 단색 또는 그래디언트)을 먼저 배치한 뒤 본문을 합칩니다.
                if (window.Background != null && !ReferenceEquals(window.Background, Brushes.Transparent))
                {
                    // Only drawn when the background is set and is not the shared
                    // Brushes.Transparent instance, so transparent windows keep transparent
                    // pixels.
                    dc.DrawRectangle(window.Background, null, new Rect(0, 0, width, height));
                }
                // A VisualBrush paints the content into the full bitmap rectangle on top of the
                // background.
                dc.DrawRectangle(new VisualBrush(visualContent), null, new Rect(0, 0, width, height));
            }
            bitmap.Render(dv);
        }
        else
        {
            bitmap.Render(window);
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        // File.Create replaces any file of the same name, so a re-run overwrites earlier PNGs.
        using var stream = File.Create(filePath);
        encoder.Save(stream);
    }

    /// <summary>
    /// DIP(96dpi 기준) 단위의 WPF FrameworkElement 를 가상 A4 가로(297x210mm → 약 1122x794 DIP) 픽셀로 그대로 결합·저장합니다.
    /// 창 핸들 없이 Measure/Arrange/UpdateLayout/RenderTargetBitmap 만 사용하므로 실제 인쇄(물리 프린터 출력) 없이 스냅샷을 뜹니다.
    /// </summary>
    private static void SaveFrameworkElementSnapshot(FrameworkElement element, double dipWidth, double dipHeight, string filePath, double dpi = 96.0)
    {
        // The size is derived from DIP and dpi instead of ActualWidth. The caller must already
        // have measured and arranged the element, because Render draws it as it was laid out.
        double pixelsPerDip = dpi / 96.0;
        // Math.Round here, unlike the ceiling used for windows, so 1122.52 DIP at 96 dpi becomes
        // 1123 pixels.
        int width = Math.Max(1, (int)Math.Round(dipWidth * pixelsPerDip));
        int height = Math.Max(1, (int)Math.Round(dipHeight * pixelsPerDip));
        var bitmap = new RenderTargetBitmap(width, height, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(element);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));

        using var stream = File.Create(filePath);
        encoder.Save(stream);
    }

    /// <summary>전체 배경 커스텀 스킨 렌더링 검증을 위해 따뜻한 치즈 가루 톤의 가벼운 샘플 PNG(1200x900)를 생성합니다.</summary>
    private static void CreateSampleFullBackgroundPng(string filePath)
    {
        // The background is a fixed 1200×900 canvas at 96 dpi, drawn into a DrawingVisual and
        // encoded as PNG, with the same encode steps as the other helpers.
        var bitmap = new RenderTargetBitmap(1200, 900, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            // The gradient runs from the top-left corner (0,0) to the bottom-right corner (1,1) of
            // the rectangle.
            var bg = new LinearGradientBrush(
                Color.FromRgb(0xFF, 0xEC, 0xCC),
                Color.FromRgb(0xFE, 0xD7, 0xAA),
                new Point(0, 0),
                new Point(1, 1));
            dc.DrawRectangle(bg, null, new Rect(0, 0, 1200, 900));

            // 귀여운 치즈 가루 무늬 (치즈냥이 픽셀 아트 컨셉 대체)
            var cheeseSpotBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFB, 0x92, 0x3C));
            var cheeseSpotBrush2 = new SolidColorBrush(Color.FromArgb(0x55, 0xF5, 0x9E, 0x0B));
            var greenSpotBrush = new SolidColorBrush(Color.FromArgb(0x4A, 0x34, 0xD3, 0x99));
            var whiteSpotBrush = new SolidColorBrush(Color.FromArgb(0x88, 0xFF, 0xFB, 0xEB));

            // These ellipses are fixed in place and size. The random spots below are drawn over
            // them.
            dc.DrawEllipse(cheeseSpotBrush, null, new Point(120, 90), 140, 80);
            dc.DrawEllipse(cheeseSpotBrush2, null, new Point(1080, 110), 150, 90);
            dc.DrawEllipse(greenSpotBrush, null, new Point(160, 830), 170, 95);
            dc.DrawEllipse(cheeseSpotBrush, null, new Point(1040, 820), 180, 100);
            dc.DrawEllipse(cheeseSpotBrush2, null, new Point(620, 480), 260, 190);
            dc.DrawEllipse(whiteSpotBrush, null, new Point(360, 340), 120, 120);
            dc.DrawEllipse(whiteSpotBrush, null, new Point(880, 580), 140, 110);

            // The fixed seed gives the same sequence on every run with a given runtime, so the
            // image, and every snapshot that uses it, does not change between runs.
            var rnd = new Random(77);
            for (int i = 0; i < 42; i++)
            {
                // Random.Next excludes the upper bound, so x ranges over 20–1179, y over 20–879
                // and r over 10–31. Every spot centre stays at least 20 pixels from the edges.
                double x = rnd.Next(20, 1180);
                double y = rnd.Next(20, 880);
                double r = rnd.Next(10, 32);
                // Even indexes use one brush and odd indexes the other. Each spot's vertical
                // radius is 0.72 of its horizontal one, so a spot with r = 20 is 20 by 14.4.
                dc.DrawEllipse(i % 2 == 0 ? cheeseSpotBrush2 : whiteSpotBrush, null, new Point(x, y), r, r * 0.72);
            }
        }
        bitmap.Render(dv);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(filePath);
        encoder.Save(stream);
    }

    /// <summary>상하단 꾸미기 띠 렌더링 검증을 위해 꽃잎 패턴의 가벼운 샘플 상단/하단 PNG(1200x72)를 각각 생성합니다.</summary>
    private static void CreateSampleDecorativeBannerPng(string filePath, bool isTop)
    {
        // The banner is 1200×72. The same helper makes both the top and the bottom image,
        // differing only in gradient colours and seed.
        var bitmap = new RenderTargetBitmap(1200, 72, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        using (DrawingContext dc = dv.RenderOpen())
        {
            // The gradient runs from (0,0) to (1,0.5), so it is mostly horizontal with a slight
            // downward slope.
            var bg = new LinearGradientBrush(
                isTop ? Color.FromArgb(0xDC, 0x7A, 0x28, 0x5E) : Color.FromArgb(0xC8, 0x4C, 0x1D, 0x4F),
                isTop ? Color.FromArgb(0x8C, 0x1E, 0x1B, 0x4B) : Color.FromArgb(0xDC, 0x83, 0x18, 0x43),
                new Point(0, 0),
                new Point(1, 0.5));
            dc.DrawRectangle(bg, null, new Rect(0, 0, 1200, 72));

            var pinkBrush = new SolidColorBrush(Color.FromArgb(0x8C, 0xFD, 0xA4, 0xAF));
            var pinkBrush2 = new SolidColorBrush(Color.FromArgb(0x5F, 0xF9, 0xA8, 0xD4));

            // Top and bottom banners use different seeds, so their patterns differ, but each one
            // is the same on every run.
            var rnd = new Random(isTop ? 2026 : 1204);
            for (int i = 0; i < 28; i++)
            {
                double x = rnd.Next(20, 1180);
                // y falls in 8–63 and r in 4–12, so petal centres stay inside the 72-pixel band;
                // petals with a larger radius near the edges can still be clipped.
                double y = rnd.Next(8, 64);
                double r = rnd.Next(4, 13);
                dc.DrawEllipse(i % 2 == 0 ? pinkBrush : pinkBrush2, null, new Point(x, y), r, r * 0.55);
            }
        }
        bitmap.Render(dv);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(filePath);
        encoder.Save(stream);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The null-conditional covers the preview path and early failures, where the field was
        // never assigned.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Only one account window exists at a time. A visible window is brought forward; otherwise a
    /// new view model and window are built.
    /// </summary>
    private void OpenGoogleAccountWindow()
    {
        if (_googleAccountWindow is { IsVisible: true })
        {
            _googleAccountWindow.Activate();
            return;
        }

        // Both delegates read the main window's current year and month each time they are called,
        // so the account window always follows the month now on screen. Example: after moving the
        // calendar to May 2024, the target becomes DateOnly(2024, 5, 1).
        var viewModel = new GoogleAccountViewModel(
            _serviceProvider!.GetRequiredService<IGoogleAuthService>(),
            _serviceProvider!.GetRequiredService<IGoogleCalendarSyncService>(),
            () => new DateOnly(
                ((MainWindow)MainWindow!).ViewModel.CurrentYear,
                ((MainWindow)MainWindow!).ViewModel.CurrentMonth,
                1),
            () => ((MainWindow)MainWindow!).ViewModel.LoadMonthAsync(
                ((MainWindow)MainWindow!).ViewModel.CurrentYear,
                ((MainWindow)MainWindow!).ViewModel.CurrentMonth));
        _googleAccountWindow = new GoogleAccountWindow(viewModel);
        // Clearing the field on Closed lets the next call build a fresh window and view model.
        _googleAccountWindow.Closed += (_, _) => _googleAccountWindow = null;
        _googleAccountWindow.Show();
        _googleAccountWindow.Activate();
    }

    private void OpenAiSkinGeneratorWindow()
    {
        // A window that is already visible is only activated, so repeated tray clicks do not open
        // extra generators.
        if (_aiSkinWindow is { IsVisible: true })
        {
            _aiSkinWindow.Activate();
            return;
        }

        var generatorService = _serviceProvider!.GetRequiredService<IGeminiSkinGeneratorService>();
        var secureStorage = _serviceProvider!.GetRequiredService<IDpapiSecureStorageService>();
        var skinStore = _serviceProvider!.GetRequiredService<ICustomSkinStore>();
        var themeService = _serviceProvider!.GetRequiredService<IThemeService>();

        // The callback runs after the generator applies a skin. It routes the key through the main
        // view model's SelectThemeByKeyAsync, so the main view model's theme selection follows the
        // applied skin.
        var viewModel = new AiSkinGeneratorViewModel(generatorService, secureStorage, skinStore, themeService, async appliedKey =>
        {
            var main = (MainWindow)MainWindow!;
            await main.ViewModel.SelectThemeByKeyAsync(appliedKey);

            // The tray theme menu is refreshed from the view model's resulting key and accent, the
            // same values the tray theme handlers pass.
            _serviceProvider!.GetRequiredService<ISystemTrayService>()
                .RefreshThemeMenu(main.ViewModel.SelectedThemeKey, main.ViewModel.SelectedAccentHex);
        });

        // Like the account window, the field is cleared on Closed so a later request builds a new
        // window.
        _aiSkinWindow = new AiSkinGeneratorWindow(viewModel);
        _aiSkinWindow.Closed += (_, _) => _aiSkinWindow = null;
        _aiSkinWindow.Show();
        _aiSkinWindow.Activate();
    }
}
