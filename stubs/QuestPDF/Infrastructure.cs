// QuestPDF の代役（スタブ）。要素の木を測り、シートに割り付け、SkiaSharp の PDF に描く土台。
using QuestPDF.Fluent;
using SkiaSharp;

namespace QuestPDF.Infrastructure;

/// <summary>子を一つだけ持てる入れ物。流れるような呼び出しで飾りと中身を重ねていく。</summary>
public interface IContainer;

/// <summary>ページ定義を受け取る文書。</summary>
public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>文字の太さ（OpenType の重み）。</summary>
public enum FontWeight
{
    /// <summary>
    /// QuestPDF's FontWeight runs from Thin to ExtraBlack; only these three weights exist here.
    /// </summary>
    Medium = 500,
    SemiBold = 600,
    Bold = 700
}

/// <summary>文字の体裁。設定しなかった項目は親（テキスト既定→ページ既定）から受け継ぐ。</summary>
public sealed class TextStyle
{
    private string? family, color;
    private float? size, lineHeight;
    private FontWeight? weight;

    public TextStyle FontFamily(string value) { family = value; return this; }
    public TextStyle FontSize(float value) { size = value; return this; }
    public TextStyle LineHeight(float value) { lineHeight = value; return this; }
    public TextStyle FontColor(string value) { color = value; return this; }
    public TextStyle Weight(FontWeight value) { weight = value; return this; }
    public TextStyle Bold() => Weight(FontWeight.Bold);
    public TextStyle SemiBold() => Weight(FontWeight.SemiBold);

    internal TextStyle Over(TextStyle parent) => new()
    {
        family = family ?? parent.family,
        color = color ?? parent.color,
        size = size ?? parent.size,
        lineHeight = lineHeight ?? parent.lineHeight,
        weight = weight ?? parent.weight
    };

    internal SKFont Font(RenderContext c)
    {
        // 書体は家族名ごとに一つだけ引く。SkiaSharp の PDF は書体を丸ごと埋め込むので、太さ違いで
        // 別の書体を引くと同じフォントが何度も入る。太字は輪郭を太らせて代える。
        if (!c.Typefaces.TryGetValue(family ?? "", out var typeface))
        {
            c.Typefaces[family ?? ""] = typeface = SKFontManager.Default.MatchFamily(family) ?? SKTypeface.Default;
        }
        return new SKFont(typeface, size ?? 12) { Embolden = weight >= FontWeight.SemiBold };
    }

    internal float LineHeightFactor => lineHeight ?? 1;
    internal SKColor Color => SKColor.Parse(color ?? "#000000");
}

/// <summary>配置される要素。幅を与えて測り、箱を与えて描き、高さで頭と残りに分ける。</summary>
public abstract class LayoutElement
{
    internal abstract SKSize Measure(float width, RenderContext c);

    internal abstract void Draw(SKRect box, RenderContext c);

    /// <summary>
    /// 高さ height に収まる頭と、次のシートへ送る残りに分ける。頭が null なら何も入らず、残りが null
    /// なら全部入る。分けられない要素は丸ごと入るか丸ごと送られる。
    /// </summary>
    internal virtual (LayoutElement? Head, LayoutElement? Tail) Split(float width, float height, RenderContext c) =>
        Measure(width, c).Height <= height + 0.01f ? (this, null) : (null, this);
}

/// <summary>
/// 入れ物の一段。余白・背景・罫・揃え・固定寸法のうち設定されたものを、与えられた箱いっぱいに施す。
/// </summary>
public class Box : LayoutElement, IContainer
{
    internal LayoutElement? Child;
    internal SKRect Pad, Edges;
    internal string? Fill;
    internal string Stroke = "#000000";
    internal float? AlignX, AlignY, FixedWidth, FixedHeight;

    internal override SKSize Measure(float width, RenderContext c)
    {
        var w = Math.Min(FixedWidth ?? width, width);
        var inner = Child?.Measure(w - Pad.Left - Pad.Right, c) ?? SKSize.Empty;
        return new(FixedWidth is null ? inner.Width + Pad.Left + Pad.Right : w, FixedHeight ?? inner.Height + Pad.Top + Pad.Bottom);
    }

    internal override void Draw(SKRect box, RenderContext c)
    {
        box = SKRect.Create(box.Left, box.Top, Math.Min(FixedWidth ?? box.Width, box.Width), Math.Min(FixedHeight ?? box.Height, box.Height));
        if (Fill is not null)
        {
            c.Canvas!.DrawRect(box, RenderContext.Paint(Fill));
        }
        if (Child is not null)
        {
            var inner = new SKRect(box.Left + Pad.Left, box.Top + Pad.Top, box.Right - Pad.Right, box.Bottom - Pad.Bottom);
            if (AlignX is not null || AlignY is not null)
            {
                // 揃える向きだけ子の自然な大きさに縮め、残りの隙間を割合で前に置く。
                var size = Child.Measure(inner.Width, c);
                var w = AlignX is null ? inner.Width : Math.Min(size.Width, inner.Width);
                var h = AlignY is null ? inner.Height : Math.Min(size.Height, inner.Height);
                inner = SKRect.Create(inner.Left + (inner.Width - w) * (AlignX ?? 0), inner.Top + (inner.Height - h) * (AlignY ?? 0), w, h);
            }
            Child.Draw(inner, c);
        }
        var paint = RenderContext.Paint(Stroke);
        if (Edges.Top > 0) c.Canvas!.DrawRect(new SKRect(box.Left, box.Top, box.Right, box.Top + Edges.Top), paint);
        if (Edges.Bottom > 0) c.Canvas!.DrawRect(new SKRect(box.Left, box.Bottom - Edges.Bottom, box.Right, box.Bottom), paint);
        if (Edges.Left > 0) c.Canvas!.DrawRect(new SKRect(box.Left, box.Top, box.Left + Edges.Left, box.Bottom), paint);
        if (Edges.Right > 0) c.Canvas!.DrawRect(new SKRect(box.Right - Edges.Right, box.Top, box.Right, box.Bottom), paint);
    }

    internal override (LayoutElement? Head, LayoutElement? Tail) Split(float width, float height, RenderContext c)
    {
        if (Child is null || FixedHeight is not null)
        {
            return base.Split(width, height, c);
        }
        // 分かれた両方の部分が同じ余白・背景・罫を受け継ぐ。
        var (head, tail) = Child.Split(Math.Min(FixedWidth ?? width, width) - Pad.Left - Pad.Right, height - Pad.Top - Pad.Bottom, c);
        return head is null || tail is null ? (head is null ? null : this, tail is null ? null : this) : (With(head), With(tail));
    }

    private Box With(LayoutElement child)
    {
        var copy = (Box)MemberwiseClone();
        copy.Child = child;
        return copy;
    }
}

/// <summary>割付けと描画のあいだ共有する状態：キャンバス、シート番号、ページ既定の文字体裁、書体。</summary>
internal sealed class RenderContext
{
    public SKCanvas? Canvas;
    public int Sheet, Total;
    public TextStyle PageStyle = new();
    public readonly Dictionary<string, SKTypeface> Typefaces = [];

    public static SKPaint Paint(string color) => new() { Color = SKColor.Parse(color), IsAntialias = true };
}
