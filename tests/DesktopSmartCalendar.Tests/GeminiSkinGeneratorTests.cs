using System.Text.Json;
using DesktopSmartCalendar.Services;
using DesktopSmartCalendar.Stubs;
using Xunit;

namespace DesktopSmartCalendar.Tests;

public class GeminiSkinGeneratorTests
{
    private const string Key = "stand-in-key";

    [Fact]
    public async Task Generated_skin_json_validates_and_saves_as_custom_theme_named_after_concept()
    {
        var service = new GeminiSkinGeneratorService(new HttpClient(new GeminiStandInHandler(Key)));
        var skinsDir = Path.Combine(Path.GetTempPath(), "dsc-skins-" + Guid.NewGuid().ToString("N"));
        try
        {
            var json = await service.GenerateSkinJsonAsync($"  {Key} ", "  새벽 바다 등대, 짙은 남색과 노란 불빛 ", "gemini-2.5-flash");

            using (var generated = JsonDocument.Parse(json))
                Assert.Equal("새벽 바다 등대", generated.RootElement.GetProperty("name").GetString());

            var store = new CustomSkinStore(skinsDir);
            var parsed = store.ParseAndValidateJson(json, out var normalized);
            Assert.Equal("새벽 바다 등대", parsed!.DisplayName);
            Assert.NotNull(normalized);

            var saved = store.SaveSkinJson(json, out var savedPath);
            Assert.True(saved.IsCustom);
            Assert.Equal("새벽 바다 등대", saved.DisplayName);
            Assert.True(File.Exists(savedPath));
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
        Assert.Equal(0, handler.RequestCount);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.GenerateSkinJsonAsync("wrong-key", "벚꽃 야경"));
        Assert.Equal("Gemini API 호출 실패: API key not valid. Please pass a valid API key.", refused.Message);
        Assert.Equal(1, handler.RequestCount);
    }
}
