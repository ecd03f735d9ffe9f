using System.Buffers.Binary;
using System.Text;

namespace DraraTo.Core.FileSystems.Fat;

/// <summary>
/// Decodes the contents of an exFAT directory. An exFAT directory is a
/// set of 32-byte entries with no dot records: a file is a primary entry
/// (0x85, carrying the entry set's secondary count) followed by a
/// stream-extension entry (0xC0, which carries size + chain location) and
/// 0xC1 name entries.
/// </summary>
public static class ExFatDirectoryParser
{
    public const byte FileEntry = 0x85;
    public const byte StreamEntry = 0xC0;
    public const byte NameEntry = 0xC1;
    public const byte BitmapEntry = 0x81;

    /// <summary>The cluster-heap allocation bitmap's location, from the root
    /// directory's 0x81 entry.</summary>
    public sealed record BitmapLocation(uint FirstCluster, ulong Length);

    /// <summary>
    /// Parse a directory buffer. Pass <paramref name="unitOk"/> when the
    /// buffer's <paramref name="unit"/>-sized pieces aren't all backed by
    /// real clusters: <c>unitOk[i]</c> says piece <c>i</c> is genuine,
    /// unreadable pieces are skipped, and the parse resumes at the end of an
    /// entry set that spans a gap.
    /// </summary>
    public static List<FatDirectoryEntry> Parse(ReadOnlySpan<byte> buffer, out BitmapLocation? bitmap,
        int unit = 0, ReadOnlySpan<bool> unitOk = default)
    {
        bitmap = null;
        var list = new List<FatDirectoryEntry>();
        int offset = 0;

        while (offset + 32 <= buffer.Length)
        {
            var entry = buffer.Slice(offset, 32);
            byte type = entry[0];
            // Entries in pieces marked unreadable are stepped over one at a time, so an end marker
            // or primary entry inside a gap never counts.
            if (!UnitReadable(offset, unit, unitOk)) { offset += 32; continue; }

            // 0x00 marks the end of the directory.
            if (type == 0x00) break;

            bool inUse = (type & 0x80) != 0;
            // Setting the in-use bit folds deleted entries (for example 0x05) onto their live type
            // (0x85), so deleted files parse through the same path.
            byte baseType = (byte)(type | 0x80);

            // The allocation bitmap entry (cluster heap free-space map).
            if (baseType == BitmapEntry && inUse && bitmap == null)
            {
                bitmap = new BitmapLocation(
                    BinaryPrimitives.ReadUInt32LittleEndian(entry[20..]),
                    BinaryPrimitives.ReadUInt64LittleEndian(entry[24..]));
                offset += 32;
                continue;
            }

            if (baseType != FileEntry) { offset += 32; continue; }

            int secondaryCount = entry[1];
            int setEnd = offset + 32 * (1 + secondaryCount);
            // A primary entry with no secondaries cannot hold a stream entry, so only that single
            // slot is skipped.
            if (secondaryCount < 1) { offset += 32; continue; }
            // A set that runs past the buffer is skipped one slot at a time, so any whole entries
            // after the primary are still scanned.
            if (setEnd > buffer.Length) { offset += 32; continue; }
            if (!RangeReadable(offset, setEnd, unit, unitOk))
            {
                // Unreadable boundary (a span between two recovered pieces):
                // the primary entry cannot be validated, so don't add it —
                // but resume after the set so the entries that follow it
                // inside the same recovered piece aren't lost with the gap.
                offset = setEnd;
                continue;
            }

            ushort attrs = BinaryPrimitives.ReadUInt16LittleEndian(entry[4..]);
            uint timestamp = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);

            var stream = buffer.Slice(offset + 32, 32);
            // If the first secondary is not a stream entry, the set is unreliable. Scanning
            // resumes at the next slot rather than trusting secondaryCount.
            if ((byte)(stream[0] | 0x80) != StreamEntry) { offset += 32; continue; }
            bool contiguous = (stream[1] & 0x02) != 0;
            int nameLen = stream[3];
            uint firstCluster = BinaryPrimitives.ReadUInt32LittleEndian(stream[20..]);
            ulong dataSize = BinaryPrimitives.ReadUInt64LittleEndian(stream[24..]);

            var name = new StringBuilder(nameLen);
            // Name entries start at the second secondary, and each holds up to 15 UTF-16
            // characters. Example: a 20-character name takes entries 2 and 3, with 15 + 5
            // characters.
            for (int s = 2; s <= secondaryCount && name.Length < nameLen; s++)
            {
                var nameEntry = buffer.Slice(offset + 32 * s, 32);
                // A missing or wrong name entry leaves the name short instead of failing the whole
                // entry.
                if ((byte)(nameEntry[0] | 0x80) != NameEntry) break;
                int take = Math.Min(15, nameLen - name.Length);
                name.Append(Encoding.Unicode.GetString(nameEntry.Slice(2, take * 2)));
            }

            list.Add(new FatDirectoryEntry
            {
                Name = name.ToString().TrimEnd('\0'),
                IsDeleted = !inUse,
                IsDirectory = (attrs & 0x0010) != 0,
                FirstCluster = firstCluster,
                SizeBytes = dataSize,
                IsContiguous = contiguous,
                Modified = FatDirectoryEntryParser.DecodeFatDateTime((ushort)(timestamp >> 16), (ushort)(timestamp & 0xFFFF)),
            });

            // Jump past the whole entry set so legitimate secondary entries
            // aren't themselves parsed as primaries.
            offset = setEnd;
        }

        return list;
    }

    private static bool UnitReadable(int offset, int unit, ReadOnlySpan<bool> unitOk)
    {
        if (unit <= 0 || unitOk.IsEmpty) return true;
        int i = offset / unit;
        // Offsets beyond the flag array count as readable.
        return (uint)i >= (uint)unitOk.Length || unitOk[i];
    }

    private static bool RangeReadable(int from, int to, int unit, ReadOnlySpan<bool> unitOk)
    {
        if (unit <= 0 || unitOk.IsEmpty) return true;
        // Steps from the start of the piece holding from, so a set starting mid-piece still
        // reaches every piece it touches.
        for (int o = from - from % unit; o < to; o += unit)
            if (!UnitReadable(o, unit, unitOk)) return false;
        return true;
    }
}
