using System;

namespace DraraTo.Core.Recovery;

/// <summary>Typing "pdf", ".dwg", "mp4" narrows the view to rows identified as that type
/// (a prefix of the label, or an exact or prefix match of any tag), or to the extensions
/// of the given category.</summary>
public static class FileTypeQuery
{
    /// <summary>
    /// Returns false for a null, blank or one-character term, so a lone "." or "p" never narrows
    /// the view.
    /// </summary>
    public static bool Identifies(string label, string tags, string text, FileCategory? category = null)
    {
        // Trims again after dropping dots, so " . pdf" becomes "pdf".
        var q = (text ?? "").Trim().TrimStart('.').Trim();
        if (q.Length < 2) return false;
        if ((label ?? "").StartsWith(q, StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var token in (tags ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (token.Equals(q, StringComparison.OrdinalIgnoreCase) || token.StartsWith(q, StringComparison.OrdinalIgnoreCase))
                return true;
        // The category check runs last and only when a category is given.
        return category is { } c && FileCategories.HasExtension(c, q);
    }
}
