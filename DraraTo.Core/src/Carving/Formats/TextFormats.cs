/*
 * Measures text-based files at a carve offset and names their type from their content. Run is the
 * shared core: it counts bytes until the data ends, a NUL or control byte appears, or a cap is
 * reached. Most measurers then pass that length through FromRun or add their own header checks on
 * Latin-1 text from Head. Block trims a run back to its last end marker. The byte-order-mark
 * measurers validate the text after the mark and classify it, reusing GuessXml and LooksDelimited.
 */
using System.Linq;
using System.Text;

namespace DraraTo.Core.Carving.Formats;

/// <summary>Plain-text formats.</summary>
internal static class TextFormats
{
    private const long MiB = 1024 * 1024;
    private const long Cap = 32 * MiB;                          // 32 MiB ceiling for a text file
    private const int MinimumLength = 24;                       // a few words

    /// <summary>Counts the leading run of bytes that are plausibly text.</summary>
    internal static (long Length, bool Ended) Run(CarveReader r, long start, long cap = Cap)
    {
        long length = 0;
        // Ended is true when the data runs out or a NUL is hit, and false when a control byte or
        // the cap stops the run. Tab through carriage return, ESC and every byte from 0x20 up
        // count as text, so UTF-8 and Latin-1 bytes pass.
        while (length < cap)
        {
            byte[] buf = r.Read(start + length, 256 * 1024);
            if (buf.Length == 0) return (length, true);
            for (int i = 0; i < buf.Length; i++)
            {
                byte b = buf[i];
                if (b == 0) return (length + i, true);          // a NUL ends line-oriented text
                if (b is < 0x09 or (> 0x0D and < 0x20) and not 0x1B)
                    return (length + i, false);                  // control byte: text stops here
            }
            length += buf.Length;
        }
        return (cap, false);
    }

    // ---- markup ------------------------------------------------------------------------------

    /// <summary>Window for the type test: enough to see a document element behind a comment block.</summary>
    private const int HeadWindow = 4096;

    /// <summary>A measurer for a plain text run of the given type.</summary>
    public static Func<CarveReader, long, MeasureResult?> Plain(string extension) =>
        (r, start) => FromRun(r, start, extension);

    private static MeasureResult? FromRun(CarveReader r, long start, string extension)
    {
        var (length, ended) = Run(r, start);
        // A run shorter than 24 bytes is rejected. A run stopped by binary data keeps its length
        // but carries a note.
        return length < MinimumLength ? null
            : new MeasureResult(length, ended, extension, ended ? null : "Text ends where binary data begins.");
    }

    private static string Head(CarveReader r, long start, int bytes = HeadWindow) =>
        Encoding.Latin1.GetString(r.Read(start, bytes));

    /// <summary>Classifies an XML document by its first 4 KiB rather than by name.</summary>
    public static MeasureResult? Xml(CarveReader r, long start) => FromRun(r, start, GuessXml(Head(r, start)));

    internal static string GuessXml(string head)
    {
        // Matches are case-insensitive anywhere in the window, and the first match wins, so a page
        // containing <svg is named svg even if it also has <html.
        bool Has(string s) => head.Contains(s, StringComparison.OrdinalIgnoreCase);
        if (Has("<svg")) return "svg";
        if (Has("<html") || Has("<!DOCTYPE html")) return "html";
        if (Has("<FictionBook")) return "fb2";
        if (Has("<office:document"))
            return Has("opendocument.spreadsheet") ? "fods" : Has("opendocument.presentation") ? "fodp"
                 : Has("opendocument.graphics") ? "fodg" : "fodt";
        if (Has("<plist")) return "plist";
        if (Has("<kml")) return "kml";
        if (Has("<gpx")) return "gpx";
        if (Has("<xsl:stylesheet")) return "xsl";
        if (Has("<xs:schema") || Has("<xsd:schema")) return "xsd";
        return "xml";
    }

    public static MeasureResult? Html(CarveReader r, long start)
    {
        var (length, ended) = Run(r, start);
        if (length < MinimumLength) return null;
        // The search stays inside the text run, and the offset it returns is absolute. Only
        // all-lower or all-upper tags match, so a mixed-case close tag leaves the run length as
        // the result.
        long end = r.IndexOf(start, length, "</html>"u8.ToArray());
        if (end < 0) end = r.IndexOf(start, length, "</HTML>"u8.ToArray());
        if (end < 0) return new MeasureResult(length, ended, "html", ended ? null : "Closing tag not found.");
        long close = end + 7;
        byte[] eol = r.Read(close, 2);
        // A CRLF or LF after the tag is included; unlike in PostScript, a bare CR is not.
        if (eol.Length > 1 && eol[0] == '\r' && eol[1] == '\n') close += 2;
        else if (eol.Length > 0 && eol[0] == '\n') close += 1;
        return new MeasureResult(close - start, true, "html");
    }

    public static MeasureResult? Svg(CarveReader r, long start) => FromRun(r, start, "svg");
    public static MeasureResult? Php(CarveReader r, long start) => FromRun(r, start, "php");

    public static MeasureResult? Json(CarveReader r, long start)
    {
        var (length, ended) = Run(r, start);
        if (length < 64) return null;
        // A JSON document should at least carry a key-value pair near its start.
        if (!Head(r, start, 256).Contains(':')) return null;
        return new MeasureResult(length, ended, "json", ended ? null : "Text ends where binary data begins.");
    }

    // ---- marker-framed documents --------------------------------------------------------------

    /// <summary>A run of text closed by its own end marker.</summary>
    public static Func<CarveReader, long, MeasureResult?> Block(string endMarker, string extension) =>
        (r, start) =>
        {
            var (length, ended) = Run(r, start, 8 * MiB);
            if (length < MinimumLength) return null;
            // Latin-1 maps each byte to one char, so a char index is a byte offset from start and
            // can be returned as the length. LastIndexOf takes the last marker in the run, so
            // earlier markers do not cut the block short.
            var text = Encoding.Latin1.GetString(r.Read(start, (int)length));
            int end = text.LastIndexOf(endMarker, StringComparison.OrdinalIgnoreCase);
            if (end < 0) return new MeasureResult(length, ended, extension, "End marker not found.");
            end += endMarker.Length;
            // Swallow the line breaks that follow the marker.
            while (end < text.Length && text[end] is '\n' or '\r') end++;
            return new MeasureResult(end, true, extension);
        };

    public static MeasureResult? Mime(CarveReader r, long start)
    {
        var (length, ended) = Run(r, start);
        if (length < 64) return null;
        string head = Head(r, start, 8192);
        // A MIME header block: a Content-Type line near the top is what identifies an
        // MHTML snapshot; ordinary mail is still a mail message.
        if (head.Split('\n').Take(12).Count(l => l.Contains(": ", StringComparison.Ordinal)) < 3) return null;
        // The text is named mht only with multipart/related, no Received: header and a
        // Content-Location header; otherwise it is eml.
        bool mht = head.Contains("multipart/related", StringComparison.OrdinalIgnoreCase)
                   && !head.Contains("Received:", StringComparison.OrdinalIgnoreCase)
                   && (head.Contains("Content-Location:", StringComparison.OrdinalIgnoreCase)
                       || head.Contains("Snapshot-Content-Location", StringComparison.OrdinalIgnoreCase));
        return new MeasureResult(length, ended, mht ? "mht" : "eml", ended ? null : "Text ends where binary data begins.");
    }

    public static MeasureResult? Mbox(CarveReader r, long start)
    {
        string head = Head(r, start, 2048);
        int eol = head.IndexOf('\n');
        // The first line needs at least 12 chars and at least four words, the third being a
        // weekday abbreviation matched case-sensitively.
        if (eol < 12) return null;
        var line = head[..eol].TrimEnd('\r').Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] days = { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
        if (line.Length < 4 || !days.Contains(line[2])) return null;
        // A message needs real header lines to count as one.
        string headers = head[eol..];
        // At least two of these header names must start a line after the first one; case is
        // ignored.
        int fields = new[] { "\nFrom:", "\nTo:", "\nSubject:", "\nDate:", "\nReceived:", "\nReturn-Path:", "\nMessage-ID:", "\nX-" }
                     .Count(h => headers.Contains(h, StringComparison.OrdinalIgnoreCase));
        if (fields < 2) return null;
        // A mailbox may run to 4 GiB, far past the 32 MiB cap on other text.
        var (length, ended) = Run(r, start, 4 * 1024 * MiB);
        return length < 64 ? null
            : new MeasureResult(length, ended, "mbox", ended ? null : "Mailbox ends where binary data begins.");
    }

    // ---- Unicode text --------------------------------------------------------------------------

    /// <summary>A UTF-8 byte-order mark is itself a complete type test for the text that follows.</summary>
    public static MeasureResult? Utf8Bom(CarveReader r, long start)
    {
        // Measures from after the 3-byte mark and adds it back in the result. Only the first 4 KiB
        // of the run is checked for UTF-8 validity.
        var (length, ended) = Run(r, start + 3, Cap);
        if (length < MinimumLength || !IsValidUtf8(r.Read(start + 3, (int)Math.Min(length, 4096)))) return null;
        string head = Head(r, start + 3, HeadWindow).TrimStart();
        string ext = head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ? GuessXml(head)
                   : head.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase)
                     || head.StartsWith("<html", StringComparison.OrdinalIgnoreCase) ? "html"
                   : head.StartsWith('{') || head.StartsWith('[') ? "json"
                   : LooksDelimited(head) ? "csv" : "txt";
        return new MeasureResult(length + 3, ended, ext, ended ? null : "Text ends where binary data begins.");
    }

    /// <summary>
    /// A UTF-16 byte-order mark is far weaker: 0xFFFE and 0xFEFF also open other data. The run
    /// is counted in two-byte characters and a share of blanks is demanded.
    /// </summary>
    public static MeasureResult? Utf16Bom(CarveReader r, long start)
    {
        // Code units are read in little-endian order. pos is measured from start, so the final
        // length includes the 2-byte mark.
        long pos = start + 2, chars = 0, blanks = 0;
        bool ended = false, stopped = false;
        while (!stopped && pos - start < Cap)
        {
            byte[] buf = r.Read(pos, 256 * 1024);
            if (buf.Length < 2) { ended = true; break; }
            // An odd last byte is left for the next read, which starts right after the aligned
            // bytes.
            int aligned = buf.Length & ~1;
            for (int i = 0; i < aligned; i += 2)
            {
                int c = buf[i] | (buf[i + 1] << 8);
                if (c == 0) { ended = true; stopped = true; pos += i; break; }   // a NUL ends line text
                // Control characters and the noncharacters U+FFFE and U+FFFF end the run.
                bool endsRun = c is < 9 or (> 13 and < 0x20) or 0xFFFE or 0xFFFF;
                if (endsRun) { stopped = true; pos += i; break; }
                chars++;
                if (c is 9 or 10 or 0x20 or 0x3000 or 0x3001 or 0x3002 or 0xFF0C) blanks++;
            }
            if (!stopped) pos += aligned;
        }
        // Needs at least 16 characters and at least one blank per 400 characters plus one.
        // Example: 1000 characters need 1 + 2 = 3 blanks, counting tab, line feed, space and the
        // listed CJK punctuation.
        if (chars < 16 || blanks < 1 + chars / 400) return null;
        byte[] sample = r.Read(start + 2, 512);
        var text = Encoding.Unicode.GetString(sample is { Length: > 1 } ? sample[..(sample.Length & ~1)] : Array.Empty<byte>());
        string ext = text.StartsWith("Windows Registry Editor", StringComparison.Ordinal) ? "reg"
                   : text.TrimStart().StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ? "xml"
                   : LooksDelimited(text) ? "csv" : "txt";
        return new MeasureResult(pos - start, ended, ext, ended ? null : "Text ends where binary data begins.");
    }

    private static bool IsValidUtf8(byte[] sample)
    {
        for (int i = 0; i < sample.Length;)
        {
            byte b = sample[i];
            // Lead bytes 0xC2–0xDF, 0xE0–0xEF and 0xF0–0xF4 take one, two and three continuation
            // bytes. 0x80–0xC1 and 0xF5 and above are invalid.
            int extra = b switch
            {
                < 0x80 => 0,
                >= 0xC2 and <= 0xDF => 1,
                >= 0xE0 and <= 0xEF => 2,
                >= 0xF0 and <= 0xF4 => 3,
                _ => -1,
            };
            if (extra < 0) return false;
            // A character cut off by the sample end is accepted. Example: 0xE2 as the next-to-last
            // byte passes without its continuations being checked.
            if (i + extra >= sample.Length) return true;          // sample ended mid-character
            for (int k = 1; k <= extra; k++)
                if ((sample[i + k] & 0xC0) != 0x80) return false;
            i += extra + 1;
        }
        return true;
    }

    private static bool LooksDelimited(string head)
    {
        // Takes up to four non-empty lines, and a separator matches when the first line has at
        // least two of it. The lines after the first must have the same count, leaving out the
        // last when there are three or four, since the window may cut it. Example: a,b,c then
        // 1,2,3 matches on commas.
        var lines = head.Split('\n', StringSplitOptions.RemoveEmptyEntries).Take(4).ToArray();
        if (lines.Length < 2) return false;
        foreach (char separator in new[] { ',', ';', '\t' })
        {
            int first = lines[0].Count(c => c == separator);
            if (first >= 2 && lines.Skip(1).Take(Math.Max(1, lines.Length - 2)).All(l => l.Count(c => c == separator) == first))
                return true;
        }
        return false;
    }
}
