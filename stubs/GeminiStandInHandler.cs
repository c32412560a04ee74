/*
 * Stands in for Google's Gemini generateContent REST endpoint
 * (POST https://generativelanguage.googleapis.com/v1beta/models/{model}:generateContent) in tests.
 * It is an HttpMessageHandler handed to GeminiSkinGeneratorService through its HttpClient
 * parameter, so no request leaves the process. Like the real endpoint it checks the
 * x-goog-api-key header and the model path, and answers in Gemini's response shape: a text request
 * (responseMimeType application/json) gets a skin JSON designed from the concept in the request,
 * with the concept's own words as the name and colours derived from it; an image request
 * (responseModalities IMAGE) gets a small PNG, coloured from the hex values in its prompt, as
 * inlineData. An unknown key gets 403 with Gemini's error body.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DesktopSmartCalendar.Stubs;

public sealed class GeminiStandInHandler : HttpMessageHandler
{
    private static readonly Regex ModelPath = new(@"^/v1beta/models/([A-Za-z0-9.\-]+):generateContent$");
    private static readonly Regex HexColor = new(@"#[0-9A-Fa-f]{6}\b");

    /// <summary>
    /// Colour words a model would pick a hue from; the first one found in the concept wins.
    /// </summary>
    private static readonly (string[] Words, double Hue)[] HueWords =
    {
        (new[] { "벚꽃", "분홍", "핑크", "pink" }, 330),
        (new[] { "보라", "라벤더", "purple" }, 275),
        (new[] { "남색", "navy" }, 232),
        (new[] { "바다", "파랑", "파란", "blue" }, 215),
        (new[] { "하늘", "sky" }, 198),
        (new[] { "숲", "초록", "녹색", "올리브", "green" }, 120),
        (new[] { "노랑", "노란", "레몬", "yellow" }, 50),
        (new[] { "주황", "귤", "노을", "orange" }, 28),
        (new[] { "빨강", "빨간", "red" }, 4),
    };

    private static readonly string[] LightWords = { "밝은", "화사", "파스텔", "크림", "light" };

    private readonly string _acceptedApiKey;

    public GeminiStandInHandler(string acceptedApiKey)
    {
        _acceptedApiKey = acceptedApiKey;
    }

    /// <summary>
    /// Counts every request that reached the endpoint, refused ones included.
    /// </summary>
    public int RequestCount { get; private set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        RequestCount++;

        var path = ModelPath.Match(request.RequestUri?.AbsolutePath ?? string.Empty);
        if (request.Method != HttpMethod.Post || request.RequestUri?.Host != "generativelanguage.googleapis.com" || !path.Success)
            return Error(HttpStatusCode.NotFound, "NOT_FOUND", $"Requested entity was not found: {request.RequestUri?.AbsolutePath}");

        if (!request.Headers.TryGetValues("x-goog-api-key", out var keys) || keys.Single() != _acceptedApiKey)
            return Error(HttpStatusCode.Forbidden, "PERMISSION_DENIED", "API key not valid. Please pass a valid API key.");

        var body = await request.Content!.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var payload = JsonDocument.Parse(body);
        var text = payload.RootElement.GetProperty("contents")[0].GetProperty("parts")[0].GetProperty("text").GetString() ?? string.Empty;
        var config = payload.RootElement.GetProperty("generationConfig");

        object part;
        if (config.TryGetProperty("responseModalities", out var modalities) &&
            modalities.EnumerateArray().Any(m => m.GetString() == "IMAGE"))
        {
            part = new { inlineData = new { mimeType = "image/png", data = Convert.ToBase64String(BuildBannerPng(text)) } };
        }
        else if (config.TryGetProperty("responseMimeType", out var mime) && mime.GetString() == "application/json")
        {
            // The concept follows the request sentence's colon, as a model would read it.
            var colon = text.IndexOf(": ", StringComparison.Ordinal);
            part = new { text = BuildSkinJson(colon >= 0 ? text[(colon + 2)..].Trim() : text.Trim()) };
        }
        else
        {
            return Error(HttpStatusCode.BadRequest, "INVALID_ARGUMENT", "generationConfig must ask for JSON text or an IMAGE modality.");
        }

        var answer = new
        {
            candidates = new[] { new { content = new { role = "model", parts = new[] { part } }, finishReason = "STOP", index = 0 } },
            modelVersion = path.Groups[1].Value,
        };
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(JsonSerializer.Serialize(answer), Encoding.UTF8, "application/json"),
        };
    }

    /// <summary>
    /// Gemini's error shape: {"error":{"code":…,"message":…,"status":…}}.
    /// </summary>
    private static HttpResponseMessage Error(HttpStatusCode status, string statusName, string message)
    {
        var body = JsonSerializer.Serialize(new { error = new { code = (int)status, message, status = statusName } });
        return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }

    /// <summary>
    /// Designs the skin: the concept's first phrase (up to a comma or parenthesis) is the name and
    /// the rest the subtitle; the hue comes from a colour word in the concept, else from its hash;
    /// light or dark follows the concept's wording.
    /// </summary>
    private static string BuildSkinJson(string concept)
    {
        var cut = concept.IndexOfAny(new[] { ',', '(' });
        var name = (cut > 0 ? concept[..cut] : concept).Trim();
        if (name.Length > 14)
            name = name[..14].Trim();
        var subtitle = cut > 0 ? concept[(cut + 1)..].Trim(' ', ')') : concept;

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(concept));
        var named = HueWords.FirstOrDefault(h => h.Words.Any(w => concept.Contains(w, StringComparison.OrdinalIgnoreCase)));
        var hue = named.Words != null ? named.Hue : hash[0] * 360.0 / 256;
        var light = LightWords.Any(w => concept.Contains(w, StringComparison.OrdinalIgnoreCase));
        var ascii = Regex.Replace(concept.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        var id = (ascii.Length > 0 ? ascii + "-" : "ai-skin-") + Convert.ToHexString(hash, 0, 3).ToLowerInvariant();

        // Lightness pairs (dark theme, light theme) keep text and background far apart.
        string C(double s, double darkL, double lightL, string alpha = "#") => alpha + Hsl(hue, s, light ? lightL : darkL);
        var skin = new Dictionary<string, object>
        {
            ["id"] = id,
            ["name"] = name,
            ["subtitle"] = subtitle,
            ["isLightTheme"] = light,
            ["defaultOpacity"] = light ? 0.92 : 0.86,
            ["accentHex"] = C(0.65, 0.62, 0.45),
            ["windowGlassBaseHex"] = C(0.25, 0.10, 0.95),
            ["gridBodyBaseHex"] = C(0.22, 0.07, 0.98),
            ["gridHeaderBaseHex"] = C(0.25, 0.14, 0.90),
            ["modalBgHex"] = C(0.25, 0.11, 0.96, "#F0"),
            ["surfaceElevatedHex"] = C(0.22, 0.14, 0.93, "#CC"),
            ["surfaceHighHex"] = C(0.20, 0.19, 0.89, "#BF"),
            ["surfaceHighestHex"] = C(0.20, 0.24, 0.85, "#D9"),
            ["inputBgHex"] = C(0.22, 0.07, 0.99, "#D9"),
            ["hairlineHex"] = C(0.15, 0.40, 0.60, "#66"),
            ["textPrimaryHex"] = C(0.20, 0.94, 0.12),
            ["textSecondaryHex"] = C(0.15, 0.82, 0.28),
            ["textMutedHex"] = C(0.10, 0.62, 0.48),
            ["sundayHex"] = light ? "#D93025" : "#F28B82",
            ["saturdayHex"] = light ? "#1A73E8" : "#8AB4F8",
            ["importantRingHex"] = "#EF4444",
            ["stickyBodyHex"] = C(0.30, 0.20, 0.88),
            ["stickyHeaderHex"] = C(0.32, 0.27, 0.80),
            ["stickyTextHex"] = C(0.20, 0.94, 0.12),
            ["stickyBorderHex"] = C(0.65, 0.62, 0.45, "#80"),
            ["backgroundImageFileName"] = "",
            ["backgroundImageOpacity"] = 0.9,
            ["topImageFileName"] = "",
            ["bottomImageFileName"] = "",
            ["headerFooterImageOpacity"] = 0.65,
        };
        return JsonSerializer.Serialize(skin, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    private static string Hsl(double hue, double s, double l)
    {
        var c = (1 - Math.Abs(2 * l - 1)) * s;
        var x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
        var (r, g, b) = (int)(hue / 60) switch
        {
            0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x),
            3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        var m = l - c / 2;
        return $"{(int)Math.Round((r + m) * 255):X2}{(int)Math.Round((g + m) * 255):X2}{(int)Math.Round((b + m) * 255):X2}";
    }

    /// <summary>
    /// A 25:1 banner (200 × 8) shading from the prompt's first hex colour (the skin base) to its
    /// second (the accent), written as a real PNG: signature, IHDR, zlib IDAT and IEND with CRCs.
    /// </summary>
    private static byte[] BuildBannerPng(string prompt)
    {
        var hexes = HexColor.Matches(prompt).Select(m => Convert.FromHexString(m.Value[1..])).ToArray();
        var from = hexes.ElementAtOrDefault(0) ?? new byte[] { 25, 27, 35 };
        var to = hexes.ElementAtOrDefault(1) ?? new byte[] { 77, 142, 255 };
        const int width = 200, height = 8;

        var raw = new MemoryStream();
        for (var y = 0; y < height; y++)
        {
            raw.WriteByte(0);
            for (var x = 0; x < width; x++)
            {
                var t = (x + y * 3.0) / (width + height * 3.0);
                for (var ch = 0; ch < 3; ch++)
                    raw.WriteByte((byte)Math.Round(from[ch] + (to[ch] - from[ch]) * t));
            }
        }

        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Optimal, leaveOpen: true))
            raw.WriteTo(z);

        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 8; // bit depth; colour type 2 (RGB) follows, compression/filter/interlace 0
        ihdr[9] = 2;
        WriteChunk(png, "IHDR", ihdr);
        WriteChunk(png, "IDAT", idat.ToArray());
        WriteChunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        var header = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, data.Length);
        png.Write(header);
        png.Write(typed);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(header, Crc32(typed));
        png.Write(header);
    }

    private static uint Crc32(byte[] bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }

        return ~crc;
    }
}
