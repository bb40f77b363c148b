// QuestPDF の代役（スタブ）。段組・行・表・重ね・文字・画像・SVG・罫線の各要素。
using System.Text;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;

namespace QuestPDF.Fluent;

/// <summary>項目を上から積む。シートの境目では項目の間で（項目が分けられればその中で）分ける。</summary>
public sealed class ColumnDescriptor : LayoutElement
{
    private List<LayoutElement> items = [];

    /// <summary>
    /// QuestPDF's Column also offers Spacing between items; this stub has none, so gaps come only
    /// from padding on the items.
    /// </summary>
    public IContainer Item()
    {
        var box = new Box();
        items.Add(box);
        return box;
    }

    internal override SKSize Measure(float width, RenderContext c)
    {
        var sizes = items.Select(i => i.Measure(width, c)).ToList();
        return new(sizes.Select(s => s.Width).DefaultIfEmpty().Max(), sizes.Sum(s => s.Height));
    }

    internal override void Draw(SKRect box, RenderContext c)
    {
        var y = box.Top;
        foreach (var item in items)
        {
            var height = item.Measure(box.Width, c).Height;
            item.Draw(SKRect.Create(box.Left, y, box.Width, height), c);
            y += height;
        }
    }

    internal override (LayoutElement? Head, LayoutElement? Tail) Split(float width, float height, RenderContext c)
    {
        var used = 0f;
        for (var i = 0; i < items.Count; i++)
        {
            var itemHeight = items[i].Measure(width, c).Height;
            if (used + itemHeight <= height + 0.01f)
            {
                used += itemHeight;
                continue;
            }
            var (head, tail) = items[i].Split(width, height - used, c);
            if (head is null && i == 0)
            {
                return (null, this);
            }
            List<LayoutElement> rest = [.. tail is null ? [] : new[] { tail }, .. items[(i + 1)..]];
            return (new ColumnDescriptor { items = [.. items[..i], .. head is null ? [] : new[] { head }] },
                rest.Count == 0 ? null : new ColumnDescriptor { items = rest });
        }
        return (this, null);
    }
}

/// <summary>項目を横に並べる。固定幅の項目の残りを、相対項目が等分する。</summary>
public sealed class RowDescriptor : LayoutElement
{
    private readonly List<(float? Width, Box Item)> items = [];

    public IContainer ConstantItem(float width) => Add(width);
    /// <summary>
    /// QuestPDF's RelativeItem takes an optional size that weights its share; here every relative
    /// item gets an equal share, and AutoItem and Spacing are absent.
    /// </summary>
    public IContainer RelativeItem() => Add(null);

    private Box Add(float? width)
    {
        var box = new Box();
        items.Add((width, box));
        return box;
    }

    private float[] Widths(float width) =>
        TableDescriptor.Widths(items.Select(i => i.Width).ToList(), width);

    internal override SKSize Measure(float width, RenderContext c)
    {
        var widths = Widths(width);
        var height = items.Select((i, n) => i.Item.Measure(widths[n], c).Height).DefaultIfEmpty().Max();
        return new(items.Any(i => i.Width is null) ? width : widths.Sum(), height);
    }

    internal override void Draw(SKRect box, RenderContext c)
    {
        var widths = Widths(box.Width);
        var x = box.Left;
        for (var n = 0; n < items.Count; n++)
        {
            items[n].Item.Draw(SKRect.Create(x, box.Top, widths[n], box.Height), c);
            x += widths[n];
        }
    }
}

/// <summary>表のセル。左から右へ列を埋め、入りきらなければ次の行へ移る。</summary>
public sealed class TableCell : Box
{
    internal int Span = 1;

    /// <summary>
    /// QuestPDF cells also accept RowSpan and explicit Row and Column positions; here only
    /// ColumnSpan exists and cells always flow left to right.
    /// </summary>
    public IContainer ColumnSpan(int columns)
    {
        Span = columns;
        return this;
    }
}

/// <summary>表。行の間でシートを分け、ヘッダー行は各シートの先頭に繰り返す。</summary>
public sealed class TableDescriptor : LayoutElement
{
    private List<float?> columns = [];
    private List<TableCell> header = [], cells = [];

    public void ColumnsDefinition(Action<TableDescriptor> handler) => handler(this);
    public void ConstantColumn(float width) => columns.Add(width);
    /// <summary>
    /// Unlike QuestPDF's RelativeColumn, this takes no size, so all relative columns split the
    /// remaining width equally.
    /// </summary>
    public void RelativeColumn() => columns.Add(null);

    public void Header(Action<TableDescriptor> handler)
    {
        var headerCells = new TableDescriptor();
        handler(headerCells);
        header = headerCells.cells;
    }

    public TableCell Cell()
    {
        var cell = new TableCell();
        cells.Add(cell);
        return cell;
    }

    /// <summary>固定幅（null は相対）の並びを、与えられた幅に割り当てる。</summary>
    internal static float[] Widths(List<float?> sizes, float width)
    {
        var share = (width - sizes.Sum(s => s ?? 0)) / Math.Max(1, sizes.Count(s => s is null));
        return [.. sizes.Select(s => s ?? share)];
    }

    private List<List<(TableCell Cell, int Column)>> Rows(List<TableCell> source)
    {
        var rows = new List<List<(TableCell, int)>>();
        var column = columns.Count;
        foreach (var cell in source)
        {
            if (column + cell.Span > columns.Count)
            {
                rows.Add([]);
                column = 0;
            }
            rows[^1].Add((cell, column));
            column += cell.Span;
        }
        return rows;
    }

    private float RowHeight(List<(TableCell Cell, int Column)> row, float[] widths, RenderContext c) =>
        row.Max(r => r.Cell.Measure(widths[r.Column..(r.Column + r.Cell.Span)].Sum(), c).Height);

    internal override SKSize Measure(float width, RenderContext c)
    {
        var widths = Widths(columns, width);
        return new(width, Rows(header).Concat(Rows(cells)).Sum(r => RowHeight(r, widths, c)));
    }

    internal override void Draw(SKRect box, RenderContext c)
    {
        var widths = Widths(columns, box.Width);
        var y = box.Top;
        foreach (var row in Rows(header).Concat(Rows(cells)))
        {
            var height = RowHeight(row, widths, c);
            foreach (var (cell, column) in row)
            {
                cell.Draw(SKRect.Create(box.Left + widths[..column].Sum(), y, widths[column..(column + cell.Span)].Sum(), height), c);
            }
            y += height;
        }
    }

    internal override (LayoutElement? Head, LayoutElement? Tail) Split(float width, float height, RenderContext c)
    {
        var widths = Widths(columns, width);
        var used = Rows(header).Sum(r => RowHeight(r, widths, c));
        var rows = Rows(cells);
        var fitting = 0;
        while (fitting < rows.Count && used + RowHeight(rows[fitting], widths, c) <= height + 0.01f)
        {
            used += RowHeight(rows[fitting++], widths, c);
        }
        if (fitting == rows.Count)
        {
            return used <= height + 0.01f ? (this, null) : (null, this);
        }
        return fitting == 0 ? (null, this) : (With(rows[..fitting]), With(rows[fitting..]));
    }

    private TableDescriptor With(List<List<(TableCell Cell, int Column)>> rows) =>
        new() { columns = columns, header = header, cells = [.. rows.SelectMany(r => r.Select(x => x.Cell))] };
}

/// <summary>同じ箱に層を重ねて描く。大きさは主層で決まる。</summary>
public sealed class LayersDescriptor : LayoutElement
{
    private readonly List<Box> layers = [];
    private Box? primary;

    public IContainer PrimaryLayer() => primary = (Box)Layer();

    public IContainer Layer()
    {
        var box = new Box();
        layers.Add(box);
        return box;
    }

    /// <summary>
    /// QuestPDF throws when a Layers element does not have exactly one primary layer; this stub
    /// measures it as zero size instead.
    /// </summary>
    internal override SKSize Measure(float width, RenderContext c) => primary?.Measure(width, c) ?? SKSize.Empty;

    internal override void Draw(SKRect box, RenderContext c) => layers.ForEach(l => l.Draw(box, c));
}

/// <summary>
/// 文字。スパンごとに体裁を持ち、幅で折り返す（和文なのでどの2文字の間でも折る）ほか '\n' で改行する。
/// シートの境目では行の間で分ける。
/// </summary>
public sealed class TextDescriptor : LayoutElement
{
    private readonly List<(TextStyle Style, Func<RenderContext, string> Text)> spans = [];
    private TextStyle style = new();
    private int skip, take = int.MaxValue;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => style = handler(new TextStyle());
    public TextStyle Span(string text) => Add(_ => text);
    public TextStyle CurrentPageNumber() => Add(c => c.Sheet.ToString());
    public TextStyle TotalPages() => Add(c => c.Total.ToString());

    private TextStyle Add(Func<RenderContext, string> text)
    {
        var spanStyle = new TextStyle();
        spans.Add((spanStyle, text));
        return spanStyle;
    }

    private sealed class Line
    {
        public readonly List<(string Text, SKFont Font, SKColor Color, float X)> Glyphs = [];
        public float Width, Height, Baseline;

        public void Fit(float height, float baseline)
        {
            Height = Math.Max(Height, height);
            Baseline = Math.Max(Baseline, baseline);
        }
    }

    private List<Line> Lines(float width, RenderContext c)
    {
        var lines = new List<Line> { new() };
        foreach (var (own, text) in spans)
        {
            var s = own.Over(style).Over(c.PageStyle);
            var font = s.Font(c);
            // 太らせた書体の空白を、Skia はもう一つの書体として丸ごと埋め込むので、空白は太らせずに描く。
            var blank = new SKFont(font.Typeface, font.Size);
            var natural = font.Metrics.Descent - font.Metrics.Ascent;
            var height = natural * s.LineHeightFactor;
            // 行の高さの余りを上下に等分し、その下に字面の上端を置く。
            var baseline = (height - natural) / 2 - font.Metrics.Ascent;
            var line = lines[^1];
            line.Fit(height, baseline);
            foreach (var rune in text(c).EnumerateRunes())
            {
                var ch = rune.ToString();
                var advance = ch == "\n" ? 0 : font.MeasureText(ch);
                // QuestPDF wraps Latin text at word boundaries; this stub breaks before any
                // character that would overflow, so English words can split mid-word.
                if (ch == "\n" || (line.Width + advance > width + 0.01f && line.Glyphs.Count > 0))
                {
                    lines.Add(line = new Line());
                    line.Fit(height, baseline);
                }
                if (ch != "\n")
                {
                    line.Glyphs.Add((ch, Rune.IsWhiteSpace(rune) ? blank : font, s.Color, line.Width));
                    line.Width += advance;
                }
            }
        }
        return [.. lines.Skip(skip).Take(take)];
    }

    internal override SKSize Measure(float width, RenderContext c)
    {
        var lines = Lines(width, c);
        return new(lines.Max(l => l.Width), lines.Sum(l => l.Height));
    }

    internal override void Draw(SKRect box, RenderContext c)
    {
        var y = box.Top;
        foreach (var line in Lines(box.Width, c))
        {
            foreach (var (text, font, color, x) in line.Glyphs)
            {
                c.Canvas!.DrawText(text, box.Left + x, y + line.Baseline, SKTextAlign.Left, font, new SKPaint { Color = color, IsAntialias = true });
            }
            y += line.Height;
        }
    }

    internal override (LayoutElement? Head, LayoutElement? Tail) Split(float width, float height, RenderContext c)
    {
        var lines = Lines(width, c);
        var fitting = 0;
        for (var used = 0f; fitting < lines.Count && used + lines[fitting].Height <= height + 0.01f; fitting++)
        {
            used += lines[fitting].Height;
        }
        return fitting == lines.Count ? (this, null)
            : fitting == 0 ? (null, this)
            : (With(skip, fitting), With(skip + fitting, take - fitting));
    }

    private TextDescriptor With(int skipLines, int takeLines)
    {
        var copy = (TextDescriptor)MemberwiseClone();
        copy.skip = skipLines;
        copy.take = takeLines;
        return copy;
    }
}

/// <summary>PNG 画像。FitArea なら縦横比を保って箱に収め、中央に置く。</summary>
public sealed class ImageDescriptor(string path) : LayoutElement
{
    private readonly SKImage image = SKImage.FromEncodedData(path);
    private bool fitArea;

    public void FitArea() => fitArea = true;

    /// <summary>
    /// Without FitArea the stub draws the image at its pixel size, whereas QuestPDF scales an image
    /// to the available width by default.
    /// </summary>
    private float Scale(float width, float height) => fitArea ? Math.Min(width / image.Width, height / image.Height) : 1;

    internal override SKSize Measure(float width, RenderContext c) =>
        new(image.Width * Scale(width, float.MaxValue), image.Height * Scale(width, float.MaxValue));

    internal override void Draw(SKRect box, RenderContext c)
    {
        var scale = Scale(box.Width, box.Height);
        var size = new SKSize(image.Width * scale, image.Height * scale);
        c.Canvas!.DrawImage(image, SKRect.Create(box.MidX - size.Width / 2, box.MidY - size.Height / 2, size.Width, size.Height), new SKSamplingOptions(SKFilterMode.Linear));
    }
}

/// <summary>SVG。縦横比を保って箱に収める（ベクターのまま PDF に入る）。</summary>
public sealed class SvgElement(string svg) : LayoutElement
{
    private readonly SKPicture picture = new SKSvg().FromSvg(svg)!;

    internal override SKSize Measure(float width, RenderContext c) =>
        new(width, width * picture.CullRect.Height / picture.CullRect.Width);

    internal override void Draw(SKRect box, RenderContext c)
    {
        var scale = Math.Min(box.Width / picture.CullRect.Width, box.Height / picture.CullRect.Height);
        c.Canvas!.Save();
        c.Canvas.Translate(box.Left, box.Top);
        c.Canvas.Scale(scale);
        c.Canvas.DrawPicture(picture);
        c.Canvas.Restore();
    }
}

/// <summary>横罫。箱の幅いっぱい、上端に引く。</summary>
public sealed class LineDescriptor(float thickness) : LayoutElement
{
    private string color = "#000000";

    public void LineColor(string value) => color = value;

    internal override SKSize Measure(float width, RenderContext c) => new(width, thickness);

    internal override void Draw(SKRect box, RenderContext c) =>
        c.Canvas!.DrawRect(SKRect.Create(box.Left, box.Top, box.Width, thickness), RenderContext.Paint(color));
}
