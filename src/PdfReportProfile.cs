namespace FortuneKit.Pdf;

/// <summary>
/// 鑑定書に載せる発行者の情報（屋号・鑑定士名・連絡先・免責文）。
/// 鑑定士名と連絡先は空なら表紙から行ごと省かれる。
/// </summary>
public sealed record PdfReportProfile(
    string Brand,
    string PractitionerName,
    string Contact,
    string Disclaimer);
