/*
 * Registers the calendar's services with the DI container in two steps: first the core services
 * (database path and SQLite access, repositories, desktop, theme, sync and print services), then
 * the main window. Nearly every service is a singleton, so one shared instance serves the whole
 * app; MainViewModel alone is transient. Several services are built by factory lambdas so their
 * constructor arguments can be given explicitly, some of them as null.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DesktopSmartCalendar.Data;
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Models;
using DesktopSmartCalendar.Services;
using DesktopSmartCalendar.ViewModels;
using DesktopSmartCalendar.Views;
using Microsoft.Extensions.DependencyInjection;

namespace DesktopSmartCalendar;

public static class ServiceCollectionExtensions
{
	/// <summary>
	/// customDatabasePath picks how the path provider is built: null, empty or whitespace-only uses
	/// its parameterless constructor, and any other value is passed to it unchanged.
	/// </summary>
	public static IServiceCollection AddDesktopSmartCalendarCore(this IServiceCollection services, string? customDatabasePath = null)
	{
		if (string.IsNullOrWhiteSpace(customDatabasePath))
		{
			services.AddSingleton<IDatabasePathProvider, DatabasePathProvider>();
		}
		else
		{
			// The lambda captures customDatabasePath, and because the registration is a singleton
			// the container calls it at most once and reuses the result.
			services.AddSingleton<IDatabasePathProvider>((IServiceProvider _) => new DatabasePathProvider(customDatabasePath));
		}
		// Type-based registrations let the container choose the constructor and fill its
		// parameters from the other registrations here.
		services.AddSingleton<IDbConnectionFactory, SqliteConnectionFactory>();
		services.AddSingleton<IDatabaseMigrator, DatabaseMigrator>();
		services.AddSingleton<ICalendarItemRepository, CalendarItemRepository>();
		services.AddSingleton<IStickyNoteRepository, StickyNoteRepository>();
		services.AddSingleton<IAppSettingRepository, AppSettingRepository>();
		services.AddSingleton<IKoreanCalendarService, KoreanCalendarService>();
		services.AddSingleton<IQuickEditorDialogService, QuickEditorDialogService>();
		services.AddSingleton<IMonitorPlacementService, MonitorPlacementService>();
		services.AddSingleton<IPrivacyModeService, PrivacyModeService>();
		services.AddSingleton<IStickyNoteManager, StickyNoteManager>();
		services.AddSingleton<IGlobalHotkeyService, GlobalHotkeyService>();
		services.AddSingleton<ISystemTrayService, SystemTrayService>();
		services.AddSingleton<IWin32DesktopInterop, Win32DesktopInterop>();
		services.AddSingleton<IDesktopHostService, DesktopHostService>();
		// These factory registrations call the constructor directly with null arguments, so the
		// container never resolves those parameters itself.
		services.AddSingleton<ICustomSkinStore>((IServiceProvider _) => new CustomSkinStore(null));
		services.AddSingleton<IThemeService, ThemeService>();
		services.AddSingleton<IDpapiSecureStorageService, DpapiSecureStorageService>();
		services.AddSingleton<IGeminiSkinGeneratorService>((IServiceProvider _) => new GeminiSkinGeneratorService(null));
		services.AddSingleton<IStartupShortcutService>((IServiceProvider _) => new StartupShortcutService(null, null));
		services.AddSingleton<ICalendarPrintService, CalendarPrintService>();
		// Only the secure storage service comes from the container; the other three arguments are
		// null.
		services.AddSingleton<IGoogleAuthService>((IServiceProvider sp) => new GoogleAuthService(sp.GetRequiredService<IDpapiSecureStorageService>(), null, null, null));
		// The sync service gets the same singleton auth service and repositories that
		// MainViewModel receives, so both work on shared instances.
		services.AddSingleton<IGoogleCalendarSyncService>((IServiceProvider sp) => new GoogleCalendarSyncService(sp.GetRequiredService<IGoogleAuthService>(), sp.GetRequiredService<ICalendarItemRepository>(), sp.GetRequiredService<IAppSettingRepository>(), null));
		// Each resolve builds a new MainViewModel, but all of its resolved dependencies are the
		// shared singletons above; its tenth argument is null.
		services.AddTransient((IServiceProvider sp) => new MainViewModel(sp.GetRequiredService<IDatabaseMigrator>(), sp.GetRequiredService<ICalendarItemRepository>(), sp.GetRequiredService<IStickyNoteRepository>(), sp.GetRequiredService<IAppSettingRepository>(), sp.GetRequiredService<IKoreanCalendarService>(), sp.GetRequiredService<IQuickEditorDialogService>(), sp.GetRequiredService<IStickyNoteManager>(), sp.GetRequiredService<IPrivacyModeService>(), sp.GetRequiredService<IDesktopHostService>(), null, sp.GetRequiredService<IThemeService>(), sp.GetRequiredService<IStartupShortcutService>(), sp.GetRequiredService<ICalendarPrintService>(), sp.GetRequiredService<IGoogleAuthService>(), sp.GetRequiredService<IGoogleCalendarSyncService>()));
		return services;
	}

	public static IServiceCollection AddDesktopSmartCalendarViews(this IServiceCollection services)
	{
		// A singleton registration means every resolve of MainWindow returns the same window
		// instance.
		services.AddSingleton<MainWindow>();
		return services;
	}
}
