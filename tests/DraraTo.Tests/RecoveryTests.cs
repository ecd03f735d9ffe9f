/*
 * Exercises the recovery core on throwaway temp files: the licence gate on the free tier,
 * byte-exact recovery of resident, run-mapped, carved and truncated files from a synthetic disk
 * image, salvage of a spreadsheet whose zip directory is gone, and a text preview. Each test
 * builds its own input under a fresh GUID-named path, so no test depends on another or on files
 * left by earlier runs.
 */
using System.Text;
using DraraTo.Core.Carving;
using DraraTo.Core.Disk;
using DraraTo.Core.Licensing;
using DraraTo.Core.Preview;
using DraraTo.Core.Recovery;

namespace DraraTo.Tests;

public class RecoveryTests
{
    [Fact]
    public void TheFreeTierRefusesRecoveryAndEveryKey()
    {
        // A GUID-named folder gives each run a licence state that no earlier run can have
        // activated.
        var state = Path.Combine(Path.GetTempPath(), $"drarato-{Guid.NewGuid():N}", "license.json");
        var license = new LicenseManager(state);

        Assert.Equal(LicenseTier.Free, license.Tier);
        Assert.False(license.CanRecover(1));
        Assert.Throws<ArgumentException>(() => license.ActivatePro("ABCDE-FGHIJ-KLMNO-PQRST"));
        // A second manager on the same state path shows that the rejected key was not saved as a
        // Pro activation.
        Assert.Equal(LicenseTier.Free, new LicenseManager(state).Tier);
    }

    [Fact]
    public async Task RecoveredFilesAreWrittenByteForByte()
    {
        // A 64 KiB image of 4 KiB clusters; cluster n is filled with the byte n.
        var image = new byte[16 * 4096];
        for (int i = 0; i < image.Length; i++) image[i] = (byte)(i / 4096);
        var path = Path.Combine(Path.GetTempPath(), $"drarato-{Guid.NewGuid():N}.img");
        await File.WriteAllBytesAsync(path, image);
        var target = ScanTarget.FromImageFile(path);

        var resident = new RecoveredFile { Name = "note.txt", SizeBytes = 5, ResidentData = "hello"u8.ToArray() };
        // Sparse(1) is a hole, so the expected output is cluster 2, then 4096 zero bytes, then
        // cluster 5: 12288 bytes in all, matching SizeBytes.
        var runs = new RecoveredFile
        {
            Name = "runs.bin", SizeBytes = 3 * 4096, ClusterSize = 4096,
            DataRuns = [new ClusterRun(2, 1), ClusterRun.Sparse(1), new ClusterRun(5, 1)],
        };
        // The extents decide the content, not CarvedStartOffset alone: 100 bytes from cluster 7,
        // then 200 from cluster 9, which adds up to SizeBytes 300.
        var carved = new RecoveredFile
        {
            Name = "carved.bin", SizeBytes = 300, CarvedStartOffset = 4096 * 7, CarvedLength = 300,
            CarvedExtents = [new CarvedExtent(4096 * 7, 100), new CarvedExtent(4096 * 9, 200)],
        };
        // Clusters 15 and 16 are asked for, but the image ends after cluster 15, so only half the
        // data exists and the outcome must be partial.
        var pastEnd = new RecoveredFile { Name = "gone.bin", SizeBytes = 8192, ClusterSize = 4096, DataRuns = [new ClusterRun(15, 2)] };

        var folder = Path.Combine(Path.GetTempPath(), $"drarato-out-{Guid.NewGuid():N}");
        // The assertions pick outcomes by index, so they rely on the results coming back in input
        // order.
        var outcomes = await FileRecoveryWriter.RecoverAsync([resident, runs, carved, pastEnd], target, folder,
            new RecoveryOptions(PreserveFolderStructure: false, VerifyWrittenFiles: true));

        Assert.Equal("hello", await File.ReadAllTextAsync(outcomes[0].DestinationPath!));
        byte[] expectedRuns = [.. image[(2 * 4096)..(3 * 4096)], .. new byte[4096], .. image[(5 * 4096)..(6 * 4096)]];
        Assert.Equal(expectedRuns, File.ReadAllBytes(outcomes[1].DestinationPath!));
        byte[] expectedCarved = [.. image[(7 * 4096)..(7 * 4096 + 100)], .. image[(9 * 4096)..(9 * 4096 + 200)]];
        Assert.Equal(expectedCarved, File.ReadAllBytes(outcomes[2].DestinationPath!));
        Assert.All(outcomes.Take(3), o => Assert.Equal(RecoveryOutcomeKind.Complete, o.Kind));
        Assert.True(outcomes[3].IsPartial);
    }

    [Fact]
    public void ASalvagedSpreadsheetKeepsItsRepeatedRows()
    {
        // Two identical rows and two blank ones, each pair written once with number-rows-repeated;
        // the package's central directory is cut off, so it needs salvage.
        const string cell = "<table:table-cell><text:p>{0}</text:p></table:table-cell>";
        var content = "<table:table table:name=\"S\">"
            + $"<table:table-row table:number-rows-repeated=\"2\">{string.Format(cell, "same")}</table:table-row>"
            + "<table:table-row table:number-rows-repeated=\"2\"><table:table-cell/></table:table-row>"
            + $"<table:table-row>{string.Format(cell, "last")}</table:table-row></table:table>";
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable. Disposing the archive at the end of the using
        // writes the central directory, which ToArray then captures.
        using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
        using (var entry = archive.CreateEntry("content.xml").Open())
            entry.Write(Encoding.UTF8.GetBytes(content));
        var bytes = zip.ToArray();
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sheet.ods");
        // Keeping only the bytes before the first central directory header signature leaves the
        // local entry intact but no directory to find it by.
        File.WriteAllBytes(path, bytes[..bytes.AsSpan().IndexOf("PK\x01\x02"u8)]);

        var csv = File.ReadAllText(Assert.Single(DocumentSalvage.TrySalvage(path)!.ContentPaths));

        // Each row with number-rows-repeated="2" comes out twice, and the blank ones come out as
        // empty lines.
        Assert.Equal("same\nsame\n\n\nlast\n", csv.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void APreviewOfAFoundTextFileShowsItsText()
    {
        var text = "Minutes of the meeting, 3 March.\r\nEveryone agreed.";
        var device = new MemoryBlockDevice(new byte[4096]);
        // SizeBytes uses the character count, which equals the UTF-8 byte count because the text
        // is all ASCII.
        var file = new RecoveredFile { Name = "minutes.txt", SizeBytes = text.Length, ResidentData = Encoding.UTF8.GetBytes(text) };

        var preview = PreviewService.GetPreview(file, device);

        Assert.Equal(PreviewKind.Text, preview.Kind);
        Assert.Contains("Everyone agreed.", preview.Text);
    }
}
