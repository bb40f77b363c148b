// QuestPDF の代役（スタブ）。このプロジェクトが呼ぶ用紙サイズと色だけを持つ。
namespace QuestPDF.Helpers;

/// <summary>用紙の大きさ（ポイント）。</summary>
public sealed record PageSize(float Width, float Height);

/// <summary>用紙サイズ。</summary>
public static class PageSizes
{
    /// <summary>A4 縦（210×297mm）。</summary>
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}

/// <summary>名前付きの色（"#RRGGBB" / "#AARRGGBB"）。</summary>
public static class Colors
{
    /// <summary>
    /// QuestPDF's Colors holds many more named colors.
    /// </summary>
    public const string White = "#FFFFFF";
    public const string Transparent = "#00FFFFFF";
}
