/*
 * Manages user skins kept as JSON files and image files in two folders. It loads and validates
 * skin JSON into ThemeDefinition objects, saves and serializes skin documents, and imports images
 * from files or the clipboard.
 */
using System.Collections.Generic;
using DesktopSmartCalendar.Domain.Models;

namespace DesktopSmartCalendar.Services;

public interface ICustomSkinStore
{
    string SkinsDirectoryPath { get; }
    string SkinsImagesDirectoryPath { get; }

    void EnsureDirectoriesExist();
    IReadOnlyList<ThemeDefinition> LoadAllSkins();
    IReadOnlyList<string> ListAvailableImages();
    /// <summary>
    /// isTopBanner is nullable, so a caller may leave the banner position unstated.
    /// </summary>
    string ImportImageFile(string sourceFilePath, bool? isTopBanner = null);
    string SaveClipboardImage(System.Windows.Media.Imaging.BitmapSource image, string preferredPrefix, bool isTopBanner = true);
    string ImportFullBackgroundImageFile(string sourceFilePath);
    string SaveClipboardFullBackgroundImage(System.Windows.Media.Imaging.BitmapSource image, string preferredPrefix);
    string? ResolveSafeImagePath(string? fileName);
    /// <summary>
    /// Throws with a message for the user when the JSON is invalid, so callers use the theme and
    /// the normalized document without a null check.
    /// </summary>
    ThemeDefinition ParseAndValidateJson(string rawJson, out SkinJsonDocument normalizedDocument);
    ThemeDefinition SaveSkinJson(string rawJson, out string savedFilePath);
    string SerializeSkinDocument(SkinJsonDocument document);
}
