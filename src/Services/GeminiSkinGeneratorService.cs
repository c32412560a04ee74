/*
 * Produces calendar skin data in two ways: it builds long Korean copy-paste prompts for outside
 * chat assistants, and it calls the Gemini generateContent REST endpoint directly with HttpClient.
 * GenerateSkinJsonAsync posts the schema-constrained payload from BuildGeminiRequestPayload and
 * returns the first candidate's text. GenerateHeaderFooterImagesAsync asks the image model for a
 * top banner and then a bottom banner. It saves them through SaveNormalizedImageBytes only when
 * both arrive, and otherwise draws both with RenderProceduralBannerPng. All WPF imaging runs on an
 * STA thread, either the application's dispatcher or a temporary thread, and the HttpClient and
 * serializer options are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DesktopSmartCalendar.Domain.Models;

namespace DesktopSmartCalendar.Services;

/// <summary>
/// Google Gemini API를 OpenAI SDK 없이 HttpClient로 직접 호출하여 바탕화면 캘린더 스킨 JSON을 생성합니다.
/// </summary>
public sealed class GeminiSkinGeneratorService : IGeminiSkinGeneratorService
{
    /// <summary>
    /// One client serves every instance so connections are reused. Its 45-second timeout bounds
    /// each text and image request, and a timed-out send surfaces as a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromSeconds(45) };
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    /// <summary>
    /// TryGenerateSingleGeminiImageAsync tries these models in order, and the first one that
    /// returns image data wins. Running out of entries leads to procedural banners.
    /// </summary>
    private static readonly string[] ImageModelCandidates = { "gemini-2.5-flash-image" };

    /// <summary>
    /// Holds either the injected client or SharedHttpClient; this class never disposes it.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// A fixed list whose first entry is the same default that GenerateSkinJsonAsync falls back to
    /// when no model name is given.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> RecommendedModels { get; } = new[]
    {
        "gemini-3.8-flash",
        "gemini-2.5-flash",
        "gemini-2.5-pro"
    };

    /// <summary>
    /// Passing null, the default, selects the shared static client, so callers can inject a client
    /// with their own handler or timeout.
    /// </summary>
    public GeminiSkinGeneratorService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? SharedHttpClient;
    }

    /// <summary>
    /// Returns the Gemini-flavored A-1 to A-3 prompt set unchanged.
    /// </summary>
    public string BuildManualPrompt(string userConcept)
    {
        return BuildGeminiManualPrompt(userConcept);
    }

    public string BuildGeminiManualPrompt(string userConcept)
    {
        // Blank or whitespace-only input falls back to a built-in Korean concept; otherwise the
        // text is trimmed and inserted into all three sections.
        var themeConcept = string.IsNullOrWhiteSpace(userConcept) ? "차분한 새벽 숲속 카페, 올리브 그린과 따뜻한 크림 포인트" : userConcept.Trim();
        
        // In this interpolated verbatim string, doubled braces become literal JSON braces and
        // doubled quotes become literal quotes, so only {themeConcept} is substituted. The pasted
        // answer is asked to copy the example's key names and order exactly, so keep that key list
        // in step with BuildGptJsonPrompt.
        return 
$@"============================================================
[제미나이(Gemini)용 A-1] 스킨 색상 JSON 생성 프롬프트
============================================================
Windows WPF 바탕화면 스마트 캘린더용 스킨 JSON을 만들어 주세요. 아래 조건을 모두 지키고, 순수 JSON 객체 1개만 출력해 주세요. 설명 문구, 인사말, 마크다운 코드블록(```)은 절대 붙이지 마세요.

[원하는 스킨 컨셉]
{themeConcept}

[작성 규칙]
1. 모든 색상은 #RRGGBB 또는 #AARRGGBB HEX 형식으로 쓰세요.
2. 배경(windowGlassBaseHex, gridBodyBaseHex)과 글자(textPrimaryHex, textSecondaryHex)의 명도 대비가 충분해서 달력 날짜와 일정이 선명하게 읽혀야 합니다.
3. 포스트잇 색상(stickyBodyHex, stickyHeaderHex, stickyTextHex, stickyBorderHex)도 스킨 분위기에 조화롭게 맞추고 글자가 잘 읽히게 해 주세요.
4. defaultOpacity는 0.20 ~ 1.00 사이 숫자, id는 영문 소문자·숫자·하이픈(-)만 사용하세요.
5. topImageFileName, bottomImageFileName은 '%LocalAppData%\DesktopSmartCalendar\Skins\Images\' 폴더에 있는 상·하단 장식 이미지 파일명입니다. 이미지가 없으면 ""로 두세요. headerFooterImageOpacity는 0.05 ~ 1.00 사이 숫자입니다.
6. 아래 예시와 키(key) 이름·개수·순서를 똑같이 유지하고, 값만 컨셉에 맞게 바꾸세요. 키를 빼거나 새 키를 추가하지 마세요.

[출력 JSON 스키마 예시]
{{
  ""id"": ""forest-dawn"",
  ""name"": ""새벽 숲속 카페"",
  ""subtitle"": ""차분한 올리브 그린과 따뜻한 크림"",
  ""isLightTheme"": false,
  ""defaultOpacity"": 0.88,
  ""accentHex"": ""#A3B18A"",
  ""windowGlassBaseHex"": ""#18201B"",
  ""gridBodyBaseHex"": ""#101612"",
  ""gridHeaderBaseHex"": ""#1F2A23"",
  ""modalBgHex"": ""#F01A231D"",
  ""surfaceElevatedHex"": ""#CC202B24"",
  ""surfaceHighHex"": ""#BF2A382F"",
  ""surfaceHighestHex"": ""#D935463B"",
  ""inputBgHex"": ""#D9101612"",
  ""hairlineHex"": ""#66587061"",
  ""textPrimaryHex"": ""#F4F1EA"",
  ""textSecondaryHex"": ""#D4D1C7"",
  ""textMutedHex"": ""#9AA69E"",
  ""sundayHex"": ""#F28B82"",
  ""saturdayHex"": ""#8AB4F8"",
  ""importantRingHex"": ""#EF4444"",
  ""stickyBodyHex"": ""#2C3B31"",
  ""stickyHeaderHex"": ""#3C5043"",
  ""stickyTextHex"": ""#F4F1EA"",
  ""stickyBorderHex"": ""#80A3B18A"",
  ""topImageFileName"": """",
  ""bottomImageFileName"": """",
  ""headerFooterImageOpacity"": 0.65
}}

============================================================
[제미나이(Gemini)용 A-2] 메인 달력 상단 바 이미지 프롬프트 (21:5)
============================================================
다음 컨셉의 일러스트를 이미지 1장으로만 생성해 주세요. 캔버스 전체를 빈틈없이 꽉 채우는 초광각 상단 배경 일러스트입니다.
- 테마 컨셉: {themeConcept} (저작권 캐릭터 직접 묘사가 거절되면 해당 분위기의 오리지널 귀여운 모티프로 표현하세요.)
- 상단 전용 구도: 왼쪽 모서리, 오른쪽 모서리, 그리고 위쪽 가장자리를 따라 테마 장식 요소를 자연스럽고 촘촘하게 배치해 주세요. 중앙과 중간 부분은 겹쳐질 UI 글씨가 잘 보이도록 장식을 생략하고 깔끔한 배경 질감만 유지해 주세요.
- 비율 및 규격 조건:
  Target aspect ratio: exactly 21:5 (4.2:1).
  Target final resolution: 2100 x 500 pixels.
  If native 21:5 generation is unavailable, generate the widest landscape image possible.
  Keep all important decorative motifs within the top 21:5 crop-safe area.
  The final image must fill the entire canvas edge-to-edge without stretching, distortion, padding, or borders.
- 절대 금지: 위아래 여백, 투명 배경(체크무늬), 레터박스, 액자형 프레임, 테두리, 달력 격자, 버튼, 글자, 숫자, 목업.
  (NO margins, NO padding, NO checkerboard, NO transparent background, NO letterbox, NO borders, NO calendar, NO UI, NO text, NO numbers)
생성 뒤에는 설명을 길게 붙이지 말고 이미지만 주세요.
(생성된 이미지를 복사한 뒤 앱의 '상단 바 → 붙여넣기' 또는 Ctrl+V로 바로 연결하면 1280×84 규격으로 자동 크롭·저장됩니다.)

============================================================
[제미나이(Gemini)용 A-3] 메인 달력 하단 바 이미지 프롬프트 (21:5)
============================================================
※ 팁: 하단 바는 상단 바와 다른 새 대화에서 만들면 앞 이미지를 참고하지 않아 더 깔끔합니다.
앞에서 만든 상단 이미지와는 별개로, 전체 화면을 참고하지 말고 단독으로 새 이미지 1장을 생성해 주세요. 캔버스 전체를 빈틈없이 꽉 채우는 초광각 하단 배경 일러스트입니다.
- 테마 컨셉: {themeConcept} (저작권 캐릭터 직접 묘사가 거절되면 해당 분위기의 오리지널 귀여운 모티프로 표현하세요.)
- 하단 전용 구도: 바닥 선(아래쪽 가장자리)과 좌우 구석을 따라 테마 장식 요소가 바닥 쪽에 잔잔하고 촘촘하게 깔리게 하세요. 위쪽과 중앙은 글씨와 슬라이더가 잘 보이도록 깔끔한 배경 질감의 여백을 유지해 주세요.
- 비율 및 규격 조건:
  Target aspect ratio: exactly 21:5 (4.2:1).
  Target final resolution: 2100 x 500 pixels.
  If native 21:5 generation is unavailable, generate the widest landscape image possible.
  Keep all important decorative motifs within the bottom 21:5 crop-safe area.
  The final image must fill the entire canvas edge-to-edge without stretching, distortion, padding, or borders.
- 절대 금지: 위아래 여백, 투명 배경(체크무늬), 레터박스, 액자형 프레임, 테두리, 달력 격자, 버튼, 글자, 숫자, 목업.
  (NO margins, NO padding, NO checkerboard, NO transparent background, NO letterbox, NO borders, NO calendar, NO UI, NO text, NO numbers)
생성 뒤에는 설명을 길게 붙이지 말고 이미지만 주세요.
(생성된 이미지를 복사한 뒤 앱의 '하단 바 → 붙여넣기' 또는 Ctrl+V로 바로 연결하면 1280×72 규격으로 자동 크롭·저장됩니다.)";
    }

    /// <summary>
    /// Joins the three GPT sections under separator banners. Each sub-builder applies its own
    /// default for a blank concept, so an empty concept still yields filled prompts.
    /// </summary>
    public string BuildGptManualPrompt(string userConcept)
    {
        return $@"============================================================
[GPT B-1] 스킨 색상 JSON 프롬프트 (ChatGPT)
============================================================
{BuildGptJsonPrompt(userConcept)}

============================================================
[GPT B-2] 상단 바 이미지 프롬프트 (ChatGPT · 21:5 · 2100×500 PNG)
============================================================
{BuildGptTopImagePrompt(userConcept)}

============================================================
[GPT B-3] 하단 바 이미지 프롬프트 (ChatGPT · 21:5 · 2100×500 PNG)
============================================================
{BuildGptBottomImagePrompt(userConcept)}";
    }

    public string BuildGptJsonPrompt(string userConcept)
    {
        // This is a regular string rather than a verbatim one, so the folder path needs doubled
        // backslashes and the quotes need \" escapes. The resulting rules and key list are the
        // same as the Gemini A-1 section.
        var themeConcept = string.IsNullOrWhiteSpace(userConcept) ? "새벽 안개 낀 숲속 카페, 차분한 올리브 그린과 따뜻한 크림 포인트" : userConcept.Trim();
        return "Windows WPF 바탕화면 스마트 캘린더용 스킨 JSON을 만들어 주세요. 아래 조건을 모두 지키고, 순수 JSON 객체 1개만 출력해 주세요. 설명 문구, 인사말, 마크다운 코드블록(```)은 절대 붙이지 마세요.\n\n"
             + "[원하는 스킨 컨셉]\n"
             + themeConcept + "\n\n"
             + "[작성 규칙]\n"
             + "1. 모든 색상은 #RRGGBB 또는 #AARRGGBB HEX 형식으로 쓰세요.\n"
             + "2. 배경(windowGlassBaseHex, gridBodyBaseHex)과 글자(textPrimaryHex, textSecondaryHex)의 명도 대비가 충분해서 달력 날짜와 일정이 선명하게 읽혀야 합니다.\n"
             + "3. 포스트잇 색상(stickyBodyHex, stickyHeaderHex, stickyTextHex, stickyBorderHex)도 스킨 분위기에 조화롭게 맞추고 글자가 잘 읽히게 해 주세요.\n"
             + "4. defaultOpacity는 0.20 ~ 1.00 사이 숫자, id는 영문 소문자·숫자·하이픈(-)만 사용하세요.\n"
             + "5. topImageFileName, bottomImageFileName은 '%LocalAppData%\\DesktopSmartCalendar\\Skins\\Images\\' 폴더에 있는 상·하단 장식 이미지 파일명입니다. 이미지가 없으면 \"\"로 두세요. headerFooterImageOpacity는 0.05 ~ 1.00 사이 숫자입니다.\n"
             + "6. 아래 예시와 키(key) 이름·개수·순서를 똑같이 유지하고, 값만 컨셉에 맞게 바꾸세요. 키를 빼거나 새 키를 추가하지 마세요.\n\n"
             + "[출력 JSON 스키마 예시]\n"
             + "{\n  \"id\": \"forest-dawn\",\n  \"name\": \"새벽 숲속 카페\",\n  \"subtitle\": \"차분한 올리브 그린과 따뜻한 크림\",\n  \"isLightTheme\": false,\n  \"defaultOpacity\": 0.88,\n  \"accentHex\": \"#A3B18A\",\n  \"windowGlassBaseHex\": \"#18201B\",\n  \"gridBodyBaseHex\": \"#101612\",\n  \"gridHeaderBaseHex\": \"#1F2A23\",\n  \"modalBgHex\": \"#F01A231D\",\n  \"surfaceElevatedHex\": \"#CC202B24\",\n  \"surfaceHighHex\": \"#BF2A382F\",\n  \"surfaceHighestHex\": \"#D935463B\",\n  \"inputBgHex\": \"#D9101612\",\n  \"hairlineHex\": \"#66587061\",\n  \"textPrimaryHex\": \"#F4F1EA\",\n  \"textSecondaryHex\": \"#D4D1C7\",\n  \"textMutedHex\": \"#9AA69E\",\n  \"sundayHex\": \"#F28B82\",\n  \"saturdayHex\": \"#8AB4F8\",\n  \"importantRingHex\": \"#EF4444\",\n  \"stickyBodyHex\": \"#2C3B31\",\n  \"stickyHeaderHex\": \"#3C5043\",\n  \"stickyTextHex\": \"#F4F1EA\",\n  \"stickyBorderHex\": \"#80A3B18A\",\n  \"topImageFileName\": \"\",\n  \"bottomImageFileName\": \"\",\n  \"headerFooterImageOpacity\": 0.65\n}";
    }

    /// <summary>
    /// Builds a 4:3 full-background image prompt on its own; BuildGptManualPrompt does not include
    /// this text in its output.
    /// </summary>
    public string BuildGptBackgroundImagePrompt(string userConcept)
    {
        var themeConcept = string.IsNullOrWhiteSpace(userConcept) ? "새벽 안개 낀 숲속 카페, 차분한 올리브 그린과 따뜻한 크림 포인트" : userConcept.Trim();
        return "다음 컨셉의 **바탕화면 달력 전체 배경 일러스트 (4:3 가로형)**를 이미지 1장으로 생성해 주세요.\n\n"
             + "- 테마 컨셉: " + themeConcept + " (저작권 캐릭터 직접 묘사가 제한되면 같은 분위기의 오리지널 귀여운 모티프로 표현하세요.)\n"
             + "- 비율 및 형태: 가로형 4:3 비율 (aspect ratio 4:3, full-bleed edge-to-edge) 단일 일러스트로 캔버스 전체를 빈틈없이 꽉 채워 주세요.\n"
             + "- 달력 맞춤형 구도 (핵심):\n"
             + "  1) 상단 가장자리, 하단 가장자리(바닥 선), 그리고 네 귀퉁이/좌우 테두리를 따라 테마 캐릭터와 장식 요소를 아기자기하고 풍성하게 배치해 주세요.\n"
             + "  2) 중앙의 넓은 영역은 반투명 달력 날짜와 메모가 겹쳐지므로 복잡한 물체를 비우고, 은은하고 부드러운 파스텔/배경 질감만 넓게 남겨 가독성을 지켜 주세요.\n"
             + "- 절대 금지 조건: 달력 격자, 날짜, 숫자, 글자, 버튼, UI 목업, 액자형 테두리, 레터박스, 위아래 여백, 투명 체크무늬 배경.\n"
             + "  (NO calendar grid, NO dates, NO numbers, NO text, NO UI, NO mockup, NO borders, NO margins, NO letterbox, NO checkerboard, fill the entire 4:3 canvas edge-to-edge perfectly)";
    }

    public string BuildGptTopImagePrompt(string userConcept)
    {
        var themeConcept = string.IsNullOrWhiteSpace(userConcept) ? "새벽 안개 낀 숲속 카페, 차분한 올리브 그린과 따뜻한 크림 포인트" : userConcept.Trim();
        // The prompt asks the assistant to crop from the top edge down to 2100 × 500.
        // BuildGptBottomImagePrompt crops from the bottom edge instead, matching where each prompt
        // concentrates the decorations.
        return "다음 컨셉의 **상단 장식용 초광각 파노라마 배경 일러스트**를 생성하고, 파이썬을 사용해 정확한 규격으로 가공한 후 다운로드 가능한 PNG 파일로 제공해 주세요.\n\n"
             + "- 테마 컨셉: " + themeConcept + "\n"
             + "- 이미지 형태: 캔버스 전체를 빈틈없이 꽉 채우는 단일 배경 일러스트 (no margins, borders, or padding).\n"
             + "- 상단 전용 구도: 왼쪽 모서리, 오른쪽 모서리, 그리고 위쪽 가장자리를 따라 테마 장식 요소를 자연스럽고 풍성하게 집중 배치해 주세요. 중앙과 아랫부분은 나중에 글씨가 겹쳐지므로 장식을 완전히 생략하고 은은한 배경 질감만 넓게 남겨야 합니다.\n"
             + "- 규격 및 후처리 조건:\n"
             + "  Target aspect ratio: exactly 21:5 (4.2:1).\n"
             + "  Target final resolution: 2100 x 500 pixels.\n"
             + "  If native 21:5 generation is unavailable, generate the widest landscape image possible (e.g., 16:9).\n"
             + "  Keep all important decorative motifs within the top 21:5 crop-safe area.\n"
             + "  After generation, use Python to crop exactly from the top edge and resize the image to exactly 2100 x 500 pixels without stretching, distortion, padding, or borders.\n"
             + "  The final image must fill the entire canvas edge-to-edge. Provide the processed file as a downloadable PNG.\n"
             + "- 절대 금지 조건: 위아래 여백, 투명 배경(체크무늬), 레터박스, 액자형 프레임, 테두리, 달력 격자, 버튼, 글자, 숫자, 목업.\n"
             + "  (NO margins, NO padding, NO checkerboard, NO transparent background, NO letterbox, NO borders, NO calendar, NO UI, NO text, NO numbers, fill the entire canvas edge-to-edge perfectly)";
    }

    public string BuildGptBottomImagePrompt(string userConcept)
    {
        var themeConcept = string.IsNullOrWhiteSpace(userConcept) ? "새벽 안개 낀 숲속 카페, 차분한 올리브 그린과 따뜻한 크림 포인트" : userConcept.Trim();
        // The leading note tells the assistant to ignore earlier images. This matters when the
        // text is pasted after the top-bar prompt from BuildGptManualPrompt in the same
        // conversation.
        return "※ 이전 이미지를 참고하지 말고, 오직 단독으로 새 이미지를 생성해 주세요.\n\n"
             + "다음 컨셉의 **하단 장식용 초광각 파노라마 배경 일러스트**를 생성하고, 파이썬을 사용해 정확한 규격으로 가공한 후 다운로드 가능한 PNG 파일로 제공해 주세요.\n\n"
             + "- 테마 컨셉: " + themeConcept + "\n"
             + "- 이미지 형태: 캔버스 전체를 빈틈없이 꽉 채우는 단일 배경 일러스트 (no margins, borders, or padding).\n"
             + "- 하단 전용 구도: 바닥 선(아래쪽 가장자리)과 좌우 구석을 따라 테마 장식 요소를 잔잔하고 풍성하게 집중 배치해 주세요. 위쪽과 중앙은 나중에 글씨와 슬라이더가 겹쳐지므로 장식을 완전히 생략하고 은은한 배경 질감만 넓게 남겨야 합니다.\n"
             + "- 규격 및 후처리 조건:\n"
             + "  Target aspect ratio: exactly 21:5 (4.2:1).\n"
             + "  Target final resolution: 2100 x 500 pixels.\n"
             + "  If native 21:5 generation is unavailable, generate the widest landscape image possible (e.g., 16:9).\n"
             + "  Keep all important decorative motifs within the bottom 21:5 crop-safe area.\n"
             + "  After generation, use Python to crop exactly from the bottom edge and resize the image to exactly 2100 x 500 pixels without stretching, distortion, padding, or borders.\n"
             + "  The final image must fill the entire canvas edge-to-edge. Provide the processed file as a downloadable PNG.\n"
             + "- 절대 금지 조건: 위아래 여백, 투명 배경(체크무늬), 레터박스, 액자형 프레임, 테두리, 달력 격자, 버튼, 글자, 숫자, 목업.\n"
             + "  (NO margins, NO padding, NO checkerboard, NO transparent background, NO letterbox, NO borders, NO calendar, NO UI, NO text, NO numbers, fill the entire canvas edge-to-edge perfectly)";
    }

    public string BuildGeminiRequestPayload(string userConcept)
    {
        // Blank concepts fall back to a generic theme here as well, although GenerateSkinJsonAsync
        // rejects blank concepts before it calls this method.
        var themeConcept = string.IsNullOrWhiteSpace(userConcept) ? "모던한 감성의 바탕화면 캘린더 테마" : userConcept.Trim();
        // Response-schema fields use Gemini's OpenAPI-style type names (STRING, BOOLEAN, NUMBER).
        // The schema sets no minimum or maximum, so the descriptions are the model's only guidance
        // on formats and ranges such as 0.20 to 1.00.
        var properties = new Dictionary<string, object>
        {
            ["id"] = new { type = "STRING", description = "URL-safe lowercase slug identifier (e.g. sakura-night)" },
            ["name"] = new { type = "STRING", description = "Short Korean skin display name (2~14 chars)" },
            ["subtitle"] = new { type = "STRING", description = "Short Korean mood subtitle" },
            ["isLightTheme"] = new { type = "BOOLEAN", description = "True for light backgrounds, false for dark backgrounds" },
            ["defaultOpacity"] = new { type = "NUMBER", description = "Window glass opacity between 0.20 and 1.00" },
            ["accentHex"] = new { type = "STRING", description = "Primary point color in #RRGGBB" },
            ["windowGlassBaseHex"] = new { type = "STRING", description = "Main window glass base color in #RRGGBB" },
            ["gridBodyBaseHex"] = new { type = "STRING", description = "Calendar grid body background in #RRGGBB" },
            ["gridHeaderBaseHex"] = new { type = "STRING", description = "Weekday header background in #RRGGBB" },
            ["modalBgHex"] = new { type = "STRING", description = "Quick editor modal background in #AARRGGBB or #RRGGBB" },
            ["surfaceElevatedHex"] = new { type = "STRING", description = "Card surface background in #AARRGGBB or #RRGGBB" },
            ["surfaceHighHex"] = new { type = "STRING", description = "Button/chip surface background in #AARRGGBB or #RRGGBB" },
            ["surfaceHighestHex"] = new { type = "STRING", description = "Hover surface background in #AARRGGBB or #RRGGBB" },
            ["inputBgHex"] = new { type = "STRING", description = "Text input background in #AARRGGBB or #RRGGBB" },
            ["hairlineHex"] = new { type = "STRING", description = "Border/grid hairline color in #AARRGGBB or #RRGGBB" },
            ["textPrimaryHex"] = new { type = "STRING", description = "High-contrast primary text color in #RRGGBB" },
            ["textSecondaryHex"] = new { type = "STRING", description = "Secondary text color in #RRGGBB" },
            ["textMutedHex"] = new { type = "STRING", description = "Muted lunar/meta text color in #RRGGBB" },
            ["sundayHex"] = new { type = "STRING", description = "Sunday & holiday text color in #RRGGBB" },
            ["saturdayHex"] = new { type = "STRING", description = "Saturday text color in #RRGGBB" },
            ["importantRingHex"] = new { type = "STRING", description = "Red circle ring color for important memos in #RRGGBB" },
            ["stickyBodyHex"] = new { type = "STRING", description = "Sticky note body color in #RRGGBB" },
            ["stickyHeaderHex"] = new { type = "STRING", description = "Sticky note header bar color in #RRGGBB" },
            ["stickyTextHex"] = new { type = "STRING", description = "High-contrast sticky note text color in #RRGGBB" },
            ["stickyBorderHex"] = new { type = "STRING", description = "Sticky note border color in #AARRGGBB or #RRGGBB" },
            ["backgroundImageFileName"] = new { type = "STRING", description = "Optional full-calendar background image filename inside Skins/Images (use empty string if none)" },
            ["backgroundImageOpacity"] = new { type = "NUMBER", description = "Opacity (0.05 to 1.00) for optional full-calendar background image" },
            ["topImageFileName"] = new { type = "STRING", description = "Optional decorative top header image filename inside Skins/Images (use empty string if none)" },
            ["bottomImageFileName"] = new { type = "STRING", description = "Optional decorative bottom footer image filename inside Skins/Images (use empty string if none)" },
            ["headerFooterImageOpacity"] = new { type = "NUMBER", description = "Opacity (0.05 to 1.00) for optional header/footer decorative images" }
        };

        // This anonymous object mirrors the generateContent request body. systemInstruction sets
        // the designer role, contents carries one user turn, and generationConfig forces a JSON
        // reply that matches the schema.
        var payload = new
        {
            systemInstruction = new
            {
                parts = new[] { new { text = "You are a UI color system designer for DesktopSmartCalendar (Windows WPF). Return ONLY a valid JSON object matching the exact responseSchema with high legibility and cohesive calendar + sticky note colors." } }
            },
            contents = new[]
            {
                new
                {
                    role = "user",
                    parts = new[]
                    {
                        new
                        {
                            // The concept is appended to a fixed Korean request sentence. The
                            // schema's required list is every property key, so all 30 fields are
                            // demanded in every reply.
                            text = "다음 컨셉으로 바탕화면 스마트 캘린더 스킨 JSON을 생성해 주세요: " + themeConcept
                        }
                    }
                }
            },
            generationConfig = new
            {
                temperature = 0.7,
                responseMimeType = "application/json",
                responseSchema = new
                {
                    type = "OBJECT",
                    properties = properties,
                    required = properties.Keys.ToArray()
                }
            }
        };

        // Uses SerializerOptions so Korean text stays unescaped; GenerateSkinJsonAsync posts the
        // returned string as-is.
        return JsonSerializer.Serialize(payload, SerializerOptions);
    }

    /// <summary>
    /// Returns the model's JSON text trimmed but not parsed, so callers deserialize it themselves.
    /// Blank inputs, HTTP failures and unexpected response shapes all become
    /// InvalidOperationException with a Korean message. Cancellation and timeout exceptions from
    /// HttpClient pass through, and a success body that is not JSON raises JsonException.
    /// </summary>
    public async Task<string> GenerateSkinJsonAsync(
        string apiKey,
        string userConcept,
        string? modelName = "gemini-3.8-flash",
        CancellationToken cancellationToken = default)
    {
        // The key and the concept are both checked before any network call, so blank input never
        // reaches the endpoint.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("Gemini API 키를 먼저 입력하거나 저장해 주세요.");
        }

        if (string.IsNullOrWhiteSpace(userConcept))
        {
            throw new InvalidOperationException("원하는 스킨 컨셉(분위기·색상)을 입력해 주세요.");
        }

        // A null or blank model name uses the default; any other name is trimmed.
        var model = string.IsNullOrWhiteSpace(modelName) ? "gemini-3.8-flash" : modelName.Trim();
        // EscapeDataString keeps the model name inside one path segment; for example, a name
        // containing a space becomes %20 instead of breaking the URL.
        var endpoint = $"https://generativelanguage.googleapis.com/v1beta/models/{Uri.EscapeDataString(model)}:generateContent";

        var payloadJson = BuildGeminiRequestPayload(userConcept);

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(payloadJson, Encoding.UTF8, "application/json")
        };
        // The key is sent in the x-goog-api-key header and trimmed, so pasted surrounding
        // whitespace does not invalidate it.
        request.Headers.Add("x-goog-api-key", apiKey.Trim());

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status is checked so that an error response's JSON message
        // can be shown.
        var rawBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // For a JSON body such as {"error":{"message":"..."}}, the server's message is used;
            // otherwise the detail falls back to the status code, for example "HTTP 403".
            string? remoteMessage = ExtractErrorMessage(rawBody);
            string detail = remoteMessage ?? $"HTTP {(int)response.StatusCode}";
            throw new InvalidOperationException($"Gemini API 호출 실패: {detail}");
        }

        using var document = JsonDocument.Parse(rawBody);
        var root = document.RootElement;

        // Every missing step on the candidates[0].content.parts[0].text path ends in the same
        // not-found message, so callers cannot tell which level was absent.
        if (!root.TryGetProperty("candidates", out var candidates) ||
            candidates.ValueKind != JsonValueKind.Array ||
            candidates.GetArrayLength() == 0)
        {
            throw new InvalidOperationException("Gemini 응답에서 스킨 JSON을 찾을 수 없습니다.");
        }

        var first = candidates[0];
        if (!first.TryGetProperty("content", out var content) ||
            !content.TryGetProperty("parts", out var parts) ||
            parts.ValueKind != JsonValueKind.Array ||
            parts.GetArrayLength() == 0)
        {
            throw new InvalidOperationException("Gemini 응답에서 스킨 JSON을 찾을 수 없습니다.");
        }

        // Only the first part is read; any further parts in the candidate are ignored.
        var part = parts[0];
        if (!part.TryGetProperty("text", out var textNode))
        {
            throw new InvalidOperationException("Gemini 응답에서 스킨 JSON을 찾을 수 없습니다.");
        }

        var text = textNode.GetString();
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new InvalidOperationException("Gemini 응답에서 스킨 JSON을 찾을 수 없습니다.");
        }

        // Only surrounding whitespace is removed; the text is returned without checking that it is
        // valid JSON.
        return text.Trim();
    }

    /// <summary>
    /// Always yields two PNG file names in outputImagesDir and returns them without the folder.
    /// UsedAiImageModel is true only when the API supplied both images. On every other path both files are
    /// drawn procedurally, so callers always receive a usable pair.
    /// </summary>
    public async Task<BannerImageGenerationResult> GenerateHeaderFooterImagesAsync(
        string apiKey,
        string userConcept,
        SkinJsonDocument skin,
        string outputImagesDir,
        CancellationToken cancellationToken = default)
    {
        // CreateDirectory does nothing if the folder already exists, and it also creates any
        // missing parent folders.
        Directory.CreateDirectory(outputImagesDir);

        // A skin with Id "forest-dawn" yields forest-dawn-top.png and forest-dawn-bottom.png.
        // Without an Id, a time-of-day slug such as skin-142305 is used instead. Existing files
        // with these names are overwritten.
        var baseSlug = string.IsNullOrWhiteSpace(skin.Id) ? $"skin-{DateTime.Now:HHmmss}" : ToFileNameSlug(skin.Id.Trim());
        var topFileName = baseSlug + "-top.png";
        var bottomFileName = baseSlug + "-bottom.png";
        var topPath = Path.Combine(outputImagesDir, topFileName);
        var bottomPath = Path.Combine(outputImagesDir, bottomFileName);

        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            // The two requests run one after the other. The bottom request is skipped when the top
            // one returned nothing, because a single image is never used on its own.
            var topBytes = await TryGenerateSingleGeminiImageAsync(apiKey, userConcept, skin, true, cancellationToken)
                .ConfigureAwait(false);
            var bottomBytes = topBytes != null
                ? await TryGenerateSingleGeminiImageAsync(apiKey, userConcept, skin, false, cancellationToken)
                    .ConfigureAwait(false)
                : null;

            // Both byte arrays must be longer than 256 bytes. If either is missing or shorter, any
            // top image already received is discarded and both banners are drawn below.
            if (topBytes != null && topBytes.Length > 256 && bottomBytes != null && bottomBytes.Length > 256)
            {
                // Saving finishes synchronously, switching to an STA thread when needed, before
                // the file names are returned.
                SaveNormalizedImageBytes(topBytes, topPath, isTop: true);
                SaveNormalizedImageBytes(bottomBytes, bottomPath, isTop: false);
                return new BannerImageGenerationResult(
                    topFileName,
                    bottomFileName,
                    UsedAiImageModel: true,
                    SummaryMessage: "✓ Gemini 이미지 모델로 테마 맞춤 상·하단 일러스트를 원본 비율 그대로 저장·연결했습니다.");
            }
        }

        // This is the fallback path, reached with no API key or after any image failure. The two
        // calls share the skin colors but use different seeds and mirrored shapes.
        RenderProceduralBannerPng(topPath, skin, isTop: true);
        RenderProceduralBannerPng(bottomPath, skin, isTop: false);

        return new BannerImageGenerationResult(
            topFileName,
            bottomFileName,
            UsedAiImageModel: false,
            SummaryMessage: string.IsNullOrWhiteSpace(apiKey)
                ? "✓ 스킨 색상에 맞춘 상·하단 장식 배너 PNG를 생성해 연결했습니다. (원하는 그림 파일이 있으면 '찾기'로 교체 가능)"
                : "✓ 이미지 모델 미지원/제한으로 스킨 색상 맞춤 상·하단 장식 배너 PNG를 생성했습니다. (원하는 그림 파일은 '찾기'로 바로 교체 가능)");
    }

    /// <summary>
    /// Returns raw image bytes from the first candidate model that answers with inline data, or
    /// null. Inside the loop, HTTP failures, unparsable bodies and exceptions, cancellation and
    /// timeout included, all move on to the next model instead of propagating.
    /// </summary>
    private async Task<byte[]?> TryGenerateSingleGeminiImageAsync(
        string apiKey,
        string userConcept,
        SkinJsonDocument skin,
        bool isTop,
        CancellationToken cancellationToken)
    {
        // The placement text is the only difference between the top and bottom requests. Top
        // banners get decorations along the top edge and corners; bottom banners get them along
        // the baseline and corners.
        string placement = isTop
            ? "Place natural theme decorative motifs densely along the left corner, right corner, and top edge, keeping the center clean with only smooth background texture so overlaid UI text stays crisp."
            : "Standalone extreme-wide bottom strip only (do not reference previous images or full screens). Place subtle theme decorative motifs along the bottom baseline and left/right corners, keeping upper/center areas clean with smooth background texture for overlaid UI controls.";

        // userConcept, skin.Name and the two hex values are interpolated as given, which ties the
        // image prompt to the colors of the skin already generated.
        var prompt = $"Generate ONLY an extreme-wide panoramic full-bleed edge-to-edge background illustration (aspect ratio 25:1) themed '{userConcept}' ({skin.Name}). " +
                     $"Fill the entire canvas completely edge-to-edge with a harmonious background matching {skin.WindowGlassBaseHex} and accent {skin.AccentHex} (never leave empty space or fake top/bottom margins). {placement} " +
                     $"STRICTLY FORBIDDEN: NO margins, NO padding, NO checkerboard, NO transparent background, NO letterbox, NO borders, NO calendar, NO UI, NO text, NO numbers, fill the entire canvas edge-to-edge perfectly.";

        // responseModalities requests both image and text output. No systemInstruction or schema
        // is sent for image calls.
        var payload = new
        {
            contents = new[]
            {
                new
                {
                    role = "user",
                    parts = new[]
                    {
                        new
                        {
                            text = prompt
                        }
                    }
                }
            },
            generationConfig = new
            {
                responseModalities = new[] { "IMAGE", "TEXT" }
            }
        };

        // The payload is serialized once and reused for every candidate model.
        var payloadJson = JsonSerializer.Serialize(payload, SerializerOptions);

        foreach (var model in ImageModelCandidates)
        {
            try
            {
                // Each attempt builds a new HttpRequestMessage, because HttpClient refuses to send
                // a message that has already been sent.
                var endpoint = $"https://generativelanguage.googleapis.com/v1beta/models/{Uri.EscapeDataString(model)}:generateContent";
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(payloadJson, Encoding.UTF8, "application/json")
                };
                request.Headers.Add("x-goog-api-key", apiKey.Trim());

                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
                // A non-success status skips to the next candidate without reading the body.
                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }

                var rawBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var bytes = ExtractInlineImageBytes(rawBody);
                // A result of 256 bytes or fewer is treated as no image, and the next candidate is
                // tried.
                if (bytes != null && bytes.Length > 256)
                {
                    return bytes; // 첫 번째 순수 원본 바이트 즉시 반환 확정
                }
            }
            catch
            {
                // 다음 폴백 순차 시도
            }
        }

        return null;
    }

    /// <summary>
    /// Walks every candidate and every part, skips text parts, and returns the first inline image
    /// it can decode. It accepts both the camelCase inlineData spelling and the snake_case
    /// inline_data spelling. Malformed JSON or invalid base64 is caught and yields null.
    /// </summary>
    private static byte[]? ExtractInlineImageBytes(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            var root = document.RootElement;
            if (!root.TryGetProperty("candidates", out var candidates) || candidates.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            foreach (var candidate in candidates.EnumerateArray())
            {
                if (candidate.TryGetProperty("content", out var content) &&
                    content.TryGetProperty("parts", out var parts) &&
                    parts.ValueKind == JsonValueKind.Array)
                {
                    foreach (var part in parts.EnumerateArray())
                    {
                        if ((part.TryGetProperty("inlineData", out var inline) || part.TryGetProperty("inline_data", out inline)))
                        {
                            if (inline.TryGetProperty("data", out var dataNode))
                            {
                                var base64 = dataNode.GetString();
                                if (!string.IsNullOrWhiteSpace(base64))
                                {
                                    // Convert.FromBase64String throws FormatException on malformed
                                    // data, and the catch below turns that into null.
                                    return Convert.FromBase64String(base64);
                                }
                            }
                        }
                    }
                }
            }
        }
        catch
        {
            // ignore
        }

        return null;
    }

    /// <summary>
    /// Decodes the bytes with WPF, passes the bitmap and 1600 to
    /// CustomSkinStore.NormalizeFullBackgroundBitmap, and writes the returned BitmapSource as PNG
    /// to destPath. WPF imaging objects need an STA thread, so the same work runs in one of three
    /// places chosen below. If a step throws on any of them, the catch writes the raw bytes
    /// unchanged under the same .png name.
    /// </summary>
    private static void SaveNormalizedImageBytes(byte[] rawBytes, string destPath, bool isTop)
    {
        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Called off the UI thread while an application exists: the work runs synchronously on
            // the dispatcher thread through Invoke, which rethrows any failure to this caller.
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() =>
                {
                    using (var ms = new MemoryStream(rawBytes))
                    {
                        var bitmapImage = new BitmapImage();
                        bitmapImage.BeginInit();
                        // OnLoad decodes the whole image during EndInit, so the MemoryStream can
                        // be disposed right afterwards; Freeze then makes the bitmap immutable.
                        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                        bitmapImage.StreamSource = ms;
                        bitmapImage.EndInit();
                        bitmapImage.Freeze();

                        BitmapSource normalized = CustomSkinStore.NormalizeFullBackgroundBitmap(bitmapImage, 1600);
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(normalized));
                        // File.Create replaces any existing file at destPath.
                        using (var fs = File.Create(destPath))
                        {
                            encoder.Save(fs);
                        }
                    }
                });
            }
            else if (System.Threading.Thread.CurrentThread.GetApartmentState() == ApartmentState.STA || dispatcher != null)
            {
                // Reached either on the dispatcher thread itself or, when no application exists,
                // on an STA thread; in both cases the work runs inline.
                using (var ms = new MemoryStream(rawBytes))
                {
                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.StreamSource = ms;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();

                    BitmapSource normalized = CustomSkinStore.NormalizeFullBackgroundBitmap(bitmapImage, 1600);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(normalized));
                    using (var fs = File.Create(destPath))
                    {
                        encoder.Save(fs);
                    }
                }
            }
            else
            {
                // Covers the case of no application and an MTA caller, such as a thread-pool task.
                // A temporary STA thread does the work, and Join blocks until it ends. Its exception
                // is rethrown here, so the catch below still writes the raw bytes.
                Exception? threadEx = null;
                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        using (var ms = new MemoryStream(rawBytes))
                        {
                            var bitmapImage = new BitmapImage();
                            bitmapImage.BeginInit();
                            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                            bitmapImage.StreamSource = ms;
                            bitmapImage.EndInit();
                            bitmapImage.Freeze();

                            BitmapSource normalized = CustomSkinStore.NormalizeFullBackgroundBitmap(bitmapImage, 1600);
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(normalized));
                            using (var fs = File.Create(destPath))
                            {
                                encoder.Save(fs);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        threadEx = ex;
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();

                if (threadEx != null)
                {
                    throw threadEx;
                }
            }
        }
        catch
        {
            // Fallback: 순수하게 바이트를 디스크에 저장 (WPF 스레드 예외 방지)
            File.WriteAllBytes(destPath, rawBytes);
        }
    }

    /// <summary>
    /// Draws a 1200 × 76 banner from the skin colors and writes it as PNG. The layers are a
    /// gradient fill, a translucent wave, 24 seeded dots and a 2-pixel edge line. The method is
    /// static, so it works without an instance, and on every threading path exceptions from drawing
    /// or writing reach the caller.
    /// </summary>
    public static void RenderProceduralBannerPng(string filePath, SkinJsonDocument skin, bool isTop)
    {
        Action action = () =>
        {
            // Missing or unparsable hex values fall back: the base and accent colors to fixed RGB
            // values, and the sticky and Sunday colors to whatever the accent resolved to.
            var baseColor = ParseHex(skin.WindowGlassBaseHex, Color.FromRgb(25, 27, 35));
            var accentColor = ParseHex(skin.AccentHex, Color.FromRgb(77, 142, 255));
            var stickyColor = ParseHex(skin.StickyHeaderHex, accentColor);
            var sundayColor = ParseHex(skin.SundayHex, accentColor);

            var width = 1200;
            var height = 76;

            var renderBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            var drawingVisual = new DrawingVisual();

            using (var dc = drawingVisual.RenderOpen())
            {
                // Each mix weights the base color two to one against the other color, using
                // integer division. For example, base (25,27,35) with accent (77,142,255) gives
                // (42,65,108). The largest case, (255·2+255)/3, is 255, so every channel fits in a
                // byte. Alphas of 215 and 190 leave the banner partly transparent.
                var accentMix = Color.FromArgb(215, (byte)((baseColor.R * 2 + accentColor.R) / 3), (byte)((baseColor.G * 2 + accentColor.G) / 3), (byte)((baseColor.B * 2 + accentColor.B) / 3));
                var stickyMix = Color.FromArgb(190, (byte)((baseColor.R * 2 + stickyColor.R) / 3), (byte)((baseColor.G * 2 + stickyColor.G) / 3), (byte)((baseColor.B * 2 + stickyColor.B) / 3));
                // The gradient runs from (0,0) to (1,0.3) in relative bounds, so it changes mostly
                // from left to right. Top banners go from the accent mix to the sticky mix, and
                // bottom banners reverse the order.
                var gradBrush = new LinearGradientBrush(
                    isTop ? accentMix : stickyMix,
                    isTop ? stickyMix : accentMix,
                    new System.Windows.Point(0, 0),
                    new System.Windows.Point(1, 0.3));

                dc.DrawRectangle(gradBrush, null, new Rect(0, 0, width, height));

                var wavePath = new PathGeometry();
                // The closed figure fills the area between a Bézier curve and one long edge. For
                // the top banner it starts bottom-left, curves up to (1200,24) and returns along
                // the bottom, shading the lower part. The bottom banner mirrors this from the top
                // edge down to (1200,52).
                var figure = new PathFigure { StartPoint = new System.Windows.Point(0, isTop ? height : 0), IsClosed = true };
                figure.Segments.Add(new BezierSegment(new System.Windows.Point(width * 0.28, isTop ? 12 : 64), new System.Windows.Point(width * 0.62, isTop ? 70 : 6), new System.Windows.Point(width, isTop ? 24 : 52), true));
                figure.Segments.Add(new LineSegment(new System.Windows.Point(width, isTop ? height : 0), true));
                wavePath.Figures.Add(figure);

                var waveBrush = new SolidColorBrush(Color.FromArgb(88, accentColor.R, accentColor.G, accentColor.B));
                dc.DrawGeometry(waveBrush, null, wavePath);

                var accentDotBrush = new SolidColorBrush(Color.FromArgb(120, accentColor.R, accentColor.G, accentColor.B));
                var sundayDotBrush = new SolidColorBrush(Color.FromArgb(90, sundayColor.R, sundayColor.G, sundayColor.B));
                var stickyDotBrush = new SolidColorBrush(Color.FromArgb(85, stickyColor.R, stickyColor.G, stickyColor.B));

                // The seed adds 17 or 83 to the Id's hash, so top and bottom banners get different
                // dot layouts. string.GetHashCode is randomized per process in .NET, so the layout
                // stays fixed within one run but can change between runs.
                var random = new Random(Math.Abs((skin.Id ?? "skin").GetHashCode()) + (isTop ? 17 : 83));
                for (int i = 0; i < 24; i++)
                {
                    // Next's upper bound is exclusive, so x falls in 18..1181, y in 8..67 and the
                    // radius in 5..15. Brushes cycle accent, Sunday, sticky by i % 3, and the
                    // vertical radius is 65% to 100% of r.
                    double x = random.Next(18, 1182);
                    double y = random.Next(8, 68);
                    double r = random.Next(5, 16);
                    SolidColorBrush brush = i % 3 == 0 ? accentDotBrush : (i % 3 == 1 ? sundayDotBrush : stickyDotBrush);
                    dc.DrawEllipse(brush, null, new System.Windows.Point(x, y), r, r * (0.65 + random.NextDouble() * 0.35));
                }

                var highlightPen = new Pen(new SolidColorBrush(Color.FromArgb(150, accentColor.R, accentColor.G, accentColor.B)), 2);
                // The 2-pixel accent line is centered on y = 1 for the top banner and y = 75 for
                // the bottom one, tracing the top or bottom edge respectively.
                double lineY = isTop ? 1 : height - 1;
                dc.DrawLine(highlightPen, new System.Windows.Point(0, lineY), new System.Windows.Point(width, lineY));
            }

            // Render runs after the using block has closed the DrawingContext, because a
            // DrawingVisual's content is only committed when its context closes.
            renderBitmap.Render(drawingVisual);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));

            // File.Create truncates an existing file, so rendering again for the same skin
            // replaces the earlier banner.
            using var stream = File.Create(filePath);
            encoder.Save(stream);
        };

        // When an application is present, drawing runs on its dispatcher thread: directly if the
        // caller is already on it, otherwise through a blocking Invoke that rethrows any
        // exception.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
        else
        {
            // Without an application, an STA caller draws inline and an MTA caller gets a
            // temporary STA thread.
            if (System.Threading.Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                action();
            }
            else
            {
                // Exceptions on the worker thread are captured here and rethrown on the calling
                // thread after Join, so a drawing or file error is not silently lost.
                Exception? threadEx = null;
                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        threadEx = ex;
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                thread.Join();

                if (threadEx != null)
                {
                    throw threadEx;
                }
            }
        }
    }

    /// <summary>
    /// Replaces each character listed by Path.GetInvalidFileNameChars with a hyphen, one for one;
    /// for example, "sakura/night" becomes "sakura-night". Case and length are kept.
    /// </summary>
    private static string ToFileNameSlug(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(c => Array.IndexOf(invalid, c) >= 0 ? '-' : c).ToArray());
    }

    /// <summary>
    /// Returns fallback for null, blank or unconvertible input. ColorConverter accepts #RGB, #ARGB,
    /// #RRGGBB and #AARRGGBB as well as named WPF colors, so a value such as "Red" also parses.
    /// </summary>
    private static Color ParseHex(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return fallback;
        }

        try
        {
            return (Color)ColorConverter.ConvertFromString(hex.Trim())!;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Called only for failed responses. It returns error.message from a JSON error body, or null
    /// when the body is not JSON or lacks that field, in which case the caller falls back to the
    /// status code.
    /// </summary>
    private static string? ExtractErrorMessage(string rawBody)
    {
        try
        {
            using var document = JsonDocument.Parse(rawBody);
            if (document.RootElement.TryGetProperty("error", out var error) &&
                error.TryGetProperty("message", out var messageNode))
            {
                return messageNode.GetString();
            }
        }
        catch
        {
            // Ignore malformed non-JSON responses.
        }

        return null;
    }
}
