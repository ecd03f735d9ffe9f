using System.Text.Json;
using System.Text.Json.Serialization;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.App.Services;

/// <summary>
/// A finished scan saved as a .tpscan file (JSON), so its results can be reopened and recovered
/// later without scanning again. The summary comes first in the file and the file list last, so
/// <see cref="SessionStore"/> can list sessions by reading only their heads.
/// </summary>
public sealed class ScanSession
{
    /// <summary>
    /// Enums are written by name, so a saved scan stays readable if members are added to the
    /// core's enums.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>When the scan finished; set when the session is made.</summary>
    [JsonPropertyOrder(0)]
    public DateTime CreatedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>Whether the scan was a deep scan.</summary>
    [JsonPropertyOrder(1)]
    public bool DeepScan { get; init; }

    /// <summary>Written for the session list only; not read back.</summary>
    [JsonInclude, JsonPropertyOrder(2)]
    internal string TargetName => Target.DisplayName;

    /// <summary>Written for the session list only; not read back.</summary>
    [JsonInclude, JsonPropertyOrder(3)]
    internal int FileCount => Files.Count;

    /// <summary>Written for the session list only; not read back.</summary>
    [JsonInclude, JsonPropertyOrder(4)]
    internal long TotalBytes => Files.Sum(f => f.SizeBytes);

    /// <summary>The drive, volume or image that was scanned.</summary>
    [JsonPropertyOrder(5)]
    public required ScanTarget Target { get; init; }

    /// <summary>Every file the scan found, with what is needed to recover it.</summary>
    [JsonPropertyOrder(6)]
    public List<RecoveredFile> Files { get; init; } = [];

    /// <summary>
    /// Reads a saved scan. Throws IOException when the file cannot be read, JsonException when it
    /// is not a scan session, and InvalidDataException when it holds nothing.
    /// </summary>
    public static async Task<ScanSession> LoadAsync(string path)
    {
        await using FileStream stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<ScanSession>(stream, Json)
            ?? throw new InvalidDataException(Path.GetFileName(path) + " holds no scan.");
    }
}
