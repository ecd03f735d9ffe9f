/*
 * Builds a ranked list of filter suggestions for a typed query. Known extensions, dot-prefixed and
 * sorted once, match by substring or by their category name; found names match by substring only.
 * Results are deduplicated case-insensitively and ordered by prefix match, then position in
 * Popular, then text.
 */
namespace DraraTo.Core.Recovery;

/// <summary>
/// Local, ranked suggestion source for the visible name filter. Known extensions match by text or by
/// their category name; names already found augment them.
/// </summary>
public static class NameFilterSuggestions
{
    private static readonly string[] Popular = [".jpg", ".png", ".pdf", ".docx", ".xlsx", ".mp4", ".zip", ".txt"];

    private static readonly string[] Extensions =
        [.. FileCategories.KnownExtensions.Select(e => "." + e).OrderBy(e => e, StringComparer.OrdinalIgnoreCase)];

    public static IReadOnlyList<string> Find(string? text, IEnumerable<string>? foundNames = null,
        int limit = 8, int candidateLimit = 4096)
    {
        if (limit <= 0) return [];
        limit = Math.Min(limit, 40);
        var query = (text ?? "").Trim();
        // An empty or blank query returns Popular in its fixed order, so a limit of 3 gives .jpg,
        // .png and .pdf.
        if (query.Length == 0) return [.. Popular.Take(limit)];

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matches = new List<(string Value, int Rank, int Popular)>();
        foreach (var extension in Extensions)
        {
            var category = FileCategories.DisplayName(FileCategories.Classify("f" + extension));
            // A category match needs two characters for a prefix test and four for a substring
            // test.
            bool categoryMatch = query.Length >= 2 && (category.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                || (query.Length >= 4 && category.Contains(query, StringComparison.OrdinalIgnoreCase)));
            Add(extension, extension: true, categoryMatch);
        }
        if (foundNames != null)
            foreach (var name in foundNames.Take(Math.Clamp(candidateLimit, 0, 4096)))
                Add(name, extension: false, category: false);

        return [.. matches.OrderBy(m => m.Rank).ThenBy(m => m.Popular)
            .ThenBy(m => m.Value, StringComparer.OrdinalIgnoreCase).Take(limit).Select(m => m.Value)];

        void Add(string value, bool extension, bool category)
        {
            // Marking a value seen before testing it means any found name equal to an extension is
            // skipped, even when that extension did not match.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || !seen.Add(value))
                return;
            var contains = value.Contains(query, StringComparison.OrdinalIgnoreCase);
            if (!contains && !category)
                return;
            var prefix = contains && (value.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                || (extension && value.AsSpan(1).StartsWith(query, StringComparison.OrdinalIgnoreCase)));
            // The lookup is case-sensitive, so a found ".JPG" gets the non-popular weight 99.
            var popular = Array.IndexOf(Popular, value);
            matches.Add((value, prefix ? 0 : 1, popular < 0 ? 99 : popular));
        }
    }
}
