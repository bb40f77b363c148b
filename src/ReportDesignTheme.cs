namespace FortuneKit.Pdf;

/// <summary>
/// レポート（PDF）のデザインテーマ。
///
/// • Id              — テーマ識別子。呼出し側はこの Id でテーマを選ぶ。
/// • DisplayName     — 画面表示・管理用の名称。
/// • Palette         — 配色を保持する。
/// • CoverArtFileName— 表紙の額装フレーム PNG のファイル名。
/// • PaperColor      — 本文ページの紙色。
/// • PremiumInnerPages — 本文に高級仕上げを適用するか（既定 true）。
///
/// いずれのプロパティも不変（init プロパティ）。
/// </summary>
public sealed record ReportDesignTheme(
    string Id,
    string DisplayName,
    PdfPalette Palette,
    string CoverArtFileName,
    string PaperColor,
    bool PremiumInnerPages = true);

/// <summary>
/// 組み込みレポートテーマ群。
/// <see cref="ReportDesignThemes.All"/> は組み込みテーマを列挙する。
/// </summary>
public static class ReportDesignThemes
{
    /// <summary>
    /// 既定テーマ＝和風クラシック（紺×金）。
    /// </summary>
    public static ReportDesignTheme Default => WashiClassic;

    /// <summary>和風クラシック（紺×金）— 従来のデザイン・総合鑑定書。 Id: "washi-classic"</summary>
    public static ReportDesignTheme WashiClassic { get; } = new(
        "washi-classic",
        "和風クラシック（紺×金）",
        PdfPalette.ClassicJapanese,
        CoverArtFileName: "cover_frame_classic.png",
        PaperColor: "#FBF8F0");

    /// <summary>墨・モノトーン — 黒とグレーで構成したシンプルなデザイン。 Id: "sumi-mono"</summary>
    public static ReportDesignTheme SumiMono { get; } = new(
        "sumi-mono",
        "墨・モノトーン（黒×グレー）",
        new PdfPalette(
            Primary: "#262626",
            Accent: "#6E6E6E",
            Subtitle: "#454545",
            Rule: "#D2D2CE",
            PaleRowColor: "#EFEEEA",
            Highlight: "#1A1A1A",
            Ink: "#4A4A4A"),
        CoverArtFileName: "cover_frame_mono.png",
        PaperColor: "#F6F5F2");

    /// <summary>エレガント臙脂×金 — 深い臙脂に上質な金の、特別な一冊向けのデザイン。 Id: "enji-elegant"</summary>
    public static ReportDesignTheme EnjiElegant { get; } = new(
        "enji-elegant",
        "エレガント臙脂×金",
        new PdfPalette(
            Primary: "#6E1622",
            Accent: "#B0892E",
            Subtitle: "#7A1F2B",
            Rule: "#E2CDA6",
            PaleRowColor: "#FBF4EE",
            Highlight: "#2A1212",
            Ink: "#5A3A34"),
        CoverArtFileName: "cover_frame_classic.png",
        PaperColor: "#FBF6F1");

    /// <summary>藍×銀（涼やか・和モダン）。 Id: "ai-silver"</summary>
    public static ReportDesignTheme AiSilver { get; } = new(
        "ai-silver",
        "藍×銀（涼やか・和モダン）",
        new PdfPalette(
            Primary: "#1B2A4A",
            Accent: "#8A9099",
            Subtitle: "#34507A",
            Rule: "#CBD3DC",
            PaleRowColor: "#E9EEF3",
            Highlight: "#10151F",
            Ink: "#3A4452"),
        CoverArtFileName: "cover_frame_silver.png",
        PaperColor: "#F4F6F8");

    /// <summary>組み込みテーマの一覧（先頭は <see cref="Default"/>）。</summary>
    public static IReadOnlyList<ReportDesignTheme> All { get; } =
    [
        WashiClassic,
        SumiMono,
        EnjiElegant,
        AiSilver
    ];

    /// <summary>
    /// Id に一致するテーマを返す。無ければ <see cref="Default"/> にフォールバック（設定ミスでも壊さない）。
    /// </summary>
    public static ReportDesignTheme Resolve(string id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase))
        ?? Default;
}
