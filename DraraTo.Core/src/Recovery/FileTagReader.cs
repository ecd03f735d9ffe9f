using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace DraraTo.Core.Recovery;

/// <summary>
/// A "who made this file" tag: the camera maker (EXIF Make), the document author
/// (OOXML core.xml/app.xml) or the PDF author/producer (Info Author/Producer).
/// Reads only the start of the file (up to 256 KB), and for OOXML the docProps entries.
/// Writes nothing.
/// </summary>
public static partial class FileTagReader
{
    private const int HeadBytes = 262144;

    /// <summary>Returns the tag (at most 40 characters), or null when there is none
    /// or the file is damaged.</summary>
    public static string? Read(Stream content, string extension)
    {
        try
        {
            // Extension is expected without the leading dot.
            return extension.ToLowerInvariant() switch
            {
                "jpg" or "jpe" or "tif" or "dng" or "cr2" or "nef" or "arw" or "orf" or "rw2"
                    or "raf" or "pef" or "srw" or "jpeg" or "jfif" or "heic" or "tiff"
                    => Clean(ExifMake(ReadHead(content))),
                "pptx" or "pptm" or "docx" or "docm" or "xlsx" or "xlsm"
                    => Clean(OfficeAuthor(content)),
                "pdf" => Clean(PdfAuthor(ReadHead(content))),
                _ => null,
            };
        }
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException
                                  or IndexOutOfRangeException or NotSupportedException)
        {
            return null;
        }
    }

    // ============== Head read (max 256 KB) ==============

    private static byte[] ReadHead(Stream s)
    {
        // Uses s.Length, so the stream must report its length. Shorter streams are read whole.
        var buf = new byte[(int)Math.Min(HeadBytes, s.Length)];
        int read = 0, n;
        while (read < buf.Length && (n = s.Read(buf, read, buf.Length - read)) > 0) read += n;
        return buf[..read];
    }

    // ============== Camera Make ==============
    // TIFF/IFD0 tag 0x010F (271). JPEG = segment APP1 with a TIFF header.

    internal static string? ExifMake(byte[] d)
    {
        int tiff = -1;
        if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
        {
            for (int i = 2; i + 10 < d.Length && d[i] == 0xFF;)
            {
                // The segment length counts its own two bytes but not the two-byte marker, hence
                // the 2 + len step.
                int len = (d[i + 2] << 8) | d[i + 3];
                if (d[i + 1] == 0xE1 && Encoding.ASCII.GetString(d, i + 4, 4) == "Exif")
                {
                    // Skips the marker (2 bytes), the length (2) and "Exif" plus two padding bytes
                    // (6).
                    tiff = i + 10;
                    break;
                }

                if (d[i + 1] == 0xDA) break; // Start-of-Scan: EXIF in front of SOS only
                i += 2 + len;
            }
        }
        else if (d.Length > 8 &&
                 ((d[0] == 0x49 && d[1] == 0x49) || (d[0] == 0x4D && d[1] == 0x4D)))
        {
            tiff = 0;
        }

        // The eight-byte TIFF header holds the byte order and the IFD0 offset.
        if (tiff < 0 || tiff + 8 > d.Length) return null;

        bool le = d[tiff] == 0x49; // "II" = little-endian, "MM" = big-endian

        uint U32(int o) => le
            ? BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(o))
            : BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(o));

        ushort U16(int o) => le
            ? BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(o))
            : BinaryPrimitives.ReadUInt16BigEndian(d.AsSpan(o));

        // TIFF offsets are relative to the header start. Offsets outside the buffer make AsSpan
        // throw ArgumentOutOfRangeException, which Read catches as an ArgumentException.
        int ifd = tiff + (int)U32(tiff + 4);
        if (ifd + 2 > d.Length) return null;

        int entries = U16(ifd);
        // Each IFD entry is 12 bytes: tag (2), type (2), count (4), value or offset (4).
        for (int e = 0; e < entries && ifd + 2 + e * 12 + 12 <= d.Length; e++)
        {
            int t = ifd + 2 + e * 12;
            if (U16(t) != 0x010F) continue;

            // ASCII values of up to four bytes sit inline in the entry. Longer ones are at an
            // offset from the TIFF header. Only the first Make tag is used.
            int count = (int)U32(t + 4), val = count <= 4 ? t + 8 : tiff + (int)U32(t + 8);
            // A count of 0 or 1 can hold at most the terminating NUL.
            if (count <= 1 || val + count > d.Length) return null;
            return Encoding.ASCII.GetString(d, val, count).TrimEnd('\0');
        }

        return null;
    }

    // ============== Office OOXML: dc:creator / Application ==============
    // docProps entries are read whole, up to 1 MB each.

    private static string? OfficeAuthor(Stream s)
    {
        if (s.Length > 512 * 1024 * 1024) return null; // archives over 512 MB are skipped
        // leaveOpen leaves the caller's stream undisposed.
        using var zip = new ZipArchive(s, ZipArchiveMode.Read, leaveOpen: true);
        string? core = Entry("docProps/core.xml", zip);
        if (core != null)
        {
            var m = Creator().Match(core);
            // A blank creator falls through to the Application name. HtmlDecode turns entities
            // such as &amp; back into characters.
            if (m is { Success: true } && m.Groups[1].Value.Trim().Length > 0) return System.Net.WebUtility.HtmlDecode(m.Groups[1].Value);
        }

        string? app = Entry("docProps/app.xml", zip);
        if (app != null)
        {
            var m = Application().Match(app);
            if (m is { Success: true }) return System.Net.WebUtility.HtmlDecode(m.Groups[1].Value);
        }

        return null;
    }

    [GeneratedRegex("<dc:creator>([^<]*)</dc:creator>")]
    private static partial Regex Creator();

    [GeneratedRegex("<Application>([^<]*)</Application>")]
    private static partial Regex Application();

    private static string? Entry(string name, ZipArchive zip)
    {
        var e = zip.GetEntry(name);
        // The size limit is checked against the uncompressed entry length.
        if (e == null || e.Length >= 1024 * 1024) return null;
        // Disposing the reader closes the entry's inflate stream and frees its native state.
        using var reader = new StreamReader(e.Open());
        return reader.ReadToEnd();
    }

    // ============== PDF Info: /Author /Producer ==============

    [GeneratedRegex(@"/(Author|Producer)\s*\(([^)]{1,80})\)")]
    private static partial Regex PdfField();

    private static string? PdfAuthor(byte[] head)
    {
        var text = Encoding.Latin1.GetString(head); // Latin-1 maps bytes 1:1; UTF-16 strings won't match
        var m = PdfField().Match(text);
        // Whichever of Author or Producer comes first in the file wins. Values containing ")" or
        // longer than 80 characters do not match.
        return m.Success ? m.Groups[2].Value : null;
    }

    /// <summary>Sanitation: only a printable label, 40 chars, no control characters.</summary>
    private static string? Clean(string? tag)
    {
        tag = tag?.Trim();
        // Any control character rejects the whole tag rather than being stripped.
        if (string.IsNullOrEmpty(tag) || tag.Any(char.IsControl)) return null;
        return tag.Length <= 40
            ? tag
            : tag[..40];
    }
}
