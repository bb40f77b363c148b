/*
 * Builds QuestPDF pages for fortune-reading reports, with colours, fonts, profile text and the
 * trial and premium flags all read from one PdfReportContext. Each inner-page helper calls
 * ConfigurePage first, adds its content, then calls AddFooter inside the same page lambda; the
 * cover page sets up its own page and has no footer. Narrative text is parsed into sections that
 * start at lines beginning with 【heading】. The ordered parser keeps full headings for the
 * narrative pages, and the dictionary parser strips parenthetical notes so the closing page can
 * find its summary section. Callers add pages to the container in the order they should print.
 */
using FortuneKit.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace FortuneKit.Pdf;

/// <summary>
/// 占いPDFの各報告書で共通に使う格式ブロック（和綴じ紙・表紙・レイアウト）。
/// 種別ごとの報告書は、ここにある共通ピースを組み合わせるだけにする。
/// </summary>
public static class PdfReportComponents
{
    /// <summary>
    /// Resolved once, relative to the application's base directory, so cover art must be deployed
    /// under resources/branding beside the executable.
    /// </summary>
    public static string BrandingDir { get; } = Path.Combine(AppContext.BaseDirectory, "resources", "branding");

    /// <summary>
    /// Shared setup for every inner page. The default text style applies to all text on the page;
    /// later calls such as FontSize override only the property they set.
    /// </summary>
    public static void ConfigurePage(PageDescriptor page, PdfReportContext ctx)
    {
        page.Size(PageSizes.A4);
        page.Margin(42);
        page.PageColor(ctx.PaperColor);
        page.DefaultTextStyle(x => x.FontFamily(ctx.FontName).FontSize(11).LineHeight(1.7f).FontColor(ctx.Palette.Ink).Weight(FontWeight.Medium));

        // Premium pages get a thin gold frame in the background layer, so it sits behind the
        // content and never takes space from it.
        if (ctx.PremiumInnerPages)
        {
            page.Background()
                .Padding(10)
                .Border(0.7f)
                .BorderColor(ctx.Palette.Gold);
        }

        // The watermark is drawn in the foreground so it overlays the content. The same text
        // settings and colour literal appear on the cover page, so a change must be made in both
        // places.
        if (ctx.IsTrial)
        {
            page.Foreground()
                .AlignCenter()
                .AlignMiddle()
                .Text(ctx.TrialWatermarkText)
                .FontFamily(ctx.FontName)
                .Bold()
                .FontSize(64)
                .FontColor("#18C2A266");
        }
    }

    /// <summary>
    /// Draws a navy bar and a gold bar with a 12-point gap before the title column, then a gold
    /// rule under the whole block. A null subtitle skips its line, but an empty string still adds a
    /// padded, blank line.
    /// </summary>
    public static void AddHeading(ColumnDescriptor column, PdfReportContext ctx, string title, string? subtitle = null)
    {
        column.Item().Row(row =>
        {
            row.ConstantItem(9).Background(ctx.Palette.Navy);
            row.ConstantItem(4).Background(ctx.Palette.Gold);
            row.ConstantItem(12);
            row.RelativeItem().Column(inner =>
            {
                inner.Item().Text(title).FontSize(19).Bold().FontColor(ctx.Palette.Navy);
                if (subtitle is not null)
                {
                    inner.Item().PaddingTop(2).Text(subtitle).FontSize(10.5f).FontColor(ctx.Palette.SubInk);
                }
            });
        });
        column.Item().PaddingTop(7).LineHorizontal(1.4f).LineColor(ctx.Palette.Gold);
    }

    /// <summary>
    /// Must be called within the same page lambda as ConfigurePage. Page numbers print as "current
    /// / total", where the total counts every page in the document, including the cover, which has
    /// no footer.
    /// </summary>
    public static void AddFooter(PageDescriptor page, PdfReportContext ctx)
    {
        page.Footer().Column(footer =>
        {
            if (ctx.PremiumInnerPages)
            {
                footer.Item().PaddingBottom(4).LineHorizontal(0.5f).LineColor(ctx.Palette.Gold);
            }
            footer.Item().Row(row =>
            {
                var footerText = string.IsNullOrWhiteSpace(ctx.Profile.PractitionerName)
                    ? ctx.Profile.Brand
                    : $"{ctx.Profile.Brand}　{ctx.Profile.PractitionerName}";
                if (ctx.IsTrial)
                {
                    // The trial prefix is prepended after the name is chosen, so it appears in
                    // both forms of the footer text.
                    footerText = ctx.TrialFooterPrefix + footerText;
                }
                row.RelativeItem().Text(footerText).FontSize(8.5f).FontColor(ctx.Palette.Navy);
                row.RelativeItem().AlignRight().Text(text =>
                {
                    text.DefaultTextStyle(x => x.FontSize(8.5f).FontColor(ctx.Palette.Navy));
                    text.CurrentPageNumber();
                    text.Span(" / ");
                    text.TotalPages();
                });
            });
        });
    }

    /// <summary>
    /// Emits exactly two cells, and table cells fill left to right. Key and value therefore stay
    /// paired only in a table defined with two columns.
    /// </summary>
    public static void AddKeyValueRow(TableDescriptor table, PdfReportContext ctx, string key, string value)
    {
        table.Cell().Background(ctx.Palette.Washi).BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(7).Text(key).FontSize(10).SemiBold();
        table.Cell().BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(7).Text(value).FontSize(10);
    }

    /// <summary>
    /// 表紙アートのファイル名をブランディング用フォルダ内のパスに解決する。空ならnull。
    /// </summary>
    public static string? ResolveCoverArtPath(string? fileName)
    {
        // A blank name yields null rather than the directory itself. The file's existence is not
        // checked here; AddClassicCoverPage does that.
        return string.IsNullOrWhiteSpace(fileName)
            ? null
            : Path.Combine(BrandingDir, fileName);
    }

    /// <param name="coverArtPath">指定すればテーマ既定のアートより優先する。</param>
    public static void AddClassicCoverPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        string customerName,
        string theme,
        string ruleSetName,
        ClassicCoverContent content,
        string? coverArtPath = null)
    {
        var p = ctx.Palette;
        // A non-blank explicit path wins; otherwise the theme's art name is resolved. If neither
        // gives an existing file, hasArt is false and the page falls back to plain white with no
        // image, without throwing.
        var artPath = !string.IsNullOrWhiteSpace(coverArtPath) ? coverArtPath : ResolveCoverArtPath(ctx.Theme.CoverArtFileName);
        var hasArt = artPath is not null && File.Exists(artPath);

        container.Page(page =>
        {
            // ConfigurePage is not used here because the cover needs zero margin so the art can
            // fill the whole sheet. No footer is added to this page.
            page.Size(PageSizes.A4);
            page.Margin(0);
            page.PageColor(hasArt ? Colors.Transparent : Colors.White);
            page.DefaultTextStyle(x => x.FontFamily(ctx.FontName).FontColor(p.Ink).Weight(FontWeight.Medium));

            if (hasArt)
            {
                page.Background().Image(artPath!).FitArea();
            }

            if (ctx.IsTrial)
            {
                page.Foreground()
                    .AlignCenter()
                    .AlignMiddle()
                    .Text(ctx.TrialWatermarkText)
                    .FontFamily(ctx.FontName)
                    .Bold()
                    .FontSize(64)
                    .FontColor("#18C2A266");
            }

            // Outer padding, then a 1.4-point navy border, a 5-point gap and a 0.6-point navy
            // border form a double frame. The inner padding then positions the text.
            page.Content()
                .PaddingHorizontal(22)
                .PaddingVertical(24)
                .Border(1.4f).BorderColor(p.Navy)
                .Padding(5)
                .Border(0.6f).BorderColor(p.Navy)
                .PaddingHorizontal(42)
                .PaddingTop(40)
                .PaddingBottom(54)
                .Layers(layers =>
                {
                    // The primary layer sets the size of the layered area, while the second layer
                    // is aligned to its bottom and takes no space in the flow. A tall title column
                    // can therefore overlap the practitioner block.
                    layers.PrimaryLayer().Column(column =>
                    {
                        // 焼き印
                        column.Item().AlignCenter().Element(e => ClassicSeal(e, p, content.SealKanji));
                        // タイトル
                        column.Item().PaddingTop(16).AlignCenter().Text(content.TitleLabel).FontSize(12).Bold().FontColor(p.Gold);
                        column.Item().PaddingTop(6).AlignCenter().Text(content.TitleTagline).FontSize(10).FontColor(p.SubInk);
                        column.Item().PaddingTop(38).AlignCenter().Text(ctx.Profile.Brand).FontSize(28).Bold().FontColor(p.Navy);
                        column.Item().PaddingTop(10).AlignCenter().Text(content.Subtitle).FontSize(17).SemiBold().FontColor(p.Enji);
                        column.Item().PaddingTop(64).AlignCenter().Text("謹んで御鑑定申し上げます").FontSize(11).FontColor(p.SubInk);
                        // The customer name gets the honorific only when it is not already
                        // present; see FormatHonorificName.
                        column.Item().PaddingTop(18).AlignCenter().Text(FormatHonorificName(customerName)).FontSize(27).Bold().FontColor(p.Navy);
                        column.Item().PaddingTop(20).AlignCenter().Width(200).LineHorizontal(0.6f).LineColor(p.Gold);
                        column.Item().PaddingTop(18).AlignCenter().Text($"鑑定テーマ　{theme}").FontSize(12).FontColor(p.Ink);
                        column.Item().PaddingTop(5).AlignCenter().Text($"使用流派　{ruleSetName}").FontSize(11).FontColor(p.SubInk);
                        // Uses the local clock of the machine at render time, with no zero padding
                        // on month or day.
                        column.Item().PaddingTop(5).AlignCenter().Text($"作成日　{DateTime.Now:yyyy年 M月 d日}").FontSize(11).FontColor(p.SubInk);
                    });
                    // 下段：鑑定士名
                    layers.Layer().AlignBottom().Column(column =>
                    {
                        column.Item().AlignCenter().Width(220).LineHorizontal(0.8f).LineColor(p.Gold);
                        // A blank practitioner name or contact drops its line entirely. The
                        // disclaimer is always printed.
                        if (!string.IsNullOrWhiteSpace(ctx.Profile.PractitionerName))
                        {
                            column.Item().PaddingTop(12).AlignCenter().Text($"鑑定士　{ctx.Profile.PractitionerName}").FontSize(12).SemiBold().FontColor(p.Navy);
                        }
                        if (!string.IsNullOrWhiteSpace(ctx.Profile.Contact))
                        {
                            column.Item().PaddingTop(4).AlignCenter().Text(ctx.Profile.Contact).FontSize(9.5f).FontColor(p.SubInk);
                        }
                        column.Item().PaddingTop(10).AlignCenter().Text(content.Disclaimer).FontSize(9).FontColor(p.SubInk);
                    });
                });
        });
    }

    /// <summary>「様」で終わっていなければ全角スペースを挟んで敬称を付ける。</summary>
    private static string FormatHonorificName(string customerName)
    {
        return customerName.TrimEnd().EndsWith('様') ? customerName : $"{customerName}　様";
    }

    /// <summary>
    /// 朱印風の焼き印をSVGの円と中央の漢字で描く。
    /// </summary>
    private static void ClassicSeal(IContainer container, PdfPalette p, string kanji)
    {
        // Inside a 100-unit viewBox, a filled Enji circle of radius 47 sits under a gold ring of
        // radius 40, and the drawing is scaled into a 64-point square. Palette strings are
        // inserted raw into the attributes, so they must be valid SVG colour values.
        var svg = $"<svg viewBox='0 0 100 100' xmlns='http://www.w3.org/2000/svg'><circle cx='50' cy='50' r='47' fill='{p.Enji}'/><circle cx='50' cy='50' r='40' fill='none' stroke='{p.Gold}' stroke-width='1.4'/></svg>";
        container.Width(64).Height(64).Layers(layers =>
        {
            layers.PrimaryLayer().Svg(svg);
            // The kanji is a separate layer centred over the SVG, drawn in the Washi colour so it
            // stands out against the filled circle.
            layers.Layer().AlignCenter().AlignMiddle().Text(kanji).FontSize(30).Bold().FontColor(p.Washi);
        });
    }

    /// <summary>指定グループの項目だけを表形式で出す（プレミアム時は奇数行を淡い色でゼブラ表示）。</summary>
    public static void AddGroupTablePage(
        IDocumentContainer container,
        PdfReportContext ctx,
        string title,
        string subtitle,
        IReadOnlyList<ReadingLineDto> lines,
        string[] groups)
    {
        // Keeps lines whose Group exactly equals one of the given groups. The lines stay in their
        // input order, not in the order of the groups array.
        var rows = lines.Where(l => groups.Contains(l.Group)).ToList();
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, title, subtitle);
                column.Item().PaddingTop(12).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(70);
                        columns.ConstantColumn(110);
                        columns.ConstantColumn(120);
                        columns.RelativeColumn();
                    });
                    // In QuestPDF, a table header repeats at the top of each page when the table
                    // spans more than one page.
                    table.Header(header =>
                    {
                        foreach (var h in new[] { "区分", "項目", "結果", "補足" })
                        {
                            header.Cell().Background(ctx.Palette.Navy).Padding(5).Text(h).FontSize(9.5f).SemiBold().FontColor(Colors.White);
                        }
                    });
                    // With no matching rows, a single placeholder row spans all four columns, and
                    // the loop below adds nothing.
                    if (rows.Count == 0)
                    {
                        table.Cell().ColumnSpan(4).BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(6).Text("該当データなし（鑑定実行後に出力されます）").FontSize(9.5f);
                    }
                    var stripeIndex = 0;
                    foreach (var row in rows)
                    {
                        // Striping applies only to premium pages. Rows 0 to 3 get white, Washi,
                        // white, Washi; without premium, every row is white.
                        var background = ctx.PremiumInnerPages && stripeIndex % 2 == 1 ? ctx.Palette.Washi : Colors.White;
                        table.Cell().Background(background).BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(5).Text(row.Group).FontSize(9.5f);
                        table.Cell().Background(background).BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(5).Text(row.Label).FontSize(9.5f).SemiBold();
                        table.Cell().Background(background).BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(5).Text(row.Value).FontSize(9.5f);
                        table.Cell().Background(background).BorderBottom(1).BorderColor(ctx.Palette.Line).Padding(5).Text(row.Note).FontSize(9f).FontColor(ctx.Palette.Navy);
                        stripeIndex++;
                    }
                });
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// 鑑定本文を【見出し】ごとの節に分け、本文のある節を1ページにまとめて出す。
    /// <paramref name="onlyHeadings"/>を指定すると、見出しがそのいずれかで始まるか含む節だけを出す。
    /// 出す節がなければページを追加しない。
    /// </summary>
    public static void AddReadingNarrativePages(
        IDocumentContainer container,
        PdfReportContext ctx,
        string readingText,
        string pageTitle,
        string subtitle,
        string[]? onlyHeadings = null)
    {
        // Sections with a blank body are dropped before any heading filter is applied.
        var ordered = SplitReadingTextOrdered(readingText)
            .Where(s => !string.IsNullOrWhiteSpace(s.Body))
            .ToList();
        if (onlyHeadings is { Length: > 0 })
        {
            // Matching is ordinal against the full heading, including any parenthetical note. For
            // example, the key "恋愛" keeps the heading "恋愛運（今年）".
            ordered = ordered.Where(s => onlyHeadings.Any(k => s.Heading.StartsWith(k, StringComparison.Ordinal) || s.Heading.Contains(k, StringComparison.Ordinal))).ToList();
        }
        // When nothing is left, no page is added at all, so callers can call this unconditionally.
        if (ordered.Count == 0)
        {
            return;
        }

        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, pageTitle, subtitle);
                // All sections share one page definition. Long text flows onto further physical
                // pages that keep the same frame, watermark and footer.
                foreach (var (heading, body) in ordered)
                {
                    column.Item().PaddingTop(15).Element(e => SectionHeading(e, ctx, heading));
                    column.Item().PaddingTop(6).Text(body).FontSize(11).LineHeight(1.78f).FontColor(ctx.Palette.Ink);
                }
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>
    /// Adds the 【】 brackets back, because both parsers strip them from headings. The rule below is
    /// gold on premium pages and the plain line colour otherwise.
    /// </summary>
    public static void SectionHeading(IContainer container, PdfReportContext ctx, string heading)
    {
        container.Column(col =>
        {
            col.Item().Row(row =>
            {
                row.ConstantItem(5).Background(ctx.Palette.Enji);
                row.ConstantItem(10);
                row.RelativeItem().PaddingTop(1).Text($"【{heading}】").FontSize(13.5f).Bold().FontColor(ctx.Palette.Enji);
            });
            col.Item().PaddingTop(5).LineHorizontal(0.8f)
                .LineColor(ctx.PremiumInnerPages ? ctx.Palette.Gold : ctx.Palette.Line);
        });
    }

    /// <summary>締めのページ。鑑定総括・鑑定士メモ欄・免責事項を1ページに収める（総括は指定見出しの節から抜く）。</summary>
    public static void AddClosingPage(
        IDocumentContainer container,
        PdfReportContext ctx,
        string readingText,
        string summaryHeading = "総合所見")
    {
        // Always adds a page, even when the reading text is empty; the summary box then shows a
        // placeholder.
        container.Page(page =>
        {
            ConfigurePage(page, ctx);
            page.Content().Column(column =>
            {
                AddHeading(column, ctx, "総合所見・ご利用にあたって");
                column.Item().PaddingTop(12).Background(ctx.Palette.Washi).Border(1).BorderColor(ctx.Palette.Line).Padding(14).Text(FirstParagraph(readingText, summaryHeading)).FontSize(10.5f).LineHeight(1.6f);
                column.Item().PaddingTop(16).Text("鑑定士メモ").FontSize(11).SemiBold().FontColor(ctx.Palette.Navy);
                // A fixed 120-point box with empty text reserves space for handwritten notes.
                column.Item().PaddingTop(4).Border(1).BorderColor(ctx.Palette.Line).Height(120).Padding(8).Text(string.Empty).FontSize(10);
                column.Item().PaddingTop(18).Text("免責事項").FontSize(11).SemiBold().FontColor(ctx.Palette.Enji);
                // The profile disclaimer is followed, on a new line, by a fixed notice against
                // copying.
                column.Item().PaddingTop(4).Text($"{ctx.Profile.Disclaimer}\n・本書の内容を許可なく複製・転載することはご遠慮ください。").FontSize(9.5f).LineHeight(1.6f);
            });
            AddFooter(page, ctx);
        });
    }

    /// <summary>本文中の指定見出し（既定は「総合所見」）の節を総括として抜く。見つからなければ全文、全文が空ならプレースホルダ。</summary>
    public static string FirstParagraph(string readingText, string summaryHeading = "総合所見")
    {
        // Uses the dictionary parser, so a heading such as 【総合所見（全体）】 matches the key 総合所見. A
        // missing or blank section falls back to the whole raw text, headings included.
        var map = SplitReadingText(readingText);
        return map.TryGetValue(summaryHeading, out var body) && !string.IsNullOrWhiteSpace(body)
            ? body
            : string.IsNullOrWhiteSpace(readingText) ? "（鑑定実行後に生成されます）" : readingText;
    }

    /// <summary>
    /// 本文を出現順に並べた【見出し】→本文の対を返す。
    /// <see cref="SplitReadingText"/> と違い、見出しの括弧書きは切り捨てず、順序を保つ。
    /// </summary>
    public static List<(string Heading, string Body)> SplitReadingTextOrdered(string readingText)
    {
        // Lines before the first heading are discarded. Duplicate headings produce separate
        // entries in order, and each body is joined with newlines and trimmed.
        var result = new List<(string Heading, string Body)>();
        if (string.IsNullOrWhiteSpace(readingText))
        {
            return result;
        }

        string? currentKey = null;
        var buffer = new List<string>();
        // Flush captures currentKey and buffer. It runs before each new heading and once after the
        // loop, so the last section is not lost.
        void Flush()
        {
            if (currentKey is not null)
            {
                result.Add((currentKey, string.Join("\n", buffer).Trim()));
            }
        }

        // Only CRLF is normalised, so a lone CR stays inside a line. For example,
        // "前文\n【A（補）】\nx\n【B】" yields ("A（補）", "x") and ("B", "").
        foreach (var raw in readingText.Replace("\r\n", "\n").Split('\n'))
        {
            // Only trailing whitespace is trimmed, so a heading line indented with spaces is
            // treated as body text.
            var line = raw.TrimEnd();
            if (line.StartsWith('【') && line.Contains('】'))
            {
                Flush();
                // The key is the text between the leading 【 and the first 】, and anything after 】
                // on that line is dropped. Because 【 is at index 0, the range is always valid;
                // "【】" gives an empty key.
                currentKey = line[1..line.IndexOf('】')];
                buffer.Clear();
            }
            else if (currentKey is not null)
            {
                buffer.Add(line);
            }
        }
        Flush();
        return result;
    }

    /// <summary>
    /// 【見出し】 で始まる塊ごとに本文を辞書化する。
    /// 見出しが「見出し（括弧書き）」の形の場合は括弧以降を切り捨て、見出しだけのキーにする。
    /// </summary>
    public static Dictionary<string, string> SplitReadingText(string readingText)
    {
        // Keys are compared ordinally. A later section whose trimmed key repeats an earlier one
        // overwrites it.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(readingText))
        {
            return result;
        }

        string? currentKey = null;
        var buffer = new List<string>();
        foreach (var raw in readingText.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.StartsWith('【') && line.Contains('】'))
            {
                if (currentKey is not null)
                {
                    result[currentKey] = string.Join("\n", buffer).Trim();
                }
                currentKey = line[1..line.IndexOf('】')];
                // 「見出し（補足）」の補足を落とす
                if (currentKey.Contains('（'))
                {
                    // Only the full-width parenthesis is cut, and a half-width "(" stays in the
                    // key. For example, "総合所見（全体）" becomes "総合所見".
                    currentKey = currentKey[..currentKey.IndexOf('（')];
                }
                buffer.Clear();
            }
            else if (currentKey is not null)
            {
                buffer.Add(line);
            }
        }
        if (currentKey is not null)
        {
            result[currentKey] = string.Join("\n", buffer).Trim();
        }
        return result;
    }

    /// <summary>
    /// Replaces every character that the current platform forbids in file names with an underscore,
    /// and that set differs between operating systems. Path separators are among the replaced
    /// characters, so the result cannot name a subdirectory.
    /// </summary>
    public static string MakeSafeFileName(string name)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(c, '_');
        }
        return name;
    }

    /// <summary>
    /// クラシック表紙に使う文言（タイトル行・焼き印の漢字・副題・注意書き）。
    /// </summary>
    public sealed record ClassicCoverContent(
        string TitleLabel,
        string TitleTagline,
        string SealKanji,
        string Subtitle,
        string Disclaimer);
}
