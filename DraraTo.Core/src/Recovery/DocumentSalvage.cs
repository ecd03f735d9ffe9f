using DraraTo.Core.Carving.Formats;
using System.IO.Compression;

namespace DraraTo.Core.Recovery;

/// <summary>
/// Salvages Office Open XML and OpenDocument packages that fail to open or fail a part's CRC check.
/// The healthy parts are reassembled into a repaired package, and the recoverable text of the
/// package is written beside it.
/// </summary>
public static partial class DocumentSalvage
{
    /// <summary>
    /// Extensions compared without the dot and in any case, so "Report.DOCX" qualifies. Only
    /// ZIP-based Office and OpenDocument formats are listed; the legacy binary formats are not
    /// packages.
    /// </summary>
    private static readonly HashSet<string> Packages = new(StringComparer.OrdinalIgnoreCase)
    {
        "docx", "docm", "dotx", "dotm", "xlsx", "xlsm", "xltx", "xltm", "pptx", "pptm", "potx",
        "ppsx", "odt", "ott", "ods", "ots", "odp", "otp"
    };

    /// <summary>Bigger than anything healthy, still small enough to hold in memory: a part is read whole.</summary>
    private const int MaxPartBytes = 256 * 1024 * 1024;

    /// <summary>Larger packages are not read into memory and are left alone.</summary>
    private const long MaxFileBytes = 512L * 1024 * 1024;

    public sealed record Part(string Name, byte[] Data, bool Intact);
    public sealed record Result(string? RepairedPath, IReadOnlyList<string> ContentPaths,
        int IntactParts, int DamagedParts)
    {
        public IEnumerable<string> AllPaths =>
            (RepairedPath is null ? Array.Empty<string>() : new[] { RepairedPath }).Concat(ContentPaths);
    }

    public static bool Handles(string path) => Packages.Contains(Path.GetExtension(path).TrimStart('.'));

    /// <summary>
    /// Returns null when there is nothing worth keeping: the file opens fine, is not a package we salvage,
    /// is too large to read whole, or neither a repaired package nor any text could be produced.
    /// </summary>
    public static Result? TrySalvage(string path)
    {
        if (!Handles(path)) return null;

        var info = new FileInfo(path);
        // Thirty bytes is the fixed size of one ZIP local file header, so anything shorter cannot
        // hold even one entry.
        if (!info.Exists || info.Length is < 30 or > MaxFileBytes) return null;

        // A healthy package needs nothing.
        if (IsHealthy(path)) return null;

        // The size cap above keeps this whole-file read below 512 MiB.
        var parts = ReadParts(File.ReadAllBytes(path));
        if (parts.Count == 0) return null;

        var directory = info.DirectoryName!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = info.Extension;

        string? repaired = null;
        // Only parts marked intact go into the rebuilt package; damaged parts are still passed to
        // text extraction below.
        var intact = parts.Where(item => item.Intact).ToList();
        if (intact.Count > 0)
        {
            // Unique never overwrites: if "a.repaired.docx" exists, the next name is "a.repaired
            // (1).docx".
            repaired = Unique(Path.Combine(directory, stem + ".repaired" + extension));
            // The archive is disposed at the end of this block, so the package is complete on disk
            // before any text is written.
            using var archive = ZipFile.Open(repaired, ZipArchiveMode.Create);

            // The MIME type and content-type parts go first; ODF additionally holds the MIME type uncompressed.
            foreach (var part in intact.OrderBy(item => item.Name == "mimetype" || item.Name == "[Content_Types].xml" ? 0 : 1))
            {
                // OpenDocument readers expect the mimetype entry stored, not deflated; every other
                // part is compressed.
                var level = part.Name == "mimetype" ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
                using var stream = archive.CreateEntry(part.Name, level).Open();
                stream.Write(part.Data);
            }
        }

        var contents = new List<string>();
        foreach (var (contentExtension, text) in OfficeTextExtractor.Extract(extension.TrimStart('.'), parts))
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            var contentPath = Unique(Path.Combine(directory, stem + ".content" + contentExtension));
            // Text is written as UTF-8 with a byte-order mark.
            File.WriteAllText(contentPath, text, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            contents.Add(contentPath);
        }

        if (repaired is null && contents.Count == 0) return null;
        // DamagedParts is the remainder, e.g. 12 parts with 9 intact gives 9 and 3.
        return new Result(repaired, contents, intact.Count, parts.Count - intact.Count);
    }

    /// <summary>True when .NET opens the archive and every part passes its CRC - the file needs nothing.</summary>
    public static bool IsHealthy(string path)
    {
        try
        {
            using var archive = ZipFile.OpenRead(path);
            var buffer = new byte[81920];
            foreach (var entry in archive.Entries)
            {
                // Standard CRC-32: seeded with all ones and complemented at the end before
                // comparing with the stored value.
                uint crc = 0xFFFFFFFF;
                using var stream = entry.Open();
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    crc = ZipReassembly.Crc32Update(crc, buffer.AsSpan(0, read));
                if (~crc != entry.Crc32) return false;
            }
            // An archive with no entries counts as unhealthy, so it is still handed to salvage.
            return archive.Entries.Count > 0;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every part found by walking the local file headers in order, so a package whose central
    /// directory is lost or damaged still gives up its parts. A part is intact when it inflated
    /// completely and its CRC matches the one stored in its header.
    /// </summary>
    private static List<Part> ReadParts(byte[] zipBytes)
    {
        var parts = new List<Part>();
        var bytes = zipBytes.AsSpan();
        int position = bytes.IndexOf("PK\x03\x04"u8);
        while (position >= 0 && position + 30 <= bytes.Length)
        {
            var header = bytes.Slice(position, 30);
            int flags = BitConverter.ToUInt16(header[6..]);
            int method = BitConverter.ToUInt16(header[8..]);
            uint crc = BitConverter.ToUInt32(header[14..]);
            long stored = BitConverter.ToUInt32(header[18..]);
            int nameLength = BitConverter.ToUInt16(header[26..]);
            int extraLength = BitConverter.ToUInt16(header[28..]);
            int dataStart = position + 30 + nameLength + extraLength;
            if (dataStart > bytes.Length) break;
            var name = System.Text.Encoding.UTF8.GetString(bytes.Slice(position + 30, nameLength));

            // With a data descriptor (flag bit 3) the sizes follow the data, so the data runs to
            // the next header; a damaged size field is treated the same way.
            int next = bytes[dataStart..].IndexOf("PK\x03\x04"u8);
            int dataEnd = next < 0 ? bytes.Length : dataStart + next;
            if ((flags & 8) == 0 && dataStart + stored <= dataEnd) dataEnd = (int)(dataStart + stored);
            var data = new ArraySegment<byte>(zipBytes, dataStart, dataEnd - dataStart);

            (byte[] Data, bool Complete) content = method switch
            {
                0 => (data.ToArray(), true),
                8 => Inflate(data),
                _ => (Array.Empty<byte>(), false),
            };
            // The data descriptor that ends such data is CRC and both sizes (after an optional
            // signature), so the CRC lies twelve bytes before the next header.
            if ((flags & 8) != 0 && dataEnd - dataStart >= 12)
                crc = BitConverter.ToUInt32(bytes[(dataEnd - 12)..]);
            bool intact = content.Complete && ~ZipReassembly.Crc32Update(0xFFFFFFFF, content.Data) == crc;
            if (!name.EndsWith('/') && (content.Data.Length > 0 || intact))
                parts.Add(new Part(name, content.Data, intact));

            if (next < 0) break;
            position = dataStart + next;
        }
        return parts;
    }

    /// <summary>
    /// The healthy prefix of a deflate stream, and whether the stream ended cleanly. Damaged and truncated
    /// entries stop the managed inflater partway; what was produced before that is still good text.
    /// </summary>
    private static (byte[] Data, bool Complete) Inflate(ArraySegment<byte> source)
    {
        var output = new MemoryStream();
        var buffer = new byte[81920];
        try
        {
            using var inflater = new DeflateStream(new MemoryStream(source.Array!, source.Offset, source.Count, false),
                CompressionMode.Decompress);
            int read;
            while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
                // Output past the part limit is cut off and reported as incomplete, so one runaway
                // entry cannot exhaust memory.
                if (output.Length > MaxPartBytes) return (output.ToArray(), false);
            }
            return (output.ToArray(), true);
        }
        catch (InvalidDataException)
        {
            // The inflater stops at the first bad block; everything before it inflated cleanly.
            return (output.ToArray(), false);
        }
    }

    /// <summary>
    /// Returns the path itself when free, otherwise the first free "stem (n)ext" counting from 1.
    /// Checking and creating are separate steps.
    /// </summary>
    private static string Unique(string path)
    {
        if (!File.Exists(path)) return path;
        var directory = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        for (var n = 1; ; n++)
        {
            var candidate = Path.Combine(directory, $"{stem} ({n}){extension}");
            if (!File.Exists(candidate)) return candidate;
        }
    }
}
