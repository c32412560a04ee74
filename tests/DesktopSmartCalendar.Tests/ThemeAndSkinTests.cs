/*
 * Tests CustomSkinStore and ThemeService against a private temp folder per test. Skin JSON is
 * parsed, validated, saved and reloaded; key lookups fall back to DarkGlass; and imported images
 * get unique names and resolve only inside the store's images folder. xUnit builds a new instance
 * for each test, so the constructor and Dispose give every test a clean folder.
 */
using DesktopSmartCalendar.Domain.Enums;
using DesktopSmartCalendar.Services;
using Xunit;

namespace DesktopSmartCalendar.Tests;

public sealed class ThemeAndSkinTests : IDisposable
{
    // The sample skin of App.RunCapturePreviewAsync.
    private const string SampleSkinJson = """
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

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dsc-skins-" + Guid.NewGuid().ToString("N"));
    private readonly CustomSkinStore _store;

    public ThemeAndSkinTests() => _store = new CustomSkinStore(_dir);

    public void Dispose()
    {
        // The check covers tests that end without the folder having been created.
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, recursive: true);
        }
    }

    [Fact]
    public void Sample_skin_parses_into_a_custom_theme_with_its_colours_and_images()
    {
        var theme = _store.ParseAndValidateJson(SampleSkinJson, out var doc);

        Assert.True(theme.IsCustom);
        // With isLightTheme false, the custom skin is based on AppThemeId.DarkGlass, and its key
        // and display name come from id and name.
        Assert.Equal(("sakura-evening", "벚꽃 야경", AppThemeId.DarkGlass), (theme.Key, theme.DisplayName, theme.Id));
        Assert.Equal(("#F472B6", 0.88), (theme.DefaultAccentHex, theme.DefaultOpacity));
        Assert.Equal(("#1B1522", "#FCE7F3", "#FB7185"), (theme.WindowGlassBaseHex, theme.TextPrimaryHex, theme.SundayHex));
        Assert.Equal(("#33233D", "#80F472B6"), (theme.StickyBodyHex, theme.StickyBorderHex));
        Assert.Equal(("sakura-top.png", "sakura-bottom.png", 0.45), (theme.TopImageFileName, theme.BottomImageFileName, theme.HeaderFooterImageOpacity));
        Assert.Null(theme.BackgroundImageFileName);
        // Fields the skin file has no key for are derived from the given colours.
        Assert.Equal(("#F01E1727", "#667A5F94", "#33F472B6"), (theme.PopoverBgHex, theme.HairlineDefaultHex, theme.PillBgHex));
        Assert.Equal("sakura-evening", doc.Id);
    }

    /// <summary>
    /// Cases in order: no id, a five-digit hex, a colour name instead of hex, an opacity above 1,
    /// an image name that climbs out with '..', and truncated JSON.
    /// </summary>
    [Theory]
    [InlineData("""{ "name": "이름" }""")]
    [InlineData("""{ "id": "a", "name": "이름", "accentHex": "#12345" }""")]
    [InlineData("""{ "id": "a", "name": "이름", "sundayHex": "red" }""")]
    [InlineData("""{ "id": "a", "name": "이름", "defaultOpacity": 1.5 }""")]
    [InlineData("""{ "id": "a", "name": "이름", "topImageFileName": "../x.png" }""")]
    [InlineData("""{ "id": "a", "name": """)]
    public void Invalid_skin_json_is_refused(string json)
    {
        Assert.Throws<InvalidDataException>(() => _store.ParseAndValidateJson(json, out _));
        // Saving runs the same checks and throws the same exception for each case.
        Assert.Throws<InvalidDataException>(() => _store.SaveSkinJson(json, out _));
    }

    [Fact]
    public void Saved_skin_is_loaded_back_and_reaches_the_theme_service()
    {
        var themeService = new ThemeService(_store);
        Assert.Empty(themeService.CustomThemes);

        _store.SaveSkinJson(SampleSkinJson, out var savedPath);
        // An unreadable file beside the valid one is skipped by LoadAllSkins, which still returns
        // just the saved skin.
        File.WriteAllText(Path.Combine(_dir, "broken.json"), "{ not json");

        // The file is named after the skin id.
        Assert.Equal(Path.Combine(_dir, "sakura-evening.json"), savedPath);
        Assert.Equal("sakura-evening", Assert.Single(_store.LoadAllSkins()).Key);

        // The service was built before the save and listed no custom themes, so it must reload to
        // see the new skin.
        themeService.ReloadCustomSkins();
        // The lookup ignores case, so 'Sakura-Evening' finds 'sakura-evening'.
        var found = themeService.GetDefinitionByKey("Sakura-Evening");
        Assert.Equal(("sakura-evening", "#F472B6"), (found.Key, found.DefaultAccentHex));

        // Applying runs without WPF here: nothing touches the resources when no Application exists.
        ThemeDefinition? changed = null;
        themeService.ThemeChanged += (_, t) => changed = t;
        // The event carries the same definition instance, and the accent and opacity passed here
        // become the current values in place of the skin's own #F472B6 and 0.88.
        themeService.ApplyThemeByKey(found.Key, "#4D8EFF", 0.5);
        Assert.Same(found, changed);
        Assert.Equal(("sakura-evening", "#4D8EFF", 0.5), (themeService.CurrentThemeKey, themeService.CurrentAccentHex, themeService.CurrentOpacity));
    }

    [Fact]
    public void Images_are_imported_under_unique_names_and_resolved_only_inside_images()
    {
        var source = Path.Combine(_dir, "my photo.png");
        Directory.CreateDirectory(_dir);
        File.WriteAllBytes(source, [1, 2, 3]);
        // x.png lies outside the images folder, so the '../x.png' lookup below fails even though
        // the file exists.
        File.WriteAllBytes(Path.Combine(_dir, "x.png"), [4]);

        var first = _store.ImportImageFile(source, isTopBanner: true);
        var second = _store.ImportImageFile(source, isTopBanner: true);

        // The space becomes a hyphen, a top banner adds '-top', and a name that is already taken
        // gets '-2'.
        Assert.Equal(("my-photo-top.png", "my-photo-top-2.png"), (first, second));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_store.SkinsImagesDirectoryPath, first)));
        // Only the two imported copies are listed, not the files in the store folder, and order is
        // ignored.
        Assert.Equal(new[] { first, second }.Order(), _store.ListAvailableImages().Order());
        Assert.Equal(Path.Combine(_store.SkinsImagesDirectoryPath, first), _store.ResolveSafeImagePath(first));
        Assert.Null(_store.ResolveSafeImagePath("../x.png"));
        Assert.Null(_store.ResolveSafeImagePath("missing.png"));
        // A blank name resolves to null, like a missing or escaping one.
        Assert.Null(_store.ResolveSafeImagePath(" "));
    }

    [Theory]
    [InlineData(null, "DarkGlass")]
    [InlineData("NoSuchTheme", "DarkGlass")]
    [InlineData("pastelmint", "PastelMint")]
    public void GetDefinitionByKey_matches_ignoring_case_and_falls_back_to_DarkGlass(string? key, string expectedKey)
    {
        // Null and unknown keys give DarkGlass, and 'pastelmint' matches PastelMint regardless of
        // case.
        var themeService = new ThemeService(_store);

        Assert.Equal(expectedKey, themeService.GetDefinitionByKey(key).Key);
    }
}
