using DraraTo.Core.Disk;

namespace DraraTo.Tests;

public class DiskImageTests
{
    [Fact]
    public void OpeningAnImageAsTargetReportsItsFileSystem()
    {
        var path = TestImages.Extract("fat16.img");
        var target = ScanTarget.FromImageFile(path);

        Assert.Equal(FileSystemKind.Fat16, target.FileSystem);
        Assert.Equal(TargetKind.DiskImage, target.Kind);
        // An image target's Length is its file's size, and the device it opens reports that same
        // length.
        Assert.Equal(new FileInfo(path).Length, target.Length);
        using var device = target.Open();
        Assert.Equal(target.Length, device.Length);
    }
}
