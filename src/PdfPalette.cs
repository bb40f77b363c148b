namespace FortuneKit.Pdf;

/// <summary>
/// レポートの配色（いずれも "#RRGGBB"）。テーマは汎用名で定義し、描画側は紺×金の和風名で読む。
/// </summary>
public sealed record PdfPalette(
    string Primary,
    string Accent,
    string Subtitle,
    string Rule,
    string PaleRowColor,
    string Highlight,
    string Ink)
{
    /// <summary>和風クラシック（紺×金）の配色。</summary>
    public static PdfPalette ClassicJapanese { get; } = new(
        Primary: "#1F2D4D",
        Accent: "#C2A266",
        Subtitle: "#5E5A52",
        Rule: "#E6D8B8",
        PaleRowColor: "#F6F0E2",
        Highlight: "#8E2A2A",
        Ink: "#2E2A26");

    /// <summary>紺（= <see cref="Primary"/>）。</summary>
    public string Navy => Primary;

    /// <summary>金（= <see cref="Accent"/>）。</summary>
    public string Gold => Accent;

    /// <summary>副文字色（= <see cref="Subtitle"/>）。</summary>
    public string SubInk => Subtitle;

    /// <summary>罫線色（= <see cref="Rule"/>）。</summary>
    public string Line => Rule;

    /// <summary>和紙色（= <see cref="PaleRowColor"/>）。</summary>
    public string Washi => PaleRowColor;

    /// <summary>臙脂（= <see cref="Highlight"/>）。</summary>
    public string Enji => Highlight;
}
