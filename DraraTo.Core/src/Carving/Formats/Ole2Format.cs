/*
 * Measures a Compound File Binary container from its header and FAT, then guesses the file type
 * from its directory. Measure validates the header, CollectFatSectors gathers the FAT sector
 * numbers from the header DIFAT and its chained sectors, and the highest non-free FAT entry sets
 * the length. Classify reads directory entry names by walking the directory chain through the same
 * FAT sector list. For Word and Excel it also reads the start of a named stream to pick a subtype.
 * Every chain walk stops on a reserved marker, an unreadable sector or a fixed hop limit.
 */
namespace DraraTo.Core.Carving.Formats;

/// <summary>
/// MS-CFB measurement driven entirely by the FAT. Sector n lives at offset
/// (n+1)*sectorSize, and the last used sector is counted whole.
/// </summary>
internal static class Ole2Format
{
    /// <summary>
    /// Sector numbers above this value are reserved markers such as end-of-chain or free, so every
    /// walk treats them as the end of a list.
    /// </summary>
    private const uint MaxRegularSector = 0xFFFFFFFA;
    private const uint FreeSector = 0xFFFFFFFF;
    /// <summary>
    /// Upper bound on the measured length, also used to reject absurd FAT sector counts in the
    /// header.
    /// </summary>
    private const long Cap = 2L * 1024 * 1024 * 1024;

    public static MeasureResult? Measure(CarveReader r, long start)
    {
        var header = r.Read(start, 512);
        if (header.Length < 512)
            return null;

        int majorVersion = BitConverter.ToUInt16(header, 26); // v0x0003 / v0x0004.
        int shift = BitConverter.ToUInt16(header, 30);
        bool supported = (majorVersion == 3 && shift == 9) || (majorVersion == 4 && shift == 12);
        if (BitConverter.ToUInt16(header, 28) != 0xFFFE || !supported) // Little-endian & 512-byte or 4096-byte sectors.
            return null;

        // Shift 9 gives 512-byte sectors and shift 12 gives 4096-byte sectors, so a FAT sector
        // holds 128 or 1024 four-byte entries.
        int sectorSize = 1 << shift;
        int perFatSector = sectorSize / 4;

        uint fatSectorCount = BitConverter.ToUInt32(header, 44);
        // The container cap also bounds the FAT, so a pathological count is rejected before
        // any sector is read.
        if (fatSectorCount == 0 || fatSectorCount > Cap / sectorSize / perFatSector + 1)
            return null;

        // DIFAT: the first 109 entries live in the header; the rest are a chained list.
        var fatSectors = CollectFatSectors(r, start, header, sectorSize, fatSectorCount);
        if (fatSectors.Count == 0)
            return null;

        // Fewer FAT sectors than the header promised means the DIFAT chain broke or held a marker
        // early; the length is then only an estimate.
        bool fatComplete = fatSectors.Count == fatSectorCount;

        // Last used sector = highest non-free position in the FAT.
        long highest = -1;
        // Scanning from the last FAT sector and its last entry backward stops at the first
        // allocated entry, which is the highest used sector. An unreadable FAT sector is skipped
        // in favour of an earlier one, which can only shorten the result.
        for (int f = fatSectors.Count - 1; f >= 0 && highest < 0; f--)
        {
            byte[]? fat = ReadSector(r, start, fatSectors[f], sectorSize);
            if (fat is null)
            {
                fatComplete = false;
                continue;
            }
            for (int e = perFatSector - 1; e >= 0; e--)
            {
                if (BitConverter.ToUInt32(fat, e * 4) != FreeSector)
                {
                    highest = (long)f * perFatSector + e;
                    break;
                }
            }
        }
        if (highest < 0)
            return null; // Allocation table not found — not strong enough to claim.

        // Example with 512-byte sectors: highest = 10 gives (10 + 2) * 512 = 6144, since sector 10
        // starts at 11 * 512 = 5632 and ends at 6144.
        long length = (highest + 2) * sectorSize; // +1 header sector, +1 zero-based index.
        if (length > Cap)
            return null;

        string? classified = Classify(r, start, header, sectorSize, fatSectors, length, out string? extraNote);
        // Classify's note is kept only when the FAT is complete; an incomplete table replaces it
        // with the estimate warning.
        string note = fatComplete
            ? extraNote is null
                ? "Length comes from the sector table: sector contents were not verified, and the last sector is counted whole."
                : extraNote + " Length comes from the sector table: sector contents were not verified, and the last sector is counted whole."
            : "Allocation table is incomplete; the length is an estimate.";
        return new MeasureResult(length, fatComplete, classified, note);
    }

    private static List<uint> CollectFatSectors(CarveReader r, long start, byte[] header, int sectorSize, uint expected)
    {
        // The preallocation is capped so that a large header count does not reserve a huge list
        // before any sector is read.
        var sectors = new List<uint>((int)Math.Min(expected, 8192));
        for (int i = 0; i < 109 && sectors.Count < expected; i++)
        {
            uint s = BitConverter.ToUInt32(header, 76 + i * 4);
            // A reserved marker in the header DIFAT ends the list there, and the chained DIFAT is
            // still tried afterward.
            if (s > MaxRegularSector)
                break;
            sectors.Add(s);
        }

        uint next = BitConverter.ToUInt32(header, 68); // First DIFAT sector.
        // The last four bytes of each DIFAT sector point to the next DIFAT sector, so it holds one
        // fewer FAT entry; with 512-byte sectors that leaves 127.
        int perDifat = sectorSize / 4 - 1;
        for (int chain = 0; chain < 100000 && next <= MaxRegularSector && sectors.Count < expected; chain++)
        {
            byte[]? d = ReadSector(r, start, next, sectorSize);
            if (d is null)
                break;
            for (int i = 0; i < perDifat && sectors.Count < expected; i++)
            {
                uint s = BitConverter.ToUInt32(d, i * 4);
                if (s > MaxRegularSector)
                    break;
                sectors.Add(s);
            }
            next = BitConverter.ToUInt32(d, perDifat * 4);
        }
        return sectors;
    }

    private static byte[]? ReadSector(CarveReader r, long start, uint sector, int sectorSize)
    {
        // The header takes the first sector-sized slot, so sector 0 begins one sector past start.
        // The long arithmetic keeps large sector numbers from overflowing.
        byte[] d = r.Read(start + (sector + 1L) * sectorSize, sectorSize);
        return d.Length == sectorSize ? d : null;
    }

    /// <summary>
    /// File type from the directory's stream names, with an optional note for the user.
    /// </summary>
    private static string? Classify(CarveReader r, long start, byte[] header, int sectorSize,
        List<uint> fatSectors, long length, out string? note)
    {
        note = null;
        var streams = new Dictionary<string, (uint Sector, long Length)>(StringComparer.Ordinal);
        // The streams dictionary filled here is what the Word and Excel subtype checks use to find
        // their stream start sectors.
        var names = ReadDirectoryNames(r, start, header, sectorSize, fatSectors, streams);
        if (names.Count == 0)
        {
            // Directory unreadable: fall back to searching the body for well-known stream names.
            var bytes = r.Read(start, (int)Math.Min(length, 2_097_152));
            // Masking off the low bit drops a trailing odd byte so the UTF-16 decode covers whole
            // characters only.
            string text = System.Text.Encoding.Unicode.GetString(bytes, 0, bytes.Length & ~1);
            foreach (string known in new[] { "WordDocument", "Workbook", "PowerPoint Document",
                "VisioDocument", "__properties_version1.0", "EncryptedPackage" })
                if (text.Contains(known, StringComparison.Ordinal))
                    names.Add(known);
        }

        bool Has(string name) => names.Contains(name);
        bool AnyStartsWith(string prefix) => names.Any(n => n.StartsWith(prefix, StringComparison.Ordinal));

        // The order of these checks decides the result when a directory holds names from several
        // families, so an encrypted package wins over everything else.
        if (Has("EncryptedPackage"))
        {
            note = "Password-protected Office 2007+ file; if Word cannot open it, rename it to .xlsx or .pptx.";
            return "docx";
        }
        if (Has("WordDocument"))
            return IsWordTemplate(r, start, sectorSize, streams) ? "dot" : "doc";
        if (Has("Workbook") || Has("Book"))
            return ClassifyExcel(r, start, sectorSize, fatSectors, streams, out note);
        if (Has("PowerPoint Document"))
        {
            note = "Legacy PowerPoint file: this carver does not currently distinguish a presentation (.ppt) from a slide show (.pps), so it is saved as .ppt. A surviving original filename is preserved by filesystem scans.";
            return "ppt";
        }
        if (Has("VisioDocument")) return "vsd";
        if (AnyStartsWith("__substg1.0_") || Has("__properties_version1.0")) return "msg";
        if (Has("Quill")) return "pub";
        if (AnyStartsWith("TBknd") || Has("Props9") || Has("Props12") || Has("Props14")) return "mpp";
        if (Has("FileHeader") && (Has("BodyText") || Has("DocInfo"))) return "hwp";
        if (Has("MatOST") || Has("MM")) return "wps";
        if (Has("PerfectOffice_MAIN")) return "wpd";
        if (Has("NativeContent_MAIN")) return "qpw";
        if (Has("StarWriterDocument")) return "sdw";
        if (Has("StarCalcDocument")) return "sdc";
        if (Has("StarDrawDocument3")) return "sda";
        if (Has("Catalog") || AnyStartsWith("256_") || AnyStartsWith("96_")) return "db";

        // Installer packages encode their stream names into the 0x3800-0x4840 range.
        if (names.Any(n => n.Any(c => c is >= '\u3800' and <= '\u4840')))
            return "msi";
        // Installer names are tested before this fallback; a container with only a summary stream
        // is reported as a Word document.
        if (!Has("\u0005SummaryInformation"))
            return "ole";
        return "doc"; // CFB holding a summary stream but no known app payload.
    }

    /// <summary>Excel subtype from the workbook stream's first records.</summary>
    private static string? ClassifyExcel(CarveReader r, long start, int sectorSize,
        List<uint> fatSectors, Dictionary<string, (uint Sector, long Length)> streams, out string? note)
    {
        note = null;
        // A missing entry yields the default tuple with length 0, which falls into the uncertain
        // branch below.
        var stream = streams.TryGetValue("Workbook", out var workbook) ? workbook
            : streams.TryGetValue("Book", out workbook) ? workbook : default;
        if (stream.Length < 4096 || stream.Sector > MaxRegularSector) // Ministreams and damaged entries: stream unread.
        {
            note = "Excel workbook — subtype uncertain: the workbook stream could not be read.";
            return "xls";
        }
        // Up to 64 KiB of the stream is collected by following its FAT chain; the last sector read
        // may take it slightly past the limit.
        var data = ReadStreamPrefix(r, start, sectorSize, fatSectors, stream.Sector, 65536);
        int p = 0;
        // The record walk is bounded so a damaged stream cannot run on.
        for (int records = 0; records < 500 && p + 4 <= data.Length; records++)
        {
            var type = BitConverter.ToUInt16(data, p);
            var length = BitConverter.ToUInt16(data, p + 2);
            bool bof = type == 0x0009 || type == 0x0209 || type == 0x0409 || type == 0x0809;
            // Each record is a 2-byte type and a 2-byte payload length. The first record must be a
            // BOF, and a record that runs past the bytes read ends the walk.
            if (p + 4 + length > data.Length || (records == 0 && !bof))
                break;
            if (type == 0x002F) { note = "Encrypted Excel workbook — subtype uncertain."; return "xls"; }
            if (type == 0x0060) return "xlt";
            // Reaching 0x000A, the BIFF end-of-file record, without an earlier 0x0060 means a
            // plain workbook.
            if (type == 0x000A) return "xls";
            p += 4 + length;
        }
        note = "Excel workbook — subtype uncertain: the workbook header could not be read to its end.";
        return "xls";
    }

    /// <summary>Stream contents following the FAT chain from the named start sector.</summary>
    private static byte[] ReadStreamPrefix(CarveReader r, long start, int sectorSize, List<uint> fatSectors,
        uint first, int maxBytes)
    {
        var bytes = new MemoryStream();
        int perFatSector = sectorSize / 4;
        uint s = first;
        for (int hops = 0; hops < 4096 && s <= MaxRegularSector && bytes.Length < maxBytes; hops++)
        {
            byte[]? block = ReadSector(r, start, s, sectorSize);
            if (block is null)
                break;
            bytes.Write(block);
            // Example with 512-byte sectors: for s = 300, the next link is entry 44 of FAT sector
            // 2, at byte 176. The FAT sector is reread on every hop.
            long fatIndex = s / perFatSector;
            if (fatIndex >= fatSectors.Count)
                break;
            byte[]? fat = ReadSector(r, start, fatSectors[(int)fatIndex], sectorSize);
            if (fat is null)
                break;
            s = BitConverter.ToUInt32(fat, (int)(s % perFatSector) * 4);
        }
        return bytes.ToArray();
    }

    /// <summary>Word template: the FIB identifier (WordDocument +0x0) is 0xA5DC or 0xA5EC, and the
    /// flags word at +0xA has bit 0 set and bit 1 clear.</summary>
    private static bool IsWordTemplate(CarveReader r, long start, int sectorSize,
        Dictionary<string, (uint Sector, long Length)> streams)
    {
        if (!streams.TryGetValue("WordDocument", out var word) || word.Length < 4096 || word.Sector > MaxRegularSector)
            return false;
        // Only the first sector is read because both FIB fields checked here lie within its first
        // 12 bytes.
        var fib = ReadSector(r, start, word.Sector, sectorSize);
        if (fib is null)
            return false;
        ushort fibId = BitConverter.ToUInt16(fib, 0), flags = BitConverter.ToUInt16(fib, 10);
        return (fibId == 0xA5DC || fibId == 0xA5EC) && (flags & 0x0001) != 0 && (flags & 0x0002) == 0;
    }

    /// <summary>Every directory entry name. When
    /// <paramref name="streams"/> is given, named entries also record their start sector
    /// and length - streams under the 4096 cutoff live in the root ministream and are
    /// unreadable via the regular FAT chain.</summary>
    private static HashSet<string> ReadDirectoryNames(CarveReader r, long start, byte[] header, int sectorSize,
        List<uint> fatSectors, Dictionary<string, (uint Sector, long Length)>? streams = null)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        int perFatSector = sectorSize / 4;
        uint dir = BitConverter.ToUInt32(header, 48);
        // Each sector holds sectorSize / 128 directory entries, so the hop limit bounds the walk
        // on a looping chain.
        for (int hops = 0; hops < 512 && dir <= MaxRegularSector; hops++) // sectorSize/128 entries per sector.
        {
            byte[]? block = ReadSector(r, start, dir, sectorSize);
            if (block is null)
                break;
            for (int e = 0; e + 128 <= block.Length; e += 128)
            {
                // The name length counts the UTF-16 terminator, so nameBytes - 2 strips it, and
                // only storage, stream and root entries are taken.
                int nameBytes = BitConverter.ToUInt16(block, e + 64);
                byte type = block[e + 66];
                if ((type is 1 or 2 or 5) && nameBytes is >= 4 and <= 64 && (nameBytes & 1) == 0)
                {
                    var name = System.Text.Encoding.Unicode.GetString(block, e, nameBytes - 2);
                    names.Add(name);
                    // TryAdd keeps the first entry for a repeated name. The start sector is at
                    // offset 116 and only the low 32 bits of the size, at offset 120, are read.
                    streams?.TryAdd(name, (BitConverter.ToUInt32(block, e + 116),
                        BitConverter.ToUInt32(block, e + 120)));
                }
            }
            long fatIndex = dir / perFatSector;
            if (fatIndex >= fatSectors.Count)
                break;
            byte[]? fat = ReadSector(r, start, fatSectors[unchecked((int)fatIndex)], sectorSize);
            if (fat is null)
                break;
            // The directory chain advances through the same FAT lookup as ReadStreamPrefix.
            dir = BitConverter.ToUInt32(fat, unchecked((int)(dir % perFatSector)) * 4);
        }
        return names;
    }
}
