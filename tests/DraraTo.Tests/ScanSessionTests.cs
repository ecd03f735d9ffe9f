/*
 * Round-trips a scan session through SessionStore: it saves one partially recovered FAT file,
 * finds the session in the store's listing with its summary figures, loads it back with its runs
 * and metadata, and deletes it.
 */
using DraraTo.App.Services;
using DraraTo.Core.Recovery;

namespace DraraTo.Tests;

public class ScanSessionTests
{
    [Fact]
    public async Task ASavedScanSessionIsListedAndLoadsBackWithItsFiles()
    {
        var target = DraraTo.Core.Disk.ScanTarget.FromImageFile(TestImages.Extract("fat16.img"));
        var file = new RecoveredFile
        {
            Name = "numbers.txt", FolderPath = "\\", SizeBytes = 8893, ClusterSize = 2048, ClusterBaseOffset = 4096,
            Source = RecoverySource.FatDirectoryEntry, Confidence = RecoveryConfidence.Partial,
            DataRuns = [new ClusterRun(5, 4), ClusterRun.Sparse(1)], LastModified = new DateTime(2026, 3, 1, 9, 30, 0),
        };
        var store = new SessionStore(new AppLog());

        // The returned path is the key that the listing lookup and the deletion are matched on.
        var path = await store.SaveAsync(new ScanSession { Target = target, DeepScan = true, Files = [file] });
        try
        {
            var info = Assert.Single(store.List(), i => i.SessionPath == path);
            // TotalBytes is expected to be the file's SizeBytes of 8893, not the 10240 bytes that
            // its five 2048-byte clusters span.
            Assert.Equal((target.DisplayName, 1, 8893L, true), (info.TargetName, info.FileCount, info.TotalBytes, info.DeepScan));

            var loaded = await ScanSession.LoadAsync(path!);
            Assert.Equal(target, loaded.Target);
            var back = Assert.Single(loaded.Files);
            Assert.Equal((file.Name, file.SizeBytes, file.Source, file.Confidence, file.LastModified), (back.Name, back.SizeBytes, back.Source, back.Confidence, back.LastModified));
            Assert.Equal(file.DataRuns, back.DataRuns);
        }
        finally
        {
            // Deleting in finally removes the saved session even when an assertion fails, and the
            // check after it confirms that the session has left the listing.
            store.Delete(store.List().Single(i => i.SessionPath == path));
        }
        Assert.DoesNotContain(store.List(), i => i.SessionPath == path);
    }
}
