using System.Text;

namespace DraraTo.Core.Repair;

public static partial class VideoRepair
{
    /// <summary>
    /// Names the format of a file whose signature belongs to something other than an MP4/MOV
    /// recording (for example "an AVI video"), or null when it may be one. A damaged or unknown
    /// start is null too: it may be a recording whose header is gone, which repair can still use.
    /// </summary>
    private static string? ForeignContainer(string path)
    {
        var head = new byte[200];
        int got;
        using (var stream = File.OpenRead(path))
            got = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        var h = head[..got];

        bool At(int offset, ReadOnlySpan<byte> signature) =>
            h.Length >= offset + signature.Length && h.AsSpan(offset, signature.Length).SequenceEqual(signature);

        if (At(0, [0x1A, 0x45, 0xDF, 0xA3])) return "a Matroska or WebM video";
        if (At(0, "RIFF"u8) && At(8, "AVI "u8)) return "an AVI video";
        if (At(0, [0x30, 0x26, 0xB2, 0x75, 0x8E, 0x66, 0xCF, 0x11])) return "a Windows Media (WMV/ASF) video";
        if (At(0, "FLV"u8)) return "a Flash video (FLV)";
        if (At(0, [0x00, 0x00, 0x01, 0xBA])) return "an MPEG program stream (MPG/VOB)";
        // Transport streams are 188-byte packets (192 in M2TS) that each start with the sync byte
        // 0x47; two sync bytes one packet apart rule out a chance match.
        if ((At(0, [0x47]) && At(188, [0x47])) || (At(4, [0x47]) && At(196, [0x47])))
            return "an MPEG transport stream (TS/MTS)";
        if (At(0, [0xFF, 0xD8, 0xFF])) return "a JPEG photo";
        if (At(0, [0x89, 0x50, 0x4E, 0x47])) return "a PNG image";
        if (At(0, "%PDF"u8)) return "a PDF document";
        if (At(0, "PK"u8) && At(2, [0x03, 0x04])) return "a ZIP archive or Office document";
        // HEIF photos share the ISO box layout with MP4 and differ only in the brand after 'ftyp'.
        if (At(4, "ftyp"u8) && h.Length >= 12
            && Encoding.ASCII.GetString(h, 8, 4) is "heic" or "heix" or "heif" or "mif1" or "avif")
            return "a HEIC or AVIF photo";
        return null;
    }
}
