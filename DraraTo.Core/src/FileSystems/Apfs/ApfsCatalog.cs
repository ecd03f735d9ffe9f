/*
 * Builds lookup tables from catalog key/value records: inodes, directory entries naming each child
 * under its parent, and per-stream extent maps. The top 4 bits of each key's first word pick the
 * record kind and the low 60 bits give the object id. When duplicates arrive, the higher xid wins
 * for inodes and extents, while a directory entry keeps the first one seen. NameOf, ParentOf and
 * ExtentsOf read these tables once the Add calls are done.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DraraTo.Core.FileSystems.Apfs;

internal sealed class ApfsCatalog
{
    public Dictionary<ulong, ApfsInode> Inodes { get; } = new();
    public Dictionary<ulong, (string Name, ulong Parent)> Entries { get; } = new();
    public Dictionary<ulong, Dictionary<ulong, (ApfsExtent Extent, ulong Xid)>> Extents { get; } = new();

    const int TypeInode = 3, TypeExtent = 8, TypeDirRecord = 9;
    const ushort ModeTypeMask = 0xF000, ModeDir = 0x4000, ModeFile = 0x8000;
    const uint CompressedFlag = 0x0020;

    public void Add(ArraySegment<byte> key, ArraySegment<byte> value, ulong xid)
    {
        if (key.Count < 8) return;
        // For example, a header of 0x3000000000000010 gives kind 3 (inode) and id 16.
        var hdr = BinaryPrimitives.ReadUInt64LittleEndian(key);
        ulong id = hdr & 0x0FFFFFFFFFFFFFFF;
        switch ((int)(hdr >> 60))
        {
            case TypeInode: AddInode(id, value, xid); break;
            case TypeExtent:
                // An extent key needs a logical offset after the header, and the value needs a
                // length word and a physical word.
                if (key.Count < 16 || value.Count < 16) break;
                ulong logical = BinaryPrimitives.ReadUInt64LittleEndian(key.AsSpan(8));
                // Only the low 56 bits of the first value word hold the length, so the top byte is
                // masked off.
                ulong length = BinaryPrimitives.ReadUInt64LittleEndian(value) & 0x00FFFFFFFFFFFFFF;
                ulong phys = BinaryPrimitives.ReadUInt64LittleEndian(value.AsSpan(8));
                if (length == 0) break;   // zero-length extent carrying no data
                if (!Extents.TryGetValue(id, out var map)) Extents[id] = map = new();
                // Keeps one extent per logical offset with the newest xid. If the xids are equal,
                // the first one seen stays.
                if (!map.TryGetValue(logical, out var existing) || existing.Xid < xid)
                    map[logical] = (new ApfsExtent(logical, length, phys), xid);
                break;
            case TypeDirRecord:
                if (value.Count < 18) break;
                var name = DirName(key);
                // The child id is masked to 60 bits like the key header. Entries with no parsable
                // name or a zero child are dropped, and TryAdd keeps the first name and parent for
                // a child.
                ulong child = BinaryPrimitives.ReadUInt64LittleEndian(value) & 0x0FFFFFFFFFFFFFFF;
                if (name is not null && child != 0) Entries.TryAdd(child, (name, id));
                break;
        }
    }

    void AddInode(ulong id, ArraySegment<byte> v, ulong xid)
    {
        // The fixed inode part is 92 bytes, and extended fields follow it.
        if (v.Count < 92) return;
        ushort mode = BinaryPrimitives.ReadUInt16LittleEndian(v.AsSpan(80));
        bool dir = (mode & ModeTypeMask) == ModeDir;
        // Only directories and regular files are stored. Every other mode type is ignored.
        if (!dir && (mode & ModeTypeMask) != ModeFile) return;
        // An equal or newer xid already stored keeps the old inode.
        if (Inodes.TryGetValue(id, out var old) && old.Xid >= xid) return;

        long mod = BinaryPrimitives.ReadInt64LittleEndian(v.AsSpan(24));
        // The time is read in nanoseconds, and dividing by 100 gives DateTime ticks. Zero,
        // negative or too-large values give null.
        DateTime? dt = mod is > 0 and < 4102444800000000000
            ? DateTime.UnixEpoch.AddTicks(mod / 100) : null;

        (string? name, long dsize) = ExtendedFields(v.AsSpan(92));
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(v.AsSpan(68));

        Inodes[id] = new ApfsInode(id,
            BinaryPrimitives.ReadUInt64LittleEndian(v),
            BinaryPrimitives.ReadUInt64LittleEndian(v.AsSpan(8)),
            name, dir, dsize, (flags & CompressedFlag) != 0, dt, xid);
    }

    static (string? Name, long Length) ExtendedFields(ReadOnlySpan<byte> x)
    {
        if (x.Length < 4) return (null, 0);
        int count = BinaryPrimitives.ReadUInt16LittleEndian(x);
        // Field data starts after the 4-byte header and one 4-byte descriptor per field. For
        // example, a count of 2 starts the data at 12.
        int start = 4 + count * 4;
        string? name = null; long length = 0;
        for (int i = 0; i < count && start <= x.Length; i++)
        {
            int e = 4 + i * 4;
            if (e + 4 > x.Length) break;
            byte type = x[e];
            int len = BinaryPrimitives.ReadUInt16LittleEndian(x[(e + 2)..]);
            if (start + len > x.Length) break;
            var data = x.Slice(start, len);
            if (type == 4) name = Encoding.UTF8.GetString(data).TrimEnd('\0');
            else if (type == 8 && len >= 8)
                length = (long)Math.Min(BinaryPrimitives.ReadUInt64LittleEndian(data), long.MaxValue);
            // Each field's data is padded to 8 bytes: a length of 5 advances 8.
            start += (len + 7) & ~7;
        }
        return (name, length);
    }

    static string? DirName(ArraySegment<byte> key)
    {
        // try the hashed key form first and fall back to the plain one
        if (key.Count >= 12)
        {
            // In the hashed form, the low 10 bits give the name length and the name starts at
            // offset 12. The length must exactly fill the key.
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(key.AsSpan(8)) & 0x3FF;
            if (len > 0 && 12 + len == key.Count)
                return Encoding.UTF8.GetString(key.AsSpan(12, len)).TrimEnd('\0');
        }
        if (key.Count >= 10)
        {
            int len = BinaryPrimitives.ReadUInt16LittleEndian(key.AsSpan(8));
            if (len > 0 && 10 + len == key.Count)
                return Encoding.UTF8.GetString(key.AsSpan(10, len)).TrimEnd('\0');
        }
        return null;
    }

    /// <summary>
    /// The inode's own name comes first, then the directory entry, then a generated placeholder.
    /// </summary>
    public string NameOf(ulong id) =>
        Inodes.TryGetValue(id, out var i) && !string.IsNullOrEmpty(i.Name) ? i.Name
        : Entries.TryGetValue(id, out var e) ? e.Name : $"file-{id}";

    /// <summary>
    /// Returns 0 when neither table knows a parent.
    /// </summary>
    public ulong ParentOf(ulong id) =>
        Inodes.TryGetValue(id, out var i) && i.Parent != 0 ? i.Parent
        : Entries.TryGetValue(id, out var e) ? e.Parent : 0;

    /// <summary>
    /// Returns the extents sorted by logical offset, or an empty list for an unknown stream.
    /// </summary>
    public List<ApfsExtent> ExtentsOf(ulong stream) =>
        Extents.TryGetValue(stream, out var m)
            ? m.Values.Select(v => v.Extent).OrderBy(e => e.Logical).ToList()
            : [];
}
