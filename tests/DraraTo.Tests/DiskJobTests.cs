using System.Text;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Tests;

/// <summary>The disk jobs run on image files: imaging a failing drive, finding deleted
/// partitions, rescuing user folders, and the files a restore point still holds.</summary>
public class DiskJobTests
{
    private const int MiB = 1 << 20;

    [Fact]
    public async Task ImagingCopiesTheDriveAndASecondRunResumesFromTheMap()
    {
        string source = TestImages.Extract("fat16.img");
        string image = source + ".copy.img";
        using var drive = new TestDevice(new ImageFileDevice(source));
        var imager = new DiskImager();

        // Stop the first run after five 1 MiB blocks, as the App's Stop button does.
        using (var stop = new CancellationTokenSource())
        {
            drive.AfterRead = () => { if (drive.Reads == 5) stop.Cancel(); };
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => imager.ImageAsync(drive, image, null, stop.Token));
        }
        Assert.True(File.Exists(image + DiskImager.MapSuffix));

        drive.AfterRead = null;
        drive.Reads = 0;
        var result = await imager.ImageAsync(drive, image);

        // Only the blocks the first run had not copied are read again.
        Assert.Equal(drive.Length / MiB - 5, drive.Reads);
        Assert.Equal(drive.Length, result.RescuedBytes);
        Assert.Equal(0, result.BadBytes);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(image));
    }

    [Fact]
    public void ImagingScrapesAFailedBlockSectorBySectorAndBlanksOnlyTheBadSectors()
    {
        var data = new byte[64 * 1024];
        new Random(6).NextBytes(data);
        // Two adjacent bad sectors inside the third 8 KiB block.
        const long bad = 2 * 8192 + 1024;
        using var drive = new TestDevice(new MemoryBlockDevice(data)) { Fails = (offset, length) => offset < bad + 1024 && bad < offset + length };
        string image = Path.Combine(Path.GetTempPath(), $"drarato-{Guid.NewGuid():N}.img");

        var result = new DiskImager { BlockSize = 8192 }.Image(drive, image);

        Assert.Equal([(bad, 1024L)], result.BadRanges);
        Assert.Equal(1024, result.BadBytes);
        Assert.Equal(data.Length - 1024, result.RescuedBytes);
        Array.Clear(data, (int)bad, 1024);
        Assert.Equal(data, File.ReadAllBytes(image));
    }

    [Fact]
    public void FindsThePartitionWhoseTableEntryWasWiped()
    {
        using var disk = new MemoryBlockDevice(DiskWithWipedPartitions());

        var table = PartitionTable.Read(disk);
        var found = PartitionFinder.FindDeleted(disk, table);

        var kept = Assert.Single(table);
        Assert.Equal((1L * MiB, 2L * MiB, "FAT"), (kept.StartOffset, kept.Length, kept.TypeName));
        // The unaligned one is left for the deep search.
        var lost = Assert.Single(found);
        Assert.Equal(new FoundPartition(3L * MiB, 2L * MiB, FileSystemKind.Ntfs, null), lost);
    }

    [Fact]
    public void DeepSearchFindsAPartitionOffTheAlignmentLattice()
    {
        using var disk = new MemoryBlockDevice(DiskWithWipedPartitions());

        var found = PartitionFinder.FindDeleted(disk, PartitionTable.Read(disk), deep: true);

        // Once each, whole: the NTFS backup boot sector in the last sector is no second volume.
        Assert.Equal([new FoundPartition(3L * MiB, 2L * MiB, FileSystemKind.Ntfs, null),
            new FoundPartition(5L * MiB + 32768, 2L * MiB, FileSystemKind.Fat12, "ODD")], found);
    }

    [Fact]
    public void RescueCopiesAProfilesPersonalFoldersAndKeepsAChangedFileBesideTheFirstCopy()
    {
        string volume = TempFolder();
        Write(volume, @"Users/ann/Documents/letter.txt", "Dear Bob");
        Write(volume, @"Users/ann/Pictures/2024/cat.jpg", "meow");
        Write(volume, @"Users/ann/AppData/Local/cache.bin", "not personal");
        Write(volume, @"Users/Public/Documents/shared.txt", "everyone's");
        string backup = TempFolder();

        var profile = Assert.Single(UserFolderRescue.FindProfiles(volume));
        Assert.Equal(("ann", 2, 12L), (profile.UserName, profile.Files, profile.Bytes));
        var first = UserFolderRescue.Copy(profile, backup, requireDifferentDisk: false);

        Assert.Equal((2, 12L), (first.FilesCopied, first.BytesCopied));
        Assert.Equal("meow", File.ReadAllText(Path.Combine(backup, "ann", "Pictures", "2024", "cat.jpg")));
        Assert.False(Directory.Exists(Path.Combine(backup, "ann", "AppData")));

        // A second rescue after the letter changed: the unchanged photo is not copied twice and
        // the first copy of the letter survives.
        Write(volume, @"Users/ann/Documents/letter.txt", "Dear Bob, again");
        UserFolderRescue.Copy(profile, backup, requireDifferentDisk: false);
        string documents = Path.Combine(backup, "ann", "Documents");
        Assert.Equal("Dear Bob", File.ReadAllText(Path.Combine(documents, "letter.txt")));
        Assert.Equal("Dear Bob, again", File.ReadAllText(Path.Combine(documents, "letter (1).txt")));
        Assert.Single(Directory.GetFiles(Path.Combine(backup, "ann", "Pictures", "2024")));
    }

    [Fact]
    public void RescueRefusesADestinationInsideTheProfile()
    {
        string volume = TempFolder();
        Write(volume, @"Users/ann/Desktop/note.txt", "x");
        var profile = Assert.Single(UserFolderRescue.FindProfiles(volume));

        Assert.Throws<IOException>(() => UserFolderRescue.Copy(profile, Path.Combine(profile.ProfilePath, "Desktop", "rescue"), requireDifferentDisk: false));
    }

    [Fact]
    public void RestorePointFilesMissingFromTheLiveVolumeAreFoundOnceAndReadBack()
    {
        string snapshot = TempFolder(), live = TempFolder();
        Write(snapshot, @"Users/ann/Documents/gone.txt", "deleted since");
        Write(snapshot, @"Users/ann/Documents/still.txt", "here");
        Write(live, @"Users/ann/Documents/still.txt", "here");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var created = new DateTime(2024, 5, 1, 9, 30, 0);

        var file = Assert.Single(ShadowCopyScanner.MissingFiles(snapshot, live, created, seen, default));

        Assert.Equal(("gone.txt", @"\Users\ann\Documents", 13L), (file.Name, file.FolderPath, file.SizeBytes));
        Assert.Contains(created.ToString("g"), file.Notes);
        using (var stream = new RecoveredFileStream(file, new MemoryBlockDevice([])))
            Assert.Equal("deleted since", new StreamReader(stream).ReadToEnd());
        // An older restore point holding the same path offers it no second time.
        Assert.Empty(ShadowCopyScanner.MissingFiles(snapshot, live, created.AddDays(-1), seen, default));
    }

    /// <summary>An 8 MiB MBR disk: a FAT volume at 1 MiB still in the table, and two whose
    /// entries were wiped — NTFS at 3 MiB and FAT right behind it at an odd offset past 5 MiB.</summary>
    private static byte[] DiskWithWipedPartitions()
    {
        var disk = new byte[8 * MiB];
        disk[510] = 0x55; disk[511] = 0xAA;
        int[] starts = [1 * MiB, 3 * MiB, 5 * MiB + 32768];
        string[] labels = ["KEEP", "", "ODD"];
        for (int i = 0; i < 3; i++)
        {
            var slot = disk.AsSpan(446 + i * 16, 16);
            slot[4] = (byte)(i == 1 ? 0x07 : 0x06); // NTFS, FAT16
            BitConverter.TryWriteBytes(slot[8..], starts[i] / 512);
            BitConverter.TryWriteBytes(slot[12..], 2 * MiB / 512);
            if (i == 1) NtfsBootSectors(disk.AsSpan(starts[i], 2 * MiB));
            else FatBootSector(disk.AsSpan(starts[i], 512), 2 * MiB / 512, labels[i]);
        }
        // Deleting the partitions leaves their volumes untouched and zeroes their slots.
        disk.AsSpan(446 + 16, 32).Clear();
        return disk;
    }

    /// <summary>The BPB fields the detector and the finder read, as mkfs.fat writes them.</summary>
    private static void FatBootSector(Span<byte> boot, int sectors, string label)
    {
        boot[0] = 0xEB; boot[1] = 0x3C; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("mkfs.fat").CopyTo(boot[3..]);
        BitConverter.TryWriteBytes(boot[11..], (ushort)512);
        boot[13] = 4;                                           // sectors per cluster
        BitConverter.TryWriteBytes(boot[14..], (ushort)1);      // reserved sectors
        boot[16] = 2;                                           // FATs
        BitConverter.TryWriteBytes(boot[17..], (ushort)512);    // root entries
        BitConverter.TryWriteBytes(boot[19..], (ushort)sectors);
        boot[21] = 0xF8;
        BitConverter.TryWriteBytes(boot[22..], (ushort)3);      // sectors per FAT
        Encoding.ASCII.GetBytes(label.PadRight(11) + "FAT12   ").CopyTo(boot[43..]);
        boot[510] = 0x55; boot[511] = 0xAA;
    }

    /// <summary>As mkntfs writes them: Total Sectors one short of the partition, and the backup
    /// boot sector in that last sector.</summary>
    private static void NtfsBootSectors(Span<byte> partition)
    {
        var boot = partition[..512];
        boot[0] = 0xEB; boot[1] = 0x52; boot[2] = 0x90;
        Encoding.ASCII.GetBytes("NTFS    ").CopyTo(boot[3..]);
        BitConverter.TryWriteBytes(boot[11..], (ushort)512);
        BitConverter.TryWriteBytes(boot[40..], (long)partition.Length / 512 - 1);
        boot[510] = 0x55; boot[511] = 0xAA;
        boot.CopyTo(partition[^512..]);
    }

    private static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"drarato-{Guid.NewGuid():N}")).FullName;

    private static void Write(string root, string relative, string text)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>A drive whose single reads can fail on chosen ranges, counting them.</summary>
    private sealed class TestDevice(IBlockDevice inner) : IBlockDevice
    {
        public Func<long, int, bool>? Fails { get; init; }
        public Action? AfterRead { get; set; }
        public int Reads { get; set; }
        public long Length => inner.Length;
        public int SectorSize => inner.SectorSize;
        public long BadSectorCount => 0;
        public int Read(long byteOffset, Span<byte> buffer) => inner.Read(byteOffset, buffer);

        public bool TryReadOnce(long byteOffset, Span<byte> buffer, out int read)
        {
            Reads++;
            read = 0;
            if (Fails?.Invoke(byteOffset, buffer.Length) == true) return false;
            read = inner.Read(byteOffset, buffer);
            AfterRead?.Invoke();
            return true;
        }

        public void Dispose() => inner.Dispose();
    }
}
