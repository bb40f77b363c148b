/*
 * Builds report pages through PdfReportComponents with QuestPDF, renders them to PDF bytes,
 * reopens them with PdfPig and checks the NFKC-normalised text of each page. Ctx, Open, Texts and
 * N form the shared path: Ctx supplies a context with trial mode on by default, Open generates and
 * parses, and Texts yields one normalised string per page. Other tests call the text parsers and
 * file helpers directly, or run the ReportExample entry point against files in a temporary
 * directory. Cover, Plain, Lines and Reading are inputs reused across several tests.
 */
using System.Text;
using FortuneKit.Application.Operations;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using UglyToad.PdfPig;
using Xunit;

namespace FortuneKit.Pdf.Tests;

/// <summary>各ジョブを呼出し側と同じ形で組み、書き出した PDF を読み戻して確かめる。</summary>
public sealed class ReportTests
{
    /// <summary>
    /// Every one of these five strings is expected on the rendered cover in
    /// CoverShowsItsTextsAndDropsBlankLines.
    /// </summary>
    private static readonly PdfReportComponents.ClassicCoverContent Cover = new("総合鑑定書", "暦の道しるべ", "寿", "運命の羅針盤", "ご本人様限り");

    /// <summary>
    /// The defaults give trial mode, a practitioner and a contact, so each test overrides only what
    /// it varies; 体験版 and 【体験版】 are the trial marks asserted in footers and narrative pages below.
    /// </summary>
    private static PdfReportContext Ctx(bool trial = true, string practitioner = "月岡静香", string contact = "info@x.example", ReportDesignTheme? theme = null) =>
        new(theme ?? ReportDesignThemes.Default, new PdfReportProfile("星詠み鑑定所", practitioner, contact, "占いは参考です"), "IPAexMincho", trial, "体験版", "【体験版】");

    /// <summary>
    /// A copy of the Default theme with only PremiumInnerPages turned off, used by the footer test.
    /// </summary>
    private static readonly ReportDesignTheme Plain = ReportDesignThemes.Default with { PremiumInnerPages = false };

    /// <summary>各シートの文字列（IPAex 明朝の互換漢字や全角空白を揃えるため NFKC にする）。</summary>
    private static List<string> Render(Action<IDocumentContainer> build)
    {
        // The PdfDocument is disposed when Render returns, so the texts are copied into a list
        // first.
        using var pdf = Open(build);
        return Texts(pdf);
    }

    /// <summary>
    /// Renders into memory and parses the bytes; the caller owns and must dispose the result.
    /// </summary>
    private static PdfDocument Open(Action<IDocumentContainer> build) => PdfDocument.Open(Document.Create(build).GeneratePdf());

    /// <summary>
    /// Index 0 is always the first sheet, so pages[1] is the page after the cover.
    /// </summary>
    private static List<string> Texts(PdfDocument pdf) => [.. pdf.GetPages().Select(p => N(p.Text))];

    private static string N(string text) => text.Normalize(NormalizationForm.FormKC);

    [Fact]
    public void ThemeResolvesCaseInsensitivelyFallsBackAndColoursThePage()
    {
        // Names match regardless of case, and an unknown name falls back to WashiClassic.
        Assert.Same(ReportDesignThemes.AiSilver, ReportDesignThemes.Resolve("AI-Silver"));
        Assert.Same(ReportDesignThemes.WashiClassic, ReportDesignThemes.Resolve("no-such-theme"));
        Assert.Same(ReportDesignThemes.Default, ReportDesignThemes.All[0]);

        var ctx = Ctx(theme: ReportDesignThemes.AiSilver);
        using var pdf = Open(c => c.Page(page =>
        {
            PdfReportComponents.ConfigurePage(page, ctx);
            page.Content().Column(col => PdfReportComponents.AddHeading(col, ctx, "見出し", "副題"));
        }));
        // PdfPig reports colour components from 0 to 1, so each is scaled by 255 and rounded
        // before comparing with (52, 80, 122).
        var (r, g, b) = pdf.GetPage(1).Letters.First(l => l.Value == "副").Color.ToRGBValues();
        Assert.Equal((0x34, 0x50, 0x7A), ((int)Math.Round(r * 255), (int)Math.Round(g * 255), (int)Math.Round(b * 255)));
    }

    /// <summary>
    /// Case one passes no art path and expects one image; case two has a name already ending in 様,
    /// a blank practitioner and contact, and a missing art file, and expects no image.
    /// </summary>
    [Theory]
    [InlineData("山田 花子", "月岡静香", "info@x.example", "山田 花子　様", null, 1)]
    [InlineData("佐藤様", "", "", "佐藤様", "/no/such/art.png", 0)]
    public void CoverShowsItsTextsAndDropsBlankLines(string customer, string practitioner, string contact, string shownName, string? art, int images)
    {
        var ctx = Ctx(practitioner: practitioner, contact: contact);
        using var pdf = Open(c => PdfReportComponents.AddClassicCoverPage(c, ctx, customer, "仕事運", "四柱推命", Cover, art));
        var page = Assert.Single(Texts(pdf));

        Assert.Equal(images, pdf.GetPage(1).GetImages().Count());
        foreach (var text in new[] { "寿", "総合鑑定書", "暦の道しるべ", "星詠み鑑定所", "運命の羅針盤", shownName, "鑑定テーマ　仕事運", "使用流派　四柱推命", $"作成日　{DateTime.Now:yyyy年 M月 d日}", "ご本人様限り", "体験版" })
        {
            Assert.Contains(N(text), page);
        }
        // Shows the honorific is not added a second time when the name already ends in 様.
        Assert.DoesNotContain("様 様", page);
        Assert.Equal(practitioner != "", page.Contains("鑑定士"));
        Assert.Equal(contact != "", page.Contains("info@x.example"));
    }

    /// <summary>
    /// The third case shows that a whitespace-only practitioner drops both the separator and the
    /// name.
    /// </summary>
    [Theory]
    [InlineData(true, "月岡静香", "【体験版】星詠み鑑定所　月岡静香")]
    [InlineData(false, "月岡静香", "星詠み鑑定所　月岡静香")]
    [InlineData(false, " ", "星詠み鑑定所")]
    public void InnerPageFooterCountsTheCoverAndMarksTrials(bool trial, string practitioner, string footer)
    {
        var ctx = Ctx(trial, practitioner, theme: Plain);
        var pages = Render(c =>
        {
            PdfReportComponents.AddClassicCoverPage(c, ctx, "山田", "仕事運", "四柱推命", Cover);
            c.Page(page =>
            {
                PdfReportComponents.ConfigurePage(page, ctx);
                page.Content().Column(col =>
                {
                    PdfReportComponents.AddHeading(col, ctx, "ご依頼内容");
                    col.Item().Table(t =>
                    {
                        t.ColumnsDefinition(d => { d.ConstantColumn(100); d.RelativeColumn(); });
                        PdfReportComponents.AddKeyValueRow(t, ctx, "お名前", "山田");
                    });
                });
                PdfReportComponents.AddFooter(page, ctx);
            });
        });

        Assert.Contains("ご依頼内容お名前山田", pages[1]);
        // The page count includes the cover, so the only inner page reads 2 / 2.
        Assert.Contains(N(footer) + "2 / 2", pages[1]);
        Assert.EndsWith(trial ? "2 / 2体験版" : "2 / 2", pages[1]);
    }

    private static readonly ReadingLineDto[] Lines =
    [
        new("命式", "日主", "甲木", "大樹"),
        new("九星", "本命星", "三碧", "発信"),
        new("運勢", "2027年", "吉", "挑戦"),
        new("命式", "月支", "寅", "行動")
    ];

    /// <summary>
    /// Rows follow the order of Lines, not of the groups: 運勢 is listed first, yet the 命式 row 日主
    /// comes before 2027年; an unmatched group leaves the placeholder 該当データなし.
    /// </summary>
    [Theory]
    [InlineData(new[] { "運勢", "命式" }, "日主甲木大樹|2027年吉挑戦|月支寅行動", "九星")]
    [InlineData(new[] { "なし" }, "該当データなし", "命式")]
    public void GroupTableKeepsTheGivenGroupsInInputOrder(string[] groups, string rows, string absent)
    {
        var page = Assert.Single(Render(c => PdfReportComponents.AddGroupTablePage(c, Ctx(), "結果一覧", "要点", Lines, groups)));

        // Starting at the header, each expected row must appear after the one before it.
        var at = page.IndexOf("区分項目結果補足");
        foreach (var row in rows.Split('|'))
        {
            Assert.True(page.IndexOf(N(row)) > at, row);
            at = page.IndexOf(N(row));
        }
        Assert.DoesNotContain(absent, page);
    }

    [Fact]
    public void LongGroupTableRepeatsItsHeaderOnEverySheet()
    {
        // Sixty rows are enough to force the table onto more than one sheet.
        var many = Enumerable.Range(0, 60).Select(i => new ReadingLineDto("命式", $"項目{i}", "値", "")).ToList();
        var pages = Render(c => PdfReportComponents.AddGroupTablePage(c, Ctx(), "結果一覧", "要点", many, ["命式"]));

        Assert.True(pages.Count > 1);
        Assert.All(pages, p => Assert.Contains("区分項目結果補足", p));
        Assert.Contains("項目59", pages[^1]);
    }

    /// <summary>
    /// Holds a prologue before the first heading, a section 【空】 whose body is only a space, a CRLF
    /// line ending and three sections with bodies.
    /// </summary>
    private const string Reading = "前文\n【性格（基本）】\n真っ直ぐ\n【空】\n \n【恋愛運（今年）】\n穏やか\r\n【総合所見（全体）】\nまとめ";

    [Theory]
    [InlineData(null, "【性格(基本)】真っ直ぐ【恋愛運(今年)】穏やか【総合所見(全体)】まとめ")]
    [InlineData(new[] { "恋愛", "総合所見" }, "【恋愛運(今年)】穏やか【総合所見(全体)】まとめ")]
    [InlineData(new[] { "今年" }, "【恋愛運(今年)】穏やか")]
    public void NarrativeKeepsSectionsWithABodyAndFilters(string[]? only, string sections)
    {
        var page = Assert.Single(Render(c => PdfReportComponents.AddReadingNarrativePages(c, Ctx(), Reading, "鑑定本文", "詳細", only)));

        // Title, subtitle, sections and the trial mark run on with nothing between them.
        Assert.Contains("鑑定本文詳細" + sections + "【体験版】", page);
        Assert.DoesNotContain("前文", page);
        Assert.DoesNotContain("【空】", page);
    }

    [Fact]
    public void NarrativeAddsNoPageWhenNothingIsLeftAndRunsOverSheets()
    {
        // The filter 仕事 matches no section, so only the closing page is produced.
        Assert.Single(Render(c =>
        {
            PdfReportComponents.AddClosingPage(c, Ctx(), Reading);
            PdfReportComponents.AddReadingNarrativePages(c, Ctx(), Reading, "鑑定本文", "詳細", ["仕事"]);
        }));

        var pages = Render(c => PdfReportComponents.AddReadingNarrativePages(c, Ctx(), "【長文】\n" + string.Concat(Enumerable.Repeat("長い本文です。", 600)) + "終わり", "鑑定本文", "詳細"));
        Assert.True(pages.Count > 1);
        // Every sheet ends with its own number over the total, followed by the trial mark.
        Assert.All(pages, (p, i) => Assert.EndsWith($"{i + 1} / {pages.Count}体験版", p));
        Assert.Contains("終わり", pages[^1]);
    }

    [Theory]
    [InlineData(Reading, "まとめ")]
    [InlineData("【総合所見】\n \n【他】\n本文", "【総合所見】\n \n【他】\n本文")]
    [InlineData("見出しなしの本文", "見出しなしの本文")]
    [InlineData(" ", "（鑑定実行後に生成されます）")]
    public void ClosingSummaryFallsBackToTheWholeTextThenThePlaceholder(string reading, string summary)
    {
        Assert.Equal(summary, PdfReportComponents.FirstParagraph(reading));
    }

    [Fact]
    public void ClosingPageShowsSummaryMemoAndDisclaimer()
    {
        var page = Assert.Single(Render(c => PdfReportComponents.AddClosingPage(c, Ctx(), Reading)));

        Assert.Contains(N("総合所見・ご利用にあたってまとめ鑑定士メモ免責事項占いは参考です・本書の内容を許可なく複製・転載することはご遠慮ください。"), page);
    }

    [Fact]
    public void ParsersSplitOnHeadingLines()
    {
        // Full-width parentheses are cut from the key but half-width ones are kept, and a repeated
        // key keeps the last body, so 運勢 maps to 新しい.
        var map = PdfReportComponents.SplitReadingText("【運勢（前半）】\n古い\n【運勢(後半)】\nx\n【運勢（全体）】\n新しい");
        Assert.Equal(new[] { "運勢", "運勢(後半)" }, map.Keys.Order());
        Assert.Equal("新しい", map["運勢"]);

        // The ordered form keeps full headings, duplicates and order, turns CRLF into LF and drops
        // the prologue; lines that are indented or do not start with 【 stay in the body, and B
        // gets an empty body.
        var ordered = PdfReportComponents.SplitReadingTextOrdered("前文\r\n【A（補）】\r\nx\r\n\r\ny 】\n 【字下げ】\n【B】\n【A（補）】\nz");
        Assert.Equal(new[] { ("A（補）", "x\n\ny 】\n 【字下げ】"), ("B", ""), ("A（補）", "z") }, ordered);
    }

    [Fact]
    public void FileNamesAreMadeSafeAndArtNamesResolved()
    {
        // Both the slash and the NUL character become underscores.
        Assert.Equal("山田_花子_鑑定書.pdf", PdfReportComponents.MakeSafeFileName("山田/花子\0鑑定書.pdf"));
        Assert.Null(PdfReportComponents.ResolveCoverArtPath(" "));
        Assert.All(ReportDesignThemes.All, t => Assert.True(File.Exists(PdfReportComponents.ResolveCoverArtPath(t.CoverArtFileName))));
        // A relative name resolves under resources/branding in the base directory.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "resources", "branding", "a.png"), PdfReportComponents.ResolveCoverArtPath("a.png"));
    }

    [Fact]
    public void ExampleWritesAWholeReportFromTheUsersFiles()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "r.txt"), Reading);
        // The second row has only three fields, with no note column.
        File.WriteAllText(Path.Combine(dir, "l.tsv"), "命式\t日主\t甲木\t大樹\n九星\t本命星\t三碧\n");
        var main = System.Reflection.Assembly.Load("ReportExample").EntryPoint!;
        // The entry point reads its inputs and writes its output relative to the current
        // directory.
        Directory.SetCurrentDirectory(dir);

        // A missing reading file makes the program return 1.
        Assert.Equal(1, main.Invoke(null, [new[] { "missing.txt", "l.tsv", "山田", "仕事" }]));
        // The output name comes from the customer name through the same underscore rule, as opened
        // below.
        Assert.Equal(0, main.Invoke(null, [new[] { "r.txt", "l.tsv", "山田/花子", "仕事運", "SUMI-MONO" }]));

        using var pdf = PdfDocument.Open(Path.Combine(dir, "山田_花子_鑑定書.pdf"));
        var pages = Texts(pdf);
        // Five pages: the cover, the request page, the line table, the narrative and the closing
        // page.
        Assert.Equal(5, pages.Count);
        Assert.Contains("山田/花子 様", pages[0]);
        Assert.Contains("仕事運", pages[1]);
        Assert.Contains("墨・モノトーン", pages[1]);
        Assert.Contains("日主甲木大樹", pages[2]);
        Assert.Contains("本命星三碧", pages[2]);
        Assert.Contains("【恋愛運(今年)】穏やか", pages[3]);
        Assert.Contains("まとめ", pages[4]);
    }
}
