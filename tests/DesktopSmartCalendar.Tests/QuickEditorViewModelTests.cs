using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Enums;
using DesktopSmartCalendar.Services;
using DesktopSmartCalendar.ViewModels;
using Xunit;

namespace DesktopSmartCalendar.Tests;

/// <summary>
/// QuickEditorViewModel over the app's container and SQLite, built as QuickEditorDialogService builds it.
/// </summary>
public class QuickEditorViewModelTests
{
    private static readonly DateOnly Day10 = new(2026, 3, 10);

    private static async Task<QuickEditorViewModel> OpenEditorAsync(TestDatabase db)
    {
        // The editor takes the day and the same repositories the container hands out, so its saves
        // land in this test's database.
        var editor = new QuickEditorViewModel(Day10, db.Get<ICalendarItemRepository>(), db.Get<IKoreanCalendarService>(), db.Get<IAppSettingRepository>());
        await editor.LoadAsync();
        return editor;
    }

    private static Task<IReadOnlyList<Domain.Entities.CalendarItem>> RowsAsync(TestDatabase db)
        => db.Get<ICalendarItemRepository>().GetByDateAsync("2026-03-10");

    [Fact]
    public async Task Memo_stores_selected_icon_before_title_and_important_check_stores_important_memo()
    {
        using var db = new TestDatabase();
        var editor = await OpenEditorAsync(db);

        // Slot 0 holds the first default icon; selecting it prefixes the next memo title with that
        // icon and a space.
        editor.ToggleIconSlot(0);
        editor.Title = "회의";
        await editor.SaveAsync();
        // Checking important makes the next save an ImportantMemo; its stored title has no icon
        // prefix, so the earlier icon did not carry over.
        editor.IsImportantMemoChecked = true;
        editor.Title = "마감";
        await editor.SaveAsync();

        var rows = await RowsAsync(db);
        Assert.Equal(2, editor.Items.Count);
        // Ordered by SortOrder, the first saved memo comes first.
        Assert.Collection(rows.OrderBy(r => r.SortOrder),
            memo => { Assert.Equal("⭐ 회의", memo.Title); Assert.Equal(CalendarItemType.Memo, memo.ItemType); },
            important => { Assert.Equal("마감", important.Title); Assert.Equal(CalendarItemType.ImportantMemo, important.ItemType); });
        Assert.True(editor.HasChanges);
    }

    [Fact]
    public async Task Schedule_range_stores_both_dates_and_one_day_no_end_date()
    {
        using var db = new TestDatabase();
        var editor = await OpenEditorAsync(db);

        editor.SelectItemTypeCommand.Execute(CalendarItemType.Schedule);
        editor.Title = "출장";
        // Only the end date is set; the start stays on the editor's day, 03-10.
        editor.ScheduleEndDate = new DateTime(2026, 3, 12);
        await editor.SaveAsync();
        // This second schedule is stored with no EndDate, so the end date chosen for 출장 is not
        // reused after a save.
        editor.Title = "회의";
        await editor.SaveAsync();

        var rows = await RowsAsync(db);
        var trip = Assert.Single(rows, r => r.Title == "출장");
        Assert.Equal(CalendarItemType.Schedule, trip.ItemType);
        Assert.Equal(("2026-03-10", "2026-03-12"), (trip.StartDate, trip.EndDate));
        var meeting = Assert.Single(rows, r => r.Title == "회의");
        Assert.Equal(("2026-03-10", (string?)null), (meeting.StartDate, meeting.EndDate));
    }

    [Fact]
    public async Task Todo_at_9_05_stores_09_05_and_toggle_flips_completion_in_the_row()
    {
        using var db = new TestDatabase();
        var editor = await OpenEditorAsync(db);

        editor.SelectItemTypeCommand.Execute(CalendarItemType.Todo);
        editor.SelectedTodoTime = "9:05";
        editor.Title = "약 먹기";
        await editor.SaveAsync();

        var row = Assert.Single(await RowsAsync(db));
        Assert.Equal((CalendarItemType.Todo, "09:05", false), (row.ItemType, row.StartTime, row.IsAllDay));

        // Each toggle writes the flipped completion to the row straight away.
        await editor.ToggleTodoAsync(Assert.Single(editor.Items));
        Assert.True((await db.Get<ICalendarItemRepository>().GetByIdAsync(row.Id))!.IsCompleted);
        await editor.ToggleTodoAsync(editor.Items[0]);
        Assert.False((await db.Get<ICalendarItemRepository>().GetByIdAsync(row.Id))!.IsCompleted);
    }

    [Fact]
    public async Task Empty_title_and_end_before_start_give_their_error_and_store_nothing()
    {
        using var db = new TestDatabase();
        var editor = await OpenEditorAsync(db);

        // A title of only spaces counts as empty.
        editor.Title = "  ";
        await editor.SaveAsync();
        Assert.Equal("내용을 입력해 주세요.", editor.ValidationError);

        editor.SelectItemTypeCommand.Execute(CalendarItemType.Schedule);
        editor.Title = "출장";
        editor.ScheduleStartDate = new DateTime(2026, 3, 12);
        // An end of 03-11 before a start of 03-12 fails validation; neither failed save writes a
        // row, and HasChanges stays false.
        editor.ScheduleEndDate = new DateTime(2026, 3, 11);
        await editor.SaveAsync();
        Assert.Equal("종료일은 시작일보다 빠를 수 없습니다.", editor.ValidationError);

        Assert.Empty(await db.Get<ICalendarItemRepository>().GetByDateRangeAsync("2026-03-01", "2026-03-31"));
        Assert.False(editor.HasChanges);
    }

    [Fact]
    public async Task Edit_keeps_the_id_and_updates_the_row_and_delete_soft_deletes_and_leaves_the_list()
    {
        using var db = new TestDatabase();
        var repository = db.Get<ICalendarItemRepository>();
        var editor = await OpenEditorAsync(db);
        editor.Title = "초안";
        await editor.SaveAsync();
        var id = Assert.Single(editor.Items).Id;

        // BeginEdit loads the item into the editor, so the next save updates that row under its
        // existing id and then leaves edit mode.
        editor.BeginEditCommand.Execute(editor.Items[0]);
        editor.Title = "수정본";
        await editor.SaveAsync();

        var row = Assert.Single(await RowsAsync(db));
        Assert.Equal((id, "수정본"), (row.Id, row.Title));
        Assert.Equal(id, Assert.Single(editor.Items).Id);
        Assert.False(editor.IsEditMode);

        // Delete removes the item from the list and soft-deletes the row, which only an
        // includeDeleted read still returns.
        await editor.DeleteItemAsync(editor.Items[0]);

        Assert.Empty(editor.Items);
        Assert.Empty(await RowsAsync(db));
        Assert.True((await repository.GetByIdAsync(id, includeDeleted: true))!.IsDeleted);
    }

    [Fact]
    public async Task Replaced_icons_are_stored_in_settings_and_come_back_in_a_new_editor()
    {
        using var db = new TestDatabase();
        var editor = await OpenEditorAsync(db);

        // The replacement text holds two emoji, and only the first is kept in slot 1, as the
        // expected array shows.
        await editor.ReplaceIconSlotAsync(1, "🔥🚨");

        string[] expected = ["⭐", "🔥", "💼", "🎂"];
        var stored = await db.Get<IAppSettingRepository>().GetAsync(QuickEditorViewModel.CustomIconsSettingKey);
        // The slots are stored as a JSON string array under CustomIconsSettingKey, which a newly
        // opened editor reads back.
        Assert.Equal(expected, System.Text.Json.JsonSerializer.Deserialize<string[]>(stored!));
        var reopened = await OpenEditorAsync(db);
        Assert.Equal(expected, reopened.IconSlots.Select(s => s.Icon));

        // Reset restores DefaultIcons for editors opened afterwards.
        await reopened.ResetDefaultIconsAsync();
        Assert.Equal(QuickEditorViewModel.DefaultIcons, (await OpenEditorAsync(db)).IconSlots.Select(s => s.Icon));
    }
}
