/*
 * Tests sticky notes at two levels: the pure MagneticSnapCalculator, fed rectangles, other notes
 * and a 14-pixel threshold, and StickyNoteViewModel over a real repository from TestDatabase. Each
 * view-model test stores a fresh note through OpenNoteAsync, changes it, then reads the row back
 * to check what was persisted.
 */
using DesktopSmartCalendar.Data.Repositories;
using DesktopSmartCalendar.Domain.Entities;
using DesktopSmartCalendar.Services;
using DesktopSmartCalendar.ViewModels;
using Xunit;

namespace DesktopSmartCalendar.Tests;

public class StickyNoteTests
{
    /// <summary>
    /// A 1920 by 1040 work area at the origin, so its edges at 0, 1920 and 1040 are what the snap
    /// tests aim at.
    /// </summary>
    private static readonly MonitorWorkArea Primary = new(@"\\.\DISPLAY1", 0, 0, 1920, 1040, 1.0, true);

    [Fact]
    public void Snap_pulls_to_a_monitor_edge_inside_the_threshold_only()
    {
        // The left edge is 10 from the monitor edge at 0, within 14, so X becomes 0; at 20 it is
        // beyond 14, and the position comes back unchanged with both flags false.
        var inside = MagneticSnapCalculator.CalculateSnap(new SnapRect(10, 500, 300, 200), [], [Primary], 14);
        var outside = MagneticSnapCalculator.CalculateSnap(new SnapRect(20, 500, 300, 200), [], [Primary], 14);

        Assert.Equal(new SnapResult(true, false, 0, 500), inside);
        Assert.Equal(new SnapResult(false, false, 20, 500), outside);
    }

    [Fact]
    public void Snap_pulls_to_the_nearest_edge_of_another_note()
    {
        // The left edge is 8 from the first note's right edge and 3 from the second note's left edge.
        SnapRect[] notes = [new(500, 300, 260, 240), new(771, 900, 260, 100)];

        // The nearer candidate wins: 771 at distance 3 beats 760 at 8, even though the second
        // note's rows 900 to 1000 lie apart from the dragged note's 600 to 800.
        var snap = MagneticSnapCalculator.CalculateSnap(new SnapRect(768, 600, 300, 200), notes, [Primary], 14);

        Assert.Equal(new SnapResult(true, false, 771, 600), snap);
    }

    [Fact]
    public void Snap_moves_both_axes_at_once()
    {
        // The right edge 1915 is 5 from 1920 and the bottom 1032 is 8 from 1040, so X moves to
        // 1620, Y moves to 840, and both flags are set.
        var snap = MagneticSnapCalculator.CalculateSnap(new SnapRect(1615, 832, 300, 200), [], [Primary], 14);

        Assert.Equal(new SnapResult(true, true, 1620, 840), snap);
    }

    [Fact]
    public async Task Edited_title_and_content_reach_the_row_on_flush()
    {
        using var db = new TestDatabase();
        var repository = db.Get<IStickyNoteRepository>();
        using var viewModel = await OpenNoteAsync(db);

        viewModel.Title = "장보기";
        viewModel.Content = "우유\n계란";
        await viewModel.FlushSaveAsync();

        var row = await repository.GetByIdAsync(viewModel.Id);
        Assert.Equal("장보기", row!.Title);
        Assert.Equal("우유\n계란", row.Content);
    }

    [Fact]
    public async Task Geometry_keeps_the_minimum_size_and_a_rolled_up_note_keeps_its_expanded_height()
    {
        using var db = new TestDatabase();
        var repository = db.Get<IStickyNoteRepository>();
        using var viewModel = await OpenNoteAsync(db);

        // 100 by 50 is below the minimum, and the stored row shows 210 by 160, with X rounded from
        // 40.04 to 40.
        viewModel.UpdateGeometry(40.04, 60, 100, 50, @"\\.\DISPLAY2", 1.5);
        await viewModel.FlushSaveAsync();
        var small = await repository.GetByIdAsync(viewModel.Id);

        await viewModel.ToggleRollUpCommand.ExecuteAsync(null);
        // While rolled up, the window reports the collapsed height, yet the row keeps 160, the
        // height from before rolling up, while the new width 300 is saved.
        viewModel.UpdateGeometry(40, 60, 300, StickyNoteViewModel.RolledUpHeight, @"\\.\DISPLAY2", 1.5);
        await viewModel.FlushSaveAsync();
        var rolledUp = await repository.GetByIdAsync(viewModel.Id);

        Assert.Equal((40.0, 210.0, 160.0, @"\\.\DISPLAY2", 1.5), (small!.PosX, small.Width, small.Height, small.MonitorDeviceName, small.DpiScale));
        Assert.Equal((true, 300.0, 160.0), (rolledUp!.IsRolledUp, rolledUp.Width, rolledUp.Height));
    }

    [Fact]
    public async Task Delete_soft_deletes_the_note_and_it_leaves_the_active_list()
    {
        using var db = new TestDatabase();
        var repository = db.Get<IStickyNoteRepository>();
        using var viewModel = await OpenNoteAsync(db);
        var deleteRequested = false;
        viewModel.DeleteRequested += (_, _) => deleteRequested = true;

        await viewModel.DeleteCommand.ExecuteAsync(null);

        Assert.True(deleteRequested);
        // The row survives with IsDeleted set and is found only with includeDeleted, while
        // GetAllActiveAsync no longer lists it.
        Assert.True((await repository.GetByIdAsync(viewModel.Id, includeDeleted: true))!.IsDeleted);
        Assert.Empty(await repository.GetAllActiveAsync());
    }

    /// <summary>
    /// Stores a note and builds its view model the way StickyNoteManager does, with the container's
    /// privacy service.
    /// </summary>
    private static async Task<StickyNoteViewModel> OpenNoteAsync(TestDatabase db)
    {
        var repository = db.Get<IStickyNoteRepository>();
        var note = await repository.CreateAsync(new StickyNote { Title = "메모" });
        return new StickyNoteViewModel(note, repository, db.Get<IPrivacyModeService>());
    }
}
