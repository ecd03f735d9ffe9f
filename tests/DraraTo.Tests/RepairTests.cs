using System.Buffers.Binary;
using System.Text;
using DraraTo.Core.Repair;

namespace DraraTo.Tests;

public class RepairTests
{
    [Theory]
    [InlineData("h264.mp4", 50)]
    [InlineData("hevc.mp4", 25)]
    [InlineData("h264-baseline.mp4", 25)]
    [InlineData("hevc-stereo.mp4", 25)]
    public void AVideoCutOffBeforeItsIndexIsRebuiltFromAReference(string clip, int frames)
    {
        // The clip (Data/make-videos.sh) ends in its 'moov' index; cutting it off leaves a
        // recording that was never closed.
        var intact = TestImages.Extract(clip);
        var original = File.ReadAllBytes(intact);
        var broken = Path.Combine(Path.GetTempPath(), $"drarato-{Guid.NewGuid():N}-broken.mp4");
        File.WriteAllBytes(broken, original[..Find(original, 0, original.Length, "moov").Start]);

        var first = VideoRepair.Repair(broken);
        Assert.False(first.Success);
        Assert.Contains("reference", first.Message);

        var result = VideoRepair.Repair(broken, intact);

        Assert.True(result.Success, result.Message);
        var repaired = File.ReadAllBytes(result.OutputPath!);
        Assert.Equal(frames, result.Frames);
        // The same frames with the same sizes, the same sync samples, and the same display order
        // (composition offsets equal up to one shift, which the edit list takes up).
        Assert.Equal(Table(original, "stsz"), Table(repaired, "stsz"));
        Assert.Equal(Table(original, "stss"), Table(repaired, "stss"));
        var (before, after) = (Offsets(original), Offsets(repaired));
        Assert.Equal(before.Select(o => o - before[0]), after.Select(o => o - after[0]));
    }

    [Fact]
    public void AFileThatIsNotAnMp4IsRefusedByName()
    {
        var result = VideoRepair.Repair(TestImages.Extract("photo.jpg"));

        Assert.False(result.Success);
        Assert.StartsWith("This file is a JPEG photo.", result.Message);
    }

    [Theory]
    [InlineData(0, 200)]   // the opening bytes overwritten, start marker included
    [InlineData(2, 20)]    // the start marker kept, the segment after it wiped
    public void APhotoWithADamagedHeaderIsRebuiltWithTheReferencesHeader(int from, int to)
    {
        // Both photos come from one encoder setting, so they share every table in the header.
        var original = File.ReadAllBytes(TestImages.Extract("photo.jpg"));
        var damaged = Path.Combine(Path.GetTempPath(), $"drarato-{Guid.NewGuid():N}-damaged.jpg");
        File.WriteAllBytes(damaged, [.. original[..from], .. new byte[to - from], .. original[to..]]);

        var first = PhotoRepair.Repair(damaged);
        Assert.False(first.Success);
        Assert.Contains("reference", first.Message);

        var result = PhotoRepair.Repair(damaged, TestImages.Extract("reference.jpg"));

        Assert.True(result.Success, result.Message);
        Assert.Equal(original, File.ReadAllBytes(result.OutputPath!));
    }

    [Fact]
    public void APhotoOfSeveralScansIsKeptToItsLastScan()
    {
        // photo.jpg's tables end at 0x1FD, its scan header runs 0x210-0x21E; a second scan after
        // the first, behind a table and a scan header, is laid out as a progressive photo's.
        var photo = File.ReadAllBytes(TestImages.Extract("photo.jpg"));
        byte[] scan = photo[0x21E..^2], twoScans = [.. photo[..0x21E], .. scan, .. photo[0x59..0x1FD], .. photo[0x210..0x21E], .. scan, 0xFF, 0xD9];
        var path = Path.Combine(Path.GetTempPath(), $"drarato-{Guid.NewGuid():N}-scans.jpg");
        File.WriteAllBytes(path, twoScans);
        Assert.StartsWith("This JPEG is structurally complete.", PhotoRepair.Repair(path).Message);

        File.WriteAllBytes(path, twoScans[..^40]);
        var cut = PhotoRepair.Repair(path);
        Assert.True(cut.Success, cut.Message);
        Assert.Equal([.. twoScans[..^40], 0xFF, 0xD9], File.ReadAllBytes(cut.OutputPath!));
    }

    // The video track's sample table box of this type (the first track in both clips).
    private static byte[] Table(byte[] file, string type)
    {
        (int Start, int End) box = (0, file.Length);
        foreach (var name in new[] { "moov", "trak", "mdia", "minf", "stbl", type })
            box = Find(file, box.Start, box.End, name);
        return file[box.Start..box.End];
    }

    private static (int Start, int End) Find(byte[] file, int from, int to, string type)
    {
        for (int pos = from; pos + 8 <= to; pos += (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(pos)))
            if (Encoding.ASCII.GetString(file, pos + 4, 4) == type)
                return (pos + 8, pos + (int)BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(pos)));
        throw new InvalidDataException("no " + type);
    }

    // Each sample's composition offset, from the 'ctts' runs (none without B-frames).
    private static List<long> Offsets(byte[] file)
    {
        if (file.AsSpan().IndexOf("ctts"u8) < 0)
            return [];
        var ctts = Table(file, "ctts");
        var offsets = new List<long>();
        for (int i = 0; i < BinaryPrimitives.ReadInt32BigEndian(ctts.AsSpan(4)); i++)
            offsets.AddRange(Enumerable.Repeat((long)BinaryPrimitives.ReadInt32BigEndian(ctts.AsSpan(12 + i * 8)),
                                               BinaryPrimitives.ReadInt32BigEndian(ctts.AsSpan(8 + i * 8))));
        return offsets;
    }
}
