/*
 * Writes recovery results to disk as a CSV listing of found files and as a JSON summary of a
 * recovery run. ExportResultsAsync writes a header and then one row per file, passing every field
 * through Csv. SaveRecoveryAsync derives counts from the outcomes, serializes them into a newly
 * named file and returns that file's path.
 */
using System.Globalization;
using System.Text.Json;
using DraraTo.Core.Disk;

namespace DraraTo.Core.Recovery;

public static class RecoveryReports
{
    public static async Task ExportResultsAsync(string path, IEnumerable<RecoveredFile> files, CancellationToken ct = default)
    {
        // CreateNew throws if the file already exists, so an earlier export is never overwritten.
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        await using var writer = new StreamWriter(output, new System.Text.UTF8Encoding(true));
        await writer.WriteLineAsync("Name,Original folder,Bytes,Type,Recovery confidence,Found by,Modified,Notes");
        foreach (var f in files)
        {
            // Cancellation is checked once per row, and the rows written before it stay in the
            // file.
            ct.ThrowIfCancellationRequested();
            string[] row = [f.Name, f.FolderPath, f.SizeBytes.ToString(CultureInfo.InvariantCulture), f.Category.ToString(), f.Confidence.ToString(), f.SourceName, f.LastModified?.ToString("O", CultureInfo.InvariantCulture) ?? "", f.Notes ?? ""];
            await writer.WriteLineAsync(string.Join(',', row.Select(Csv)));
        }
    }
    public static async Task<string> SaveRecoveryAsync(string folder, ScanTarget source, IReadOnlyList<FileRecoveryOutcome> outcomes, int requestedFiles, bool cancelled)
    {
        // The timestamp plus a GUID keeps names distinct, so CreateNew below should not collide.
        var path = Path.Combine(folder, $"Recovery-report-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");
        var report = new
        {
            Version = 1, CreatedUtc = DateTime.UtcNow, Source = source.DisplayName,
            RequestedFiles = requestedFiles, Cancelled = cancelled,
            Recovered = outcomes.Count(o => o.Succeeded), Failed = outcomes.Count(o => !o.Succeeded),
            PartialResults = outcomes.Count(o => o.Succeeded && o.IsPartial),
            SelectedButNotAttemptedBeforeStop = Math.Max(0, requestedFiles - outcomes.Count),
            RecoveredBytes = outcomes.Where(o => o.Succeeded).Sum(o => o.BytesWritten),
            VerificationNote = "SHA-256 verification compares saved bytes with the recovery stream; it does not prove the original file was intact.",
            Files = outcomes.Select(o => new { o.File.Name, o.File.FolderPath, Confidence = o.File.Confidence.ToString(), o.DestinationPath, o.BytesWritten, o.Sha256, WriteVerified = o.WriteVerified, IsPartial = o.IsPartial, Warning = o.Warning, o.Error, SalvagedPaths = o.SalvagedPaths })
        };
        await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        await JsonSerializer.SerializeAsync(output, report, new JsonSerializerOptions { WriteIndented = true });
        return path;
    }
    private static string Csv(string value)
    {
        // RFC-4180 quoting plus formula neutralization; CSV is recovery metadata, not code.
        var trimStart = value.TrimStart(); if ((trimStart.Length > 0 && "=+-@".Contains(trimStart[0])) || value.StartsWith('\t') || value.StartsWith('\r')) value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
