/*
 * Drives the skin-designer screen. A mood concept becomes a skin JSON, either from the generator
 * service or from prompts copied to the clipboard whose results are pasted back. Header, footer
 * and background images are then attached, and the JSON is validated, previewed, saved and
 * applied. SkinJsonText is the single working copy: image combos and opacity sliders write into it
 * through SyncImageSettingsIntoJson, and after every parse SyncControlsFromTheme pushes values
 * back into the controls, with _syncingImageControls keeping the two directions from feeding each
 * other. Commands clear both messages first and report failures through ErrorMessage rather than
 * throwing. InitializeAsync is meant to run once after construction to create folders and read
 * whether a key is stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DesktopSmartCalendar.Domain.Models;
using DesktopSmartCalendar.Services;

namespace DesktopSmartCalendar.ViewModels;

/// <summary>
/// 제미나이(Gemini) API로 캐릭터 컨셉 위젯 스킨을 생성하고,
/// 미리보기·검증 후 로컬에 저장·적용하는 뷰모델.
///  - API 키는 DPAPI 보안 저장소에만 보관
///  - 저장 전 반드시 스키마 검증 통과 필요
/// </summary>
public sealed partial class AiSkinGeneratorViewModel : ViewModelBase
{
    /// <summary>
    /// Sentinel combo entry. It is always the first item in AvailableImageOptions, and selecting it
    /// writes a null file name into the JSON.
    /// </summary>
    public const string NoImageOption = "(없음)";
    /// <summary>
    /// Exposed only as hint text through ConceptPlaceholderText. TryGetValidatedConceptPrompt never
    /// falls back to it, so an empty concept is still rejected.
    /// </summary>
    public const string ConceptPlaceholder = "새벽 안개 낀 숲속 카페, 차분한 올리브 그린과 따뜻한 크림 포인트";

    private readonly IGeminiSkinGeneratorService _geminiService;
    private readonly IDpapiSecureStorageService _secureStorage;
    private readonly ICustomSkinStore _customSkinStore;
    private readonly IThemeService _themeService;
    /// <summary>
    /// Receives the saved theme's Key after custom skins are reloaded. It is awaited, so an
    /// exception from it lands in SaveAndApplyAsync's ErrorMessage.
    /// </summary>
    private readonly Func<string, Task> _applyThemeKeyCallback;

    /// <summary>
    /// 테마 값으로 컨트롤을 동기화하는 중에는 SkinJsonText가 다시 덮이지 않도록 억제한다.
    /// </summary>
    private bool _syncingImageControls;

    /// <summary>
    /// Passed straight through from the generator service for the model picker. SelectedModel is
    /// not checked against this list.
    /// </summary>
    public IReadOnlyList<string> RecommendedModels => _geminiService.RecommendedModels;

    public string SkinsFolderPath => _customSkinStore.SkinsDirectoryPath;

    public string SkinsImagesFolderPath => _customSkinStore.SkinsImagesDirectoryPath;

    /// <summary>
    /// 이미지 선택 콤보 옵션 목록입니다. 첫 항목은 **(없음)** 이며 나머지는 저장된 이미지 파일명입니다.
    /// </summary>
    public ObservableCollection<string> AvailableImageOptions { get; } = new();

    // ---------------------------------------------------------------
    // 관리자 화면에서 바인딩하는 상태
    // ---------------------------------------------------------------

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _statusMessage;

    /// <summary>
    /// Toggles between the API tab and the manual-prompt tab. IsManualMode is its negation and is
    /// notified together with it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsManualMode))]
    private bool _isApiMode = true;

    // 핵심 상태값
    [ObservableProperty]
    private string _conceptPrompt = string.Empty;

    /// <summary>
    /// Sent verbatim as the model argument to GenerateSkinJsonAsync.
    /// </summary>
    [ObservableProperty]
    private string _selectedModel = "gemini-3.8-flash";

    /// <summary>
    /// true 이면 Gemini가 상·하단 장식 PNG를 자동으로 생성합니다.
    /// false 이면 색상 JSON만 생성합니다.
    /// </summary>
    [ObservableProperty]
    private bool _autoGenerateBannerImages = true;

    /// <summary>
    /// When non-blank, this typed key is trimmed and used instead of the stored secret by both
    /// generation commands. It is cleared after a successful save.
    /// </summary>
    [ObservableProperty]
    private string _apiKeyInput = string.Empty;

    /// <summary>
    /// Reflects only whether a secret exists under the storage name, not whether the key works. It
    /// drives ApiKeyStatusLabel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ApiKeyStatusLabel))]
    private bool _hasSavedApiKey = false;

    /// <summary>
    /// Working skin JSON. After each successful validation or generation it is overwritten with the
    /// serializer's normalized form, so hand edits are reformatted.
    /// </summary>
    [ObservableProperty]
    private string _skinJsonText = string.Empty;

    // ---------------------------------------------------------------
    // 이미지 자산 바인딩
    // ---------------------------------------------------------------

    [ObservableProperty]
    private string _selectedBackgroundImage = NoImageOption;

    /// <summary>
    /// Stored rounded to two decimals and kept within 0.05–1.0 by the change handler below.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundImageOpacityLabel))]
    private double _backgroundImageOpacity = 0.90;

    [ObservableProperty]
    private string _selectedTopImage = NoImageOption;

    [ObservableProperty]
    private string _selectedBottomImage = NoImageOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderFooterImageOpacityLabel))]
    private double _headerFooterImageOpacity = 0.45;

    /// <summary>
    /// Combo changes are written into the JSON only when the user makes them, not while controls
    /// are being filled from a theme or from a refreshed file list.
    /// </summary>
    partial void OnSelectedBackgroundImageChanged(string value)
    {
        if (!_syncingImageControls)
            SyncImageSettingsIntoJson();
    }

    partial void OnBackgroundImageOpacityChanged(double value)
    {
        // Rounds and clamps, and reassigns if that changed the value. Example: 0.456 rounds to
        // 0.46, a difference of 0.004 > 0.001, so the setter re-enters with 0.46 and returns. The
        // re-entered call finds no change and syncs once. A value of 0.01 clamps up to 0.05.
        var normalized = Math.Clamp(Math.Round(value, 2), 0.05, 1.0);
        if (Math.Abs(normalized - value) > 0.001)
        {
            BackgroundImageOpacity = normalized;
            return;
        }

        if (!_syncingImageControls)
            SyncImageSettingsIntoJson();
    }

    partial void OnSelectedTopImageChanged(string value)
    {
        if (!_syncingImageControls)
            SyncImageSettingsIntoJson();
    }

    partial void OnSelectedBottomImageChanged(string value)
    {
        if (!_syncingImageControls)
            SyncImageSettingsIntoJson();
    }

    partial void OnHeaderFooterImageOpacityChanged(double value)
    {
        // Same rounding and 0.05–1.0 clamp as the background opacity, with the same single
        // re-entry before syncing.
        var normalized = Math.Clamp(Math.Round(value, 2), 0.05, 1.0);
        if (Math.Abs(normalized - value) > 0.001)
        {
            HeaderFooterImageOpacity = normalized;
            return;
        }

        if (!_syncingImageControls)
            SyncImageSettingsIntoJson();
    }

    // ---------------------------------------------------------------
    // 계산 속성
    // ---------------------------------------------------------------

    public string BackgroundImageOpacityLabel =>
        $"{Math.Round(BackgroundImageOpacity * 100):F0}%";

    /// <summary>
    /// Whole-percent text for the slider. 0.45 gives "45%", and F0 keeps rounding remnants from
    /// showing decimals.
    /// </summary>
    public string HeaderFooterImageOpacityLabel =>
        $"{Math.Round(HeaderFooterImageOpacity * 100):F0}%";

    /// <summary>
    /// Korean status text that depends only on HasSavedApiKey.
    /// </summary>
    public string ApiKeyStatusLabel
    {
        get
        {
            if (!HasSavedApiKey)
                return "저장된 API 키 없음";

            return "DPAPI 암호화 키 저장됨";
        }
    }

    public string ConceptPlaceholderText => ConceptPlaceholder;

    public bool IsManualMode => !IsApiMode;

    // ---------------------------------------------------------------
    // 미리보기 패널
    // ---------------------------------------------------------------

    [ObservableProperty]
    private bool _hasPreview;

    [ObservableProperty]
    private string _previewName = System.String.Empty;

    [ObservableProperty]
    private string _previewSubtitle = System.String.Empty;

    /// <summary>
    /// Default swatch colours, shown until UpdatePreviewFields first runs with a parsed theme.
    /// </summary>
    [ObservableProperty]
    private string _previewWindowHex = "#191B23";

    [ObservableProperty]
    private string _previewAccentHex = "#4D8EFF";

    [ObservableProperty]
    private string _previewTextHex = "#E1E2EC";

    [ObservableProperty]
    private string _previewStickyHex = "#F6E05E";

    [ObservableProperty]
    private string _previewStickyTextHex = "#1F2430";

    [ObservableProperty]
    private string _previewImageSummary = "상·하단 이미지: 없음 (색상만 적용)";

    /// <summary>
    /// Writes the current image selections and opacities into SkinJsonText, then refreshes the
    /// preview. Parse errors are swallowed, so invalid JSON leaves the text untouched until
    /// validation or saving reports them.
    /// </summary>
    private void SyncImageSettingsIntoJson()
    {
        // With no JSON yet there is nothing to write into. The choices live only in the controls
        // and are replaced by SyncControlsFromTheme once a JSON is generated or validated.
        if (string.IsNullOrWhiteSpace(SkinJsonText))
            return;

        try
        {
            // Parsed only to obtain the editable document. The returned definition is ignored
            // because the text is re-parsed after serialization.
            _customSkinStore.ParseAndValidateJson(SkinJsonText, out var doc);

            // The sentinel maps to null, so choosing (없음) removes the image reference instead of
            // storing the literal option text.
            doc.BackgroundImageFileName = string.Equals(SelectedBackgroundImage, NoImageOption, StringComparison.Ordinal)
                ? null
                : SelectedBackgroundImage;
            doc.BackgroundImageOpacity = Math.Clamp(Math.Round(BackgroundImageOpacity, 2), 0.05, 1.0);

            doc.TopImageFileName = string.Equals(SelectedTopImage, NoImageOption, StringComparison.Ordinal)
                ? null
                : SelectedTopImage;
            doc.BottomImageFileName = string.Equals(SelectedBottomImage, NoImageOption, StringComparison.Ordinal)
                ? null
                : SelectedBottomImage;
            doc.HeaderFooterImageOpacity = Math.Clamp(Math.Round(HeaderFooterImageOpacity, 2), 0.05, 1.0);

            // Serialize, then parse again, so the preview is built from exactly what SkinJsonText
            // now holds.
            SkinJsonText = _customSkinStore.SerializeSkinDocument(doc);
            var def = _customSkinStore.ParseAndValidateJson(SkinJsonText, out _);

            UpdatePreviewFields(def);
        }
        catch
        {
            // UI 동기화 실패는 무시 — 검증/저장 시점에 오류 표시
        }
    }

    /// <summary>
    /// Pushes a parsed theme's image names and opacities into the controls. A name not present in
    /// AvailableImageOptions is shown as NoImageOption while the JSON keeps it. For example, a
    /// missing "a.png" shows (없음) in the combo but "a.png (파일 없음)" in the preview summary.
    /// </summary>
    private void SyncControlsFromTheme(ThemeDefinition def)
    {
        // Set before any setter so that none of the four property changes rewrites the JSON from a
        // mix of old and new control values.
        _syncingImageControls = true;
        try
        {
            SelectedBackgroundImage = (!string.IsNullOrWhiteSpace(def.BackgroundImageFileName) &&
                                       AvailableImageOptions.Contains(def.BackgroundImageFileName))
                ? def.BackgroundImageFileName!
                : NoImageOption;
            // Clamped but not rounded here. The change handler may still round and reassign, which
            // happens while the flag is set, so no write-back occurs.
            BackgroundImageOpacity = Math.Clamp(def.BackgroundImageOpacity, 0.05, 1.0);

            SelectedTopImage = (!string.IsNullOrWhiteSpace(def.TopImageFileName) &&
                                AvailableImageOptions.Contains(def.TopImageFileName))
                ? def.TopImageFileName!
                : NoImageOption;
            SelectedBottomImage = (!string.IsNullOrWhiteSpace(def.BottomImageFileName) &&
                                   AvailableImageOptions.Contains(def.BottomImageFileName))
                ? def.BottomImageFileName!
                : NoImageOption;
            HeaderFooterImageOpacity = Math.Clamp(def.HeaderFooterImageOpacity, 0.05, 1.0);
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave later user edits permanently
            // unsynced.
            _syncingImageControls = false;
        }
    }

    /// <summary>
    /// Copies swatch colours and names from the theme and builds the one-line image summary.
    /// </summary>
    private void UpdatePreviewFields(ThemeDefinition def)
    {
        HasPreview = true;
        PreviewName = def.DisplayName;
        PreviewSubtitle = def.Subtitle;
        PreviewWindowHex = def.WindowGlassBaseHex;
        PreviewAccentHex = def.DefaultAccentHex;
        PreviewTextHex = def.TextPrimaryHex;
        PreviewStickyHex = def.StickyBodyHex;
        PreviewStickyTextHex = def.StickyTextHex;

        // A background image takes precedence: when a background name is set, the summary
        // describes only it and the opacity, then returns without mentioning top or bottom.
        var backgroundExists = _customSkinStore.ResolveSafeImagePath(def.BackgroundImageFileName) != null;
        if (!string.IsNullOrWhiteSpace(def.BackgroundImageFileName))
        {
            var bgLabel = backgroundExists
                ? def.BackgroundImageFileName
                : def.BackgroundImageFileName + " (파일 없음)";
            PreviewImageSummary =
                $"전체 배경: {bgLabel}  ·  투명도 {Math.Round(def.BackgroundImageOpacity * 100)}%";
            return;
        }

        // ResolveSafeImagePath returning null is treated as "file not available" and adds the (파일
        // 없음) marker to a non-blank name.
        var topExists = _customSkinStore.ResolveSafeImagePath(def.TopImageFileName) != null;
        var bottomExists = _customSkinStore.ResolveSafeImagePath(def.BottomImageFileName) != null;
        // Example: top "x.png" unresolved, bottom null, opacity 0.45 gives "상단: x.png (파일 없음) ·
        // 하단: 없음 · 투명도 45%".
        var topLabel = string.IsNullOrWhiteSpace(def.TopImageFileName)
            ? "없음"
            : topExists ? def.TopImageFileName : def.TopImageFileName + " (파일 없음)";
        var bottomLabel = string.IsNullOrWhiteSpace(def.BottomImageFileName)
            ? "없음"
            : bottomExists ? def.BottomImageFileName : def.BottomImageFileName + " (파일 없음)";

        PreviewImageSummary =
            $"상단: {topLabel}  ·  하단: {bottomLabel}  ·  투명도 {Math.Round(def.HeaderFooterImageOpacity * 100)}%";
    }

    /// <summary>
    /// Raised with the theme Key only after save, reload and apply have all succeeded.
    /// </summary>
    public event EventHandler<string>? SkinSavedAndApplied;

    public AiSkinGeneratorViewModel(
        IGeminiSkinGeneratorService geminiService,
        IDpapiSecureStorageService secureStorage,
        ICustomSkinStore customSkinStore,
        IThemeService themeService,
        Func<string, Task> applyThemeKeyCallback)
    {
        _geminiService = geminiService;
        _secureStorage = secureStorage;
        _customSkinStore = customSkinStore;
        _themeService = themeService;
        _applyThemeKeyCallback = applyThemeKeyCallback;

        // Fills the combo options immediately so bindings have items. Selections stay at
        // NoImageOption until a theme is loaded.
        RefreshAvailableImages();
    }

    public async Task InitializeAsync()
    {
        // Creates folders before listing images, so the list reads an existing directory.
        _customSkinStore.EnsureDirectoriesExist();
        RefreshAvailableImages();
        // ConfigureAwait(true) resumes on the UI thread, where bound properties such as
        // HasSavedApiKey are set.
        HasSavedApiKey = await _secureStorage.HasSecretAsync("ai.gemini_api_key_dpapi").ConfigureAwait(true);
    }

    /// <summary>
    /// Rebuilds the option list from the store and keeps each previous selection if its file is
    /// still listed. Otherwise the selection falls to NoImageOption.
    /// </summary>
    public void RefreshAvailableImages()
    {
        var previousBackground = SelectedBackgroundImage;
        var previousTop = SelectedTopImage;
        var previousBottom = SelectedBottomImage;

        // Clearing the list and resetting selections would otherwise fire the change handlers and
        // rewrite the JSON. With the flag set, a vanished file changes only the combo, never the
        // JSON.
        _syncingImageControls = true;
        try
        {
            AvailableImageOptions.Clear();
            AvailableImageOptions.Add(NoImageOption);

            foreach (var file in _customSkinStore.ListAvailableImages())
                AvailableImageOptions.Add(file);

            SelectedBackgroundImage = AvailableImageOptions.Contains(previousBackground)
                ? previousBackground
                : NoImageOption;
            SelectedTopImage = AvailableImageOptions.Contains(previousTop)
                ? previousTop
                : NoImageOption;
            SelectedBottomImage = AvailableImageOptions.Contains(previousBottom)
                ? previousBottom
                : NoImageOption;
        }
        finally
        {
            _syncingImageControls = false;
        }
    }

    [RelayCommand]
    private void SelectApiMode() => IsApiMode = true;

    [RelayCommand]
    private void SelectManualMode() => IsApiMode = false;

    /// <summary>
    /// Trims and stores the typed key under a fixed secret name. On failure the typed text is kept
    /// so the user can retry.
    /// </summary>
    [RelayCommand]
    public async Task SaveApiKeyAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;

        if (string.IsNullOrWhiteSpace(ApiKeyInput))
        {
            ErrorMessage = "저장할 Gemini API 키를 입력해 주세요.";
            return;
        }

        try
        {
            await _secureStorage.SaveSecretAsync(
                "ai.gemini_api_key_dpapi",
                ApiKeyInput.Trim()).ConfigureAwait(true);

            ApiKeyInput = string.Empty;
            HasSavedApiKey = true;
            StatusMessage = "✓ Gemini API 키가 Windows DPAPI로 암호화되어 저장되었습니다.";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"API 키 저장 실패: {ex.Message}";
        }
    }

    [RelayCommand]
    public async Task DeleteApiKeyAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;

        await _secureStorage.DeleteSecretAsync(
            "ai.gemini_api_key_dpapi").ConfigureAwait(true);

        // Also clears the input box, so generation cannot keep using a typed key after deletion.
        ApiKeyInput = string.Empty;
        HasSavedApiKey = false;
        StatusMessage = "저장된 API 키를 삭제했습니다.";
    }

    // ---------------------------------------------------------------
    // Gemini로 색상 JSON과 (선택 시) 상·하단 장식 그림을 생성한다.
    // ---------------------------------------------------------------

    [RelayCommand]
    public async Task GenerateWithGeminiAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;

        // The concept must be non-blank after trimming before any key lookup or network call
        // happens.
        if (!TryGetValidatedConceptPrompt(out var concept))
            return;

        try
        {
            IsBusy = true;

            // A typed key wins over the stored one. The store is read only when the input is blank.
            var apiKey = !string.IsNullOrWhiteSpace(ApiKeyInput)
                ? ApiKeyInput.Trim()
                : await _secureStorage.GetSecretAsync("ai.gemini_api_key_dpapi")
                                      .ConfigureAwait(true);

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                ErrorMessage = "Gemini API 키가 없습니다. 키를 입력하거나 '수동 JSON 적용' 탭을 이용해 주세요.";
                return;
            }

            StatusMessage = $"Gemini ({SelectedModel})로 스킨 색상 JSON 생성 중...";

            var generatedJson = await _geminiService
                .GenerateSkinJsonAsync(apiKey, concept, SelectedModel)
                .ConfigureAwait(true);

            // The generated JSON is validated before any image request, so malformed output fails
            // here without generating images.
            var def = _customSkinStore.ParseAndValidateJson(generatedJson, out var normalizedDoc);

            var imageNote = string.Empty;
            if (AutoGenerateBannerImages)
            {
                StatusMessage = "상·하단 장식 그림 생성 중 (이미지 모델 시도 후 자동 보정)...";

                // Image files are written into the skin images folder, and their returned names
                // are recorded in the document along with the current slider opacity.
                var imageResult = await _geminiService
                    .GenerateHeaderFooterImagesAsync(apiKey, concept, normalizedDoc, _customSkinStore.SkinsImagesDirectoryPath)
                    .ConfigureAwait(true);

                normalizedDoc.TopImageFileName = imageResult.TopFileName;
                normalizedDoc.BottomImageFileName = imageResult.BottomFileName;
                normalizedDoc.HeaderFooterImageOpacity = Math.Clamp(HeaderFooterImageOpacity, 0.05, 1.0);

                imageNote = " " + imageResult.SummaryMessage;
                // Refreshes the file list before SyncControlsFromTheme runs below. Otherwise the
                // new file names would not be options and the combos would fall back to
                // NoImageOption.
                RefreshAvailableImages();
            }

            // Serialize and re-parse so the text, controls and preview all come from the same
            // normalized document.
            SkinJsonText = _customSkinStore.SerializeSkinDocument(normalizedDoc);
            def = _customSkinStore.ParseAndValidateJson(SkinJsonText, out _);
            SyncControlsFromTheme(def);
            UpdatePreviewFields(def);

            StatusMessage = $"✓ '{def.DisplayName}' 스킨 생성 완료!{imageNote}";
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            StatusMessage = null;
        }
        finally
        {
            // Cleared in finally, so busy state ends on success, on failure and on validation
            // errors.
            IsBusy = false;
        }
    }

    /// <summary>
    /// 현재 JSON 색상에 맞춰 메인 화면 상·하단 장식 2장을 PNG로 생성한다.
    /// </summary>
    [RelayCommand]
    public async Task GenerateBannerImagesForCurrentJsonAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;

        // Needs existing JSON because the images are styled from its colours.
        if (string.IsNullOrWhiteSpace(SkinJsonText))
        {
            ErrorMessage = "먼저 스킨 JSON을 생성하거나 붙여넣어 주세요.";
            return;
        }

        try
        {
            IsBusy = true;
            // Invalid JSON throws here and is reported with the image-failure prefix.
            _customSkinStore.ParseAndValidateJson(SkinJsonText, out var doc);

            var apiKey = !string.IsNullOrWhiteSpace(ApiKeyInput)
                ? ApiKeyInput.Trim()
                : await _secureStorage.GetSecretAsync("ai.gemini_api_key_dpapi")
                                      .ConfigureAwait(true);

            StatusMessage = "메인 상·하단 장식 이미지 생성 중...";

            // When the concept box is blank, the skin's Name is sent as the concept instead.
            var imageResult = await _geminiService.GenerateHeaderFooterImagesAsync(
                apiKey,
                string.IsNullOrWhiteSpace(ConceptPrompt) ? doc.Name : ConceptPrompt,
                doc,
                _customSkinStore.SkinsImagesDirectoryPath).ConfigureAwait(true);

            doc.TopImageFileName = imageResult.TopFileName;
            doc.BottomImageFileName = imageResult.BottomFileName;
            doc.HeaderFooterImageOpacity = Math.Clamp(HeaderFooterImageOpacity, 0.05, 1.0);

            // Refreshed before the JSON is rewritten and controls are synced, for the same reason
            // as in GenerateWithGeminiAsync.
            RefreshAvailableImages();
            SkinJsonText = _customSkinStore.SerializeSkinDocument(doc);
            var def = _customSkinStore.ParseAndValidateJson(SkinJsonText, out _);
            SyncControlsFromTheme(def);
            UpdatePreviewFields(def);
            StatusMessage = imageResult.SummaryMessage;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"이미지 생성 실패: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// D&amp;D 또는 파일 선택으로 상·하단 바 그림만 불러와 즉시 저장한다.
    /// 전체 배경은 <see cref="ImportAndAssignFullBackgroundImage"/> 전용.
    /// </summary>
    public void ImportAndAssignImage(string sourceFilePath, bool isTop)
    {
        ErrorMessage = null;
        try
        {
            // The store copies the file and returns the stored name. After the refresh, that name
            // is a valid option and can be selected.
            var fileName = _customSkinStore.ImportImageFile(sourceFilePath, isTop);
            RefreshAvailableImages();
            // These setters run outside the suppression flag, so selecting the file also writes it
            // into the JSON when one exists.
            if (isTop)
                SelectedTopImage = fileName;
            else
                SelectedBottomImage = fileName;
            StatusMessage = $"✓ {(isTop ? "상단" : "하단")} 그림이 잘림 없이 원본 비율 그대로 저장·연결되었습니다: {fileName}";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"이미지 불러오기 실패: {ex.Message}";
        }
    }

    /// <summary>
    /// Saves a pasted bitmap as a top or bottom image named after the current skin, then selects
    /// it.
    /// </summary>
    public void SaveAndAssignClipboardBitmap(BitmapSource image, bool isTop)
    {
        ErrorMessage = null;
        try
        {
            // The prefix comes from the skin Id when the JSON parses, for example
            // "forest-cafe-top"; otherwise it is "clipboard-top" or "clipboard-bottom".
            var prefix = BuildImageFilePrefix(isTop);
            var fileName = _customSkinStore.SaveClipboardImage(image, prefix, isTop);
            RefreshAvailableImages();
            if (isTop)
                SelectedTopImage = fileName;
            else
                SelectedBottomImage = fileName;
            StatusMessage = $"✓ 클립보드 이미지를 {(isTop ? "상단" : "하단")} 그림으로 잘림 없이 원본 비율 그대로 저장했습니다: {fileName}";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"클립보드 이미지 저장 실패: {ex.Message}";
        }
    }

    public void ImportAndAssignFullBackgroundImage(string sourceFilePath)
    {
        ErrorMessage = null;
        try
        {
            var fileName = _customSkinStore.ImportFullBackgroundImageFile(sourceFilePath);
            RefreshAvailableImages();
            SelectedBackgroundImage = fileName;
            StatusMessage = $"✓ 전체 배경 일러스트가 저장·연결되었습니다 (상·하단 선명, 달력 안쪽 반투명 비침): {fileName}";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"전체 배경 이미지 불러오기 실패: {ex.Message}";
        }
    }

    public void SaveAndAssignClipboardFullBackgroundBitmap(BitmapSource image)
    {
        ErrorMessage = null;
        try
        {
            // Reuses the top prefix and swaps "-top" for "-bg". Id "forest-cafe" gives
            // "forest-cafe-bg", and no usable JSON gives "clipboard-bg".
            var prefix = BuildImageFilePrefix(true).Replace("-top", "-bg", StringComparison.Ordinal);
            var fileName = _customSkinStore.SaveClipboardFullBackgroundImage(image, prefix);
            RefreshAvailableImages();
            SelectedBackgroundImage = fileName;
            StatusMessage = $"✓ 클립보드 이미지를 전체 배경 PNG로 자동 저장·연결했습니다: {fileName}";
        }
        catch (Exception ex)
        {
            ErrorMessage = $"클립보드 배경 이미지 저장 실패: {ex.Message}";
        }
    }

    [RelayCommand]
    public void PasteBackgroundImageFromClipboard() => TryPasteBackgroundImageFromSystemClipboard();

    /// <summary>
    /// Tries bitmap data first, then a copied file list. Returns true only when one of them was
    /// handed on for saving; a failure inside that save is shown in ErrorMessage.
    /// </summary>
    public bool TryPasteBackgroundImageFromSystemClipboard()
    {
        ErrorMessage = null;
        try
        {
            if (Clipboard.ContainsImage())
            {
                var bitmap = Clipboard.GetImage();
                if (bitmap != null)
                {
                    SaveAndAssignClipboardFullBackgroundBitmap(bitmap);
                    return true;
                }
            }

            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                // Only the first copied file is imported, and the rest are ignored.
                if (files != null && files.Count > 0 && !string.IsNullOrWhiteSpace(files[0]))
                {
                    ImportAndAssignFullBackgroundImage(files[0]!);
                    return true;
                }
            }

            ErrorMessage = "클립보드에 복사된 이미지가 없습니다. 외부 AI나 브라우저에서 이미지를 복사(이미지 복사)한 뒤 붙여넣기 해 주세요.";
            return false;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"클립보드 붙여넣기 실패: {ex.Message}";
            return false;
        }
    }

    [RelayCommand]
    public void PasteTopImageFromClipboard() => TryPasteImageFromSystemClipboard(true);

    [RelayCommand]
    public void PasteBottomImageFromClipboard() => TryPasteImageFromSystemClipboard(false);

    /// <summary>
    /// Same bitmap-then-file order as the background paste, but routes to the top or bottom slot.
    /// </summary>
    public bool TryPasteImageFromSystemClipboard(bool isTop)
    {
        ErrorMessage = null;
        try
        {
            // 클립보드에 이미지 데이터가 있으면 바로 저장합니다.
            if (Clipboard.ContainsImage())
            {
                var bitmap = Clipboard.GetImage();
                if (bitmap != null)
                {
                    SaveAndAssignClipboardBitmap(bitmap, isTop);
                    return true;
                }
            }

            // 탐색기에서 파일을 복사(CTRL+C)한 경우.
            if (Clipboard.ContainsFileDropList())
            {
                var files = Clipboard.GetFileDropList();
                if (files != null && files.Count > 0 && !string.IsNullOrWhiteSpace(files[0]))
                {
                    ImportAndAssignImage(files[0]!, isTop);
                    return true;
                }
            }

            ErrorMessage = "클립보드에 복사된 이미지가 없습니다. 외부 AI나 브라우저에서 이미지를 복사(이미지 복사)한 뒤 붙여넣기 해 주세요.";
            return false;
        }
        catch (Exception ex)
        {
            ErrorMessage = $"클립보드 붙여넣기 실패: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Parse failures are swallowed here, so a half-edited JSON still yields the generic prefix.
    /// </summary>
    private string BuildImageFilePrefix(bool isTop)
    {
        var suffix = isTop ? "top" : "bottom";
        if (!string.IsNullOrWhiteSpace(SkinJsonText))
        {
            try
            {
                _customSkinStore.ParseAndValidateJson(SkinJsonText, out var doc);
                if (!string.IsNullOrWhiteSpace(doc.Id))
                    return $"{doc.Id}-{suffix}";
            }
            catch
            {
                /* 잘못된 JSON이면 기본 접두어 사용 */
            }
        }

        return $"clipboard-{suffix}";
    }

    [RelayCommand]
    public void OpenImagesFolder()
    {
        try
        {
            _customSkinStore.EnsureDirectoriesExist();
            // UseShellExecute lets the shell open a folder path in the file browser instead of
            // trying to run it as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = _customSkinStore.SkinsImagesDirectoryPath,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = $"폴더 열기 실패: {ex.Message}";
        }
    }

    /// <summary>
    /// 컨셉 입력 TextBox에서 포커스가 벗어날 때 호출.
    /// 공백만 입력된 경우 빈 문자열로 정리합니다.
    /// </summary>
    public void NormalizeConceptOnLostFocus()
    {
        // Only a non-empty, all-whitespace value is replaced. An already empty string is left
        // alone, so no change notification fires.
        if (string.IsNullOrWhiteSpace(ConceptPrompt) && ConceptPrompt.Length > 0)
        {
            ConceptPrompt = string.Empty;
        }
    }

    private bool TryGetValidatedConceptPrompt(out string concept)
    {
        // Null-safe trim. The trimmed text is what gets sent to the prompt builders and the
        // service.
        concept = ConceptPrompt?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(concept))
        {
            StatusMessage = null;
            ErrorMessage = "먼저 스킨 컨셉(분위기 · 캐릭터 · 색상 키워드)을 입력해 주세요.";
            return false;
        }

        return true;
    }

    [RelayCommand]
    public void CopyGeminiManualPrompt()
    {
        if (!TryGetValidatedConceptPrompt(out var concept))
            return;

        // Each copy command builds its prompt from the trimmed concept and differs only in the
        // builder used and the status text.
        CopyTextToClipboard(
            _geminiService.BuildGeminiManualPrompt(concept),
            "✓ 제미나이(Gemini)용 3종 통합 프롬프트(한국어 · A-1/A-2/A-3)가 복사되었습니다.");
    }

    [RelayCommand]
    public void CopyGptJsonPrompt()
    {
        if (!TryGetValidatedConceptPrompt(out var concept))
            return;

        CopyTextToClipboard(
            _geminiService.BuildGptJsonPrompt(concept),
            "✓ GPT용 색상 JSON 프롬프트(B-1)만 클립보드에 복사되었습니다.");
    }

    [RelayCommand]
    public void CopyGptBackgroundImagePrompt()
    {
        if (!TryGetValidatedConceptPrompt(out var concept))
            return;

        CopyTextToClipboard(
            _geminiService.BuildGptBackgroundImagePrompt(concept),
            "✓ GPT용 전체 배경 일러스트 프롬프트(4:3 · 1장)가 클립보드에 복사되었습니다.");
    }

    [RelayCommand]
    public void CopyGptTopImagePrompt()
    {
        if (!TryGetValidatedConceptPrompt(out var concept))
            return;

        CopyTextToClipboard(
            _geminiService.BuildGptTopImagePrompt(concept),
            "✓ GPT용 상단 바 이미지 프롬프트(21:5 · 2100×500 PNG)만 클립보드에 복사되었습니다.");
    }

    [RelayCommand]
    public void CopyGptBottomImagePrompt()
    {
        if (!TryGetValidatedConceptPrompt(out var concept))
            return;

        CopyTextToClipboard(
            _geminiService.BuildGptBottomImagePrompt(concept),
            "✓ GPT용 하단 바 이미지 프롬프트(21:5 · 2100×500 PNG)만 복사되었습니다. (새 대화에 붙여넣기 권장)");
    }

    [RelayCommand]
    public void CopyGptManualPrompt()
    {
        if (!TryGetValidatedConceptPrompt(out var concept))
            return;

        CopyTextToClipboard(
            _geminiService.BuildGptManualPrompt(concept),
            "✓ GPT(ChatGPT)용 3종 통합 프롬프트가 복사되었습니다.");
    }

    [RelayCommand]
    public void CopyManualPrompt() => CopyGeminiManualPrompt();

    /// <summary>
    /// Shared by all prompt-copy commands. A clipboard failure is reported as a status note, not an
    /// error, and ErrorMessage stays cleared.
    /// </summary>
    private void CopyTextToClipboard(string text, string successMessage)
    {
        ErrorMessage = null;
        try
        {
            System.Windows.Clipboard.SetText(text);
            StatusMessage = successMessage;
        }
        catch
        {
            StatusMessage = "프롬프트 생성 완료 (클립보드 접근 제한 환경).";
        }
    }

    [RelayCommand]
    public void ValidateAndPreviewJson()
    {
        ErrorMessage = null;
        StatusMessage = null;

        try
        {
            // Refreshes images first so that file names referenced by the pasted JSON can match
            // current options in SyncControlsFromTheme.
            RefreshAvailableImages();
            var def = _customSkinStore.ParseAndValidateJson(SkinJsonText, out var normalizedDoc);

            // Replaces the user's text with the normalized serialization only after parsing
            // succeeded.
            SkinJsonText = _customSkinStore.SerializeSkinDocument(normalizedDoc);
            SyncControlsFromTheme(def);
            UpdatePreviewFields(def);

            StatusMessage = $"✓ 유효한 스킨 JSON입니다: '{def.DisplayName}'";
        }
        catch (Exception ex)
        {
            // Hides the preview on failure so an earlier theme's swatches do not look like the
            // current, invalid text.
            HasPreview = false;
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    public async Task SaveAndApplyAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;

        try
        {
            IsBusy = true;

            // If SaveSkinJson throws, nothing is reloaded or applied and the message comes from
            // its exception.
            var savedTheme = _customSkinStore.SaveSkinJson(SkinJsonText, out var savedFilePath);

            SyncControlsFromTheme(savedTheme);
            UpdatePreviewFields(savedTheme);

            // 모든 커스텀 스킨 재로드 후 즉시 적용
            _themeService.ReloadCustomSkins();
            // Runs after the custom skins are reloaded so the callback can find the just-saved
            // key.
            await _applyThemeKeyCallback(savedTheme.Key).ConfigureAwait(true);

            StatusMessage = $"✓ '{savedTheme.DisplayName}' 스킨이 저장되고 즉시 적용되었습니다! " +
                            $"({System.IO.Path.GetFileName(savedFilePath)})";

            // Raised last, after the success message is set, so listeners see a completed save.
            SkinSavedAndApplied?.Invoke(this, savedTheme.Key);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
