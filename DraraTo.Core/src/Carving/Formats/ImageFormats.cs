/*
 * Measures image files found at a carving offset. Each method reads the image's own headers or
 * chunk chain through the CarveReader and returns a MeasureResult holding a byte length and
 * whether that length is exact, or null when the bytes do not fit the format. JPEG, PNG and GIF
 * walk their segment or block chains to an end marker, and BMP takes its declared file size. TIFF
 * and PSD only check header fields and return a fixed span that is not confirmed. Every walk is
 * bounded by a loop guard and a size cap.
 */
namespace DraraTo.Core.Carving.Formats;

internal static class ImageFormats
{
    private const long MB = 1024 * 1024;
    private const long JpegCap = 96 * MB;
    private const long PngCap = 128 * MB;

    // ---------------- JPEG ----------------

    public static MeasureResult? Jpeg(CarveReader r, long start)
    {
        byte[] head = r.Read(start, 4);
        // Only the fourth byte, the first marker's code, is validated; the walk below begins after
        // the two leading bytes.
        if (head.Length < 4 || head[3] is < 0xC0 or > 0xFE) { return null; }

        long position = start + 2;
        for (int guard = 0; guard < 64; guard++)
        {
            byte[] marker = r.Read(position, 4);
            if (marker.Length < 4 || marker[0] != 0xFF) { return null; }
            byte code = marker[1];
            // A repeated 0xFF is padding, so advancing one byte lets the next read land on the
            // real code.
            if (code == 0xFF) { position += 1; continue; }                       // fill byte
            if (code == 0xD9) { return new MeasureResult(position + 2 - start, true); } // EOI with no scan
            // Restart markers and TEM carry no length field, so only their two marker bytes are
            // skipped.
            if (code is >= 0xD0 and <= 0xD7 or 0x01)
            {
                position += 2;                                                    // standalone marker
                continue;
            }
            // The big-endian length counts its own two bytes, so anything below 2 is impossible;
            // for example 0x0010 moves 18 bytes past the marker.
            int segment = (marker[2] << 8) | marker[3];
            if (segment < 2) { return null; }
            if (code == 0xDA)
            {
                // Start of scan: the entropy-coded data follows; rescan for EOI from there.
                position += 2 + segment;
                break;
            }
            position += 2 + segment;
            if (position - start > JpegCap) { return null; }
        }

        // Entropy-coded data stuffs a 0x00 after every literal 0xFF, so the first FF D9 is taken
        // as the end. The search is limited to what remains of the cap, and a miss returns the cap
        // as an inexact length.
        long end = r.IndexOf(position, JpegCap - (position - start), [0xFF, 0xD9]);
        return end < 0
            ? new MeasureResult(JpegCap, false, Notes: "End-of-image marker not found.")
            : new MeasureResult(end + 2 - start, true);
    }

    // ---------------- PNG ----------------

    public static MeasureResult? Png(CarveReader r, long start)
    {
        long position = start + 8;
        for (int guard = 0; guard < 100000; guard++)
        {
            byte[] header = r.Read(position, 8);
            if (header.Length < 8) { return null; }
            // The chunk span is 4 length bytes, 4 tag bytes, the data and a 4-byte CRC; for
            // example, an IHDR of length 13 advances 25 bytes.
            uint length = (uint)((header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3]);
            if (!IsAsciiTag(header.AsSpan(4, 4)))
            {
                // A non-letter tag after at least one good chunk means the chain broke, so the cap
                // is returned unconfirmed.
                return guard == 0 ? null : new MeasureResult(PngCap, false);
            }
            if (guard == 0 && (header[4] != 'I' || header[5] != 'H' || header[6] != 'D' || header[7] != 'R')) { return null; }
            position += 12u + length;
            if (position - start > PngCap) { return null; }
            // The IEND test runs after the advance, so the returned length includes its CRC.
            if (header[4] == 'I' && header[5] == 'E' && header[6] == 'N' && header[7] == 'D')
            {
                return new MeasureResult(position - start, true);
            }
        }
        return null;
    }

    // ---------------- GIF (87a / 89a) ----------------

    public static MeasureResult? Gif(CarveReader r, long start)
    {
        byte[] header = r.Read(start, 13);
        if (header.Length < 13 || header[4] is not (0x37 or 0x39) || header[5] != 0x61) { return null; }

        long position = start + 13;
        // Bit 0x80 flags a global colour table of 3·2^(n+1) bytes; for example, low bits 7 give
        // 768 bytes.
        if ((header[10] & 0x80) != 0) { position += 3L * (1 << ((header[10] & 0x07) + 1)); }

        for (int guard = 0; guard < 1000000; guard++)
        {
            byte[] introducer = r.Read(position, 10);
            if (introducer.Length < 1) { return null; }
            byte code = introducer[0];
            if (code == 0x21)           // extension
            {
                position += 2;          // label + extension function
                if ((position = SkipSubBlocks(r, position)) < 0) { return null; }
            }
            else if (code == 0x2C)      // image descriptor
            {
                if (introducer.Length < 10) { return null; }
                // The descriptor is 10 bytes including the 0x2C introducer, and its last byte
                // carries the local colour table flag and size.
                position += 10;
                if ((introducer[9] & 0x80) != 0) { position += 3L * (1 << ((introducer[9] & 0x07) + 1)); }
                position += 1;          // LZW minimum code size
                if ((position = SkipSubBlocks(r, position)) < 0) { return null; }
            }
            else if (code == 0x3B)      // trailer
            {
                return new MeasureResult(position + 1 - start, true);
            }
            else
            {
                // An unknown introducer after earlier blocks ends the walk with the bytes seen so
                // far, marked inexact.
                return guard == 0 ? null : new MeasureResult(position - start, false, Notes: "GIF trailer not found.");
            }
            if (position < 0 || position - start > 64 * MB) { return null; }
        }
        return null;
    }

    /// <summary>
    /// Each sub-block is a length byte followed by that many bytes, and a zero length terminates
    /// the run. The method returns the offset just past the terminator, or -1 if a read comes up
    /// short or the guard runs out.
    /// </summary>
    private static long SkipSubBlocks(CarveReader r, long pos)
    {
        for (int guard = 0; guard < 1000000; guard++)
        {
            byte[] length = r.Read(pos, 1);
            if (length.Length < 1) { return -1; }
            pos += 1 + length[0];
            if (length[0] == 0) { return pos; }
        }
        return -1;
    }

    // ---------------- BMP ----------------

    public static MeasureResult? Bmp(CarveReader r, long start)
    {
        byte[] head = r.Read(start, 30);
        if (head.Length < 30) { return null; }
        uint size = BitConverter.ToUInt32(head, 2);
        uint offset = BitConverter.ToUInt32(head, 10);
        uint infoSize = BitConverter.ToUInt32(head, 14);
        if (infoSize is not (12 or 40 or 52 or 56 or 108 or 124)) { return null; }  // documented DIB header sizes
        // The pixel offset must lie past the 14-byte file header plus the DIB header and inside
        // the declared size.
        if (size < 26 || size > 512 * MB || offset >= size || offset < 14 + infoSize) { return null; }
        return new MeasureResult(size, true);
    }

    // ---------------- TIFF ----------------

    public static MeasureResult? Tiff(CarveReader r, long start)
    {
        byte[] head = r.Read(start, 8);
        if (head.Length < 8) { return null; }
        // The declared first-IFD offset is the one bounded field; a TIFF has no single length field, so the
        // file is returned as an unconstrained span.
        uint ifd = head[0] == 'I' ? BitConverter.ToUInt32(head, 4) : (uint)((head[4] << 24) | (head[5] << 16) | (head[6] << 8) | head[7]);
        if (ifd < 8 || ifd > 64 * MB) { return null; }
        return new MeasureResult(256 * MB, false);
    }

    // ---------------- PSD / PSB ----------------

    public static MeasureResult? Psd(CarveReader r, long start)
    {
        byte[] head = r.Read(start, 26);
        if (head.Length < 26) { return null; }
        int version = (head[4] << 8) | head[5];
        if (version is not (1 or 2)) { return null; }
        int channels = (head[12] << 8) | head[13];
        if (channels is < 1 or > 56) { return null; }
        // Version 2 is PSB. No total length is read, so a fixed 1 GiB span is returned as inexact.
        return new MeasureResult(1024 * MB, false, version == 2 ? "psb" : "psd");
    }

    // ---------------- shared ----------------

    private static bool IsAsciiTag(ReadOnlySpan<byte> tag)
    {
        // Only A–Z and a–z pass, so a tag containing a digit or a symbol ends the PNG chain.
        foreach (byte b in tag) { if (!(b is (>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z'))) { return false; } }
        return true;
    }
}
