/*
 * Holds the theme, issuer profile, font name and trial settings that every page builder reads,
 * passing the palette, paper color and premium flag straight through from the theme.
 */
namespace FortuneKit.Pdf;

/// <summary>
/// 各ページ部品が読む共通の設定。配色・紙色・高級仕上げはテーマのものを使う。
/// IsTrial のときは透かしとフッターの接頭辞を付ける。
/// </summary>
public sealed record PdfReportContext(
    ReportDesignTheme Theme,
    PdfReportProfile Profile,
    string FontName,
    bool IsTrial,
    string TrialWatermarkText,
    string TrialFooterPrefix)
{
    public PdfPalette Palette => Theme.Palette;

    public string PaperColor => Theme.PaperColor;

    public bool PremiumInnerPages => Theme.PremiumInnerPages;
}
