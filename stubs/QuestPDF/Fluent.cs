// QuestPDF の代役（スタブ）。文書・ページ定義と、入れ物に要素を重ねる流れるような呼び出し。
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

/// <summary>ページ定義を順に集め、PDF に書き出す文書。</summary>
public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> pages = [];

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        pages.Add(page);
    }

    public void GeneratePdf(string path) => File.WriteAllBytes(path, GeneratePdf());

    public byte[] GeneratePdf()
    {
        // 総シート数（TotalPages）は全ページを割り付けてからでないと分からないので、割付けと描画を分ける。
        var c = new RenderContext();
        var sheets = new List<(PageDescriptor Page, LayoutElement? Content)>();
        foreach (var page in pages)
        {
            c.PageStyle = page.Style;
            LayoutElement? rest = page.ContentBox;
            do
            {
                c.Sheet = sheets.Count + 1;
                var area = page.ContentArea(c);
                var (head, tail) = rest?.Split(area.Width, area.Height, c) ?? (null, null);
                // 空のシートにも収まらないものは、はみ出しても残りごとここに置く（先へ進むため）。
                sheets.Add((page, head ?? rest));
                rest = head is null ? null : tail;
            }
            while (rest is not null);
        }

        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream))
        {
            c.Total = sheets.Count;
            c.Sheet = 0;
            foreach (var (page, content) in sheets)
            {
                c.Sheet++;
                c.PageStyle = page.Style;
                var sheet = SKRect.Create(page.Paper.Width, page.Paper.Height);
                c.Canvas = pdf.BeginPage(sheet.Width, sheet.Height);
                c.Canvas.DrawRect(sheet, RenderContext.Paint(page.Color));
                page.BackgroundBox?.Draw(sheet, c);
                var area = page.ContentArea(c);
                content?.Draw(area, c);
                page.FooterBox?.Draw(new SKRect(area.Left, area.Bottom, area.Right, sheet.Bottom - page.MarginSize), c);
                page.ForegroundBox?.Draw(sheet, c);
                pdf.EndPage();
            }
        }
        return stream.ToArray();
    }
}

/// <summary>
/// ページ定義。本文が1枚に収まらなければ、同じ背景・前景・フッターのシートが続く。
/// </summary>
public sealed class PageDescriptor
{
    internal PageSize Paper = PageSizes.A4;
    internal float MarginSize;
    internal string Color = Colors.White;
    internal TextStyle Style = new();
    internal Box? BackgroundBox, ForegroundBox, ContentBox, FooterBox;

    public void Size(PageSize size) => Paper = size;
    public void Margin(float value) => MarginSize = value;
    public void PageColor(string color) => Color = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(new TextStyle());

    /// <summary>シート全体に、本文の後ろに描く。</summary>
    public IContainer Background() => BackgroundBox = new Box();

    /// <summary>シート全体に、本文の上に描く。</summary>
    public IContainer Foreground() => ForegroundBox = new Box();

    /// <summary>
    /// QuestPDF pages also have a Header slot; this stub offers none.
    /// </summary>
    public IContainer Content() => ContentBox = new Box();

    /// <summary>余白の内側の下端に置き、その高さを本文の領域から差し引く。</summary>
    public IContainer Footer() => FooterBox = new Box();

    internal SKRect ContentArea(RenderContext c)
    {
        var width = Paper.Width - 2 * MarginSize;
        var footer = FooterBox?.Measure(width, c).Height ?? 0;
        return SKRect.Create(MarginSize, MarginSize, width, Paper.Height - 2 * MarginSize - footer);
    }
}

/// <summary>入れ物に飾りや要素を重ねる呼び出し。飾りは新しい段を子として足し、その段を返す。</summary>
public static class ContainerExtensions
{
    private static T Put<T>(this IContainer container, T element) where T : LayoutElement
    {
        ((Box)container).Child = element;
        return element;
    }

    private static IContainer Wrap(this IContainer container, Action<Box> set)
    {
        var box = new Box();
        set(box);
        return container.Put(box);
    }

    public static IContainer Padding(this IContainer c, float value) => c.Wrap(b => b.Pad = new SKRect(value, value, value, value));
    public static IContainer PaddingTop(this IContainer c, float value) => c.Wrap(b => b.Pad = new SKRect(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer c, float value) => c.Wrap(b => b.Pad = new SKRect(0, 0, 0, value));
    public static IContainer PaddingHorizontal(this IContainer c, float value) => c.Wrap(b => b.Pad = new SKRect(value, 0, value, 0));
    public static IContainer PaddingVertical(this IContainer c, float value) => c.Wrap(b => b.Pad = new SKRect(0, value, 0, value));
    public static IContainer Border(this IContainer c, float value) => c.Wrap(b => b.Edges = new SKRect(value, value, value, value));
    public static IContainer BorderBottom(this IContainer c, float value) => c.Wrap(b => b.Edges = new SKRect(0, 0, 0, value));

    /// <summary>直前の Border / BorderBottom の段の罫の色を決める。</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        ((Box)c).Stroke = color;
        return c;
    }

    public static IContainer Background(this IContainer c, string color) => c.Wrap(b => b.Fill = color);
    public static IContainer AlignCenter(this IContainer c) => c.Wrap(b => b.AlignX = 0.5f);
    public static IContainer AlignRight(this IContainer c) => c.Wrap(b => b.AlignX = 1);
    public static IContainer AlignMiddle(this IContainer c) => c.Wrap(b => b.AlignY = 0.5f);
    public static IContainer AlignBottom(this IContainer c) => c.Wrap(b => b.AlignY = 1);
    public static IContainer Width(this IContainer c, float value) => c.Wrap(b => b.FixedWidth = value);
    public static IContainer Height(this IContainer c, float value) => c.Wrap(b => b.FixedHeight = value);
    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);
    public static void Column(this IContainer c, Action<ColumnDescriptor> handler) => handler(c.Put(new ColumnDescriptor()));
    public static void Row(this IContainer c, Action<RowDescriptor> handler) => handler(c.Put(new RowDescriptor()));
    public static void Table(this IContainer c, Action<TableDescriptor> handler) => handler(c.Put(new TableDescriptor()));
    public static void Layers(this IContainer c, Action<LayersDescriptor> handler) => handler(c.Put(new LayersDescriptor()));
    public static void Text(this IContainer c, Action<TextDescriptor> handler) => handler(c.Put(new TextDescriptor()));
    public static TextStyle Text(this IContainer c, string text) => c.Put(new TextDescriptor()).Span(text);
    public static ImageDescriptor Image(this IContainer c, string path) => c.Put(new ImageDescriptor(path));
    public static void Svg(this IContainer c, string svg) => c.Put(new SvgElement(svg));
    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => c.Put(new LineDescriptor(thickness));
}
