using System.Text;

namespace DraraTo.Core.Carving.Formats;

/// <summary>
/// Container, executable, archive, key material, code-signature and forensic-image structure walkers. Every
/// measurer reads the file's own length fields and refuses anything it cannot account for down to a byte.
/// </summary>
internal static class ExtraFormats
{
    private const long MB = 1024 * 1024, GB = 1024 * MB;

    internal static ushort Le16(byte[] b, int o) => (ushort)(b[o] | b[o + 1] << 8);
    internal static uint Le32(byte[] b, int o) => BitConverter.ToUInt32(b, o);
    internal static ulong Le64(byte[] b, int o) => BitConverter.ToUInt64(b, o);
    internal static ushort Be16(byte[] b, int o) => (ushort)(b[o] << 8 | b[o + 1]);
    internal static uint Be32(byte[] b, int o) => (uint)b[o] << 24 | (uint)b[o + 1] << 16 | (uint)b[o + 2] << 8 | b[o + 3];
    internal static string Ascii(byte[] b, int o, int n) => Encoding.ASCII.GetString(b, o, n);

    /// <summary>A small, strictly forward sequential window over the image. The carving pass measures every
    /// sequential format at every offset, so re-reading the same page for each callback turns a 2 MiB MP3 into
    /// megabytes of reads; these walkers advance monotonically, so a fixed window is both measurably faster and
    /// byte-for-byte what each walker would read anyway.</summary>
    internal sealed class Window(CarveReader reader)
    {
        private const int Size = 256 * 1024;
        private byte[] _buffer = [];
        private long _start;

        public byte[] At(long position, int count)
        {
            // A request that starts before the window or runs past its end refills from the
            // requested position; reads at least 256 KiB so later forward calls are served from
            // memory.
            if (position < _start || position + count > _start + _buffer.Length)
            {
                _buffer = reader.Read(position, Math.Max(count, Size));
                _start = position;
            }
            long o = position - _start;
            // A short read near the end of the image yields an empty array, which callers treat as
            // the end of the stream.
            return o + count > _buffer.Length ? [] : _buffer.AsSpan((int)o, count).ToArray();
        }
    }

    // ---------------- MP3 / AAC / MP4 ----------------

    /// <summary>An unsynchronised MP3 elementary stream has no length headers at all, so frame sync is the only
    /// structure to follow. A run of 16+ chained frames with one consistent sample rate is the reconstructible span;
    /// the ID3v1 tag that terminates these files is absorbed only when it is the exact 128-byte trailer.</summary>
    public static MeasureResult? Mp3Frames(CarveReader r, long start)
    {
        var window = new Window(r);
        long position = start;
        int frames = 0, streamFormat = -1;
        while (position - start < 512L * MB)
        {
            byte[] header = window.At(position, 4);
            if (header.Length < 4) { break; }
            int length = MediaFormats.MpegFrameLength(header);
            // Combines version and layer bits with the sample-rate field, so a change of layer or
            // sample rate between frames ends the run.
            int frameFormat = ((header[1] & 0x1E) << 8) | ((header[2] >> 2) & 3);
            // A zero or negative frame length means the four bytes are not a valid frame header.
            if (length <= 0 || (streamFormat >= 0 && frameFormat != streamFormat)) { break; }
            streamFormat = frameFormat;
            position += length;
            frames++;
        }
        // Fewer than 16 chained frames is too weak a signal to call the span an MP3 stream.
        if (frames < 16) { return null; }
        var tag = r.Read(position, 128);
        // The "TAG" prefix is checked and the ID3v1 trailer added only when all 128 bytes are there,
        // so the result never extends past the end of the image.
        if (tag.Length == 128 && tag[0] == 'T' && tag[1] == 'A' && tag[2] == 'G') { position += 128; }
        return new MeasureResult(position - start, true, "mp3");
    }

    /// <summary>ADTS AAC: each frame header declares its own length, and a run of 20+ frames that all agree on
    /// the fixed header fields is a stream.</summary>
    public static MeasureResult? AacAdts(CarveReader r, long start)
    {
        var window = new Window(r);
        long position = start;
        int frames = 0, streamFields = -1;
        while (position - start < 512L * MB)
        {
            byte[] header = window.At(position, 7);
            if (header.Length < 7 || header[0] != 0xFF || (header[1] & 0xF6) != 0xF0) { break; }
            int sampleRateIndex = header[2] >> 2 & 0xF;
            // The low bit of byte 2 is the top bit of this three-bit value; zero here ends the
            // run.
            int channels = ((header[2] & 1) << 2) | header[3] >> 6;
            // Thirteen-bit frame length spanning bytes 3 to 5, which includes the header itself.
            int frameLength = ((header[3] & 3) << 11) | (header[4] << 3) | (header[5] >> 5);
            // Packs the MPEG version bit, the sample-rate index and the three channel bits so
            // every frame must match the first one's signature.
            int fixedFields = ((header[1] & 8) << 8) | (header[2] >> 2 << 3) | channels;
            // Sample-rate index 13 and above is reserved; 12 is the highest valid AAC rate (7350 Hz).
            if (sampleRateIndex >= 13 || channels == 0 || frameLength < ((header[1] & 1) == 0 ? 9 : 7)
                || (streamFields >= 0 && fixedFields != streamFields)) { break; }
            streamFields = fixedFields;
            position += frameLength;
            frames++;
        }
        return frames < 20 ? null : new MeasureResult(position - start, true, "aac");
    }

    /// <summary>QuickTime/MP4: top-level boxes (atoms) chain by their own 32-bit-or-64-bit sizes. The chain ends
    /// on a tag that is not a box type or a size below 8, and a valid movie has both a moov and an mdat. Both
    /// movie-wide and fragmented streams are handled uniformly because the walk is identical.</summary>
    public static MeasureResult? QuickTimeAtoms(CarveReader r, long start)
    {
        long position = start;
        bool movie = false, media = false;
        uint atoms = 0;
        while (atoms < 10000)
        {
            byte[] head = r.Read(position, 16);
            if (head.Length < 8) { break; }
            long size = Be32(head, 0);
            string tag = Ascii(head, 4, 4);
            if (!MediaFormats.IsBoxType(tag)) { break; }
            // A 32-bit size of 1 means the real size is the 64-bit field that follows the tag.
            if (size == 1)
            {
                if (head.Length < 16) { break; }
                // Example: high word 1 and low word 0x10 give 4 GiB plus 16 bytes.
                size = (long)Be32(head, 8) * (1L << 32) + Be32(head, 12);
            }
            // Size 0 ("to end of file") and other sizes under the 8-byte header are refused, which
            // also stops an endless loop on a zero step.
            if (size < 8) { break; }
            movie |= tag == "moov";
            media |= tag == "mdat";
            position += size;
            atoms++;
            if (position - start > (1L << 34)) { break; } // 16 GiB; beyond this is a different product class
        }
        // Without both a moov and an mdat box the chain is only a run of box-like tags, not a
        // movie.
        if (!movie || !media) { return null; }
        return new MeasureResult(position - start, true, "mov");
    }

    // ---------------- Executables / Mach-O / dex / key material ----------------

    /// <summary>ICO/CUR: a small directory whose entries point at bitmaps or nested PNGs. Those nested PNGs are
    /// the common Windows form; a nested BMP (BITMAPINFOHEADER) is the other. Any other nested structure means
    /// this is not a recognised desktop icon and is refused rather than guessed.</summary>
    public static MeasureResult? Icon(CarveReader r, long start)
    {
        byte[] head = r.Read(start, 6);
        if (head.Length < 6) { return null; }
        int count = Le16(head, 4);
        int type = Le16(head, 2);
        // type 1 is still the dominant form (every traditional 16x16/32x32/48x48 desktop icon); type 2 is cursors.
        if (type is not (1 or 2) || count is > 64 or 0) { return null; }
        // The directory is 16 bytes per entry after the 6-byte header; count is at most 64, so at
        // most 1024 bytes.
        byte[] directory = r.Read(start + 6, count * 16);
        if (directory.Length < count * 16) { return null; }
        long end = 6 + count * 16L;
        for (int i = 0; i < count; i++)
        {
            int entry = i * 16;
            uint size = Le32(directory, entry + 8), offset = Le32(directory, entry + 12);
            // Byte 3 of each entry is reserved and must be zero; an image offset pointing inside
            // the header or directory is refused.
            if (directory[entry + 3] != 0 || size < 16 || size > (16 << 20) || offset < 6 + count * 16u || offset > (32u << 20)) { return null; }
            byte[] nested = r.Read(start + offset, 4);
            bool png = nested.Length == 4 && nested[0] == 0x89 && nested[1] == 'P' && nested[2] == 'N' && nested[3] == 'G';
            // A non-PNG image must begin with a 40-byte BITMAPINFOHEADER size field.
            if (!png && (nested.Length < 4 || Le32(nested, 0) != 40)) { return null; }
            // The extent is the furthest image end, not the last entry, because images need not be
            // stored in directory order.
            end = Math.Max(end, offset + size);
        }
        return new MeasureResult(end, true, type == 1 ? "ico" : "cur");
    }

    /// <summary>ICNS: a single top-level size followed by (type, length) entries. The first entry's type must be
    /// printable and its length must fit inside the declared file; the declared size is the extent.</summary>
    public static MeasureResult? Icns(CarveReader r, long start)
    {
        byte[] header = r.Read(start, 16);
        if (header.Length < 16) { return null; }
        uint fileLength = Be32(header, 4), firstLength = Be32(header, 12);
        // The first entry must fit after the 8-byte file header, hence the limit fileLength minus
        // 8.
        if (fileLength < 16 || fileLength > 64 << 20 || firstLength < 8 || firstLength > fileLength - 8) { return null; }
        // Bytes 8 to 11 are the first entry's type code; only letters, digits and spaces are
        // accepted.
        for (int i = 8; i < 12; i++) { if (!char.IsAsciiLetterOrDigit((char)header[i]) && header[i] != ' ') { return null; } }
        return new MeasureResult(fileLength, true, "icns");
    }

    /// <summary>TrueType/OpenType: the table directory and each table's bounds are fully determined, and a valid
    /// font has a head table. A collection's extent is the furthest end of any of its fonts.</summary>
    public static MeasureResult? Sfnt(CarveReader r, long start)
    {
        byte[] head = r.Read(start, 16);
        if (head.Length < 16) { return null; }
        string sfnt = Ascii(head, 0, 4);
        if (sfnt == "ttcf")
        {
            uint count = Be32(head, 8);
            if (count is > 32 or 0) { return null; }
            // The offset table of a collection begins at byte 12, four bytes per font.
            byte[] offsets = r.Read(start + 12, (int)count * 4);
            if (offsets.Length < count * 4) { return null; }
            long span = 0;
            for (uint f = 0; f < count; f++)
            {
                // Each font's offset is relative to the collection start, and SfntEnd returns an
                // end measured from that same start.
                long end = SfntEnd(r, start, start + Be32(offsets, (int)f * 4));
                if (end < 0) { return null; }
                span = Math.Max(span, end);
            }
            return new MeasureResult(span, true, "ttc");
        }
        long one = SfntEnd(r, start, start);
        return one < 0 ? null : new MeasureResult(one, true, sfnt == "OTTO" ? "otf" : "ttf");
    }

    private static long SfntEnd(CarveReader r, long fileStart, long fontStart)
    {
        byte[] header = r.Read(fontStart, 12);
        if (header.Length < 12) { return -1; }
        int tables = Be16(header, 4);
        if (tables < 4 || tables > 64) { return -1; }
        byte[] directory = r.Read(fontStart + 12, tables * 16);
        if (directory.Length < tables * 16) { return -1; }
        // The table directory alone already reaches this far, measured from the file start.
        long end = fontStart - fileStart + 12 + tables * 16L;
        bool head = false;
        for (int t = 0; t < tables; t++)
        {
            int entry = t * 16;
            for (int i = 0; i < 4; i++) { byte tag = directory[entry + i]; if (tag is < 32 or > 126) { return -1; } }
            head |= Ascii(directory, entry, 4) == "head";
            uint offset = Be32(directory, entry + 8), length = Be32(directory, entry + 12);
            if (offset > 256L << 20 || length > 256L << 20) { return -1; }
            // Table lengths are rounded up to 4-byte alignment; example: length 13 gives 16.
            // Offsets are relative to the file, not the font.
            end = Math.Max(end, offset + ((length + 3) & ~3L));
        }
        // Returns -1 when no head table is present, which the callers read as refusal.
        return head ? end : -1;
    }

    /// <summary>WOFF (1.0) and WOFF2: a complete header with a total length, which is the authoritative extent.
    /// Only the header length is trusted.</summary>
    public static MeasureResult? Woff(CarveReader r, long start)
    {
        byte[] header = r.Read(start, 16);
        if (header.Length < 16) { return null; }
        uint length = Be32(header, 8);
        int tableCount = Be16(header, 12);
        // Only the header's total length decides the extent; the table directory is not walked.
        if (length is < 44 or > 64 << 20 || tableCount is > 100 or 0) { return null; }
        return new MeasureResult(length, true, Ascii(header, 0, 4) == "wOF2" ? "woff2" : "woff");
    }

    /// <summary>Windows LNK (MS-SHLLINK): a fixed 76-byte header with a CLSID that never varies, followed by the
    /// flag-declared optional structures. Every one of them carries its own length, so the extent is exact.</summary>
    public static MeasureResult? Lnk(CarveReader r, long start)
    {
        byte[] header = r.Read(start, 78);
        if (header.Length < 78) { return null; }
        uint flags = Le32(header, 20);
        long offset = start + 76;
        // The link target ID list is prefixed by its own 2-byte size, which does not count itself.
        if ((flags & 0x0001) != 0) { offset += 2 + r.ReadUInt16LE(offset); }
        if ((flags & 0x0002) != 0)
        {
            uint size = r.ReadUInt32LE(offset);
            // The link-info block size includes its own 4-byte size field.
            if (size < 28 || size > 64 << 10) { return null; }
            offset += size;
        }
        // Bit 0x80 marks string data as UTF-16, so each counted character takes two bytes.
        int unit = (flags & 0x80) != 0 ? 2 : 1;
        // These five flags each add one counted string, in this order: name, relative path,
        // working directory, arguments, icon location.
        foreach (uint bit in new uint[] { 0x04, 0x08, 0x10, 0x20, 0x40 })
        {
            if ((flags & bit) != 0) { offset += 2 + r.ReadUInt16LE(offset) * unit; }
        }
        for (int blocks = 0; blocks < 64; blocks++)
        {
            byte[] size = r.Read(offset, 4);
            if (size.Length < 4) { return null; }
            uint length = Le32(size, 0);
            // A block size under 4 is the terminal block; its 4 bytes are counted and the walk
            // stops.
            if (length < 4) { offset += 4; break; }
            if (length > 64 << 10) { return null; }
            offset += length;
        }
        long span = offset - start;
        // Anything shorter than the header or longer than 256 KiB is refused.
        return span is < 78 or > 256 << 10 ? null : new MeasureResult(span, true, "lnk");
    }

    /// <summary>EVTX (Windows XML event logs): a fixed 4096-byte file header followed by 64 KiB chunks. The
    /// header's declared chunk count makes the extent exact; a header that declares no chunks is refused.</summary>
    public static MeasureResult? Evtx(CarveReader r, long start)
    {
        byte[] header = r.Read(start, 128);
        // Checks that the header-size field is 128 and the header-block size is 4096 before
        // trusting the chunk count.
        if (header.Length < 128 || Le32(header, 32) != 128 || Le16(header, 40) != 4096) { return null; }
        int chunks = Le16(header, 42);
        // Example: 3 chunks give 4096 + 3 × 65536 = 200704 bytes.
        return chunks == 0 ? null : new MeasureResult(4096L + chunks * 65536L, true, "evtx");
    }

    /// <summary>REGF/hive: a 4096-byte base block that declares the size of the hive-bins data, a multiple of
    /// 4096, with the first `hbin` right after it. The extent is the base block plus that declared size.</summary>
    public static MeasureResult? RegistryHive(CarveReader r, long start)
    {
        byte[] header = r.Read(start, 48);
        if (header.Length < 48 || Le32(header, 20) != 1 || Le32(header, 24) is < 3 or > 6) { return null; }
        uint bin = Le32(header, 40);
        // The declared hive-bins size must be a positive multiple of 4096 and at most 2 GiB.
        if (bin == 0 || bin % 4096 != 0 || bin > 2L << 30) { return null; }
        byte[] first = r.Read(start + 4096, 4);
        if (first.Length < 4 || Ascii(first, 0, 4) != "hbin") { return null; }
        return new MeasureResult(4096L + bin, true, "hiv");
    }

    /// <summary>PCAP: a 24-byte global header whose magic fixes the byte order, followed by length-prefixed
    /// records. The extent is the end of the last plausible record; a snaplen of 0 or a link type of 0 is
    /// refused.</summary>
    public static MeasureResult? Pcap(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 24);
        if (h.Length < 24) { return null; }
        // Both byte orders of the classic magic occur; the first byte decides how every field is read.
        bool big = h[0] == 0xA1;
        uint Rd(byte[] b, int o) => big ? Be32(b, o) : Le32(b, o);
        uint snaplen = Rd(h, 16), linktype = Rd(h, 20);
        if (snaplen == 0 || snaplen > 16 << 20 || linktype > 300 || linktype == 0) { return null; }
        var window = new Window(r);
        long position = start + 24;
        int records = 0;
        while (position - start < (4L << 30))
        {
            byte[] rec = window.At(position, 16);
            if (rec.Length < 16) { break; }
            uint micro = Rd(rec, 4), caplen = Rd(rec, 8), origlen = Rd(rec, 12);
            // A microsecond field above one billion, or a captured length larger than the original
            // or the snap length, marks the end of valid records.
            if (caplen == 0 || origlen == 0 || caplen > snaplen || caplen > origlen || micro > 1_000_000_000) { break; }
            position += 16 + caplen;
            records++;
        }
        // At least two records are required so that a lone header-shaped match is not kept.
        return records < 2 ? null : new MeasureResult(position - start, true, "pcap");
    }

    /// <summary>ELF (32- and 64-bit): the whole layout of an executable or shared object is fixed by its header —
    /// program-header table of PT_LOAD segments, then section-header table — so the extent is the furthest byte
    /// any well-formed table references, and the writer type names the object the file headers declare rather
    /// than guessing an executable for something that is merely linked.</summary>
    public static MeasureResult? Elf(CarveReader r, long start)
    {
        byte[] eh = r.Read(start, 64);
        if (eh.Length < 52 || eh[4] is not (1 or 2) || eh[5] != 1 || eh[6] != 1) { return null; }
        bool bit64 = eh[4] == 2;
        ushort type = Le16(eh, 16);
        if (type is 0 or > 4) { return null; }
        ulong phoff = bit64 ? Le64(eh, 32) : Le32(eh, 28), shoff = bit64 ? Le64(eh, 40) : Le32(eh, 32);
        int phsize = Le16(eh, bit64 ? 54 : 42), phnum = Le16(eh, bit64 ? 56 : 44);
        int shsize = Le16(eh, bit64 ? 58 : 46), shnum = Le16(eh, bit64 ? 60 : 48);
        int phdr = bit64 ? 56 : 32, shdr = bit64 ? 64 : 40;
        // Entry sizes must match the class's standard size when a table is present, and a file
        // with neither table is refused.
        if ((phnum > 0 && phsize != phdr) || (shnum > 0 && shsize != shdr) || (phnum == 0 && shnum == 0)) { return null; }
        if (phoff > 1L << 30 || shoff > 1L << 31) { return null; }
        long end = bit64 ? 64 : 52;
        if (phnum > 0)
        {
            byte[] table = r.Read(start + (long)phoff, phnum * phdr);
            if (table.Length < phnum * phdr) { return null; }
            end = Math.Max(end, (long)phoff + phnum * phdr);
            for (int i = 0; i < phnum; i++)
            {
                int o = i * phdr;
                // The segment end is file offset plus file size; in 64-bit entries these sit at 8
                // and 32, in 32-bit ones at 4 and 16.
                end = Math.Max(end, (long)(bit64 ? Le64(table, o + 8) + Le64(table, o + 32) : (ulong)Le32(table, o + 4) + Le32(table, o + 16)));
            }
        }
        if (shnum > 0)
        {
            byte[] table = r.Read(start + (long)shoff, shnum * shdr);
            if (table.Length < shnum * shdr) { return null; }
            end = Math.Max(end, (long)shoff + shnum * shdr);
            for (int i = 0; i < shnum; i++)
            {
                int o = i * shdr;
                uint sectionType = Le32(table, o + 4);
                // Types 0 and 8 are skipped: an unused entry or one that takes no file space.
                if (sectionType is 0 or 8) { continue; }
                // Section end is offset plus size; 64-bit fields at 24 and 32, 32-bit ones at 16
                // and 20.
                end = Math.Max(end, (long)(bit64 ? Le64(table, o + 24) + Le64(table, o + 32) : (ulong)Le32(table, o + 16) + Le32(table, o + 20)));
            }
        }
        return end > (2L << 30) ? null : new MeasureResult(end, true, type switch { 3 => "so", 1 => "o", _ => "elf" });
    }

    /// <summary>Mach-O (64-bit and 32-bit, little-endian): a command table after a fixed header, with segment and
    /// data commands carrying file ranges. The extent is the furthest byte any of those ranges reaches.</summary>
    public static MeasureResult? MachO(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 32);
        if (h.Length < 28) { return null; }
        // 0xCF as the first byte marks the 64-bit little-endian magic, whose header is 4 bytes
        // longer.
        bool bit64 = h[0] == 0xCF;
        uint filetype = Le32(h, 12), commands = Le32(h, 16), commandsSize = Le32(h, 20);
        int headerLength = bit64 ? 32 : 28;
        // Each load command is at least 8 bytes, so the command area must hold at least commands ×
        // 8 bytes.
        if (filetype is > 12 or 0 || commands is > 512 or 0 || commandsSize > (1 << 20) || commandsSize < commands * 8u) { return null; }
        byte[] cmds = r.Read(start + headerLength, (int)commandsSize);
        if (cmds.Length < commandsSize) { return null; }
        long end = headerLength + commandsSize;
        int at = 0;
        for (int i = 0; i < commands; i++)
        {
            if (at + 8 > cmds.Length) { return null; }
            uint command = Le32(cmds, at), length = Le32(cmds, at + 4);
            // Each command's own length steps to the next one, so a length under 8 or past the
            // command area is refused.
            if (length < 8 || at + length > cmds.Length) { return null; }
            // Command 0x19 is a 64-bit segment, 0x01 a 32-bit segment and 0x1D a linkedit-data
            // command; each adds its file offset plus size.
            if (command == 0x19 && length >= 0x48) { end = Math.Max(end, (long)(Le64(cmds, at + 0x28) + Le64(cmds, at + 0x30))); }
            else if (command == 0x01 && length >= 0x38) { end = Math.Max(end, (long)Le32(cmds, at + 0x20) + Le32(cmds, at + 0x24)); }
            else if (command == 0x1D && length >= 16) { end = Math.Max(end, (long)Le32(cmds, at + 0x08) + Le32(cmds, at + 0x0C)); }
            at += (int)length;
        }
        // An extent no further than the header means no command pointed into the file.
        return end > (4L << 30) || end <= headerLength ? null : new MeasureResult(end, true, filetype == 6 ? "dylib" : "macho");
    }

    /// <summary>Dalvik DEX: the header declares the file size and its own size, so the extent is exact.</summary>
    public static MeasureResult? Dex(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 40);
        // Bytes 4 to 6 must be ASCII digits and byte 7 a zero terminator.
        if (h.Length < 40 || !char.IsAsciiDigit((char)h[4]) || !char.IsAsciiDigit((char)h[5]) || !char.IsAsciiDigit((char)h[6]) || h[7] != 0) { return null; }
        uint length = Le32(h, 32), headerSize = Le32(h, 36);
        // Only the classic 0x70-byte header is accepted.
        if (headerSize != 0x70 || length < 0x70u || length > 256UL << 20) { return null; }
        return new MeasureResult(length, true, "dex");
    }

    /// <summary>PEM-armored blocks: a Base64 body between BEGIN/END lines, typed by the label. Kept separate from
    /// DER and ASN.1 because a PEM block is self-delimiting, whereas raw DER has no end and is the territory of
    /// the DER measurer.</summary>
    public static MeasureResult? Pem(CarveReader r, long start)
    {
        long position = start;
        int blocks = 0;
        for (; blocks < 64; blocks++)
        {
            byte[] marker = r.Read(position, 11);
            if (marker.Length < 11 || Ascii(marker, 0, 11) != "-----BEGIN ") { break; }
            // Each block must end with the dash run that closes its END line; one line terminator after it
            // is absorbed.
            long end = r.IndexOf(position, 256L * 1024, "-----END "u8);
            if (end < 0) { break; }
            // The dash run closing the END label must appear within 128 bytes of "-----END ".
            long endLine = r.IndexOf(end + 9, 128, "-----"u8);
            if (endLine < 0) { break; }
            position = endLine + 5;
            byte[] term = r.Read(position, 2);
            // Absorbs a CR, then an LF either directly after the dashes or after that CR, so LF,
            // CRLF and CR endings all add their bytes.
            if (term.Length != 0 && term[0] == '\r') { position += 1; }
            if (term.Length != 0 && (term[0] == '\n' || (term.Length > 1 && term[1] == '\n'))) { position += 1; }
        }
        return blocks == 0 ? null : new MeasureResult(position - start, true, "pem");
    }

    /// <summary>LZ4 frame format: the frame descriptor fixes the header length and the maximum block size, and
    /// each block declares its own size up to the zero end mark, so the extent is exact.</summary>
    public static MeasureResult? Lz4(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 16);
        if (h.Length < 7) { return null; }
        byte flg = h[4], bd = h[5];
        // Version bits must be 01, the reserved bits clear, and the block-size code between 4 and
        // 7.
        if (flg >> 6 != 1 || (flg & 2) != 0 || (bd & 0x8F) != 0 || ((bd >> 4) & 7) < 4) { return null; }
        bool blockChecksum = (flg & 0x10) != 0, contentSize = (flg & 8) != 0, checksum = (flg & 4) != 0, dictionary = (flg & 1) != 0;
        // Example: code 4 gives 2^(8+8) = 64 KiB, code 7 gives 4 MiB.
        long maxBlock = 1L << (8 + 2 * ((bd >> 4) & 7));
        // Magic, FLG and BD, the optional 8-byte content size and 4-byte dictionary ID, then the
        // one header-checksum byte.
        long at = start + 4 + 2 + (contentSize ? 8 : 0) + (dictionary ? 4 : 0) + 1;
        for (int blocks = 0; blocks < 20_000_000; blocks++)
        {
            byte[] block = r.Read(at, 4);
            if (block.Length < 4) { return null; }
            uint word = Le32(block, 0);
            at += 4;
            if (word == 0) { return blocks == 0 ? null : new MeasureResult(at + (checksum ? 4 : 0) - start, true, "lz4"); }
            // The high bit marks an uncompressed block and is not part of the size.
            long length = word & 0x7FFF_FFFF;
            if (length > maxBlock) { return null; }
            at += length + (blockChecksum ? 4 : 0);
            if (at - start > 64L << 30) { return null; }
        }
        return null;
    }

    /// <summary>Zstandard: the frame header is fully determined by its own field widths, and every block inside
    /// declares its size and never exceeds 2^17, so the extent is exact rather than a heuristic match.</summary>
    public static MeasureResult? Zstd(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 6);
        if (h.Length < 6) { return null; }
        byte desc = h[4];
        // Bit 3 of the descriptor is reserved and must be clear.
        if ((desc & 8) != 0) { return null; }
        bool single = (desc >> 5 & 1) != 0, checksum = (desc & 4) != 0;
        // The frame-content-size field width: 0, 1, 2, 4 or 8 bytes, where code 0 gives 1 byte
        // only for a single-segment frame.
        int contentSizeBytes = desc >> 6 == 0 ? (single ? 1 : 0) : (desc >> 6 == 1 ? 2 : (desc >> 6 == 2 ? 4 : 8));
        int dictionaryIdBytes = (desc & 3) == 0 ? 0 : (desc & 3) == 1 ? 1 : (desc & 3) == 2 ? 2 : 4;
        // Magic and descriptor, then a window byte unless single-segment, the dictionary ID, and
        // the content size.
        long at = start + 5 + (single ? 0 : 1) + dictionaryIdBytes + contentSizeBytes;
        for (int blocks = 0; blocks < 20_000_000; blocks++)
        {
            byte[] b = r.Read(at, 3);
            if (b.Length < 3) { return null; }
            uint hdr = (uint)(b[0] | b[1] << 8 | b[2] << 16);
            int type = (int)((hdr >> 1) & 3);
            long size = hdr >> 3;
            // Block type 3 is reserved; an empty block that is not the last one is refused.
            if (type == 3 || size > 131072 || (size == 0 && (hdr & 1) == 0)) { return null; }
            // An RLE block (type 1) stores a single byte whatever its declared size.
            at += 3 + (type == 1 ? 1 : size);
            if ((hdr & 1) != 0)
            {
                if (checksum) { at += 4; }
                // A one-block frame shorter than 12 bytes is refused as too small to be a real
                // frame.
                return blocks == 0 && at - start < 12 ? null : new MeasureResult(at - start, true, "zst");
            }
            if (at - start > 64L << 30) { return null; }
        }
        return null;
    }

    /// <summary>Unix `ar` container: an 8-byte magic then 60-byte member headers, each declaring its data size.
    /// Debian packages are the consumer that matters most; anything smaller is exactly bounded too, so one
    /// confident walker beats inventing a reader per inner compression.</summary>
    public static MeasureResult? Ar(CarveReader r, long start)
    {
        var window = new Window(r);
        long position = start + 8;
        int members = 0;
        string first = "";
        for (; members < 100000 && position - start < 8L * GB; members++)
        {
            byte[] header = window.At(position, 60);
            if (header.Length < 60 || header[58] != '`' || header[59] != '\n'
                || !long.TryParse(Ascii(header, 48, 10).Trim(), out long data) || data < 0) { break; }
            if (members == 0) { first = Ascii(header, 0, 16).Trim(); }
            // Member data is padded to an even length, so an odd size gets one extra byte.
            position += 60 + data + (data & 1);
        }
        // Fewer than two members is refused; a first member named debian-binary marks a Debian
        // package.
        return members < 2 ? null : new MeasureResult(position - start, true, first.StartsWith("debian-binary", StringComparison.Ordinal) ? "deb" : "a");
    }
}
