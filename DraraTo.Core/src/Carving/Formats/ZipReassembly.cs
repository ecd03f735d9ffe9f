using System.IO.Compression;
using System.Text;

namespace DraraTo.Core.Carving.Formats;

/// <summary>
/// ZIP helpers shared by the carver and document salvage.
/// </summary>
public static class ZipReassembly
{
    private static readonly uint[] CrcTable = BuildCrcTable();

    // Fragment boundaries fall on sector boundaries.
    private const int Alignment = 512;
    // A directory bigger than this is not a plausible match for a carved archive.
    private const int MaxDirectoryBytes = 16 * 1024 * 1024;
    // Parts bigger than this are matched by their local header alone, not read and checked.
    private const long MaxCheckedBytes = 64L * 1024 * 1024;
    // Bytes read in all while looking for the cut inside one part; past it the cut is refused.
    private const long CutBudget = 256L * 1024 * 1024;

    private sealed record Entry(string Name, long LocalOffset, int Method, int Flags, uint Crc,
        long CompressedSize, long UncompressedSize);

    /// <summary>
    /// Two extents (head and tail fragment) when the central directory before the end record at
    /// <paramref name="eocdOffset"/> describes parts that split cleanly between the bytes at
    /// <paramref name="start"/> and a tail that ends with that directory, otherwise null. Like
    /// <see cref="Mp4Reassembly"/> every verdict comes from the container: each part's local
    /// header and CRC-32 must check out where the split puts it, and a cut that cannot be
    /// established is refused rather than guessed. Scope: two pieces, the tail after the head on
    /// the device and holding the whole central directory.
    /// </summary>
    public static IReadOnlyList<CarvedExtent>? TryReassemble(CarveReader r, long start, long eocdOffset)
    {
        byte[] eocd = r.Read(eocdOffset, 22);
        if (eocd.Length < 22) return null;
        int count = BitConverter.ToUInt16(eocd, 10);
        long cdSize = BitConverter.ToUInt32(eocd, 12);
        long cdOffset = BitConverter.ToUInt32(eocd, 16);
        int comment = BitConverter.ToUInt16(eocd, 20);

        // The tail ends with the directory, so the directory's true place against its stored
        // offset is how far the tail moved from where it belongs.
        long directory = eocdOffset - cdSize;
        long shift = directory - (start + cdOffset);
        if (count == 0 || cdSize is 0 or > MaxDirectoryBytes || shift <= 0) return null;

        var entries = ReadDirectory(r.Read(directory, (int)cdSize), count, cdOffset);
        // The carver matched the first local header at start, so the first part must be there.
        if (entries == null || entries[0].LocalOffset != 0) return null;
        // A first part whole in the tail's frame means a complete archive of its own sits there,
        // not the continuation of this one.
        if (Verify(r, start, shift, 0, entries[0]) >= 0) return null;

        // Parts whole in the head, from the front; parts whole in the tail, from the back.
        int before = -1;
        long headEnd = 0;
        while (before + 1 < entries.Count)
        {
            long end = Verify(r, start, shift, long.MaxValue, entries[before + 1]);
            if (end < 0) break;
            headEnd = end;
            before++;
        }
        int after = entries.Count;
        while (after - 1 > before && Verify(r, start, shift, 0, entries[after - 1]) >= 0)
            after--;
        // At most one part may straddle the cut.
        if (after - before > 2) return null;

        long cut;
        if (after - before == 1)
        {
            // The cut lies between the last head part's data and the first tail part's header.
            long hi = after < entries.Count ? entries[after].LocalOffset : cdOffset;
            cut = AlignUp(start + headEnd) - start;
            if (cut > hi) return null;
        }
        else
        {
            var straddling = entries[before + 1];
            long hi = before + 2 < entries.Count ? entries[before + 2].LocalOffset : cdOffset;
            cut = FindCut(r, start, shift, straddling, hi);
        }
        // The head must hold something, and the tail must start after it.
        if (cut <= 0) return null;

        long total = cdOffset + cdSize + 22 + comment;
        return new[] { new CarvedExtent(start, cut), new CarvedExtent(start + shift + cut, total - cut) };
    }

    /// <summary>
    /// The sector-aligned cut inside <paramref name="entry"/> at which its bytes, taken from the
    /// head before and the tail after, pass its CRC; -1 when none does or the search is too costly.
    /// </summary>
    private static long FindCut(CarveReader r, long start, long shift, Entry entry, long hi)
    {
        long first = AlignUp(start + entry.LocalOffset + 1) - start;
        long candidates = (hi - first) / Alignment + 1;
        if (hi < first || candidates * Math.Max(entry.CompressedSize, 1) > CutBudget) return -1;
        for (long cut = first; cut <= hi; cut += Alignment)
            if (Verify(r, start, shift, cut, entry) >= 0)
                return cut;
        return -1;
    }

    /// <summary>
    /// Checks one part with the archive read from <paramref name="start"/> before
    /// <paramref name="cut"/> and from the tail (moved by <paramref name="shift"/>) from it on.
    /// Returns the offset, relative to the archive start, where its data ends; -1 when its local
    /// header or CRC does not match the directory.
    /// </summary>
    private static long Verify(CarveReader r, long start, long shift, long cut, Entry entry)
    {
        byte[] Read(long offset, int count)
        {
            if (offset + count <= cut) return r.Read(start + offset, count);
            if (offset >= cut) return r.Read(start + shift + offset, count);
            int head = (int)(cut - offset);
            return [.. r.Read(start + offset, head), .. r.Read(start + shift + cut, count - head)];
        }

        byte[] local = Read(entry.LocalOffset, 30);
        if (local.Length < 30 || BitConverter.ToUInt32(local, 0) != 0x04034B50) return -1;
        int nameLength = BitConverter.ToUInt16(local, 26);
        int extra = BitConverter.ToUInt16(local, 28);
        byte[] name = Read(entry.LocalOffset + 30, nameLength);
        if (Encoding.UTF8.GetString(name) != entry.Name) return -1;

        long dataStart = entry.LocalOffset + 30 + nameLength + extra;
        long dataEnd = dataStart + entry.CompressedSize;
        // Encrypted, unusual or very large parts can't be checked cheaply; their header has to do.
        if ((entry.Flags & 1) != 0 || entry.Method is not (0 or 8) || entry.CompressedSize > MaxCheckedBytes)
            return dataEnd;

        byte[] data = Read(dataStart, (int)entry.CompressedSize);
        if (data.Length < entry.CompressedSize) return -1;
        uint crc = 0xFFFFFFFF;
        if (entry.Method == 0)
            crc = Crc32Update(crc, data);
        else
        {
            try
            {
                using var inflater = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
                var buffer = new byte[81920];
                long produced = 0;
                int read;
                while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
                {
                    produced += read;
                    // More output than the directory promises is already a mismatch.
                    if (produced > entry.UncompressedSize) return -1;
                    crc = Crc32Update(crc, buffer.AsSpan(0, read));
                }
            }
            catch (InvalidDataException)
            {
                return -1;
            }
        }
        return ~crc == entry.Crc ? dataEnd : -1;
    }

    /// <summary>The directory's parts in local-header order, or null when it does not parse whole.</summary>
    private static List<Entry>? ReadDirectory(byte[] cd, int count, long cdOffset)
    {
        var entries = new List<Entry>(count);
        int p = 0;
        for (int i = 0; i < count; i++)
        {
            if (p + 46 > cd.Length || BitConverter.ToUInt32(cd, p) != 0x02014B50) return null;
            int nameLength = BitConverter.ToUInt16(cd, p + 28);
            int extra = BitConverter.ToUInt16(cd, p + 30);
            int comment = BitConverter.ToUInt16(cd, p + 32);
            if (p + 46 + nameLength > cd.Length) return null;
            long compressed = BitConverter.ToUInt32(cd, p + 20);
            long local = BitConverter.ToUInt32(cd, p + 42);
            // ZIP64 keeps its sizes elsewhere, and a part must lie before the directory.
            if (compressed == 0xFFFFFFFF || local >= cdOffset) return null;
            entries.Add(new Entry(Encoding.UTF8.GetString(cd, p + 46, nameLength), local,
                BitConverter.ToUInt16(cd, p + 10), BitConverter.ToUInt16(cd, p + 8),
                BitConverter.ToUInt32(cd, p + 16), compressed, BitConverter.ToUInt32(cd, p + 24)));
            p += 46 + nameLength + extra + comment;
        }
        entries.Sort((a, b) => a.LocalOffset.CompareTo(b.LocalOffset));
        return entries;
    }

    private static long AlignUp(long value) => (value + Alignment - 1) / Alignment * Alignment;

    /// <summary>
    /// Feeds <paramref name="data"/> into a running CRC-32 (the ZIP polynomial). The caller seeds
    /// 0xFFFFFFFF and complements the result, so one file can be checked in pieces.
    /// </summary>
    public static uint Crc32Update(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
