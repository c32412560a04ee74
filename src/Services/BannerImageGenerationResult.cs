/*
 * Carries banner generation output: top and bottom file names, whether an AI image model was used,
 * and a summary message.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Encoder = System.Drawing.Imaging.Encoder;
using DrawingGraphics = System.Drawing.Graphics;


namespace DesktopSmartCalendar.Services;

public sealed record BannerImageGenerationResult(
    string TopFileName,
    string BottomFileName,
    bool UsedAiImageModel,
    string SummaryMessage);
