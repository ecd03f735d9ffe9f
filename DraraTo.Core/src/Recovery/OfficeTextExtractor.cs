/*
 * Turns the XML parts of an Office Open XML or OpenDocument package into plain text or CSV, using
 * the file extension to pick which parts to read. Extract indexes the parts by name, then passes
 * the decoded XML to a routine for that format. Every routine scans the raw markup with regular
 * expressions rather than an XML parser, so it keeps whatever tokens match. The spreadsheet
 * routines fill a sorted row-to-column map that ToCsv renders. Each result comes paired with the
 * suffix to append to the output name.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using static DraraTo.Core.Recovery.DocumentSalvage;

namespace DraraTo.Core.Recovery;

internal static partial class OfficeTextExtractor {
    public static IEnumerable<(string Extension, string Text)> Extract(string extension, IReadOnlyList<Part> parts) {
        // When names repeat, the first part wins, and lookup ignores case, so "Word/Document.xml"
        // still matches.
        var byName = parts.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // A missing part reads as "", so the format routine returns empty output instead of
        // failing.
        string Text(string name) => byName.TryGetValue(name, out var part) ? Encoding.UTF8.GetString(part.Data) : "";

        // The extension is compared without a leading dot, and any extension not listed yields no
        // results.
        switch (extension.ToLowerInvariant()) {
            case "docx" or "docm" or "dotx" or "dotm":
                yield return (".txt", WordText(Text("word/document.xml")));
                break;
            case "pptx" or "pptm" or "potx" or "ppsx": {
                var text = new StringBuilder();
                // Slides are sorted by their numeric suffix, so slide10 comes after slide9 rather
                // than after slide1.
                foreach (var (number, part) in Numbered(byName.Values, "ppt/slides/slide")) {
                    text.Append("--- Slide ").Append(number).AppendLine(" ---")
                        .AppendLine(DrawingText(Encoding.UTF8.GetString(part.Data)));
                }
                yield return (".txt", text.ToString());
                break;
            }
            case "xlsx" or "xlsm" or "xltx" or "xltm": {
                // The shared strings are read once and used for every sheet, because cells of type
                // "s" refer to them by index.
                var shared = SharedStrings(Text("xl/sharedStrings.xml"));
                foreach (var (number, part) in Numbered(byName.Values, "xl/worksheets/sheet")) {
                    yield return ($".Sheet{number}.csv", SheetCsv(Encoding.UTF8.GetString(part.Data), shared));
                }
                break;
            }
            case "ods" or "ots": {
                var number = 0;
                // Each table:table element becomes its own CSV, numbered from 1 in document order.
                foreach (var csv in OdsTables(Text("content.xml"))) {
                    yield return ($".Sheet{++number}.csv", csv);
                }
                break;
            }
            case "odt" or "ott" or "odp" or "otp":
                yield return (".txt", OdfText(Text("content.xml")));
                break;
        }
    }

    /// <summary>
    /// The anchors admit only names such as "ppt/slides/slide3.xml", so relationship files and
    /// other subfolders are left out, and sorting uses the parsed integer.
    /// </summary>
    private static IEnumerable<(int Number, Part Part)> Numbered(IEnumerable<Part> parts, string prefix) =>
        parts.Select(p => (Match: Regex.Match(p.Name, "^" + Regex.Escape(prefix) + "(\\d+)\\.xml$", RegexOptions.IgnoreCase), p))
            .Where(x => x.Match.Success)
            .Select(x => (int.Parse(x.Match.Groups[1].Value), x.p))
            .OrderBy(x => x.Item1);

    /// <summary>
    /// Appends text runs in order, turns paragraph ends and breaks into newlines and tab elements
    /// into tab characters, and ignores all other markup; HtmlDecode turns entities such as
    /// &amp;amp; back into characters.
    /// </summary>
    public static string WordText(string xml) {
        var text = new StringBuilder();
        foreach (Match match in WordToken().Matches(xml)) {
            if (match.Groups["text"].Success) {
                text.Append(System.Net.WebUtility.HtmlDecode(match.Groups["text"].Value));
            } else if (match.Value.StartsWith("</w:p", StringComparison.Ordinal) || match.Value.StartsWith("<w:br", StringComparison.Ordinal)) {
                text.AppendLine();
            } else if (match.Value.StartsWith("<w:tab", StringComparison.Ordinal)) {
                text.Append('\t');
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Each &lt;/a:p&gt; adds a newline and trailing ones are trimmed, so Extract's slide
    /// separators stay tight.
    /// </summary>
    private static string DrawingText(string xml) {
        var text = new StringBuilder();
        foreach (Match match in DrawingToken().Matches(xml)) {
            if (match.Groups["text"].Success) {
                text.Append(System.Net.WebUtility.HtmlDecode(match.Groups["text"].Value));
            } else {
                text.AppendLine();
            }
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// Joins every &lt;t&gt; run inside one &lt;si&gt;, so rich text split across runs becomes one
    /// string, and list position equals the shared-string index.
    /// </summary>
    private static List<string> SharedStrings(string xml) {
        var strings = new List<string>();
        foreach (Match item in SharedItem().Matches(xml)) {
            strings.Add(string.Concat(TextRun().Matches(item.Groups[1].Value)
                .Select(t => System.Net.WebUtility.HtmlDecode(t.Groups[1].Value))));
        }
        return strings;
    }

    public static string SheetCsv(string xml, IReadOnlyList<string> shared) {
        var rows = new SortedDictionary<int, SortedDictionary<int, string>>();
        foreach (Match cellMatch in Cell().Matches(xml)) {
            // Cells without an r attribute have no position and are skipped.
            Match reference = CellRef().Match(cellMatch.Groups["attrs"].Value);
            if (!reference.Success) {
                continue;
            }
            var column = 0;
            // Letters count in base 26 with A=1, so "AB" gives 1*26+2 = 28.
            foreach (var ch in reference.Groups[1].Value.ToUpperInvariant()) {
                column = column * 26 + (ch - 'A' + 1);
            }
            var row = int.Parse(reference.Groups[2].Value);
            var type = CellType().Match(cellMatch.Groups["attrs"].Value);
            // A cell with no t attribute is numeric, and its raw value is kept.
            var kind = type.Success ? type.Groups[1].Value : "n";
            var body = cellMatch.Groups["body"].Value;
            var valueMatch = ValueTag().Match(body);
            var raw = valueMatch.Success ? System.Net.WebUtility.HtmlDecode(valueMatch.Groups[1].Value) : "";
            // A shared index that is not numeric or is out of range falls back to the raw text,
            // inline strings read the <t> runs in the body instead of <v>, and a boolean prints
            // TRUE only for "1".
            string value = kind switch {
                "s" => int.TryParse(raw, out var index) && index >= 0 && index < shared.Count ? shared[index] : raw,
                "inlineStr" => string.Concat(TextRun().Matches(body).Select(x => System.Net.WebUtility.HtmlDecode(x.Groups[1].Value))),
                "b" => raw == "1" ? "TRUE" : "FALSE",
                _ => raw,
            };
            // Empty cells are not stored, so they never widen a row or create one.
            if (value.Length > 0) {
                if (!rows.TryGetValue(row, out var cells)) {
                    rows[row] = cells = new SortedDictionary<int, string>();
                }
                cells[column] = value;
            }
        }
        return ToCsv(rows);
    }

    /// <summary>
    /// ODS cells carry no reference, so rows and columns are counted by position from 1.
    /// </summary>
    private static IEnumerable<string> OdsTables(string xml) {
        foreach (Match table in OdsTable().Matches(xml)) {
            var rows = new SortedDictionary<int, SortedDictionary<int, string>>();
            var row = 0;
            foreach (Match rowMatch in OdsRow().Matches(table.Groups[1].Value)) {
                row++;
                var column = 0;
                foreach (Match cell in OdsCell().Matches(rowMatch.Groups[1].Value)) {
                    var repeat = Repeated().Match(cell.Groups["attrs"].Value);
                    var repeated = repeat.Success ? int.Parse(repeat.Groups[1].Value) : 1;
                    // Paragraph ends inside a cell become newlines and other tags are stripped
                    // before entities are decoded.
                    var value = System.Net.WebUtility.HtmlDecode(Tags().Replace(cell.Groups["body"].Value.Replace("</text:p>", "\n"), "")).TrimEnd('\n');
                    if (value.Length > 0) {
                        if (!rows.TryGetValue(row, out var cells)) {
                            rows[row] = cells = new SortedDictionary<int, string>();
                        }
                        // Copies are capped at 256 while the column advance is capped at 16384;
                        // for example, "x" repeated 3 times from column 0 fills columns 1 to 3 and
                        // leaves column at 3.
                        for (var i = 0; i < Math.Min(repeated, 256); i++) {
                            cells[column + i + 1] = value;
                        }
                    }
                    column += Math.Min(repeated, 16384);
                }
                // A row the writer compressed with number-rows-repeated stands for that many
                // identical rows, so its cells are copied into each and later rows keep their place.
                var rowRepeat = RowsRepeated().Match(rowMatch.Groups["attrs"].Value);
                // Example: if the current row is 5 and it is repeated 3 times, its cells go to
                // rows 6 and 7, row ends at 7 and the next row is 8; the same cell map object
                // serves each copy.
                for (var i = rowRepeat.Success ? int.Parse(rowRepeat.Groups[1].Value) : 1; i > 1; i--) {
                    if (rows.TryGetValue(row, out var same)) {
                        rows[row + 1] = same;
                    }
                    row++;
                }
            }
            yield return ToCsv(rows);
        }
    }

    /// <summary>
    /// Takes everything from the start of office:text to the end of the document when that tag
    /// exists, and otherwise the whole content; paragraphs, headings and line breaks become
    /// newlines.
    /// </summary>
    private static string OdfText(string xml) {
        Match body = OdfBody().Match(xml);
        var source = body.Success ? body.Groups[1].Value : xml;
        source = OdfBreak().Replace(source, "\n").Replace("<text:tab/>", "\t");
        return System.Net.WebUtility.HtmlDecode(Tags().Replace(source, "")).Trim();
    }

    /// <summary>
    /// Gaps before a row become empty lines, at most 999 per gap; rows 1 and 4 give two blank lines
    /// between them. Each row is as wide as its own largest column, and a missing column leaves an
    /// empty field.
    /// </summary>
    private static string ToCsv(SortedDictionary<int, SortedDictionary<int, string>> rows) {
        var csv = new StringBuilder();
        var emitted = 0;
        foreach (var (row, cells) in rows) {
            for (var blank = emitted + 1; blank < row && blank - emitted < 1000; blank++) {
                csv.AppendLine();
            }
            emitted = row;
            var width = cells.Keys.Max();
            for (var column = 1; column <= width; column++) {
                if (column > 1) {
                    csv.Append(',');
                }
                if (cells.TryGetValue(column, out var value)) {
                    csv.Append(Quote(value));
                }
            }
            csv.AppendLine();
        }
        return csv.ToString();
    }

    /// <summary>
    /// A value that contains a comma, a quote or a line break is wrapped in quotes with its inner
    /// quotes doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string value) => value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0
        ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;

    /// <summary>
    /// w:t may carry attributes such as xml:space, while w:br and w:tab match only in their
    /// self-closing form.
    /// </summary>
    [GeneratedRegex("<w:t(?:\\s[^>]*)?>(?<text>[^<]*)</w:t>|</w:p>|<w:br\\b[^>]*/>|<w:tab\\s*/>")]
    private static partial Regex WordToken();
    [GeneratedRegex("<a:t>(?<text>[^<]*)</a:t>|</a:p>")]
    private static partial Regex DrawingToken();
    [GeneratedRegex("<si>(.*?)</si>", RegexOptions.Singleline)] private static partial Regex SharedItem();
    [GeneratedRegex("<t(?:\\s[^>]*)?>([^<]*)</t>")] private static partial Regex TextRun();
    /// <summary>
    /// attrs must begin with whitespace, so elements such as &lt;col&gt; or &lt;cols&gt; do not
    /// match, and a self-closing cell has no body.
    /// </summary>
    [GeneratedRegex("<c(?<attrs>\\s[^>]*?)(?:/>|>(?<body>.*?)</c>)", RegexOptions.Singleline)] private static partial Regex Cell();
    /// <summary>
    /// Accepts up to three column letters and seven row digits.
    /// </summary>
    [GeneratedRegex("\\br=\"([A-Za-z]{1,3})(\\d{1,7})\"")] private static partial Regex CellRef();
    [GeneratedRegex("\\bt=\"(\\w+)\"")] private static partial Regex CellType();
    [GeneratedRegex("<v>([^<]*)</v>")] private static partial Regex ValueTag();
    /// <summary>
    /// The closing tag is optional, so a table cut off at the end of the text is still read.
    /// </summary>
    [GeneratedRegex("<table:table\\b[^>]*>(.*?)(?:</table:table>|$)", RegexOptions.Singleline)] private static partial Regex OdsTable();
    [GeneratedRegex("<table:table-row\\b(?<attrs>[^>]*)>(.*?)</table:table-row>", RegexOptions.Singleline)] private static partial Regex OdsRow();
    /// <summary>
    /// Covered cells are merged-area placeholders, and they still use up column positions.
    /// </summary>
    [GeneratedRegex("<table:(?:covered-)?table-cell(?<attrs>[^>]*?)(?:/>|>(?<body>.*?)</table:(?:covered-)?table-cell>)", RegexOptions.Singleline)]
    private static partial Regex OdsCell();
    [GeneratedRegex("number-columns-repeated=\"(\\d+)\"")] private static partial Regex Repeated();
    [GeneratedRegex("number-rows-repeated=\"(\\d+)\"")] private static partial Regex RowsRepeated();
    [GeneratedRegex("<office:text\\b[^>]*>(.*)", RegexOptions.Singleline)] private static partial Regex OdfBody();
    [GeneratedRegex("</text:p>|</text:h>|<text:line-break/>")] private static partial Regex OdfBreak();
    [GeneratedRegex("<[^>]*>")] private static partial Regex Tags();
}
