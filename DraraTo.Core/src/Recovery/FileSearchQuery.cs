/*
 * Turns search-box text into a list of terms and tests recovered files against all of them. Parse
 * splits the text on whitespace outside double quotes, strips an optional leading minus and a
 * known field prefix, and folds aliases. Size, date and regex values are compiled into predicates
 * at parse time; other fields keep their raw value and are interpreted in Matches. Matches walks
 * the terms in order and rejects a file at the first term whose result equals its Exclude flag.
 * Relative date periods are measured from one clock reading taken at parse time.
 */
using System.Text.RegularExpressions;

namespace DraraTo.Core.Recovery;

/// <summary>
/// A short filter syntax for the results search box. Tokens are joined with AND; the
/// recognised fields are ext:, name:, path:/in:, type:, size:, date:/modified:/dm:, status:,
/// regex:; a leading minus negates a token.
/// </summary>
public sealed class FileSearchQuery
{
    /// <summary>
    /// A number with an optional fraction and an optional unit letter; there is no sign, so a
    /// negative size never parses.
    /// </summary>
    private static readonly Regex SizeValue = new(
        @"^(\d+(?:\.\d+)?)\s*(b|kb|k|mb|m|gb|g|tb|t)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Year, then an optional month and day of one or two digits; whether month and day are valid
    /// is left to the DateTime constructor in Period.
    /// </summary>
    private static readonly Regex DayValue = new(
        @"^(\d{4})(?:-(\d{1,2})(?:-(\d{1,2}))?)?$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Number and unit are written together, as in last3days or last2weeks.
    /// </summary>
    private static readonly Regex LastN = new(
        @"^last(\d+)(day|days|week|weeks|month|months|year|years)$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Filled only by Parse; with no terms Matches accepts every file.
    /// </summary>
    private readonly List<Term> _terms = new();

    /// <summary>
    /// Test is set for size, dm and valid regex terms; when it is null, Matches dispatches on Field
    /// and Value.
    /// </summary>
    private readonly record struct Term(
        string Field,
        string Value,
        bool Exclude,
        Func<RecoveredFile, bool>? Test = null);

    /// <param name="clock">The source of "now"; tests set their own.</param>
    public static FileSearchQuery Parse(string? text, Func<DateTime>? clock = null)
    {
        var query = new FileSearchQuery();
        var token = new System.Text.StringBuilder();
        bool quoted = false;
        // Read once, so "today" and "last7days" stay fixed to the moment of parsing, however much
        // later Matches runs.
        var now = clock?.Invoke() ?? DateTime.Now;

        // Called at each unquoted whitespace character and once after the loop, so every token
        // becomes at most one term.
        void Commit()
        {
            string raw = token.ToString();
            token.Clear();
            // Runs of spaces produce empty tokens, which are skipped here.
            if (raw.Length == 0) return;

            string t = raw;
            // A lone "-" needs Length > 1 to negate, so it stays a literal. "-ext:tmp" gives
            // exclude true and t "ext:tmp".
            bool exclude = t.Length > 1 && t[0] == '-';
            if (exclude) t = t[1..];

            int colon = t.IndexOf(':');
            // colon > 0, so a token starting with ':' is free text; an unknown prefix such as
            // "foo:bar" is also kept whole, colon included.
            string field = colon > 0 ? t[..colon].ToLowerInvariant() : "";
            if (field is "ext" or "name" or "path" or "type" or "size" or "date" or "status"
                or "dm" or "in" or "modified" or "regex")
            {
                // Only the first colon splits, so "path:C:\x" keeps the value "C:\x".
                t = t[(colon + 1)..];
            }
            else field = "";

            // Aliases: in = path (as in Explorer), modified = date.
            if (field == "in") field = "path";
            if (field is "modified" or "date") field = "dm";
            // An empty value such as "ext:" or "-size:" adds no term.
            if (t.Length == 0) return;

            Func<RecoveredFile, bool>? test = null;
            if (field == "size")
            {
                var size = ParseSize(t);
                // A size value that cannot be parsed becomes a free-text term over the raw token,
                // less a negating minus, instead of being dropped.
                if (size == null) { field = ""; t = raw[(exclude ? 1 : 0)..]; }
                else test = f => size(f.SizeBytes);
            }
            else if (field == "dm")
            {
                // As with size, an unparsable date such as "dm:someday" becomes free text
                // "dm:someday" searched in name, extension and folder.
                var date = ParseDate(t, now);
                if (date == null) { field = ""; t = raw[(exclude ? 1 : 0)..]; }
                else test = f => date(f.LastModified);
            }
            else if (field == "regex")
            {
                // Wzorzec dopasowywany do nazwy z limitem czasu.
                // An invalid pattern falls back to a plain name match.
                try
                {
                    // Each match is limited to 200 ms; a timeout counts as no match.
                    var rx = new Regex(t,
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                        TimeSpan.FromMilliseconds(200));
                    test = f =>
                    {
                        try { return rx.IsMatch(f.Name); }
                        catch (RegexMatchTimeoutException) { return false; }
                    };
                }
                catch (ArgumentException)
                {
                    // The pattern text stays in t, so as a name term its '|', '*' and '?' are
                    // still interpreted by MatchAny.
                    field = "name";
                }
            }

            query._terms.Add(new Term(field, t, exclude, test));
        }

        string source = text ?? "";
        for (int i = 0; i < source.Length; i++)
        {
            char c = source[i];
            // Quotes only toggle grouping and are not kept: name:"my file" yields the token
            // name:my file. An unclosed quote runs to the end of the text.
            if (c == '"') quoted = !quoted;
            else if (char.IsWhiteSpace(c) && !quoted) Commit();
            else token.Append(c);
        }
        Commit();
        return query;
    }

    /// <summary>A file matches when it meets every token (and none of the negated
    /// ones).</summary>
    public bool Matches(RecoveredFile file)
    {
        foreach (var term in _terms)
        {
            bool match;
            if (term.Test != null)
            {
                match = term.Test(file);
            }
            else
            {
                // ext accepts a comma or pipe list with leading dots dropped, compared whole;
                // status and type compare enum names ignoring case; free text searches name,
                // extension and folder.
                match = term.Field switch
                {
                "ext" => term.Value.Split(new[] { ',', '|' }).Any(ext =>
                          file.Extension.Equals(ext.Trim().TrimStart('.'), StringComparison.OrdinalIgnoreCase)),
                "name" => MatchAny(file.Name, term.Value),
                "path" => MatchAny(file.FolderPath, term.Value),
                "status" => file.Confidence.ToString().Equals(term.Value, StringComparison.OrdinalIgnoreCase),
                "type" => file.Category.ToString().Equals(term.Value, StringComparison.OrdinalIgnoreCase),
                _ => MatchAny(file.Name, term.Value) || MatchAny(file.Extension, term.Value) || MatchAny(file.FolderPath, term.Value),
                };
            }
            // A plain term fails when it does not match; a negated term fails when it does.
            if (match == term.Exclude) return false;
        }
        return true;
    }

    /// <summary>
    /// Empty alternatives are dropped, so "a||b" equals "a|b", and a pattern of pipes only matches
    /// nothing.
    /// </summary>
    private static bool MatchAny(string value, string pattern)
    {
        // "jpg|png|pdf": matching one alternative is enough.
        if (!pattern.Contains('|'))
        {
            return Match(value, pattern);
        }

        return pattern.Split('|', StringSplitOptions.RemoveEmptyEntries)
                      .Any(p => Match(value, p));
    }

    private static bool Match(string value, string pattern)
    {
        // Without wildcards this is a substring test; with them the expression must cover the
        // whole value, so "*.jpg" must match the entire name while "jpg" may occur anywhere.
        if (pattern.IndexOfAny(new[] { '*', '?' }) < 0)
        {
            return value.Contains(pattern, StringComparison.OrdinalIgnoreCase);
        }

        return System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(
            pattern, value, ignoreCase: true);
    }

    /// <summary>
    /// Returns the byte count and the unit size; the unit lets a bare size cover a whole unit.
    /// </summary>
    private static (long Value, long Multiplier)? ParseSizeValue(string text)
    {
        var match = SizeValue.Match(text.Trim());
        if (!match.Success || !double.TryParse(match.Groups[1].Value,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double value))
        {
            return null;
        }

        // Units are binary: 1.5kb gives 1.5 × 1024 = 1536.
        long multiplier = match.Groups[2].Value.ToLowerInvariant() switch
        {
            "kb" or "k" => 1024L,
            "mb" or "m" => 1024L * 1024,
            "gb" or "g" => 1024L * 1024 * 1024,
            "tb" or "t" => 1024L * 1024 * 1024 * 1024,
            _ => 1L,
        };
        // The cast truncates, so 0.3k = 307.2 becomes 307.
        return ((long)(value * multiplier), multiplier);
    }

    internal static Func<long, bool>? ParseSize(string value)
    {
        // range > 0, so a leading ".." is no range. Both ends are inclusive plain values:
        // "10mb..20mb" is 10485760 to 20971520, and ">1..2" fails because ">1" is not a plain
        // value.
        int range = value.IndexOf("..", StringComparison.Ordinal);
        if (range > 0)
        {
            var from = ParseSizeValue(value[..range]);
            var to = ParseSizeValue(value[(range + 2)..]);
            return from == null || to == null
                ? null
                : (Func<long, bool>)(size => size >= from.Value.Value && size <= to.Value.Value);
        }

        // Two-character operators are tested first so ">=5" is not read as ">" with the value
        // "=5". A leading "=" acts like a bare size.
        string op = value.StartsWith(">=") ? ">=" : value.StartsWith("<=") ? "<="
                  : value.StartsWith('>') ? ">" : value.StartsWith('<') ? "<"
                  : value.StartsWith('=') ? "=" : "";
        var single = ParseSizeValue(value[op.Length..]);
        if (single == null) return null;
        long n = single.Value.Value, m = single.Value.Multiplier;

        // Bare 17mb gives n = 17825792 and m = 1048576, accepting [17825792, 18874368); size:100
        // has m = 1 and accepts exactly 100.
        return op switch
        {
            ">" => size => size > n,
            ">=" => size => size >= n,
            "<" => size => size < n,
            "<=" => size => size <= n,
            _ => size => size >= n && size < n + m, // a bare size:17mb covers the whole unit
        };
    }

    /// <summary>
    /// Each period is the half-open range [From, To) in local calendar days.
    /// </summary>
    private static (DateTime From, DateTime To)? Period(string v, DateTime now)
    {
        var today = now.Date;

        // Fixed names, "lastN<unit>", a full date ("dm:2024-03-15" = the whole day)
        // or just a year or month.
        switch (v.ToLowerInvariant())
        {
            case "today": return (today, today.AddDays(1));
            case "yesterday": return (today.AddDays(-1), today);
            case "thisweek":
            {
                // Weeks start on Monday: Sunday (0) steps back (0+6)%7 = 6 days, Wednesday (3)
                // steps back 2.
                var mon = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                return (mon, mon.AddDays(7));
            }
            case "lastweek":
            {
                var mon = today.AddDays(-(((int)today.DayOfWeek + 6) % 7) - 7);
                return (mon, mon.AddDays(7));
            }
            case "thismonth":
            {
                var f = new DateTime(today.Year, today.Month, 1);
                return (f, f.AddMonths(1));
            }
            case "lastmonth":
            {
                // AddMonths(-1) on the first of January yields December of the previous year.
                var f = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                return (f, f.AddMonths(1));
            }
            case "thisyear":
            {
                var f = new DateTime(today.Year, 1, 1);
                return (f, f.AddYears(1));
            }
            case "lastyear":
            {
                var f = new DateTime(today.Year - 1, 1, 1);
                return (f, f.AddYears(1));
            }
        }

        var ln = LastN.Match(v);
        // n must be 1 to 9999; "last0days" falls through to DayValue, fails there and returns
        // null.
        if (ln.Success && int.TryParse(ln.Groups[1].Value, out int n) && n > 0 && n < 10000)
        {
            // To is tomorrow, so today is included: at 2024-03-15 10:00, last7days is [2024-03-08,
            // 2024-03-16). For years, an n not below the current year uses DateTime.MinValue
            // instead of AddYears.
            DateTime from = ln.Groups[2].Value.ToLowerInvariant() switch
            {
                "day" or "days" => today.AddDays(-n),
                "week" or "weeks" => today.AddDays(-7 * n),
                "month" or "months" => today.AddMonths(-n),
                _ => n < today.Year ? today.AddYears(-n) : DateTime.MinValue,
            };
            return (from, today.AddDays(1));
        }

        var day = DayValue.Match(v);
        if (!day.Success) return null;
        // A sensible range of years.
        int year = int.Parse(day.Groups[1].Value);
        // Years outside 1980 to 2200 are rejected.
        if (year < 1980 || year > 2200) return null;
        // A month or day out of range, as in 2024-13 or 2023-02-30, throws in the DateTime
        // constructor and yields null.
        try
        {
            if (!day.Groups[2].Success)
            {
                var f = new DateTime(year, 1, 1);
                return (f, f.AddYears(1));
            }

            int month = int.Parse(day.Groups[2].Value);
            if (!day.Groups[3].Success)
            {
                var f = new DateTime(year, month, 1);
                return (f, f.AddMonths(1));
            }

            var d = new DateTime(year, month, int.Parse(day.Groups[3].Value));
            return (d, d.AddDays(1));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// A file whose LastModified is null fails every predicate returned here.
    /// </summary>
    internal static Func<DateTime?, bool>? ParseDate(string value, DateTime now)
    {
        // Runs from the start of the first period to the end of the last: "2024..2024-03" is
        // [2024-01-01, 2024-04-01).
        int range = value.IndexOf("..", StringComparison.Ordinal);
        if (range > 0)
        {
            // "dm:2024-01-01..2024-03-31".
            var first = Period(value[..range], now);
            var last = Period(value[(range + 2)..], now);
            return first == null || last == null
                ? null
                : (Func<DateTime?, bool>)(d => d != null && d >= first.Value.From && d < last.Value.To);
        }

        // There is no "=" operator for dates, so "dm:=2024" fails Period and becomes free text.
        string op = value.StartsWith(">=") ? ">=" : value.StartsWith("<=") ? "<="
                  : value.StartsWith('>') ? ">" : value.StartsWith('<') ? "<" : "";
        var target = Period(value[op.Length..], now);
        if (target == null) return null;
        // With dm:2024, ">" means from 2025-01-01 on and "<=" means before 2025-01-01.
        var (from, to) = target.Value;

        // A period is the range [from, to): dm:2024 runs from 1 January
        // to 1 January of the next year.
        return op switch
        {
            ">" => d => d != null && d >= to,
            ">=" => d => d != null && d >= from,
            "<" => d => d != null && d < from,
            "<=" => d => d != null && d < to,
            _ => d => d != null && d >= from && d < to,
        };
    }
}
