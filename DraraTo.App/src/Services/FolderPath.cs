namespace DraraTo.App.Services;

/// <summary>Shortens paths for one-line status texts.</summary>
public static class FolderPath
{
    /// <summary>
    /// Returns <paramref name="path"/> unchanged when it has at most <paramref name="max"/>
    /// characters; otherwise cuts the middle out and puts an ellipsis there, because the drive
    /// and the file name at the two ends are what tell paths apart.
    /// </summary>
    public static string ShortFromMiddle(string path, int max)
    {
        if (path.Length <= max) return path;
        // One character goes to the ellipsis; the start gets the odd one of the rest.
        int keep = Math.Max(0, max - 1);
        int tail = keep / 2;
        int head = keep - tail;
        return path[..head] + "…" + path[^tail..];
    }
}
