/*
 * Flattens report HTML into fixed-width plain-text lines and hands reports to the device share
 * sheet. The save, share and print entries of ReportOutputService all take one path. It builds a
 * name with ReportHtmlText.SafeFileName, switches the extension to .html, wraps the body in a full
 * page, writes it to the app cache and opens a share request for that file. ReportOutputResult
 * carries the outcome back, and any exception is reduced to its message. ReportHtmlText.ToLines is
 * a separate text pass that turns tags into line breaks and padded columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

namespace IxveRo.Services.Reports
{
    /// <summary>
    /// The factories give three shapes. Ok sets Success, Cancelled sets only Canceled, and Fail
    /// leaves both false, so a failure is recognised by both flags being false.
    /// </summary>
    public sealed class ReportOutputResult
    {
        public bool Success { get; init; }
        public bool Canceled { get; init; }
        public bool OfferAcrobat { get; init; }
        public string Message { get; init; } = string.Empty;

        public static ReportOutputResult Ok(string message = "") => new() { Success = true, Message = message };
        public static ReportOutputResult Cancelled() => new() { Canceled = true };
        public static ReportOutputResult Fail(string message, bool offerAcrobat = false) => new() { Message = message, OfferAcrobat = offerAcrobat };
    }

    internal static class ReportHtmlText
    {
        /// <summary>
        /// Target width for Pad2; the fixed columns of Pad3 add up to 40 (14 + 14 + 12).
        /// </summary>
        private const int ReceiptWidth = 42;

        /// <summary>
        /// Order matters here. Flex rows are matched while their span tags still exist, and closing
        /// tags become newlines or tabs before the remaining tags are stripped. Entities are
        /// decoded only after stripping, so a decoded &amp;lt; cannot be taken for a tag.
        /// </summary>
        public static IReadOnlyList<string> ToLines(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
                return Array.Empty<string>();

            var text = html;
            text = FlexRow.Replace(text, MatchFlex);
            text = Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</(tr|p|div|h[1-6]|li|thead|tbody|tfoot)>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"</t[dh]>", "\t", RegexOptions.IgnoreCase);
            text = Tag.Replace(text, " ");
            text = WebUtility.HtmlDecode(text);
            // Non-breaking spaces become plain spaces so CollapseSpaces can merge them; a CRLF
            // pair leaves an empty piece that the blank-line rule below absorbs.
            text = text.Replace('\u00A0', ' ').Replace('\r', '\n');

            var lines = new List<string>();
            foreach (var raw in text.Split('\n'))
            {
                var line = CollapseSpaces(raw);
                // At most one blank line is kept in a row, and none at the start.
                if (line.Length == 0)
                {
                    if (lines.Count > 0 && lines[^1].Length > 0)
                        lines.Add(string.Empty);
                    continue;
                }

                // The test uses raw because CollapseSpaces has already turned the tabs in line
                // into spaces. One cell is kept as is, two go to Pad2, and three or more go to
                // Pad3, which uses only the first three.
                if (raw.Contains('\t'))
                {
                    var cells = raw.Split('\t', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    lines.Add(
                        cells.Length switch
                        {
                            1 => CollapseSpaces(cells[0]),
                            2 => Pad2(CollapseSpaces(cells[0]), CollapseSpaces(cells[1])),
                            _ => Pad3(CollapseSpaces(cells[0]), CollapseSpaces(cells[1]), CollapseSpaces(cells[2]))
                        });
                    continue;
                }

                foreach (var wrapped in Wrap(line, 46))
                    lines.Add(wrapped);
            }

            // Trailing blanks are dropped, so markup with no text yields an empty list.
            while (lines.Count > 0 && string.IsNullOrEmpty(lines[^1]))
                lines.RemoveAt(lines.Count - 1);

            return lines;
        }

        /// <summary>
        /// Characters the platform rejects in file names become '-' and whitespace runs become '_',
        /// e.g. "Daily Sales" gives Daily_Sales. A local yyyyMMdd_HHmm stamp follows, so the same
        /// title in the same minute gives the same name.
        /// </summary>
        public static string SafeFileName(string title)
        {
            var name = string.IsNullOrWhiteSpace(title) ? "Rapor" : title.Trim();
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '-');

            name = Regex.Replace(name, @"\s+", "_");
            return $"PelvaZa_{name}_{DateTime.Now:yyyyMMdd_HHmm}.pdf";
        }

        /// <summary>
        /// Per span, inner tags are stripped and entities decoded; a span that did not occur comes
        /// through as an empty group. The last non-empty span picks the layout: a third gives Pad3,
        /// a second gives Pad2, otherwise the first stands alone, and an all-empty row becomes a
        /// bare newline.
        /// </summary>
        private static string MatchFlex(Match m)
        {
            var left = CollapseSpaces(Tag.Replace(m.Groups[1].Value, " "));
            var middle = CollapseSpaces(Tag.Replace(m.Groups[2].Value, " "));
            var right = CollapseSpaces(Tag.Replace(m.Groups[3].Value, " "));

            left = WebUtility.HtmlDecode(left);
            middle = WebUtility.HtmlDecode(middle);
            right = WebUtility.HtmlDecode(right);

            if (string.IsNullOrWhiteSpace(left) && string.IsNullOrWhiteSpace(middle) && string.IsNullOrWhiteSpace(right))
                return "\n";

            if (!string.IsNullOrWhiteSpace(right))
                return Pad3(left, middle, right) + "\n";

            if (!string.IsNullOrWhiteSpace(middle))
                return Pad2(left, middle) + "\n";

            return left + "\n";
        }

        /// <summary>
        /// Pushes right to column 42: "Total" and "12.50" get a 32-space gap. Once both sides fill
        /// 41 or more characters, the gap stays at 1 and the line runs past 42.
        /// </summary>
        private static string Pad2(string left, string right)
        {
            left = left.Trim();
            right = right.Trim();
            var gap = Math.Max(1, ReceiptWidth - left.Length - right.Length);
            return left + new string(' ', gap) + right;
        }

        /// <summary>
        /// Each cell is cut by Trunc before padding, so the result is always exactly 40 characters.
        /// </summary>
        private static string Pad3(string a, string b, string c)
        {
            a = Trunc(a.Trim(), 14).PadRight(14);
            b = Trunc(b.Trim(), 14).PadLeft(14);
            c = Trunc(c.Trim(), 12).PadLeft(12);
            return a + b + c;
        }

        /// <summary>
        /// Breaks a full window at its last space only when that space lies past index 12;
        /// otherwise it cuts mid-word. Spaces at a cut are dropped from both pieces.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int width)
        {
            if (text.Length <= width)
            {
                yield return text;
                yield break;
            }

            var start = 0;
            while (start < text.Length)
            {
                var take = Math.Min(width, text.Length - start);
                if (take == width)
                {
                    var breakAt = text.AsSpan(start, take).LastIndexOf(' ');
                    if (breakAt > 12)
                        take = breakAt;
                }

                yield return text.Substring(start, take).TrimEnd();
                start += take;
                while (start < text.Length && text[start] == ' ')
                    start++;
            }
        }

        /// <summary>
        /// A 20-character value with max 14 keeps 13 characters plus '…', giving exactly 14.
        /// </summary>
        private static string Trunc(string value, int max)
        {
            if (value.Length <= max)
                return value;

            return value.Substring(0, Math.Max(1, max - 1)) + "…";
        }

        private static string CollapseSpaces(string? value)
            => Regex.Replace(value ?? string.Empty, "[ \\t]+", " ").Trim();

        /// <summary>
        /// Matches a div whose opening tag mentions justify-space-between and holds up to three
        /// spans separated only by whitespace. A div with other content between the spans falls
        /// through to the general rules.
        /// </summary>
        private static readonly Regex FlexRow = new(
            "<div[^>]*justify-space-between[^>]*>\\s*(?:<span[^>]*>(.*?)</span>\\s*)?(?:<span[^>]*>(.*?)</span>\\s*)?(?:<span[^>]*>(.*?)</span>\\s*)?</div>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

        private static readonly Regex Tag = new(@"<[^>]+>", RegexOptions.Compiled);
    }

    public sealed class ReportOutputService : IReportOutputService
    {
        /// <summary>
        /// Save, share and print all write the report as HTML and offer it through the share sheet.
        /// </summary>
        public Task<ReportOutputResult> SavePdfAsync(string title, string htmlContent)
            => SaveAndShareFallbackAsync(title, htmlContent);

        public Task<ReportOutputResult> SharePdfAsync(string title, string htmlContent)
            => SaveAndShareFallbackAsync(title, htmlContent);

        public Task<ReportOutputResult> PrintAsync(string title, string htmlContent)
            => SaveAndShareFallbackAsync(title, htmlContent);

        public Task OpenAcrobatStoreAsync()
            => Launcher.Default.OpenAsync(new Uri("https://play.google.com/store/apps/details?id=com.adobe.reader"));

        /// <summary>
        /// Any exception from the write or the share request becomes Fail with its message only;
        /// Canceled is never set here, and a file of the same name is overwritten.
        /// </summary>
        private static async Task<ReportOutputResult> SaveAndShareFallbackAsync(string title, string htmlContent)
        {
            try
            {
                // SafeFileName yields a .pdf name, and the extension is switched because the
                // content written is HTML.
                var fileName = Path.ChangeExtension(ReportHtmlText.SafeFileName(title), ".html");
                var path = Path.Combine(FileSystem.CacheDirectory, fileName);
                var html = WrapHtml(title, htmlContent);
                await File.WriteAllTextAsync(path, html);

                await Share.Default.RequestAsync(new ShareFileRequest
                {
                    Title = title,
                    File = new ShareFile(path, "text/html")
                });

                return ReportOutputResult.Ok();
            }
            catch (Exception ex)
            {
                return ReportOutputResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Only the title is encoded; the body is inserted as given. The monospace font keeps the
        /// padded columns aligned.
        /// </summary>
        private static string WrapHtml(string title, string body)
            => $"<!DOCTYPE html><html><head><meta charset='utf-8'><title>{WebUtility.HtmlEncode(title)}</title></head>"
             + $"<body style='background:#fff;color:#111;font-family:Courier New,monospace;padding:16px'>{body}</body></html>";
    }
}
