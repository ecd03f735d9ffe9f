using System.Text;

namespace DraraTo.Core.Carving.Formats;

/// <summary>
/// Media containers: audio, video and RIFF-based formats.
/// </summary>
internal static class MediaFormats
{
    private const long VideoCap = 16L << 30;

    /// <summary>
    /// RIFF chunk: total = declared size + 8. An AVI declaring 1 GiB or
    /// more is not taken as exact and is capped instead.
    /// </summary>
    public static MeasureResult? Riff(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 12);
        if (h.Length < 12) return null;
        string formType = Encoding.ASCII.GetString(h, 8, 4);
        string? ext = formType switch
        {
            "AVI " => "avi",
            "WAVE" => "wav",
            "WEBP" => "webp",
            "RMID" => "mid",
            "ACON" => "ani",
            _ => null,
        };
        if (ext is null && formType.StartsWith("CDR", StringComparison.OrdinalIgnoreCase))
            ext = "cdr";   // CorelDRAW, CDR-prefixed 4CC across versions
        if (ext is null) return null;

        // The RIFF size is a u32 plus 8, so it is at most 4 GiB + 7 and cannot overflow a long.
        // Example: a declared 1000 gives 1008.
        long declared = BitConverter.ToUInt32(h, 4) + 8L;
        // 12 bytes or fewer means the form type is the only content.
        if (declared <= 12) return null;
        bool exact = ext != "avi" || declared < (1L << 30);
        return new MeasureResult(exact ? declared : VideoCap, exact, ext);
    }

    /// <summary>
    /// ISO base media file (MP4/MOV/M4A/3GP/HEIC/AVIF): a box sequence,
    /// each box's size, ending early only when a box declares size 0
    /// (rest of file) or the walk leaves file space.
    /// </summary>
    public static MeasureResult? IsoBmff(CarveReader r, long start)
    {
        byte[] first = r.Read(start, 16);
        if (first.Length < 16) return null;
        uint ftypSize = ReadBE32(first, 0);
        // The ftyp box must be 16 to 4096 bytes, which rejects random data that happens to hold
        // "ftyp".
        if (ftypSize is < 16 or > 4096) return null;
        // Brands are padded with spaces, so "qt  " trims to "qt" before the switch.
        string brand = Encoding.ASCII.GetString(first, 8, 4).TrimEnd();
        string ext = brand switch
        {
            "qt" => "mov",
            "M4A" or "M4B" => "m4a",
            "M4V" => "m4v",
            "crx" => "cr3",
            "heic" or "hevc" or "heix" or "mif1" or "msf1" => "heic",
            "avif" => "avif",
            "3gp4" or "3gp5" or "3gp6" or "3gp7" or "3g2a" => "3gp",
            _ => "mp4",
        };

        long pos = start;
        int boxes = 0;
        bool hasMoov = false, hasMdat = false;
        while (boxes < 10000)
        {
            byte[] hdr = r.Read(pos, 16);
            // Only 8 bytes are needed for a 32-bit size; the 16-byte read leaves room for a 64-bit
            // largesize.
            if (hdr.Length < 8) break;
            long size = ReadBE32(hdr, 0);
            string type = Encoding.ASCII.GetString(hdr, 4, 4);
            if (!IsBoxType(type)) break;
            if (size == 1)
            {
                if (hdr.Length < 16) break;
                // Size 1 means the real size is the 64-bit value after the type.
                size = (long)ReadBE64(hdr, 8);
            }
            else if (size == 0)
                return new MeasureResult(VideoCap, false, ext, "Last box runs to end of file; length unknown.");
            // A box smaller than its own header would stall or reverse the walk.
            if (size < 8) break;
            if (type == "moov") hasMoov = true;
            if (type == "mdat") hasMdat = true;
            pos += size;
            boxes++;
            if (pos - start > VideoCap) break;
        }
        // If not even the first box was walked, the data is not ISO BMFF.
        if (boxes == 0) return null;

        // Metadata-last MP4 cameras: ftyp and mdat leading at a marker, moov at the end.
        if (hasMdat && !hasMoov)
        {
            // pos - start is the walked length so far, which covers ftyp and mdat without the
            // trailing moov.
            var fragments = Mp4Reassembly.TryReassemble(r, start, pos - start);
            if (fragments is not null)
            {
                return new MeasureResult(fragments.Sum(p => p.Length), true, ext,
                    "Reassembled from 2 fragments (frames checked against the video index).")
                {
                    Extents = fragments,
                };
            }
        }

        bool complete = hasMoov && hasMdat;
        return new MeasureResult(pos - start, complete, ext,
            complete ? null : "Container was not fully walked.");
    }

    /// <summary>
    /// EBML element (Matroska/WebM): header declares element size as a
    /// vint. An unknown size is common for live streams — the segment then
    /// carves what the file holds and is flagged.
    /// </summary>
    public static MeasureResult? Ebml(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 64);
        if (h.Length < 16) return null;
        // pos now indexes the vint that gives the EBML header's size.
        int pos = 4;   // 4-byte EBML element ID
        long headerSize = ReadVint(h, ref pos, out _);
        if (headerSize is < 0 or > 1024) return null;
        // The doc type is found by searching the first 64 bytes for "webm", not by parsing the
        // DocType element.
        string docType = Encoding.ASCII.GetString(h).Contains("webm", StringComparison.Ordinal) ? "webm" : "mkv";

        // The Segment begins straight after the EBML header: ID, size vint, then its body.
        long segment = start + pos + headerSize;
        byte[] seg = r.Read(segment, 16);
        if (seg.Length < 12 || seg[0] != 0x18 || seg[1] != 0x53 || seg[2] != 0x80 || seg[3] != 0x67)
            return null;
        int sp = 4;
        long size = ReadVint(seg, ref sp, out bool unknown);
        if (unknown || size < 0)
            return new MeasureResult(VideoCap, false, docType, "Segment size is unknown (live/streamed recording).");
        // Total = segment start + ID and size vint (sp bytes) + segment body, measured from start.
        return new MeasureResult(segment + sp + size - start, true, docType);
    }

    /// <summary>
    /// Ogg (Vorbis/Opus/Theora): pages of 27+n+payload bytes each, opening
    /// with the captured "OggS". The walk ends at the first byte that does
    /// not start a page.
    /// </summary>
    public static MeasureResult? Ogg(CarveReader r, long start)
    {
        long pos = start;
        string kind = "ogg";
        for (int pages = 0; pages < 1_000_000; pages++)
        {
            byte[] h = r.Read(pos, 282);
            // The walk stops at the first byte that is not a version-0 "OggS" page, so the file
            // ends where the last full page ends.
            if (h.Length < 27 || h[0] != 'O' || h[1] != 'g' || h[2] != 'g' || h[3] != 'S' || h[4] != 0)
                return pages > 0 ? new MeasureResult(pos - start, true, kind) : null;
            int segments = h[26];
            if (h.Length < 27 + segments) return null;
            // Page length = 27-byte header + one lacing byte per segment + the sum of the lacing
            // values. Example: 2 segments of 255 and 10 give 27 + 2 + 265 = 294.
            long payload = 27 + segments;
            for (int i = 0; i < segments; i++) payload += h[27 + i];
            if (pages == 0)
            {
                // The first page's payload starts with the codec's identification header, which is
                // where OpusHead or theora appears.
                string id = Encoding.ASCII.GetString(h, 27 + segments, Math.Min(16, h.Length - 27 - segments));
                kind = id.Contains("OpusHead") ? "opus" : id.Contains("theora") ? "ogv" : "ogg";
            }
            pos += payload;
            if (pos - start > (4L << 30)) return null;
        }
        return null;
    }

    /// <summary>
    /// MP3: optional ID3v2 tag, MPEG audio frames ended by either end of
    /// file, an ID3v1 tag or the next marker.
    /// </summary>
    public static MeasureResult? Mp3(CarveReader r, long start)
    {
        byte[] tag = r.Read(start, 10);
        // ID3v2 size bytes are synchsafe, so each must be below 0x80; major version must be 4 or
        // lower.
        if (tag.Length < 10 || tag[3] > 4 || (tag[6] | tag[7] | tag[8] | tag[9]) >= 0x80) return null;
        // The tag size uses four 7-bit groups, plus the 10-byte tag header. Example: 00 00 02 01
        // gives 10 + 257 = 267.
        long pos = 10 + ((tag[6] & 0x7F) << 21 | (tag[7] & 0x7F) << 14 | (tag[8] & 0x7F) << 7 | tag[9] & 0x7F);
        int frames = 0;
        while (frames < 2_000_000)
        {
            byte[] f = r.Read(start + pos, 4);
            if (f.Length < 4) break;
            int len = MpegFrameLength(f);
            if (len <= 0) break;
            pos += len;
            frames++;
            if (pos > 512L << 20) break;
        }
        // Fewer than 4 frames is too few to trust the walked length, so the result is capped and
        // flagged.
        if (frames < 4) return new MeasureResult(64L << 20, false, "mp3",
            "Audio frames could not be walked.");
        byte[] id3 = r.Read(start + pos, 128);
        // An ID3v1 tag is always 128 bytes starting with "TAG", so it is added only when all of them
        // are there.
        if (id3.Length == 128 && id3[0] == 'T' && id3[1] == 'A' && id3[2] == 'G') pos += 128;
        return new MeasureResult(pos, true, "mp3");
    }

    /// <summary>
    /// FLAC: no total length is declared; the header is checked and the
    /// answer is capped and flagged.
    /// </summary>
    public static MeasureResult? Flac(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 8);
        // The mask excludes the last-metadata-block flag; the rest of byte 4 must be block type 0
        // (STREAMINFO).
        if (h.Length < 8 || (h[4] & 0x7F) != 0) return null;
        return new MeasureResult(512L << 20, false, "flac");
    }

    // MPEG-1 Layer III bitrates (kbps), MPEG-2 LSF below.
    private static readonly int[] BitrateV1L3 =
        [0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 0];
    private static readonly int[] BitrateV2L3 =
        [0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160, 0];
    private static readonly int[] SampleRatesV1 = [44100, 48000, 32000, 0];

    /// <summary>Byte length of the MPEG audio frame starting here, or 0.</summary>
    internal static int MpegFrameLength(byte[] f)
    {
        if (f[0] != 0xFF || (f[1] & 0xE0) != 0xE0) return 0;
        int version = (f[1] >> 3) & 3;       // 3 = MPEG1
        int layer = (f[1] >> 1) & 3;         // 1 = Layer III
        // Version 1 is the reserved value; only Layer III frames are measured.
        if (version == 1 || layer != 1) return 0;
        int bitrateIndex = f[2] >> 4;
        int rateIndex = (f[2] >> 2) & 3;
        int padding = (f[2] >> 1) & 1;
        if (bitrateIndex is 0 or 15 || rateIndex == 3) return 0;
        bool v1 = version == 3;
        int bitrate = (v1 ? BitrateV1L3 : BitrateV2L3)[bitrateIndex] * 1000;
        // MPEG-2 halves the MPEG-1 rate and MPEG-2.5 (version 0) quarters it.
        int rate = SampleRatesV1[rateIndex] >> (v1 ? 0 : version == 2 ? 1 : 2);
        if (bitrate == 0 || rate == 0) return 0;
        // Example: MPEG-1 at 128 kbps and 44100 Hz gives 144*128000/44100 = 417, plus 1 when
        // padded.
        return (v1 ? 144 : 72) * bitrate / rate + padding;
    }

    /// <summary>EBML variable-length integer; returns -1 on truncation,
    /// with the all-ones "unknown" value reported separately.</summary>
    private static long ReadVint(byte[] buffer, ref int pos, out bool unknown)
    {
        unknown = false;
        if (pos >= buffer.Length) return -1;
        byte first = buffer[pos];
        int len = 1;
        while (len <= 8 && (first & (0x80 >> (len - 1))) == 0) len++;
        if (len > 8 || pos + len > buffer.Length) return -1;
        // Clears the length-marker bit and everything above it.
        long value = first & (0xFF >> len);
        // A vint whose value bits are all ones is the reserved "unknown size".
        bool allOnes = value == (0xFF >> len);
        for (int i = 1; i < len; i++)
        {
            value = (value << 8) | buffer[pos + i];
            if (buffer[pos + i] != 0xFF) allOnes = false;
        }
        pos += len;
        unknown = allOnes;
        return value;
    }

    internal static bool IsBoxType(string type)
    {
        foreach (char c in type)
            if (!char.IsAsciiLetterOrDigit(c) && c != '_' && c != ' ' && c != '-' && c != '©')
                return false;
        return true;
    }

    private static uint ReadBE32(byte[] b, int o) =>
        (uint)b[o] << 24 | (uint)b[o + 1] << 16 | (uint)b[o + 2] << 8 | b[o + 3];

    private static ulong ReadBE64(byte[] b, int o) =>
        (ulong)ReadBE32(b, o) << 32 | ReadBE32(b, o + 4);
}
