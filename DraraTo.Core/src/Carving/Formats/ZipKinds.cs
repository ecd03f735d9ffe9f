using System.Text;

namespace DraraTo.Core.Carving.Formats;

/// <summary>
/// Names the format a ZIP container really is (docx, xlsx, odt, epub, jar, apk...) from the
/// names of its parts, which the central directory lists, and from the ODF/EPUB mimetype entry.
/// </summary>
internal static class ZipKinds
{
    // Directories bigger than this are not read for naming; the archive keeps the plain zip name.
    private const int MaxDirectoryBytes = 4 * 1024 * 1024;

    /// <summary>Media types an OpenDocument or EPUB package stores first, uncompressed, as "mimetype".</summary>
    private static readonly Dictionary<string, string> MimeTypes = new(StringComparer.Ordinal)
    {
        ["application/vnd.oasis.opendocument.text"] = "odt",
        ["application/vnd.oasis.opendocument.text-template"] = "ott",
        ["application/vnd.oasis.opendocument.spreadsheet"] = "ods",
        ["application/vnd.oasis.opendocument.spreadsheet-template"] = "ots",
        ["application/vnd.oasis.opendocument.presentation"] = "odp",
        ["application/vnd.oasis.opendocument.presentation-template"] = "otp",
        ["application/vnd.oasis.opendocument.graphics"] = "odg",
        ["application/vnd.oasis.opendocument.database"] = "odb",
        ["application/epub+zip"] = "epub",
        ["application/vnd.adobe.indesign-idml-package"] = "idml",
    };

    /// <summary>
    /// The extension for the archive at <paramref name="start"/> whose end record is at
    /// <paramref name="eocdOffset"/>; "zip" when nothing names it. <paramref name="why"/> says how
    /// a name was guessed when the directory could not be read, otherwise null.
    /// </summary>
    public static string Guess(CarveReader r, long start, long length, long eocdOffset, int firstNameLength, out string? why)
    {
        why = null;
        string first = Encoding.UTF8.GetString(r.Read(start + 30, firstNameLength));

        // ODF and EPUB put their media type first, stored, so it names the package on its own.
        if (first == "mimetype" && r.ReadUInt16LE(start + 8) == 0)
        {
            int extra = r.ReadUInt16LE(start + 28);
            int stored = (int)Math.Min(r.ReadUInt32LE(start + 18), 128);
            string mime = Encoding.ASCII.GetString(r.Read(start + 30 + firstNameLength + extra, stored));
            if (MimeTypes.TryGetValue(mime, out var extension)) return extension;
        }

        var names = DirectoryNames(r, start, length, eocdOffset);
        if (names.Count == 0)
        {
            // Only the first part's name is known; it still tells most Office packages apart.
            names.Add(first);
            why = "Type guessed from the first part's name; the central directory was not readable.";
        }

        bool Has(string name) => names.Contains(name);
        bool Any(string prefix) => names.Any(n => n.StartsWith(prefix, StringComparison.Ordinal));
        bool Macros(string folder) => Has(folder + "vbaProject.bin");

        if (Any("word/")) return Macros("word/") ? "docm" : "docx";
        if (Any("xl/")) return Macros("xl/") ? "xlsm" : "xlsx";
        if (Any("ppt/")) return Macros("ppt/") ? "pptm" : "pptx";
        if (Any("visio/")) return "vsdx";
        if (Has("FixedDocumentSequence.fdseq") || Any("Documents/1/")) return "xps";
        if (Has("3D/3dmodel.model")) return "3mf";
        if (Has("AppxManifest.xml")) return "appx";
        if (Has("AndroidManifest.xml") && Any("classes")) return "apk";
        if (Has("META-INF/container.xml")) return "epub";
        if (Has("META-INF/MANIFEST.MF")) return "jar";
        if (Any("Payload/") && names.Any(n => n.Contains(".app/", StringComparison.Ordinal))) return "ipa";
        if (Has("doc.kml")) return "kmz";
        // iWork packages share one layout; the index parts that only one of them has tell them apart.
        if (Has("Index/Document.iwa"))
        {
            if (Any("Index/Slide")) return "key";
            if (Has("Index/CalculationEngine.iwa")) return "numbers";
            return "pages";
        }
        return "zip";
    }

    /// <summary>Part names listed by the central directory that ends at the end record.</summary>
    private static HashSet<string> DirectoryNames(CarveReader r, long start, long length, long eocdOffset)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        long size = r.ReadUInt32LE(eocdOffset + 12);
        // The directory sits right before its end record, fragmented or not.
        long directory = eocdOffset - size;
        if (size is 0 or > MaxDirectoryBytes || directory < start || directory - start >= length) return names;

        byte[] cd = r.Read(directory, (int)size);
        int p = 0;
        while (p + 46 <= cd.Length && BitConverter.ToUInt32(cd, p) == 0x02014B50)
        {
            int nameLength = BitConverter.ToUInt16(cd, p + 28);
            int extra = BitConverter.ToUInt16(cd, p + 30);
            int comment = BitConverter.ToUInt16(cd, p + 32);
            if (p + 46 + nameLength > cd.Length) break;
            names.Add(Encoding.UTF8.GetString(cd, p + 46, nameLength));
            p += 46 + nameLength + extra + comment;
        }
        return names;
    }
}
