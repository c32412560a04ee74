/*
 * Builds prompts for AI skin generation, either for a user to paste by hand or as a Gemini request
 * payload, and calls the service directly to produce skin JSON and banner images.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DesktopSmartCalendar.Domain.Models;

namespace DesktopSmartCalendar.Services;

public interface IGeminiSkinGeneratorService
{
    IReadOnlyList<string> RecommendedModels { get; }
    string BuildGeminiManualPrompt(string userConcept);
    string BuildGptManualPrompt(string userConcept);
    string BuildGptJsonPrompt(string userConcept);
    string BuildGptBackgroundImagePrompt(string userConcept);
    string BuildGptTopImagePrompt(string userConcept);
    string BuildGptBottomImagePrompt(string userConcept);
    string BuildManualPrompt(string userConcept);
    string BuildGeminiRequestPayload(string userConcept);

    /// <summary>
    /// Needs an API key from the caller and returns raw skin JSON text, which can then be passed to
    /// ICustomSkinStore.ParseAndValidateJson before use.
    /// </summary>
    Task<string> GenerateSkinJsonAsync(
        string apiKey,
        string userConcept,
        string modelName = "gemini-3.8-flash",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an already parsed skin document and a folder to write images into, and returns a
    /// result describing the header and footer images.
    /// </summary>
    Task<BannerImageGenerationResult> GenerateHeaderFooterImagesAsync(
        string apiKey,
        string userConcept,
        SkinJsonDocument skin,
        string outputImagesDir,
        CancellationToken cancellationToken = default);
}
