/*
 * Measures the length of desktop-publishing files found at a carve offset. Each public method
 * returns null when the header does not fit its format, and otherwise returns a MeasureResult with
 * a length, a flag saying whether that length is exact, an extension and an optional note.
 * InDesign picks one of two master pages and then walks the object records after the pages.
 * PostScript searches forward for %%EOF, skipping any that sit inside an embedded document.
 * ClarisWorks only checks version bytes and returns a fixed estimate.
 */
using System.Text;

namespace DraraTo.Core.Carving.Formats;

/// <summary>Desktop-publishing containers.</summary>
internal static class PublishingFormats
{
    private const long PageSize = 4096;
    private const long MiB = 1024 * 1024;
    private const long MaxLength = 1024 * MiB;

    private static readonly byte[] InDesignObjectHeader =
    {
        0xDE, 0x39, 0x39, 0x79, 0x51, 0x88, 0x4B, 0x6C,
        0x8E, 0x63, 0xEE, 0xF8, 0xAE, 0xE0, 0xDD, 0x38,
    };

    /// <summary>
    /// InDesign: the end is the page count of the newer master page times the 4096-byte
    /// page size, refined by walking the object markers that follow it.
    /// </summary>
    public static MeasureResult? InDesign(CarveReader r, long start)
    {
        var a0 = ReadMasterPage(r, start);
        var a1 = ReadMasterPage(r, start + PageSize);
        // Prefers the master page with the larger sequence number. A tie keeps the first page, and
        // if one page fails to parse the other is used alone.
        var best = a0 is null ? a1 : a1 is null ? a0 : a1.Value.SequenceNumber > a0.Value.SequenceNumber ? a1 : a0;
        if (best is null) return null;
        long end = best.Value.Pages * PageSize;
        // An end below two pages cannot hold both master pages, so that case, like one beyond 1
        // GiB, gives a 1 GiB estimate. Example: a page count of 3 gives 3 × 4096 = 12288 bytes.
        if (end < 2 * PageSize || end > MaxLength)
            return new MeasureResult(MaxLength, false, "indd",
                "Length is an estimate: the page count is unreadable.");
        // Each record is a 32-byte header matching InDesignObjectHeader, a body whose length is at
        // header offset 24 in the master page's byte order, and a 32-byte trailer. The walk stops
        // at the first mismatch, after 4096 records or at 1 GiB.
        for (int walked = 0; walked < 4096 && end < MaxLength; walked++)
        {
            byte[] head = r.Read(start + end, 32);
            if (head.Length < 32 || !head.AsSpan(0, 16).SequenceEqual(InDesignObjectHeader)) break;
            uint length = BitConverter.ToUInt32(head, 24);
            if (!best.Value.LittleEndian) length = Swap(length);
            if (length > MaxLength) break;
            end += 32 + length + 32;
        }
        return new MeasureResult(end, true, "indd");
    }

    private static (ulong SequenceNumber, uint Pages, bool LittleEndian)? ReadMasterPage(CarveReader r, long offset)
    {
        byte[] p = r.Read(offset, 0x11C);
        // Byte 0x18 selects the byte order: 1 is little-endian, 2 is big-endian, and any other
        // value rejects the page.
        if (p.Length < 0x11C || Encoding.ASCII.GetString(p, 0x10, 8) != "DOCUMENT") return null;
        bool le = p[0x18] == 1;
        if (!le && p[0x18] != 2) return null;
        ulong sequence = BitConverter.ToUInt64(p, 0x108);
        uint pages = BitConverter.ToUInt32(p, 0x118);
        if (!le)
        {
            // A big-endian 64-bit value is reordered by byte-swapping each 32-bit half and
            // exchanging the halves.
            sequence = ((ulong)Swap((uint)sequence) << 32) | Swap((uint)(sequence >> 32));
            pages = Swap(pages);
        }
        return (sequence, pages, le);
    }

    private static uint Swap(uint v) => (v >> 24) | ((v >> 8) & 0xFF00) | ((v << 8) & 0xFF0000) | (v << 24);

    /// <summary>
    /// Binary EPS: a 30-byte header with three (offset, length) tables that together account
    /// for the whole file.
    /// </summary>
    public static MeasureResult? EpsBinary(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 30);
        if (h.Length < 30) return null;
        long end = 0;
        bool meaningful = false;
        // The tables sit at header offsets 4, 12 and 20, each an offset then a length, and the end
        // is the furthest section end. Example: PostScript at 30 for 1000 bytes and TIFF at 1030
        // for 500 bytes give 1530.
        for (int i = 0; i < 3; i++)
        {
            long off = BitConverter.ToUInt32(h, 4 + i * 8), len = BitConverter.ToUInt32(h, 8 + i * 8);
            if (off == 0 || len == 0) continue;                  // "no metafile/tiff"
            if (off < 30 || off + len > MaxLength) return null;
            if (i == 0) meaningful = true;                       // the PostScript table
            end = Math.Max(end, off + len);
        }
        if (!meaningful) return null;                            // raster-only is not an EPS
        byte[] ps = r.Read(start + BitConverter.ToUInt32(h, 4), 4);
        if (ps.Length < 4 || ps[0] != '%' || ps[1] != '!') return null;
        return new MeasureResult(end, true, "eps");
    }

    public static MeasureResult? PostScript(CarveReader r, long start)
    {
        // EPSF on the first line gives eps; an Illustrator creator comment anywhere in the first 1
        // KiB gives ai; anything else gives ps. If the data opens with a line break, the whole 1
        // KiB counts as the first line.
        string head = Encoding.Latin1.GetString(r.Read(start, 1024));
        int firstEol = head.IndexOfAny(new[] { '\r', '\n' });
        string first = firstEol > 0 ? head[..firstEol] : head;
        string ext = first.Contains("EPSF", StringComparison.Ordinal) ? "eps"
                   : head.Contains("%%Creator: Adobe Illustrator", StringComparison.Ordinal) ? "ai"
                   : "ps";

        long searchFrom = start;
        // Up to 64 %%EOF hits are tried, and each search is limited so the span stays within 256
        // MiB of start. A hit more than 32 MiB out skips the nesting check, which bounds the text
        // that check decodes.
        for (int i = 0; i < 64; i++)
        {
            long hit = r.IndexOf(searchFrom, 256 * MiB - (searchFrom - start), "%%EOF"u8.ToArray());
            if (hit < 0) break;
            long end = hit + 5;
            // A %%EOF encountered inside a nested %%BeginDocument block is not the real end.
            if (end - start > 32 * MiB || !InsideEmbeddedDocument(r, start, end))
            {
                byte[] eol = r.Read(end, 2);
                if (eol.Length > 1 && eol[0] == '\r' && eol[1] == '\n') end += 2;
                else if (eol.Length > 0 && (eol[0] == '\n' || eol[0] == '\r')) end += 1;
                return new MeasureResult(end - start, true, ext);
            }
            searchFrom = end;
        }
        return new MeasureResult(64 * MiB, false, ext, "%%EOF not found.");
    }

    private static bool InsideEmbeddedDocument(CarveReader r, long start, long end)
    {
        // Decodes the whole span up to this %%EOF as Latin-1. More %%BeginDocument than
        // %%EndDocument markers means the %%EOF belongs to an embedded document.
        string text = Encoding.Latin1.GetString(r.Read(start, (int)(end - start)));
        int opens = Count(text, "%%BeginDocument"), closes = Count(text, "%%EndDocument");
        return opens > closes;
    }

    private static int Count(string text, string marker)
    {
        int count = 0;
        // Counts non-overlapping matches by resuming after each one.
        for (int i = text.IndexOf(marker, StringComparison.Ordinal); i >= 0; i = text.IndexOf(marker, i + marker.Length, StringComparison.Ordinal)) count++;
        return count;
    }

    /// <summary>
    /// ClarisWorks: a version byte (1-6); the document has no end marker to walk to.
    /// </summary>
    public static MeasureResult? ClarisWorks(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 0x10);
        // Byte 0 must be 1 to 6 and byte 8 at most 6. Passing only confirms the type, so the
        // length is a fixed 64 MiB estimate.
        if (h.Length < 0x10 || h[0] is < 1 or > 6 || h[8] > 6) return null;
        return new MeasureResult(64 * MiB, false, "cwk",
            "Length is an estimate: the document has no end marker.");
    }
}
