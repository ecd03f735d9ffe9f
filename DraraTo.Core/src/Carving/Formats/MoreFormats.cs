using System.Text;

namespace DraraTo.Core.Carving.Formats;

/// <summary>
/// Further video, audio, program and archive formats. A length is exact only when the header or
/// a walk bears it out; otherwise the answer is flagged and capped.
/// </summary>
internal static class MoreFormats
{
    private const long GB = 1 << 30;

    /// <summary>ASF/WMV/WMA: a size-prefixed object tree; the size is the
    /// file size declared in the File Properties object.</summary>
    public static MeasureResult? Asf(CarveReader r, long start)
    {
        // The header object's own length is a hard bound: every child
        // object is looked up inside it.
        ulong headerSize = r.ReadUInt64LE(start + 16);
        // Below 30 bytes the header object cannot hold its fixed fields.
        if (headerSize is < 30UL or > (64UL << 20)) return null;

        // At most 4 MiB of the header is searched for the child objects.
        byte[] head = r.Read(start, (int)Math.Min(headerSize, 4L << 20));
        int filePropsAt = head.AsSpan().IndexOf(AsfFilePropertiesGuid);
        bool video = head.AsSpan().IndexOf(AsfVideoMediaGuid) >= 0;
        string ext = video ? "wmv" : "wma";
        if (filePropsAt < 0 || filePropsAt + 48 > head.Length)
            return new MeasureResult(4L << 30, false, ext, "File size object not found.");
        // +40 is the file size it declares.
        long fileSize = (long)BitConverter.ToUInt64(head, filePropsAt + 40);
        if (fileSize < (long)headerSize) return null;   // a header guid, not the file
        return new MeasureResult(fileSize, true, ext);
    }

    /// <summary>
    /// FLV: the tag chain until one fails to parse, at least two tags deep
    /// so a stray 'FLV' can't win.
    /// </summary>
    public static MeasureResult? Flv(CarveReader r, long start)
    {
        byte[] header = r.Read(start, 13);
        if (header.Length < 13 || header[3] != 1) return null;
        // The u32 at byte 5 is the header length; the +4 skips the first PreviousTagSize.
        long pos = start + ((uint)header[5] << 24 | (uint)header[6] << 16 | (uint)header[7] << 8 | header[8]) + 4;
        int tags = 0;
        while (tags < 5_000_000)
        {
            byte[] t = r.Read(pos, 11);
            // Only audio (8), video (9) and script (18) tags continue the chain.
            if (t.Length < 11 || t[0] is not (8 or 9 or 18)) break;
            int data = (t[1] << 16) | (t[2] << 8) | t[3];
            // Each tag is an 11-byte header, its data, and a 4-byte PreviousTagSize trailer.
            pos += 11 + data + 4;
            tags++;
            if (pos - start > (8L << 30)) return null;
        }
        return tags == 0 ? null : new MeasureResult(pos - start, tags >= 2, "flv");
    }

    /// <summary>
    /// SWF: length declared in the header. For compressed files (CWS/ZWS)
    /// it is the uncompressed length, so the answer is flagged.
    /// </summary>
    public static MeasureResult? Swf(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 8);
        if (h.Length < 8 || h[3] > 60) return null;   // version
        uint length = BitConverter.ToUInt32(h, 4);
        if (length is < 8 or > (512U << 20)) return null;
        if (h[0] != 'F')
            return new MeasureResult(length, false, "swf",
                "Compressed SWF; size is the uncompressed length.");
        return new MeasureResult(length, true, "swf");
    }

    /// <summary>MPEG program stream: the first pack header must be MPEG-1
    /// or MPEG-2; capped, flagged inexact.</summary>
    public static MeasureResult? MpegPs(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 16);
        if (h.Length < 16) return null;
        // In an MPEG-2 pack header the top bits of byte 4 are 01; in MPEG-1 the top nibble is
        // 0010.
        bool mpeg2 = (h[4] & 0xC0) == 0x40;
        bool mpeg1 = (h[4] & 0xF0) == 0x20;
        if (!mpeg2 && !mpeg1) return null;
        return new MeasureResult(8L * GB, false, "mpg");
    }

    /// <summary>AIFF: FORM chunk length + 8.</summary>
    public static MeasureResult? Aiff(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 12);
        if (h.Length < 12) return null;
        string form = Encoding.ASCII.GetString(h, 8, 4);
        if (form is not ("AIFF" or "AIFC")) return null;   // AIFC = compressed AIFF
        long declared = ((uint)h[4] << 24 | (uint)h[5] << 16 | (uint)h[6] << 8 | h[7]) + 8L;
        return declared > 12 ? new MeasureResult(declared, true, "aiff") : null;
    }

    /// <summary>Sun .au: a 24-byte header whose declared data size is
    /// exact.</summary>
    public static MeasureResult? Au(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 24);
        if (h.Length < 24) return null;
        uint hdrLen = (uint)h[4] << 24 | (uint)h[5] << 16 | (uint)h[6] << 8 | h[7];
        uint dataLen = (uint)h[8] << 24 | (uint)h[9] << 16 | (uint)h[10] << 8 | h[11];
        uint enc = (uint)h[12] << 24 | (uint)h[13] << 16 | (uint)h[14] << 8 | h[15];
        uint rate = (uint)h[16] << 24 | (uint)h[17] << 16 | (uint)h[18] << 8 | h[19];
        uint ch = (uint)h[20] << 24 | (uint)h[21] << 16 | (uint)h[22] << 8 | h[23];
        if (hdrLen is < 24 or > 65536 || enc is > 27 or 0 ||
            rate is < 1000 or > 384000 || ch is 0 or > 16) return null;
        // All ones in the data size field means the size is unknown.
        if (dataLen == uint.MaxValue)
            return new MeasureResult(64L << 20, false, "au", "Data size not recorded in the header.");
        // The file is the header (including its annotation) followed by the data.
        return new MeasureResult((long)hdrLen + dataLen, true, "au");
    }

    /// <summary>AMR / AMR-WB (3GPP speech): length known only by walking
    /// frames, whose size is fixed per mode by a published lookup table
    /// (the same one ffmpeg carries) — so ending on an unknown mode byte
    /// is as principled a stop as a truncation at end of file.</summary>
    public static MeasureResult? Amr(CarveReader r, long start)
    {
        byte[] head = r.Read(start, 9);
        if (head.Length < 6) return null;
        bool wb = head.Length >= 9 && Encoding.ASCII.GetString(head, 0, 9) == "#!AMR-WB\n";
        bool nb = !wb && Encoding.ASCII.GetString(head, 0, 6) == "#!AMR\n";
        if (!wb && !nb) return null;
        int[] size = wb ? AmrWbFrame : AmrNbFrame;
        long pos = start + (wb ? 9 : 6);
        int frames = 0;
        while (pos - start < 512L << 20)
        {
            byte[] buf = r.Read(pos, 64 << 10);
            if (buf.Length == 0) break;
            int off = 0;
            while (off < buf.Length)
            {
                byte toc = buf[off];
                // A valid TOC byte has the padding bits cleared and the quality bit set; the mode
                // in bits 3-6 picks the frame size, which includes the TOC byte.
                int len = (toc & 0x87) == 0x04 ? size[(toc >> 3) & 0xF] : 0;
                if (len == 0)
                {
                    // A byte that is no frame header ends the speech, once
                    // enough frames came before it.
                    if (frames >= 5)
                        return new MeasureResult(pos + off - start, true, wb ? "awb" : "amr");
                    return null;
                }
                // off can run past this buffer; the overshoot carries into pos and the next read
                // begins at the next frame.
                off += len;
                frames++;
            }
            pos += off;
            // A short read means end of data, so the walk stops.
            if (buf.Length < 64 << 10) break;
        }
        return frames >= 5 ? new MeasureResult(pos - start, true, wb ? "awb" : "amr") : null;
    }

    /// <summary>SMF (Standard MIDI File): every declared track chunk must
    /// follow the header.</summary>
    public static MeasureResult? Midi(CarveReader r, long start)
    {
        byte[] hdr = r.Read(start, 14);
        // The MThd header length must be exactly 6.
        if (hdr.Length < 14 || r.ReadUInt32BE(start + 4) != 6) return null;
        int tracks = hdr[10] << 8 | hdr[11];
        if (tracks > 256 || tracks == 0) return null;
        long pos = start + 14;
        for (int i = 0; i < tracks; i++)
        {
            byte[] chunk = r.Read(pos, 8);
            if (chunk.Length < 8 || chunk[0] != 'M' || chunk[1] != 'T' || chunk[2] != 'r' || chunk[3] != 'k')
                return null;
            // Each track chunk is 8 bytes of ID and length followed by its body.
            pos += 8 + ((uint)chunk[4] << 24 | (uint)chunk[5] << 16 | (uint)chunk[6] << 8 | chunk[7]);
            if (pos - start > 64L << 20) return null;
        }
        return new MeasureResult(pos - start, true, "mid");
    }

    /// <summary>RealMedia (.rm/.ra/.ram): chunks are walked by their
    /// declared sizes; at least three of them make the length exact.</summary>
    public static MeasureResult? RealMedia(CarveReader r, long start)
    {
        long pos = start;
        int chunks = 0;
        while (chunks < 100_000)
        {
            byte[] h = r.Read(pos, 8);
            if (h.Length < 8) break;
            string id = Encoding.ASCII.GetString(h, 0, 4);
            if (id is not (".RMF" or "PROP" or "MDPR" or "CONT" or "DATA" or "INDX" or "RMMD" or "RMJE")) break;
            uint size = (uint)h[4] << 24 | (uint)h[5] << 16 | (uint)h[6] << 8 | h[7];
            if (size < 8) break;
            pos += size;
            chunks++;
            if (pos - start > 4L << 30) return null;
        }
        return chunks == 0 ? null : new MeasureResult(pos - start, chunks >= 3, "rm");
    }

    /// <summary>
    /// Windows PE (EXE/DLL) with its overlay: the end of the image is
    /// computed from the section table and certificate table, then the
    /// bytes past it are checked for what an installer appended — a NSIS
    /// blob whose header declares its size, a 7-Zip, ZIP or RAR archive.
    /// Any other overlay is kept up to the next file, flagged inexact.
    /// </summary>
    public static MeasureResult? Pe(CarveReader r, long start)
    {
        byte[] dos = r.Read(start, 64);
        if (dos.Length < 64) return null;
        uint pe = BitConverter.ToUInt32(dos, 60);
        if (pe is < 64 or > 4096) return null;
        byte[] nt = r.Read(start + pe, 24);
        if (nt.Length < 24 || nt[0] != 'P' || nt[1] != 'E' || nt[2] != 0 || nt[3] != 0) return null;
        int sections = BitConverter.ToUInt16(nt, 6);
        int optionalSize = BitConverter.ToUInt16(nt, 20);
        ushort characteristics = BitConverter.ToUInt16(nt, 22);
        if (sections is 0 or > 96) return null;
        long table = start + pe + 24 + optionalSize;
        byte[] st = r.Read(table, sections * 40);
        if (st.Length < sections * 40) return null;
        // The image is at least as long as the headers through the section table; each section's
        // raw extent can extend it.
        long imageEnd = table + sections * 40 - start;
        for (int i = 0; i < sections; i++)
        {
            uint rawSize = BitConverter.ToUInt32(st, i * 40 + 16);
            uint rawPtr = BitConverter.ToUInt32(st, i * 40 + 20);
            imageEnd = Math.Max(imageEnd, (long)rawPtr + rawSize);
        }
        // A certificate table (data directory entry 4) can sit past the
        // last section.
        if (optionalSize >= 152)
        {
            byte[] opt = r.Read(start + pe + 24, optionalSize);
            // PE32+ (0x20B) has a data directory 16 bytes further on than PE32.
            int dataDir = BitConverter.ToUInt16(opt, 0) == 0x20B ? 112 : 96;
            // Entry 4 (certificate table) is 8 bytes per entry; its offset is a file offset, not
            // an RVA.
            int offset = dataDir + 4 * 8;
            if (opt.Length >= offset + 8)
            {
                uint certOff = BitConverter.ToUInt32(opt, offset);
                uint certLen = BitConverter.ToUInt32(opt, offset + 4);
                if (certOff > 0 && certLen > 0)
                    imageEnd = Math.Max(imageEnd, (long)certOff + certLen);
            }
        }
        string ext = (characteristics & 0x2000) != 0 ? "dll" : "exe";
        if (imageEnd > 4L << 30) return null;
        // With no recognized overlay, the image end is taken as exact.
        return Overlay(r, start, imageEnd, ext) ?? new MeasureResult(imageEnd, true, ext);
    }

    private static MeasureResult? Overlay(CarveReader r, long start, long imageEnd, string ext)
    {
        byte[] peek = r.Read(start + imageEnd, 512);
        // An all-zero or short tail is not taken as an overlay.
        if (peek.Length < 32 || peek.AsSpan().IndexOfAnyExcept((byte)0) < 0) return null;
        if (BitConverter.ToUInt32(peek, 4) == 0xDEADBEEF &&
            Encoding.ASCII.GetString(peek, 8, 12) == "NullsoftInst")
        {
            long declared = BitConverter.ToUInt32(peek, 24);
            // The value at +24 is added to imageEnd and must exceed 28.
            if (declared > 28) return new MeasureResult(imageEnd + declared, true, ext, "NSIS installer with its payload.");
        }
        // The 7-Zip signature is searched anywhere in the first 512 bytes; ZIP and RAR must begin
        // right at the image end.
        int seven = peek.AsSpan().IndexOf(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C });
        if (seven >= 0 &&
            ArchiveFormats.SevenZip(r, start + imageEnd + seven) is { Exact: true } sz)
            return new MeasureResult(imageEnd + seven + sz.Length, true, ext, "Self-extracting 7-Zip archive.");
        if (peek[0] == 'P' && peek[1] == 'K' && peek[2] == 3 && peek[3] == 4 &&
            ArchiveFormats.Zip(r, start + imageEnd) is { Exact: true } zip)
            return new MeasureResult(imageEnd + zip.Length, true, ext, "Self-extracting ZIP archive.");
        if (Encoding.ASCII.GetString(peek, 0, 4) == "Rar!" &&
            ArchiveFormats.Rar(r, start + imageEnd) is { Exact: true } rar)
            return new MeasureResult(imageEnd + rar.Length, true, ext, "Self-extracting RAR archive.");
        return new MeasureResult(4L << 30, false, ext,
            "Installer or self-extracting program: its payload is kept up to the next file found.");
    }

    /// <summary>Microsoft cabinet: declared size field (offset 8, u32 LE).</summary>
    public static MeasureResult? Cab(CarveReader r, long start)
    {
        uint declared = r.ReadUInt32LE(start + 8);
        return declared is >= 36 and <= (2U << 30) ? new MeasureResult(declared, true, "cab") : null;
    }

    /// <summary>POSIX ustar tar: 512-byte blocks until a zero block, inside
    /// a stream bounded by its own "ustar" magic at 257 (no record-length
    /// hint exists, so a zero block ends it either way).</summary>
    public static MeasureResult? Tar(CarveReader r, long start)
    {
        long pos = start;
        int blocks = 0;
        while (blocks < 1_000_000)
        {
            byte[] block = r.Read(pos, 512);
            if (block.Length < 512) break;
            if (block[0] == 0)
                return blocks == 0 ? null : new MeasureResult(pos + 1024 - start, true, "tar");
            if (block[257] != 'u' || block[258] != 's' || block[259] != 't' || block[260] != 'a' || block[261] != 'r' ||
                !TryParseOctal(Encoding.ASCII.GetString(block, 124, 12).Trim('\0', ' '), out long size)) break;
            // The header block plus the data rounded up to 512. Example: size 700 gives 512 +
            // 1024.
            pos += 512 + (size + 511) / 512 * 512;
            blocks++;
            if (pos - start > 64L << 30) return null;
        }
        return blocks == 0 ? null : new MeasureResult(pos - start, false, "tar", "Archive end marker not found.");
    }

    /// <summary>
    /// ISO 9660: the Primary Volume Descriptor's own block count is the
    /// length; the descriptor type (1) and the logical block size (512,
    /// 1024 or 2048) are the corroboration.
    /// </summary>
    public static MeasureResult? Iso(CarveReader r, long start)
    {
        // The Primary Volume Descriptor starts at sector 16 of 2048 bytes, i.e. 32768.
        byte[] pvd = r.Read(start + 32768, 2048);
        if (pvd.Length < 2048 || pvd[0] != 1) return null;
        // The recorded size must be nonzero, and a real disc's logical block
        // size is 512, 1024 or 2048.
        uint volumeBlocks = BitConverter.ToUInt32(pvd, 80);
        ushort blockSize = BitConverter.ToUInt16(pvd, 128);
        if (volumeBlocks == 0 || blockSize is not (512 or 1024 or 2048)) return null;
        return new MeasureResult((long)volumeBlocks * blockSize, true, "iso");
    }

    /// <summary>TIFF marker carrying a raw-photo maker signature: the file
    /// length is the TIFF's, but the extension names the format so the
    /// user sees what the file is.</summary>
    public static MeasureResult? TiffRaw(CarveReader r, long start)
    {
        MeasureResult? tiff = ImageFormats.Tiff(r, start);
        if (tiff is null) return null;
        byte[] peek = r.Read(start, 64 << 10);
        string s = Encoding.Latin1.GetString(peek);
        // "CR" at byte 8 is checked first; after that the maker strings are tried in order, so the
        // first match in the 64 KiB wins.
        string ext = peek.Length > 10 && peek[8] == 'C' && peek[9] == 'R' ? "cr2"
            : s.Contains("NIKON", StringComparison.Ordinal) ? "nef"
            : s.Contains("SONY", StringComparison.Ordinal) ? "arw"
            : s.Contains("OLYMPUS", StringComparison.Ordinal) ? "orf"
            : s.Contains("PENTAX", StringComparison.Ordinal) ? "pef"
            : s.Contains("SAMSUNG", StringComparison.Ordinal) ? "srw"
            : s.Contains("Hasselblad", StringComparison.Ordinal) ? "3fr"
            : s.Contains("KODAK", StringComparison.Ordinal) ? "dcr"
            : s.Contains("EPSON", StringComparison.Ordinal) ? "erf"
            : s.Contains("Leaf", StringComparison.Ordinal) ? "mef"
            : s.Contains("Canon", StringComparison.Ordinal) ? "cr2"   // pre-CR2 TIFF-backed Canon
            : s.Contains("DNG", StringComparison.Ordinal) || s.Contains("Adobe", StringComparison.Ordinal) ? "dng"
            : "tif";
        return tiff with { Extension = ext };
    }

    /// <summary>Format with no embedded length (raw video, raw transport):
    /// returns its header with a flagged cap.</summary>
    public static Func<CarveReader, long, MeasureResult?> Bounded(long cap, string ext) =>
        (r, start) => new MeasureResult(cap, false, ext);

    private static bool TryParseOctal(string text, out long value)
    {
        value = 0;
        if (text.Length == 0) return false;
        foreach (char c in text)
        {
            if (c is < '0' or > '7') return false;
            value = value * 8 + (c - '0');
        }
        return true;
    }

    private static readonly byte[] AsfFilePropertiesGuid =
        [0xA1, 0xDC, 0xAB, 0x8C, 0x47, 0xA9, 0xCF, 0x11, 0x8E, 0xE4, 0x00, 0xC0, 0x0C, 0x20, 0x53, 0x65];
    private static readonly byte[] AsfVideoMediaGuid =
        [0xC0, 0xEF, 0x19, 0xBC, 0x4D, 0x5B, 0xCF, 0x11, 0xA8, 0xFD, 0x00, 0x80, 0x5F, 0x5C, 0x44, 0x2B];
    // Fixed frame sizes per mode (the TOC's bits 3-6).
    private static readonly int[] AmrNbFrame = [13, 14, 16, 18, 20, 21, 27, 32, 6, 0, 0, 0, 0, 0, 0, 1];
    private static readonly int[] AmrWbFrame = [18, 24, 33, 37, 41, 47, 51, 59, 61, 6, 0, 0, 0, 0, 1, 1];
}
