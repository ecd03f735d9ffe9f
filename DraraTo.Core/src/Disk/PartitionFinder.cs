using System.Buffers.Binary;

namespace DraraTo.Core.Disk;

/// <summary>
/// Deleted-partition recovery: the partition table was destroyed but the data partitions are
/// physically intact. Lost volumes are rediscovered by signature —
/// • the boot sector of a volume (NTFS, exFAT, FAT);
/// • filesystem superblocks at their family-specific offsets (ext, HFS+, APFS).
/// Candidates are identified by the filesystem detector and sized by the geometry their
/// boot data declares.
/// </summary>
public static class PartitionFinder
{
    /// <summary>1 MiB, the modern partition alignment.</summary>
    private const long Step = 1L << 20;
    /// <summary>Bytes examined per candidate.</summary>
    private const int Probe = 8192;
    /// <summary>Classic PC cylinder (255 × 63 × 512), the old MBR partition alignment.</summary>
    private const long CylinderBytes = 255L * 63 * 512;

    /// <summary>Scan granularity in deep mode: large sequential reads = fast disk throughput,
    /// and signatures are checked at every sector.</summary>
    private const int DeepChunk = 4 << 20;

    /// <summary>
    /// `deep`: reads every gap between the surviving partitions forward in 4 MiB chunks and
    /// inspects each 512-byte offset — any superblock/boot sector signature in a gap is a
    /// candidate for a vanished partition, so a lost start need not be aligned.
    /// Fast mode only checks sector 63, 1 MiB boundaries and MBR cylinder boundaries.
    /// </summary>
    public static List<FoundPartition> FindDeleted(
        IBlockDevice disk, IReadOnlyList<PartitionEntry> existing,
        IProgress<double>? progress = null, CancellationToken ct = default, bool deep = false)
    {
        // A disk of 1 MiB or less has no room for a recoverable partition past the alignment
        // lattice, so nothing is scanned.
        long diskLength = disk.Length;
        var found = new List<FoundPartition>();
        if (diskLength <= Step) return found;

        long skipUntil = 0; // skip headers lying inside a volume already found

        // Linear over the surviving table for each candidate; fast mode calls it once per lattice
        // offset.
        bool Allocated(long offset) =>
            existing.Any(t => offset >= t.StartOffset && offset < t.StartOffset + t.Length);

        // Sets skipUntil to the end of every accepted volume, so a later candidate inside it is
        // ignored; both scan modes rely on visiting offsets in rising order.
        void Evaluate(long offset, byte[] probe)
        {
            // Both sector 0 and the sector at 1024 must be all zero to reject; the ext and HFS+
            // magics live at 1024, so a zero boot sector alone is not enough.
            if (probe.Length < 2048 || (probe.AsSpan(0, 512).IndexOfAnyExcept((byte)0) < 0
                && probe.AsSpan(1024, 512).IndexOfAnyExcept((byte)0) < 0))
                return; // zeroed space

            var fs = FileSystemDetector.Detect(probe);
            if (fs is FileSystemKind.Unknown or FileSystemKind.BitLocker) return;

            // The family's declared geometry says how long the filesystem is — capped by the
            // end of the disk and by the next partition on disk.
            long length = MeasuredLength(probe, fs);
            // A declared end up to 1 MiB past the disk end is tolerated as a truncated image;
            // anything further out marks the geometry as garbage.
            if (length < Step || offset + length > diskLength + Step) return;
            length = Math.Min(length, diskLength - offset);
            // Without a later partition the cap falls back to the disk end, which equals the
            // previous clamp.
            long nextPartition = existing.Where(at => at.StartOffset > offset)
                .Select(at => at.StartOffset).DefaultIfEmpty(diskLength).Min();
            length = Math.Min(length, nextPartition - offset);
            // Re-checked because clamping to the next partition can shrink a valid length below 1
            // MiB.
            if (length < Step) return;

            found.Add(new FoundPartition(offset, length, fs, Label(probe, fs)));
            skipUntil = offset + length;
        }

        if (deep)
        {
            // Only the space the remaining partition table doesn't define — unallocated gaps
            // from offset 0 forward.
            foreach (var (gapStart, gapEnd) in Gaps(existing, diskLength))
            for (long chunkStart = gapStart; chunkStart < gapEnd; chunkStart += DeepChunk)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report((double)chunkStart / diskLength);

                // Reads 8 KiB past the chunk so a probe starting near the chunk end still gets its
                // full window; the last chunk is clamped to the disk end.
                int readLength = (int)Math.Min(DeepChunk + Probe, diskLength - chunkStart);
                byte[] chunk = disk.ReadBytes(chunkStart, readLength);
                // Only offsets inside the 4 MiB chunk proper are tested; the overlap is probe
                // data, and the next chunk tests those offsets itself.
                for (int position = 0; position + 512 <= Math.Min(DeepChunk, chunk.Length); position += 512)
                {
                    long offset = chunkStart + position;
                    // A chunk may run past the gap into an existing partition; stop there.
                    if (offset >= gapEnd) break;
                    if (offset < skipUntil || !LooksLikeVolumeStart(chunk, position)) continue;
                    // The copy is shorter than 8 KiB near the disk end; Evaluate rejects anything
                    // under 2048 bytes.
                    Evaluate(offset, chunk.AsSpan(position, Math.Min(Probe, chunk.Length - position)).ToArray());
                }
            }
            progress?.Report(1.0);
            return found;
        }

        // Alignment lattice in rising order: sector 63, 1 MiB boundaries, MBR cylinders.
        var candidates = new SortedSet<long> { 63L * 512 };
        // The 4096-byte margin keeps the last candidate from landing too close to the disk end to
        // hold a superblock.
        for (long at = Step; at + 4096 < diskLength; at += Step) candidates.Add(at);
        for (long at = CylinderBytes; at + 4096 < diskLength; at += CylinderBytes) candidates.Add(at);
        // The SortedSet merges 1 MiB and cylinder boundaries that coincide and gives the rising
        // order skipUntil needs.
        var ordered = candidates.ToList();

        for (int i = 0; i < ordered.Count; i++)
        {
            long offset = ordered[i];
            // Cancellation and progress only every 1024 candidates, i.e. about every 1 GiB on the
            // 1 MiB lattice.
            if ((i & 1023) == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report((double)offset / diskLength);
            }
            if (offset < skipUntil || Allocated(offset)) continue;

            Evaluate(offset, disk.ReadBytes(offset, Probe));
        }

        progress?.Report(1.0);
        return found;
    }

    /// <summary>Unallocated byte ranges of the disk, ascending.</summary>
    private static IEnumerable<(long Start, long End)> Gaps(
        IReadOnlyList<PartitionEntry> existing, long diskLength)
    {
        long cursor = 0;
        // Overlapping partitions are handled by never moving the cursor backwards.
        foreach (var partition in existing.OrderBy(p => p.StartOffset))
        {
            // A partition starting past the disk end still yields a gap that stops at the disk
            // end.
            if (partition.StartOffset > cursor) yield return (cursor, Math.Min(partition.StartOffset, diskLength));
            cursor = Math.Max(cursor, partition.StartOffset + partition.Length);
        }
        if (cursor < diskLength) yield return (cursor, diskLength);
    }

    /// <summary>Cheap signature check: FAT ("FAT" at +54, "FAT32   " at +82), NTFS "NTFS    ",
    /// exFAT "EXFAT   ", ext superblock magic 0xEF53 at 1024+56, HFS+ and APFS magics.</summary>
    private static bool LooksLikeVolumeStart(byte[] b, int at)
    {
        bool Text(int o, string s)
        {
            if (at + o + s.Length > b.Length) return false;
            for (int i = 0; i < s.Length; i++) if (b[at + o + i] != s[i]) return false;
            return true;
        }
        if (at + 512 <= b.Length && b[at + 510] == 0x55 && b[at + 511] == 0xAA
            && (Text(3, "NTFS    ") || Text(3, "EXFAT   ") || Text(82, "FAT32   ") || Text(54, "FAT")))
            return true;
        // ext magic 0xEF53 is little-endian, so bytes 0x53 then 0xEF.
        if (at + 1024 + 58 <= b.Length && b[at + 1024 + 56] == 0x53 && b[at + 1024 + 57] == 0xEF)
            return true;
        if (Text(1024, "H+") || Text(1024, "HX")) return true;
        if (Text(32, "NXSB")) return true; // APFS container superblock
        return false;
    }

    /// <summary>
    /// Reads a filesystem's declared size out of its boot data. 0 = no usable declared size.
    /// </summary>
    internal static long MeasuredLength(byte[] p, FileSystemKind fs)
    {
        ushort U16(int o) => BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(o));
        uint U32(int o) => BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(o));
        ulong U64(int o) => BinaryPrimitives.ReadUInt64LittleEndian(p.AsSpan(o));
        switch (fs)
        {
            case FileSystemKind.Ntfs:
            {
                int bytesPerSector = U16(11);
                if (bytesPerSector is not (512 or 1024 or 2048 or 4096)) return 0;
                // Total Sectors leaves out the backup boot sector, which follows them as the last
                // sector of the partition.
                return ((long)U64(40) + 1) * bytesPerSector;
            }
            case FileSystemKind.Fat12 or FileSystemKind.Fat16 or FileSystemKind.Fat32:
            {
                int bytesPerSector = U16(11);
                long total = U16(19) != 0 ? U16(19) : U32(32);
                if (bytesPerSector is not (512 or 1024 or 2048 or 4096)) return 0;
                return total * bytesPerSector;
            }
            case FileSystemKind.ExFat:
            {
                int shift = p[108]; // bytes/sector shift — spec allows 9..12
                if (shift is < 9 or > 12) return 0;
                // Example: 2,000,000 sectors with shift 9 gives 2,000,000 × 512 = 1,024,000,000
                // bytes.
                return (long)U64(72) << p[108];
            }
            case FileSystemKind.Ext:
            {
                // Block size is 1024 << log, so log 2 gives 4096-byte blocks; values above 6 are
                // rejected as garbage.
                int logShift = (int)U32(1048);
                if (logShift > 6) return 0;
                long blocks = U32(1028);
                // The high 32 bits of the block count are used only when flag 0x80 is set and the
                // probe is long enough.
                if ((U32(1120) & 0x80) != 0 && p.Length >= 1364) blocks |= (long)U32(1360) << 32;
                return blocks * (1024L << logShift);
            }
            case FileSystemKind.Apfs:
                // Block count × block size from the container superblock.
                return (long)BinaryPrimitives.ReadUInt64LittleEndian(p.AsSpan(40))
                     * BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(36));
            case FileSystemKind.HfsPlus:
                return (long)BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(1068))
                     * BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(1064));
            default:
                return 0;
        }
    }

    /// <summary>Volume label straight out of the boot data — FAT (label at +43, FAT32 at +71)
    /// and ext. NTFS/exFAT keep labels inside the volume, not in the boot sector.</summary>
    private static string? Label(byte[] p, FileSystemKind fs)
    {
        string? raw = fs switch
        {
            FileSystemKind.Fat32 => System.Text.Encoding.ASCII.GetString(p, 71, 11),
            FileSystemKind.Fat12 or FileSystemKind.Fat16 => System.Text.Encoding.ASCII.GetString(p, 43, 11),
            FileSystemKind.Ext => System.Text.Encoding.UTF8.GetString(p, 1144, 16),
            _ => null,
        };
        // FAT pads labels with spaces and ext with NULs; both are stripped.
        raw = raw?.TrimEnd('\0', ' ');
        return string.IsNullOrEmpty(raw) || raw == "NO NAME" ? null : raw;
    }
}
