using DraraTo.Core.Disk;
using DraraTo.Core.FileSystems.Ext;
using DraraTo.Core.FileSystems.Fat;
using DraraTo.Core.FileSystems.Hfs;
using DraraTo.Core.Recovery;

namespace DraraTo.Tests;

public class QuickScanTests
{
    /// <summary>The files Data/make-filesystems.sh deleted: image, folder, name, and N of the
    /// `seq 1 N` text each held.</summary>
    public static TheoryData<string, string, string, int> DeletedFiles => new()
    {
        { "ntfs.img", @"\Docs", "report.txt", 1500 },
        // Deleted to the Recycle Bin, which was then emptied: the $I record names the file again,
        // in the Windows 10 layout and in the Windows 7 one.
        { "ntfs.img", @"\Users\Ana\Documents", "budget.txt", 1200 },
        { "ntfs.img", @"\Users\Ana\Desktop", "todo.txt", 900 },
        { "fat32.img", @"\Photos", "Holiday notes from the coast.txt", 3000 },
        { "exfat.img", @"\Travel plans", "Itinerary for the summer trip.txt", 2500 },
        { "ext4.img", @"\letters", "Letter to the council.txt", 4000 },
        { "hfsplus.img", @"\Projects", "Draft of the proposal.txt", 2200 },
        { "apfs.img", @"\DRARATO\Kitchen", "Grandma's soup.txt", 1800 },
    };

    [Theory]
    [MemberData(nameof(DeletedFiles))]
    public async Task AQuickScanFindsTheDeletedFileByNameAndRecoversItsBytes(string image, string folder, string name, int lines)
    {
        var path = TestImages.Extract(image);
        var output = Path.Combine(Path.GetTempPath(), $"drarato-out-{Guid.NewGuid():N}");
        try
        {
            var target = ScanTarget.FromImageFile(path);
            var file = Assert.Single(await ScanAsync(target, deepScan: false), f => f.Name == name);
            Assert.Equal(folder, file.FolderPath);

            var outcome = Assert.Single(await FileRecoveryWriter.RecoverAsync([file], target, output));
            Assert.Equal(Path.Combine(output, folder.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar), name), outcome.DestinationPath);
            Assert.Equal(string.Concat(Enumerable.Range(1, lines).Select(i => $"{i}\n")), File.ReadAllText(outcome.DestinationPath!));
        }
        finally
        {
            File.Delete(path);
            if (Directory.Exists(output)) Directory.Delete(output, true);
        }
    }

    [Fact]
    public async Task AVolumeWithNoFileSystemRefusesAQuickScan()
    {
        var path = Path.Combine(Path.GetTempPath(), $"drarato-{Guid.NewGuid():N}-blank.img");
        File.WriteAllBytes(path, new byte[1 << 20]);
        try
        {
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => ScanAsync(ScanTarget.FromImageFile(path), deepScan: false));
            Assert.StartsWith("No supported filesystem was found on blank.img", error.Message.Replace(Path.GetFileName(path), "blank.img"));
            Assert.EndsWith("Use Deep scan to carve files from the raw sectors.", error.Message);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task ADeepScanAddsCarvedFilesWithoutRepeatingTheOnesTheQuickScanNamed()
    {
        var path = TestImages.Extract("fat32.img");
        var output = Path.Combine(Path.GetTempPath(), $"drarato-out-{Guid.NewGuid():N}");
        try
        {
            var target = ScanTarget.FromImageFile(path);
            var quick = await ScanAsync(target, deepScan: false);
            var deep = await ScanAsync(target, deepScan: true);

            var carved = deep.Where(f => f.Source == RecoverySource.SignatureCarving).ToList();
            Assert.Equal(quick.Select(f => f.Name), deep.Except(carved).Select(f => f.Name));
            // The deleted picture the quick scan named is not offered again under a carved name ...
            var sunset = Assert.Single(quick, f => f.Name == "Sunset over the bay.png");
            Assert.DoesNotContain(carved, c => c.CarvedStartOffset == sunset.ClusterBaseOffset + sunset.DataRuns[0].StartCluster * sunset.ClusterSize);
            // ... while the picture still on the volume, which a quick scan does not list, is carved whole.
            var kept = Assert.Single(carved, c => c.Extension == "png");
            var outcome = Assert.Single(await FileRecoveryWriter.RecoverAsync([kept], target, output));
            var bytes = File.ReadAllBytes(outcome.DestinationPath!);
            Assert.Equal([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], bytes[..8]);           // PNG signature ...
            Assert.Equal([0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82], bytes[^8..]);         // ... to its IEND chunk
        }
        finally
        {
            File.Delete(path);
            if (Directory.Exists(output)) Directory.Delete(output, true);
        }
    }

    [Fact]
    public void AnExtScannerUsedASecondTimeReadsEveryFolderAgain()
    {
        var image = File.ReadAllBytes(TestImages.Extract("ext4.img"));
        var scanner = new ExtScanner();
        scanner.Scan(new MemoryBlockDevice((byte[])image.Clone()), null, default).ToList();
        // The second volume is the same but for the folder's name in the root folder (block 35).
        "lettres"u8.CopyTo(image.AsSpan(35 * 1024 + 0x34));

        var file = Assert.Single(scanner.Scan(new MemoryBlockDevice(image), null, default), f => f.Name == "Letter to the council.txt");
        Assert.Equal(@"\lettres", file.FolderPath);
    }

    [Fact]
    public void AnExFatEntrySetRunningIntoAnUnreadablePieceIsNotParsed()
    {
        // A file entry in the last slot of the first 512-byte piece, after entries the parser
        // passes over; the second piece could not be read and holds what look like its stream and
        // name entries.
        var buffer = new byte[1024];
        buffer.AsSpan(0, 480).Fill(0x20);
        buffer[480] = ExFatDirectoryParser.FileEntry; buffer[481] = 2;
        buffer[512] = ExFatDirectoryParser.StreamEntry; buffer[515] = 1;
        buffer[544] = ExFatDirectoryParser.NameEntry; buffer[546] = (byte)'x';

        Assert.Empty(ExFatDirectoryParser.Parse(buffer, out _, 512, [true, false]));
    }

    [Fact]
    public void ALiveContiguousExFatFileIsReadWholeThoughItHasNoFatChain()
    {
        // The deleted itinerary brought back to life: exFAT stored it contiguously, without FAT entries.
        var image = File.ReadAllBytes(TestImages.Extract("exfat.img"));
        foreach (int entry in new[] { 0x204060, 0x204080, 0x2040A0, 0x2040C0, 0x2040E0 }) image[entry] |= 0x80;
        var device = new MemoryBlockDevice(image);

        var file = Assert.Single(new FatScanner { IncludeExistingUnder = @"\Travel plans" }.Scan(device, null, default),
                                 f => f.Name == "Itinerary for the summer trip.txt");
        Assert.Equal(string.Concat(Enumerable.Range(1, 2500).Select(i => $"{i}\n")), new StreamReader(new RecoveredFileStream(file, device)).ReadToEnd());
    }

    [Fact]
    public void AnHfsLeafNodeWithADamagedRecordCountStillGivesItsRecords()
    {
        // The live catalog leaf (node 1, at block 4) claims 3000 records, more than half its size.
        var image = File.ReadAllBytes(TestImages.Extract("hfsplus.img"));
        image[4 * 4096 + 10] = 3000 >> 8; image[4 * 4096 + 11] = 3000 & 0xFF;

        var file = Assert.Single(new HfsScanner().Scan(new MemoryBlockDevice(image), null, default));
        Assert.Equal((@"\Projects", "Draft of the proposal.txt"), (file.FolderPath, file.Name));
    }

    private static async Task<List<RecoveredFile>> ScanAsync(ScanTarget target, bool deepScan)
    {
        var found = new List<RecoveredFile>();
        await foreach (var file in new RecoveryEngine().ScanAsync(target, new ScanOptions(DeepScan: deepScan)))
            found.Add(file);
        return found;
    }
}
