/*
 * Drives AI skin generation against GeminiStandInHandler, an HttpMessageHandler handed to
 * HttpClient. The first test wires a CustomSkinStore in a throwaway temp directory, a ThemeService
 * over it and AiSkinGeneratorViewModel. It then runs the view model's steps in order: initialize,
 * save key, generate, validate and preview, save and apply. The second test calls the service
 * directly and uses the handler's request count to show whether a request was sent.
 */
using DesktopSmartCalendar.Services;
using DesktopSmartCalendar.Stubs;
using DesktopSmartCalendar.ViewModels;
using Xunit;

namespace DesktopSmartCalendar.Tests;

public class GeminiSkinGeneratorTests
{
    /// <summary>
    /// The same constant is given to the handler and, padded with spaces, typed into the view
    /// model, so generation succeeds only if the saved key is trimmed.
    /// </summary>
    private const string Key = "stand-in-key";

    [Fact]
    public async Task Generated_skin_is_validated_saved_and_applied_through_the_generator_view_model()
    {
        // A unique directory per run keeps saved skins from mixing between runs; the finally block
        // removes it.
        var skinsDir = Path.Combine(Path.GetTempPath(), "dsc-skins-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Built as App.OpenAiSkinGeneratorWindow builds it.
            var store = new CustomSkinStore(skinsDir);
            var themeService = new ThemeService(store);
            string? appliedKey = null;
            var viewModel = new AiSkinGeneratorViewModel(
                new GeminiSkinGeneratorService(new HttpClient(new GeminiStandInHandler(Key))),
                new InMemorySecureStorage(), store, themeService,
                key => Task.FromResult(appliedKey = key));
            await viewModel.InitializeAsync();

            viewModel.ApiKeyInput = $"  {Key} ";
            await viewModel.SaveApiKeyAsync();
            // Saving clears the input box, so the key is not left on screen.
            Assert.Equal(string.Empty, viewModel.ApiKeyInput);
            viewModel.ConceptPrompt = "  새벽 바다 등대, 짙은 남색과 노란 불빛 ";
            // Banner images are switched off, so only the skin JSON is generated.
            viewModel.AutoGenerateBannerImages = false;
            await viewModel.GenerateWithGeminiAsync();
            viewModel.ValidateAndPreviewJson();
            await viewModel.SaveAndApplyAsync();

            Assert.Null(viewModel.ErrorMessage);
            Assert.Equal("새벽 바다 등대", viewModel.PreviewName);
            var saved = Assert.Single(themeService.CustomThemes);
            Assert.Equal((saved.Key, "새벽 바다 등대", true), (appliedKey, saved.DisplayName, saved.IsCustom));
            // GetDefinitionByKey resolves the applied key to the very instance listed in
            // CustomThemes.
            Assert.Same(saved, themeService.GetDefinitionByKey(appliedKey));
        }
        finally
        {
            if (Directory.Exists(skinsDir))
                Directory.Delete(skinsDir, recursive: true);
        }
    }

    [Fact]
    public async Task Refused_key_and_blank_concept_fail_with_korean_messages()
    {
        var handler = new GeminiStandInHandler(Key);
        var service = new GeminiSkinGeneratorService(new HttpClient(handler));

        var blank = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.GenerateSkinJsonAsync(Key, "   "));
        Assert.Equal("원하는 스킨 컨셉(분위기·색상)을 입력해 주세요.", blank.Message);
        // A blank concept is rejected before any HTTP request is made.
        Assert.Equal(0, handler.RequestCount);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.GenerateSkinJsonAsync("wrong-key", "벚꽃 야경"));
        // A refused key surfaces the API's error text after the Korean failure prefix, after
        // exactly one request.
        Assert.Equal("Gemini API 호출 실패: API key not valid. Please pass a valid API key.", refused.Message);
        Assert.Equal(1, handler.RequestCount);
    }
}
