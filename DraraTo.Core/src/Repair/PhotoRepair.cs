using System.Buffers.Binary;
using System.Text;

namespace DraraTo.Core.Repair;

public sealed record PhotoRepairResult(bool Success, string? OutputPath, string Message);

/// <summary>
/// Image repair, repairing out of the file's own surviving structure:
///
/// JPEG: the header before the scan data is taken from the file itself when
///   its scan header can still be found; otherwise one is borrowed from a good
///   photo of the same camera, same size and same quality. The surviving scan
///   data then carries the image and a clean end-of-image marker is appended.
///   Data after the end of the scan is dropped; a cut-off file has its
///   trailing zero padding trimmed.
/// PNG : surviving chunks are copied and a closing IEND chunk is added, or
///   stray bytes past the IEND chunk are removed.
/// GIF : a missing trailer byte is added.
/// BMP : the stored size field is corrected to the actual file size.
///
/// HEIC, AVIF, WebP and TIFF are recognised but not rebuilt.
/// </summary>
public static class PhotoRepair
{
    private static readonly byte[] PngSignature =
        { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    private static readonly byte[] PngIend =
        { 0, 0, 0, 0, (byte)'I', (byte)'E', (byte)'N', (byte)'D', 0xAE, 0x42, 0x60, 0x82 };

    private const byte Marker = 0xFF;
    private const byte Soi = 0xD8, Eoi = 0xD9, Sos = 0xDA;

    public static PhotoRepairResult Repair(string damagedPath,
        string? referencePath = null, string? outputPath = null)
    {
        var data = File.ReadAllBytes(damagedPath);

        if (StartsWith(data, PngSignature))
            return RepairPng(damagedPath, data, outputPath);
        if (IsGif(data))
            return RepairGif(damagedPath, data, outputPath);
        if (IsBmp(data))
            return RepairBmp(damagedPath, data, outputPath);

        // formats found that we recognise but do not repair
        var other = OtherImage(data);
        if (other != null)
            return new PhotoRepairResult(false, null, $"This file is a {other} image. Photo repair rebuilds JPEG, PNG, GIF and BMP. {other} uses a different structure.");

        var sos = FindSosSegment(data);
        // Data is treated as JPEG only when it starts with the start-of-image marker and a scan
        // header is reached by walking its segments; anything else goes the reference route.
        var jpeg = data.Length > 4 && data[0] == Marker && data[1] == Soi && sos > 0;

        byte[] header;
        int scanStart;
        string source;
        if (jpeg)
        {
            // The own header runs from the file start through the whole scan header, so the output
            // keeps the original tables and frame size.
            header = data.AsSpan(0, ScanDataStart(data, sos)).ToArray();
            scanStart = header.Length;
            source = "its own header";
        }
        else
        {
            // header is gone or unusable: borrow one from a good photo of the
            // same camera, same size, same quality. JPEG key headers differ
            // between phones/cameras, so this must be from the same source.
            if (referencePath == null)
                return new PhotoRepairResult(false, null,
                    "This photo's header is damaged. Add a working photo taken with the same camera or phone, at the same size and quality, as a reference.");

            var reference = File.ReadAllBytes(referencePath);
            var refSos = FindSosSegment(reference);
            if (reference.Length < 4 || reference[0] != Marker || reference[1] != Soi || refSos < 0)
                return new PhotoRepairResult(false, null,
                    "The reference is not a working JPEG photo.");

            header = reference.AsSpan(0, ScanDataStart(reference, refSos)).ToArray();
            // start after the surviving scan header, or after leading zero bytes; when the file
            // keeps its start marker but the walk broke on a damaged segment, the scan header is
            // looked for in the opening bytes instead
            if (sos < 0 && data.Length >= 4 && data[0] == Marker && data[1] == Soi)
                sos = FindSosSegment(data, walk: false);
            scanStart = sos > 0 ? ScanDataStart(data, sos) : SkipLeadingZeros(data);
            source = "the header of the reference photo";
        }

        var scanEnd = ScanDataEnd(data, scanStart, out var hadEnd);
        // Fewer than 16 bytes of scan data is taken as no image at all.
        if (scanEnd - scanStart < 16)
            return new PhotoRepairResult(false, null,
                "No image data was found after the header; the photo's content is gone or overwritten.");

        // a complete file that ends with its end marker needs no repair
        if (jpeg && hadEnd && scanEnd == data.Length - 2)
            return new PhotoRepairResult(false, null,
                "This JPEG is structurally complete. If it still won't open, its image data itself is damaged.");

        var output = RepairOutput.Write(
            damagedPath, outputPath, Path.GetFileNameWithoutExtension(damagedPath) + "_repaired.jpg",
            outStream =>
            {
                outStream.Write(header);
                outStream.Write(data, scanStart, scanEnd - scanStart);
                // A fresh end marker is always written, because the scan end found above excludes
                // any marker that was present.
                outStream.WriteByte(Marker);
                outStream.WriteByte(Eoi);
            });

        // For the reference route, hadEnd is ignored and the message names only the header source.
        var detail = !jpeg
            ? "Rebuilt with " + source + "."
            : hadEnd ? "Removed damaged data after the end of the photo."
                     : "The photo was cut off; it now ends cleanly and shows the part that survived.";

        return new PhotoRepairResult(true, output, detail);
    }

    private static int FindSosSegment(byte[] d, bool walk = true)
    {
        // normal path: walk the segments from the start of the file
        if (walk && d.Length >= 4 && d[0] == Marker && d[1] == Soi)
        {
            var i = 2;
            // Segments are walked by their big-endian length; the walk stops at any byte that is
            // not a marker, so garbage between segments ends the search.
            while (i + 4 <= d.Length && d[i] == Marker)
            {
                var marker = d[i + 1];
                if (marker == Sos) return i;
                // A second 0xFF is fill padding before the real marker code, so the walk advances
                // one byte.
                if (marker == Marker) { i++; continue; }
                var len = (d[i + 2] << 8) | d[i + 3];
                // A length under 2 cannot cover its own length field and would stall or walk
                // backward.
                if (len < 2) return -1;
                i += 2 + len;
                if (i > d.Length) return -1;
            }
            return -1;
        }

        // the header is damaged: look for the scan header in the opening bytes
        for (var i = 0; i + 4 < Math.Min(d.Length, 65536); i++)
        {
            if (d[i] != Marker || d[i + 1] != Sos) continue;
            var len = (d[i + 2] << 8) | d[i + 3];
            if (len >= 8 && len <= 14) return i;
        }
        return -1;
    }

    private static int ScanDataStart(byte[] d, int sos)
    {
        if (sos + 4 > d.Length) return d.Length;
        // The length counts its own two bytes but not the marker, so the data starts at sos + 2 +
        // length; e.g. a length of 12 at offset 600 gives 614. It is clamped to the file size for
        // a cut-off header.
        return Math.Min(d.Length, sos + 2 + ((d[sos + 2] << 8) | d[sos + 3]));
    }

    private static int SkipLeadingZeros(byte[] d)
    {
        var i = 0;
        while (i < d.Length && d[i] == 0) i++;
        return i;
    }

    /// <summary>Image data end: the first marker not legal inside entropy data or between scans.</summary>
    private static int ScanDataEnd(byte[] d, int start, out bool hadEnd)
    {
        for (var i = start; i + 1 < d.Length; i++)
        {
            if (d[i] != Marker) continue;
            var m = d[i + 1];
            // Inside scan data a 0xFF followed by zero, a restart marker or another 0xFF does not
            // end the scan.
            if (m == 0x00) continue;                 // stuffed 0xFF
            if (m >= 0xD0 && m <= 0xD7) continue;    // restart marker
            if (m == Marker) continue;               // fill byte
            // Between the scans of a progressive or multi-scan photo come table, restart,
            // comment and scan-header segments; each is stepped over by its length so the later
            // scans are kept. One cut off partway ends the data before it.
            if (m is 0xC4 or 0xCC or (>= 0xDA and <= 0xDD) or (>= 0xE0 and <= 0xEF) or 0xFE)
            {
                var len = i + 4 <= d.Length ? (d[i + 2] << 8) | d[i + 3] : 0;
                if (len >= 2 && i + 2 + len <= d.Length) { i += 1 + len; continue; }
                hadEnd = false;
                return i;
            }
            hadEnd = m == Eoi;
            return i;
        }
        hadEnd = false;
        // no trailing marker: the file was cut off; trim zero padding
        var end = d.Length;
        while (end > start && d[end - 1] == 0) end--;
        return end;
    }

    private static bool StartsWith(byte[] data, byte[] prefix) =>
        data.Length >= prefix.Length && data.AsSpan(0, prefix.Length).SequenceEqual(prefix);

    private static bool IsGif(byte[] data) =>
        data.Length >= 13 &&
        (StartsWith(data, "GIF87a"u8.ToArray()) || StartsWith(data, "GIF89a"u8.ToArray()));

    private static bool IsBmp(byte[] data) =>
        data.Length >= 14 && data[0] == (byte)'B' && data[1] == (byte)'M';

    private static string? OtherImage(byte[] data)
    {
        if (data.Length >= 12 &&
            StartsWith(data, "RIFF"u8.ToArray()) &&
            data.AsSpan(8, 4).SequenceEqual("WEBP"u8))
            return "WEBP";

        if (data.Length >= 4 &&
            ((data[0] == (byte)'I' && data[1] == (byte)'I' && data[2] == 42 && data[3] == 0) ||
             (data[0] == (byte)'M' && data[1] == (byte)'M' && data[2] == 0 && data[3] == 42)))
            return "TIFF";

        // HEIF-family files carry "ftyp" at offset 4 and the major brand at offset 8.
        if (data.Length >= 12 && data.AsSpan(4, 4).SequenceEqual("ftyp"u8))
        {
            var brand = Encoding.ASCII.GetString(data, 8, 4);
            if (brand is "heic" or "heix" or "heif" or "mif1" or "avif" or "avis")
                return brand is "avif" or "avis" ? "AVIF" : "HEIC";
        }
        return null;
    }

    // --- PNG ---

    private static PhotoRepairResult RepairPng(string damagedPath, byte[] data, string? outputPath)
    {
        // complete tracks the end of the last chunk that fitted fully; the 8-byte signature is
        // always kept.
        int i = 8, complete = 8;
        var hadHeader = false;
        var end = false;

        while (i + 8 <= data.Length)
        {
            var length = (long)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(i));
            // Reading as long and capping below int.MaxValue - 12 keeps i + 12 + length from
            // overflowing an int; 12 covers the length, type and CRC fields.
            if (length > int.MaxValue - 12) break;
            var next = i + 12 + length;
            // A chunk running past the end of the file is the cut point; it and everything after
            // it are dropped.
            if (next > data.Length) break;

            var type = data.AsSpan(i + 4, 4);
            if (type.SequenceEqual("IHDR"u8)) hadHeader = true;
            // Copying stops at the IEND chunk, so any bytes past it are removed.
            if (type.SequenceEqual("IEND"u8)) { end = true; complete = (int)next; break; }

            complete = (int)next;
            i = complete;
        }

        if (!hadHeader)
            return new PhotoRepairResult(false, null,
                "This PNG's header is damaged. A cut-off PNG can be closed, but a missing header cannot be rebuilt.");
        if (end && complete == data.Length)
            return new PhotoRepairResult(false, null,
                "This PNG is structurally complete. If it still won't open, its image data itself is damaged.");

        var output = RepairOutput.Write(
            damagedPath, outputPath, Path.GetFileNameWithoutExtension(damagedPath) + "_repaired.png",
            stream =>
            {
                stream.Write(data, 0, complete);
                // The appended IEND chunk carries the fixed CRC of an empty IEND chunk.
                if (!end) stream.Write(PngIend);
            });

        return new PhotoRepairResult(true, output, end
            ? "Removed damaged data after the end of the PNG."
            : "The PNG was cut off; it now ends cleanly with the part that survived.");
    }

    // --- GIF ---

    private static PhotoRepairResult RepairGif(string damagedPath, byte[] data, string? outputPath)
    {
        // 0x3B is the GIF trailer ';'; a file already ending in it is left alone even if the data
        // before it is damaged.
        if (data[data.Length - 1] == 0x3B)
            return new PhotoRepairResult(false, null,
                "This GIF is structurally complete. If it still won't open, its image data itself is damaged.");

        var output = RepairOutput.Write(
            damagedPath, outputPath, Path.GetFileNameWithoutExtension(damagedPath) + "_repaired.gif",
            stream => { stream.Write(data); stream.WriteByte((byte)';'); });

        return new PhotoRepairResult(true, output,
            "The GIF was cut off; the trailer that viewers require is now in place.");
    }

    // --- BMP ---

    private static PhotoRepairResult RepairBmp(string damagedPath, byte[] data, string? outputPath)
    {
        var offset = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(10));
        var declared = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2));

        // A pixel data offset below the 14-byte file header or beyond the file means the header
        // cannot be trusted.
        if (offset < 14 || offset > data.Length)
            return new PhotoRepairResult(false, null,
                "This BMP's header is damaged. The pixel data could not be located.");
        if (declared == data.Length)
            return new PhotoRepairResult(false, null,
                "This BMP is structurally complete. If it still won't open, its image data itself is damaged.");

        // the whole file is copied and the declared size is set to the actual
        // file size
        var output = RepairOutput.Write(
            damagedPath, outputPath, Path.GetFileNameWithoutExtension(damagedPath) + "_repaired.bmp",
            stream =>
            {
                stream.Write(data);
                // The size field sits at offset 2; after the full copy, the stream is rewound to
                // overwrite just those four bytes.
                stream.Position = 2;
                Span<byte> sz = stackalloc byte[4];
                BinaryPrimitives.WriteUInt32LittleEndian(sz, (uint)Math.Min(uint.MaxValue, data.Length));
                stream.Write(sz);
            });

        return new PhotoRepairResult(true, output,
            "The size stored in the BMP header did not match the file. The header now matches the bytes that survived.");
    }
}
