/*
 * Measures how many bytes a carved document or database candidate occupies, starting from an
 * offset where a signature matched. Each public method reads header bytes through the CarveReader.
 * It returns a MeasureResult with a length, a confidence flag, an optional type label and an
 * optional note, or null in most methods when the header fails its checks. Lengths come from a
 * size field in the header, from scanning for an end marker (PDF %%EOF, RTF closing brace) or from
 * counting valid pages (Access). Where none of these applies, a fixed estimate is returned
 * unconfidently.
 */
namespace DraraTo.Core.Carving.Formats;

using System;
using System.Collections.Generic;
using System.Text;

internal static class DocumentFormats
{
    /// <summary>
    /// Upper bound on a PDF's length, also reused as WordPerfect's limit; every PDF %%EOF search is
    /// sized so the carve never reaches past start plus this value.
    /// </summary>
    private const long PdfCap = 512L * 1024 * 1024;

    public static MeasureResult? Pdf(CarveReader r, long start)
    {
        var head = r.Read(start, 2048);
        // At least 8 bytes are needed, with a version digit 1 or 2 at offset 5 followed by a dot,
        // as in "%PDF-1.7".
        if (head.Length < 8 || head[5] is < (byte)'1' or > (byte)'2' || head[6] != '.') return null;
        // Latin1 maps each byte to one char, so string indices equal byte offsets into head.
        var text = Encoding.Latin1.GetString(head);

        // A linearized file states its own length after "/L ", and that length is used when it
        // parses to a value from 33 to below PdfCap.
        int lin = text.IndexOf("/Linearized", StringComparison.Ordinal);
        if (lin >= 0)
        {
            int l = text.IndexOf("/L ", lin, StringComparison.Ordinal);
            if (l >= 0)
            {
                // e scans the digits after "/L ", so for "/L 48213 " total becomes 48213.
                int e = l + 3;
                while (e < text.Length && char.IsDigit(text[e])) e++;
                if (e > l + 3 && long.TryParse(text.AsSpan(l + 3, e - l - 3), out var total) && total > 32 && total < PdfCap)
                {
                    long linEnd = start + total;
                    // Appended incremental updates are followed: while the bytes after the current
                    // end look like PDF, the end moves past the next %%EOF, at most 256 times,
                    // with the search length shrinking so it stays within start plus PdfCap.
                    for (int i = 0; i < 256 && ContinuesAsPdf(r, linEnd); i++)
                    {
                        long next = r.IndexOf(linEnd, PdfCap - (linEnd - start), "%%EOF"u8);
                        if (next < 0) break;
                        linEnd = AfterEof(r, next);
                    }
                    return new MeasureResult(linEnd - start);
                }
            }
        }

        long eof = r.IndexOf(start, PdfCap, "%%EOF"u8);
        // Without any %%EOF, the whole cap is returned unconfidently with a note.
        if (eof < 0) return new MeasureResult(PdfCap, false, null, "%%EOF marker not found.");
        var end = AfterEof(r, eof);

        // Same incremental-update walk as in the linearized branch, starting after the first
        // %%EOF.
        for (int i = 0; i < 256 && ContinuesAsPdf(r, end); i++)
        {
            long next = r.IndexOf(end, PdfCap - (end - start), "%%EOF"u8);
            if (next < 0) break;
            end = AfterEof(r, next);
        }
        return new MeasureResult(end - start);
    }

    /// <summary>
    /// Returns the offset just past a %%EOF at eof, also taking one CRLF, LF or CR; for "%%EOF\r\n"
    /// at 100 it returns 107, and with any other following byte it returns 105.
    /// </summary>
    private static long AfterEof(CarveReader r, long eof)
    {
        long p = eof + 5;
        var nl = r.Read(p, 2);
        if (nl.Length > 1 && nl[0] == 0x0D && nl[1] == 0x0A) return p + 2;
        if (nl.Length >= 1 && (nl[0] == 0x0A || nl[0] == 0x0D)) return p + 1;
        return p;
    }

    /// <summary>
    /// Skips LF, CR and spaces within 48 bytes, then accepts xref, startxref or an object header
    /// such as "12 0 obj"; all-whitespace or empty input gives false.
    /// </summary>
    private static bool ContinuesAsPdf(CarveReader r, long offset)
    {
        var b = r.Read(offset, 48);
        int i = 0;
        while (i < b.Length && (b[i] == 0x0A || b[i] == 0x0D || b[i] == 0x20)) i++;
        if (i >= b.Length) return false;
        var s = Encoding.Latin1.GetString(b, i, b.Length - i);
        if (s.StartsWith("xref", StringComparison.Ordinal) || s.StartsWith("startxref", StringComparison.Ordinal)) return true;
        int j = 0; while (j < s.Length && char.IsDigit(s[j])) j++;
        // Digits must be followed by a space, at least one more digit and " obj"; for "12 0 obj" j
        // is 2 and k is 4.
        if (j == 0 || j >= s.Length || s[j] != ' ') return false;
        int k = j + 1; while (k < s.Length && char.IsDigit(s[k])) k++;
        return k > j + 1 && s.AsSpan(k).StartsWith(" obj");
    }

    /// <summary>
    /// Tracks brace depth over 256 KB chunks for up to 64 MB and ends just after the brace that
    /// brings depth back to zero; "{\rtf1 {x}}" measures 11 bytes.
    /// </summary>
    public static MeasureResult? Rtf(CarveReader r, long start)
    {
        long p = start;
        int depth = 0;
        while (p - start < 64L * 1024 * 1024)
        {
            var buf = r.Read(p, 256 * 1024);
            if (buf.Length == 0) break;
            int i;
            for (i = 0; i < buf.Length; i++)
            {
                byte b = buf[i];
                // A backslash skips the byte after it, so escaped braces do not change depth.
                if (b == '\\') { i++; continue; }
                if (b == '{') depth++;
                else if (b == '}' && --depth == 0) return new MeasureResult(p + i + 1 - start);
                // A NUL byte inside an open group is taken as the data ending, and the length
                // stops before it.
                if (b == 0 && depth > 0) return new MeasureResult(p + i - start, false, null, "Document ends abruptly.");
            }
            // A backslash that is a chunk's last byte leaves i one past the chunk, so the next
            // chunk starts after the byte it escapes.
            p += i;
        }
        // Reached when reads run out or 64 MB is scanned; the clamp matters because the last chunk
        // can carry p past 64 MB.
        return new MeasureResult(Math.Min(64L * 1024 * 1024, p - start), false, null, "Closing brace not found.");
    }

    public static MeasureResult? Sqlite(CarveReader r, long start)
    {
        var h = r.Read(start, 32);
        if (h.Length < 32) return null;
        // Page size is big-endian at offset 16, where 1 stands for 65536; it must be a power of
        // two of at least 512.
        int pageSize = (h[16] << 8) | h[17];
        if (pageSize == 1) pageSize = 65536;
        if (pageSize < 512 || (pageSize & (pageSize - 1)) != 0) return null;
        // The page count is big-endian at offset 28; zero gives an unconfident 256 MB estimate,
        // otherwise 10 pages of 4096 give 40960.
        uint pages = (uint)((h[28] << 24) | (h[29] << 16) | (h[30] << 8) | h[31]);
        if (pages == 0) return new MeasureResult(256L * 1024 * 1024, false, "sqlite", null);
        return new MeasureResult((long)pages * pageSize, true, "sqlite", null);
    }

    public static MeasureResult? Pst(CarveReader r, long start)
    {
        var h = r.Read(start, 256);
        if (h.Length < 256) return null;

        // The version at offset 10 selects the layout: 21, 23 or 36 use an 8-byte total at 184,
        // and 14 or 15 use a 4-byte total at 168.
        ushort version = BitConverter.ToUInt16(h, 10);
        bool unicode = version is 21 or 23 or 36;
        bool ansi = !unicode && version is 14 or 15;
        if (!unicode && !ansi) return null;

        long total = (long)(unicode ? BitConverter.ToUInt64(h, 184) : BitConverter.ToUInt32(h, 168));
        // An 8-byte value with its top bit set turns negative in the cast and fails the lower
        // bound.
        if (total < 2 * 256 || total > 64L * 1024 * 1024 * 1024) return null;

        // Bytes 8 and 9 label the subtype; an unknown pair falls back to "pst" with a note.
        string? type = h[8] == (byte)'S' && h[9] == (byte)'M' ? "pst"
                     : h[8] == (byte)'S' && h[9] == (byte)'O' ? "ost"
                     : h[8] == (byte)'A' && h[9] == (byte)'B' ? "pab"
                     : null;

        bool confident = true;
        // Only the 8-byte layout is cross-checked: three offsets must lie above fixed minimums and
        // below total, two of them 512-aligned; other headers stay confident.
        if (unicode)
        {
            long free = (long)BitConverter.ToUInt64(h, 192);
            long btree = (long)BitConverter.ToUInt64(h, 224);
            long wells = (long)BitConverter.ToUInt64(h, 240);
            confident = free >= 0x4400 && free < total
                     && btree >= 0x400 && btree < total
                     && wells >= 0x400 && wells < total
                     && btree % 512 == 0 && wells % 512 == 0;
        }

        var notes = new List<string>();
        if (type is null)
        {
            type = "pst";
            notes.Add("Outlook data store — subtype uncertain: the header does not say whether it is a PST or an OST.");
        }
        if (!confident) notes.Add("The header's references to its internal tables do not fit inside the file, so the length from the header is unverified.");
        // Notes are joined with a space, and null is passed when there are none.
        return new MeasureResult(total, confident, type, notes.Count == 0 ? null : string.Join(" ", notes));
    }

    public static MeasureResult? DjVu(CarveReader r, long start)
    {
        uint len = r.ReadUInt32BE(start + 8);
        var form = r.Read(start + 12, 4);
        // The big-endian length at offset 8 must be at least 8, and the form at offset 12 must
        // begin with DJV; a length of 1000 gives 1012.
        if (len < 8 || form.Length < 4 || form[0] != 'D' || form[1] != 'J' || form[2] != 'V') return null;
        return new MeasureResult(len + 12, true, "djvu");
    }

    public static MeasureResult? Chm(CarveReader r, long start)
    {
        uint headerLen = r.ReadUInt32LE(start + 8);
        uint version = r.ReadUInt32LE(start + 4);
        // The version at offset 4 must be 2 or 3 and the header length at offset 8 between 88 and
        // 512.
        if (version is not (2 or 3) || headerLen < 88 || headerLen > 512) return null;

        // This value locates a second header whose field at +8 holds the total; if either is out
        // of range, 64 MB is estimated.
        long secondHeader = (long)r.ReadUInt64LE(start + 56);
        if (secondHeader < 88 || secondHeader > 4096)
            return new MeasureResult(64L * 1024 * 1024, false, "chm");

        long total = (long)r.ReadUInt64LE(start + secondHeader + 8);
        if (total < 2 * 512 || total > 1024L * 1024 * 1024)
            return new MeasureResult(64L * 1024 * 1024, false, "chm");
        return new MeasureResult(total, true, "chm");
    }

    public static MeasureResult? Mobi(CarveReader r, long start)
    {
        int records = r.ReadUInt16BE(start + 76);
        if (records == 0) return null;
        long prev = 0;
        // The record offsets only accept or reject: the first 4096 or fewer must strictly increase
        // and stay within 1 GB, and the length is always estimated.
        for (int i = 0; i < Math.Min(records, 4096); i++)
        {
            long off = r.ReadUInt32BE(start + 78 + i * 8);
            if (off <= prev || off > 1024L * 1024 * 1024) return null;
            prev = off;
        }
        return new MeasureResult(256 * 1024 * 1024, false, "mobi", "Length is an estimate: the last record has no end marker.");
    }

    public static MeasureResult OneNote(CarveReader r, long start)
    {
        long len = (long)r.ReadUInt64LE(start + 196);
        // Never rejects: an out-of-range value, including one that turns negative in the cast,
        // falls back to 256 MB.
        if (len is >= 1024 and < 2L * 1024 * 1024 * 1024) return new MeasureResult(len, true, "one");
        return new MeasureResult(256 * 1024 * 1024, false, "one");
    }

    public static MeasureResult? WordPerfect(CarveReader r, long start)
    {
        var h = r.Read(start, 24);
        if (h.Length < 24 || h[8] != 0x01 || h[9] != 0x0A) return null;
        uint headerSize = BitConverter.ToUInt32(h, 4);
        if (headerSize < 16 || headerSize > 16 * 1024 * 1024) return null;
        long total = BitConverter.ToUInt32(h, 20);
        // The total at offset 20 is trusted only when byte 10 is at least 2 and the total exceeds
        // the header size and stays below PdfCap.
        if (h[10] >= 2 && total > headerSize && total < PdfCap)
            return new MeasureResult(total, true, "wpd");
        return new MeasureResult(64 * 1024 * 1024, false, "wpd");
    }

    public static MeasureResult? Write(CarveReader r, long start)
    {
        var h = r.Read(start, 98);
        if (h.Length < 98 || BitConverter.ToUInt16(h, 4) != 0xAB00) return null;
        int pages = BitConverter.ToUInt16(h, 96);
        if (pages < 2) return null;
        // Length is the 16-bit count at offset 96 times 128, so 40 gives 5120 bytes.
        return new MeasureResult(pages * 128L, true, "wri");
    }

    public static MeasureResult? Access(CarveReader r, long start)
    {
        var h = r.Read(start, 24);
        if (h.Length < 24) return null;
        string engine = Encoding.ASCII.GetString(h, 4, 15);
        string? type = engine.StartsWith("Standard Jet DB", StringComparison.Ordinal) ? "mdb"
                     : engine.StartsWith("Standard ACE DB", StringComparison.Ordinal) ? "accdb" : null;
        if (type is null) return null;
        // A zero value at offset 20 means 2048-byte pages, and anything else 4096.
        int pageSize = BitConverter.ToUInt32(h, 20) == 0 ? 2048 : 4096;

        var window = new ExtraFormats.Window(r);
        long lastPage = -1;
        int emptyAfter = 0;
        // Stops on a short read, an invalid page 0, more than 8 invalid pages after the last valid
        // one, or 2 GB; a page is valid when byte 0 is at most 0x0F and byte 1 is 0x01.
        for (long p = 0; p * pageSize < 2L * 1024 * 1024 * 1024; p++)
        {
            var pageHeader = window.At(start + p * pageSize, 4);
            if (pageHeader.Length < 4) break;
            if (pageHeader[0] <= 0x0F && pageHeader[1] == 0x01) { lastPage = p; emptyAfter = 0; continue; }

            if (p == 0) break;
            if (++emptyAfter > 8) break;
        }

        // Four valid pages are needed; valid pages 0 to 9 then 9 invalid ones at 2048 bytes give
        // 20480 and a "More than 8" note.
        if (lastPage < 3) return null;
        string freeNote = emptyAfter == 0 ? "" : " " + (emptyAfter > 8 ? "More than 8" : emptyAfter.ToString()) + " free page(s) followed the last valid page and were not included; they may have belonged to the original database, so this copy can be shorter than the original.";
        return new MeasureResult((lastPage + 1) * pageSize, false, type,
            "Carved candidate, not an exact recovery — completeness unverified: pages were checked one by one from their type markers (references and allocation maps are not followed, and fragmentation is not reconstructed), so later pages could be missing." + freeNote)
            { FinalLength = true };
    }

    public static MeasureResult? Dwg(CarveReader r, long start)
    {
        var h = r.Read(start, 6);
        // Only bytes 4 and 5 are checked as digits, and the length is always an unconfident 256 MB
        // estimate.
        if (h.Length < 6 || !char.IsDigit((char)h[4]) || !char.IsDigit((char)h[5])) return null;
        return new MeasureResult(256 * 1024 * 1024, false, "dwg", "Length is an estimate: the drawing has no end marker.");
    }
}
