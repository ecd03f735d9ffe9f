using System.Buffers.Binary;

namespace DraraTo.Core.FileSystems.Ext;

/// <summary>
/// Reads the filesystem journal of an ext3/ext4 volume.
///
/// Journaling writes every metadata block (data=journal does data blocks too) into the log
/// before overwriting it in place. Each logged block carries its own block number. That means
/// an inode block that has been overwritten still exists in the journal until the log wraps -
/// it holds the file's pointers to data blocks that are being reused, and directory blocks
/// that still name the file.
/// </summary>
public static class ExtJournal
{
    /// <summary>
    /// Signature found at the start of the journal superblock, every descriptor block and any
    /// logged block whose first word had to be escaped.
    /// </summary>
    private const uint Magic = 0xC03B3998;
    private const int DescriptorBlock = 1;

    /// <summary>
    /// Journaled copies of blocks. For each wanted block number the list holds all the copies
    /// the log contains, newest first, so the caller can prefer the latest one but still walk
    /// back to older versions if it does not decode or contains no live content.
    /// </summary>
    public static Dictionary<long, List<JournalCopy>> ReadCopies(ExtVolume volume, Func<long, bool> wanted, CancellationToken ct = default,
        Func<byte[], bool>? wantedData = null)
    {
        var copies = new Dictionary<long, List<JournalCopy>>();
        if (!volume.HasJournal || volume.JournalInode == 0) return copies;
        var runs = volume.MapBlocks(volume.ReadInode(volume.JournalInode));
        if (runs is null) return copies;

        // The journal inode is a flat list of fs blocks; holes are marked with -1 and skipped.
        var physical = new List<long>();
        foreach (var run in runs)
            for (long i = 0; i < run.ClusterCount; i++)
                physical.Add(run.IsSparse ? -1 : run.StartCluster + i);
        // At least a superblock and one log block are needed, and the superblock must not fall in
        // a hole.
        if (physical.Count < 2 || physical[0] < 0) return copies;

        var superblock = volume.ReadBlock(physical[0]);
        uint magic = ReadBigEndian(superblock, 0);
        // Only journal superblock types 3 and 4 are accepted; any other value leaves the result
        // empty.
        if (magic != Magic || ReadBigEndian(superblock, 4) is not (3 or 4)) return copies;
        // A log block size other than the volume's own would misplace every logged block, so the
        // journal is ignored.
        if ((int)ReadBigEndian(superblock, 12) != volume.BlockSize) return copies;

        // The declared log length is capped at the mapped block count, so later indexing into
        // physical cannot run past the list.
        long length = Math.Min(ReadBigEndian(superblock, 16), physical.Count);
        // Block 0 holds the journal superblock, so the log never starts before block 1.
        long first = Math.Max(1, ReadBigEndian(superblock, 20));
        // Next block of the log, wrapping from the end back to the first log block.
        long Next(long position) => position + 1 < length ? position + 1 : first;

        // Checksums and 64-bit block numbers are declared by the superblock's features.
        int feature = ReadBigEndian(superblock, 4) == 4 ? (int)ReadBigEndian(superblock, 40) : 0;
        // A 64-bit journal stores the high half of each block number in the following word of the
        // tag.
        bool bit64 = (feature & 0x2) != 0;
        bool checksummed = (feature & 0x8) != 0;
        bool v3 = (feature & 0x10) != 0;
        // v3 tags are 16 bytes; older tags 8, plus 4 for 64-bit block numbers and 2 for a checksum.
        int tag = v3 ? 16 : 12 + (checksummed ? 2 : 0) - (bit64 ? 0 : 4);
        int trailer = checksummed || v3 ? 4 : 0;     // per-block checksum at the end

        // Every log block is tried as a possible descriptor in turn, not only the ones the log's
        // head points to, so stale transactions left behind are read as well.
        for (long block = first; block < length; block++)
        {
            ct.ThrowIfCancellationRequested();
            if (physical[(int)block] < 0) continue;

            var descriptor = volume.ReadBlock(physical[(int)block]);
            if (descriptor.Length < 12 || ReadBigEndian(descriptor, 0) != Magic || ReadBigEndian(descriptor, 4) != DescriptorBlock) continue;

            uint sequence = ReadBigEndian(descriptor, 8);
            // The data blocks of a descriptor follow it in order, each one advanced through Next,
            // so a transaction that runs past the end of the log wraps back to the first log
            // block.
            long dataPhysical = block;
            int offset = 12;
            while (offset + tag <= descriptor.Length - trailer)
            {
                long blockNumber = ReadBigEndian(descriptor, offset);
                uint flags = v3 ? ReadBigEndian(descriptor, offset + 4) : BinaryPrimitives.ReadUInt16BigEndian(descriptor.AsSpan(offset + 6));
                if (bit64) blockNumber |= (long)ReadBigEndian(descriptor, offset + 8) << 32;
                offset += tag;
                // Only the first tag in a descriptor carries a UUID; the others set flag 0x2, so
                // their 16 bytes are not skipped.
                if ((flags & 0x2) == 0) offset += 16;        // UUID present

                // This advances once for every tag, even a skipped one, so later tags stay paired
                // with the correct log block.
                dataPhysical = Next(dataPhysical);
                bool wantedNumber = blockNumber < volume.BlocksCount && wanted(blockNumber);
                if (blockNumber < volume.BlocksCount && physical[(int)dataPhysical] >= 0
                    && (wantedNumber || wantedData is not null))
                {
                    var data = volume.ReadBlock(physical[(int)dataPhysical]);
                    // Flag 0x1 marks a block whose first word matched the magic and was zeroed in
                    // the log, so the magic is put back.
                    if ((flags & 0x1) != 0) BinaryPrimitives.WriteUInt32BigEndian(data, Magic);
                    // An unwanted number is still kept if its content passes wantedData; otherwise
                    // this tag is dropped, and the loop still stops at the last tag.
                    if (!wantedNumber && !wantedData!(data)) { if ((flags & 0x8) != 0) break; continue; }
                    if (!copies.TryGetValue(blockNumber, out var versions))
                        copies[blockNumber] = versions = new List<JournalCopy>();
                    versions.Add(new JournalCopy(sequence, data));
                }
                if ((flags & 0x8) != 0) break;           // LAST_TAG
            }
        }

        foreach (var versions in copies.Values)
            versions.Sort((a, b) => b.Sequence.CompareTo(a.Sequence));
        return copies;
    }

    internal static uint ReadBigEndian(byte[] b, int o) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o));
}
