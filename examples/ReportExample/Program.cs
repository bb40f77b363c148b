// ライブラリの呼出し側の見本：利用者が渡すファイルから体験版の鑑定書を1冊書き出す。
// このライブラリはライセンスを持たないので、ここで作る鑑定書はすべて体験版（透かし・フッター接頭辞付き）。
using FortuneKit.Application.Operations;
using FortuneKit.Pdf;
using QuestPDF.Fluent;

const string Usage = "usage: ReportExample <reading.txt> <lines.tsv> <customer name> <consultation theme> [design theme id]";
if (args.Length < 4)
{
    Console.Error.WriteLine(Usage);
    return 1;
}

string readingText;
List<ReadingLineDto> lines;
// The catch covers only I/O and access failures from reading either file, so a missing or
// unreadable path prints the message and usage and exits with 1, while any other exception
// propagates.
try
{
    // In the line-file parse below, each line's fields get three empty strings appended, so
    // "命式\t日干" becomes ["命式","日干","","",""] and f[3] always exists; fields past the fourth are
    // ignored and blank lines are skipped.
    readingText = File.ReadAllText(args[0]);
    // 1行1件、区分<TAB>項目<TAB>結果<TAB>補足。欠けた欄は空にする。
    lines = [.. File.ReadAllLines(args[1])
        .Where(l => !string.IsNullOrWhiteSpace(l))
        .Select(l => l.Split('\t').Concat(["", "", ""]).ToArray())
        .Select(f => new ReadingLineDto(f[0], f[1], f[2], f[3]))];
}
catch (Exception e) when (e is IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine(e.Message);
    Console.Error.WriteLine(Usage);
    return 1;
}

var (customerName, consultationTheme) = (args[2], args[3]);
// Without a fifth argument the default theme's own id is passed, so both cases go through Resolve.
var theme = ReportDesignThemes.Resolve(args.Length > 4 ? args[4] : ReportDesignThemes.Default.Id);
var ctx = new PdfReportContext(
    theme,
    new PdfReportProfile(
        Brand: "星詠み鑑定所",
        PractitionerName: "月岡 静香",
        Contact: "info@hoshiyomi.example",
        Disclaimer: "・本鑑定は占術にもとづく助言であり、将来の結果を保証するものではありません。"),
    FontName: "IPAexMincho",
    IsTrial: true,
    TrialWatermarkText: "体験版",
    TrialFooterPrefix: "【体験版】");
var cover = new PdfReportComponents.ClassicCoverContent(
    TitleLabel: "総 合 鑑 定 書",
    TitleTagline: "― 生年月日と暦から読み解く、あなたの歩み ―",
    SealKanji: "鑑",
    Subtitle: "運命の羅針盤",
    Disclaimer: "本書はご依頼者さまお一人のために作成したものです。");

// The file name is built from the customer name and made safe before GetFullPath resolves it
// against the current directory; the same path is printed at the end.
var path = Path.GetFullPath(PdfReportComponents.MakeSafeFileName($"{customerName}_鑑定書.pdf"));
Document.Create(container =>
{
    // Pages appear in the order they are added here: cover, request summary, result table,
    // narrative pages, closing page.
    PdfReportComponents.AddClassicCoverPage(container, ctx, customerName, consultationTheme, "四柱推命・九星気学", cover);
    container.Page(page =>
    {
        PdfReportComponents.ConfigurePage(page, ctx);
        page.Content().Column(column =>
        {
            PdfReportComponents.AddHeading(column, ctx, "ご依頼内容", "この鑑定書は次のご依頼にもとづいて作成しました。");
            column.Item().PaddingTop(12).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    columns.ConstantColumn(130);
                    columns.RelativeColumn();
                });
                PdfReportComponents.AddKeyValueRow(table, ctx, "お名前", customerName);
                PdfReportComponents.AddKeyValueRow(table, ctx, "鑑定テーマ", consultationTheme);
                PdfReportComponents.AddKeyValueRow(table, ctx, "デザイン", theme.DisplayName);
            });
        });
        PdfReportComponents.AddFooter(page, ctx);
    });
    // Groups are passed in order of first appearance, so lines grouped A, B, A give [A, B].
    PdfReportComponents.AddGroupTablePage(container, ctx, "鑑定結果一覧", "命式・九星・運勢の要点", lines, [.. lines.Select(l => l.Group).Distinct()]);
    PdfReportComponents.AddReadingNarrativePages(container, ctx, readingText, "鑑定本文", "項目ごとの詳しい読み解き");
    PdfReportComponents.AddClosingPage(container, ctx, readingText);
}).GeneratePdf(path);

// On success the full output path goes to standard output and the exit code is 0.
Console.WriteLine(path);
return 0;
