using System.Buffers.Binary;
using System.Text;

namespace DraraTo.Core.FileSystems.Fat;

/// <summary>
/// One parsed directory entry from a FAT directory buffer, with its preceding
/// long-name entries already folded in. Pure parsing — no I/O, so it can be tested
/// without a backing device.
/// </summary>
public sealed class FatDirectoryEntry
{
    public string Name { get; init; } = "";
    public bool IsDeleted { get; init; }
    public bool IsDirectory { get; init; }
    public bool IsVolumeLabel { get; init; }
    public uint FirstCluster { get; init; }
    public ulong SizeBytes { get; init; }
    public DateTime? Modified { get; init; }

    /// <summary>exFAT only: the stream-extension entry marked its allocation contiguous.</summary>
    public bool IsContiguous { get; init; }

    public bool IsDotEntry => Name is "." or "..";
}

/// <summary>
/// Parses FAT (8.3 + LFN) directory buffers into <see cref="FatDirectoryEntry"/>s.
/// Stateless — no I/O.
/// </summary>
public static class FatDirectoryEntryParser
{
    private const byte DeletedMarker = 0xE5;
    private const byte KanjiEscape = 0x05; // in byte 0 of a short entry: means 0xE5
    private const byte LongNameAttribute = 0x0F;

    /// <summary>
    /// Parse every entry in <paramref name="buffer"/>, one 32-byte entry at a time,
    /// until the end marker. <paramref name="unit"/>/<paramref name="unitOk"/> describe
    /// a device-unit grid: an entry at <c>offset / unit</c> whose flag is false is
    /// skipped along with any half-accumulated long-name run its loss interrupted.
    /// </summary>
    public static List<FatDirectoryEntry> Parse(ReadOnlySpan<byte> buffer, int unit = 0, ReadOnlySpan<bool> unitOk = default)
    {
        var results = new List<FatDirectoryEntry>();
        var longNameParts = new List<string>();
        byte pendingChecksum = 0;
        bool pendingDeleted = false;

        for (int offset = 0; offset + 32 <= buffer.Length; offset += 32)
        {
            var entry = buffer.Slice(offset, 32);
            // A lost unit may have held long-name parts, so any partial run is dropped. That way a
            // later entry cannot take a name with pieces missing.
            if (!UnitReadable(offset, unit, unitOk))
            {
                longNameParts.Clear();
                continue;
            }

            byte firstByte = entry[0];
            // A zero first byte marks the end of the directory, so nothing after it is read, not
            // even deleted entries.
            if (firstByte == 0)
                break;

            byte attr = entry[11];
            // Only the low six attribute bits are compared, so long-name parts with the top two
            // bits set are still seen as long-name parts.
            if ((attr & 0x3F) == LongNameAttribute)
            {
                // A part whose checksum or deleted state differs from the pending run
                // starts a new name instead of being spliced onto an unrelated one.
                bool deleted = firstByte == DeletedMarker;
                if (longNameParts.Count > 0)
                {
                    // A checksum or deleted state that does not match starts a new name instead of
                    // joining one that has nothing to do with it.
                    if (entry[13] != pendingChecksum || deleted != pendingDeleted)
                        longNameParts.Clear();
                }
                pendingChecksum = entry[13];
                pendingDeleted = deleted;
                // Long-name parts are stored last piece first, so each new part goes at the front.
                longNameParts.Insert(0, ExtractLongNamePart(entry));
                continue;
            }

            bool isDeleted = firstByte == DeletedMarker;
            bool isVolumeLabel = (attr & 0x08) != 0;
            string sfn = ExtractShortName(entry, isDeleted, attr);
            // Use the pending long name only when it shares this entry's deleted state
            // and, for live entries, its checksum matches this short name.
            string name = longNameParts.Count > 0
                && (isDeleted || pendingChecksum == ShortNameChecksum(entry))
                && pendingDeleted == isDeleted
                ? string.Concat(longNameParts)
                : sfn;
            // The run is cleared whether it was used or not, so it can never move on to the next
            // short entry.
            longNameParts.Clear();

            uint highCluster = BitConverter.ToUInt16(entry.Slice(20, 2));
            uint lowCluster = BitConverter.ToUInt16(entry.Slice(26, 2));
            ushort wrtTime = BitConverter.ToUInt16(entry.Slice(22, 2));
            ushort wrtDate = BitConverter.ToUInt16(entry.Slice(24, 2));
            results.Add(new FatDirectoryEntry
            {
                Name = name,
                IsDeleted = isDeleted,
                IsDirectory = (attr & 0x10) != 0,
                IsVolumeLabel = isVolumeLabel,
                FirstCluster = (highCluster << 16) | lowCluster,
                SizeBytes = BitConverter.ToUInt32(entry.Slice(28, 4)),
                Modified = DecodeFatDateTime(wrtDate, wrtTime),
            });
        }
        return results;
    }

    private static bool UnitReadable(int offset, int unit, ReadOnlySpan<bool> unitOk) =>
        unit <= 0 || unitOk.IsEmpty
        || (uint)(offset / unit) >= (uint)unitOk.Length
        || unitOk[offset / unit];

    private static string ExtractShortName(ReadOnlySpan<byte> entry, bool isDeleted, byte attr)
    {
        byte[] rawName = entry.Slice(0, 11).ToArray();
        // A stored 0x05 stands for a real 0xE5 first character. Because this runs before the
        // deleted check replaces the first character, a deleted entry still shows "_".
        if (rawName[0] == KanjiEscape)
            rawName[0] = DeletedMarker;

        string baseName = Encoding.Latin1.GetString(rawName, 0, 8).TrimEnd();
        string ext = Encoding.Latin1.GetString(rawName, 8, 3).TrimEnd();
        bool lowerBase = (entry[12] & 0x08) != 0;
        bool lowerExt = (entry[12] & 0x10) != 0;
        if (lowerBase) baseName = baseName.ToLowerInvariant();
        if (lowerExt) ext = ext.ToLowerInvariant();
        // Deleted entries lose the first character of their name, so mark the loss the
        // way Windows and forensic tools do ("_" + remainder).
        if (isDeleted && baseName.Length > 0)
            baseName = "_" + baseName.Substring(1);

        // Volume labels are 11 characters with no dot, so base and extension are joined with
        // nothing between them.
        if ((attr & 0x08) != 0)
            return (baseName + ext).Trim();

        return ext.Length > 0 ? $"{baseName}.{ext}" : baseName;
    }

    /// <summary>The characters one long-name part holds: 13 UTF-16 units at bytes 1-10, 14-25 and
    /// 28-31, up to the 0x0000 terminator (the rest of the last part is 0xFFFF padding).</summary>
    private static string ExtractLongNamePart(ReadOnlySpan<byte> entry)
    {
        var sb = new StringBuilder(13);
        foreach (var (start, count) in new[] { (1, 5), (14, 6), (28, 2) })
            for (int i = 0; i < count; i++)
            {
                char c = (char)BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(start + i * 2, 2));
                if (c == '\0' || c == '\uFFFF') return sb.ToString();
                sb.Append(c);
            }
        return sb.ToString();
    }

    /// <summary>The 8-bit checksum Windows stores in every LFN part of a name, over the
    /// owning short entry's raw 8+3 bytes.</summary>
    private static byte ShortNameChecksum(ReadOnlySpan<byte> entry)
    {
        byte sum = 0;
        for (int i = 0; i < 11; i++)
            sum = (byte)(((sum & 1) != 0 ? 0x80 : 0) + (sum >> 1) + entry[i]);
        return sum;
    }

    /// <summary>Turn packed FAT date/time fields into a local timestamp (2-second
    /// resolution), or <c>null</c> for the zero/invalid values corrupted or fresh
    /// volumes report — internal so unit tests can verify the bit layout directly.</summary>
    internal static DateTime? DecodeFatDateTime(ushort date, ushort time)
    {
        if (date == 0) return null;
        int year = 1980 + (date >> 9);
        int month = (date >> 5) & 15;
        int day = date & 31;
        int hour = time >> 11;
        int minute = (time >> 5) & 63;
        // Seconds are stored halved, so a 5-bit value of 29 gives 58 seconds.
        int second = (time & 31) * 2;
        // The range checks catch most bad values. A day past the month's end, such as 31 February,
        // still reaches the constructor and is caught below.
        if (month is < 1 or > 12 || day < 1 || hour > 23 || minute > 59 || second > 59)
            return null;
        try
        {
            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
