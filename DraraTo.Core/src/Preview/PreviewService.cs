using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Core.Preview;

/// <summary>A decoded preview; the GUI maps this onto pixels and a text box.</summary>
public sealed record PreviewResult(PreviewKind Kind, byte[] Bytes, string? Text)
{
    public static readonly PreviewResult Empty = new(PreviewKind.Empty, Array.Empty<byte>(), null);
}

/// <summary>
/// Builds a safety preview for a recovered file. The first <see cref="DefaultMaxBytes"/> are
/// enough to decide what the file is and render it; the file itself is never written anywhere.
/// </summary>
public static class PreviewService
{
    /// <summary>Bytes read for a preview.</summary>
    public const int DefaultMaxBytes = 16 * 1024 * 1024;

    public static PreviewResult GetPreview(RecoveredFile file, IBlockDevice device, int maxBytes = DefaultMaxBytes)
    {
        byte[] head = ReadHead(file, device, maxBytes);
        // Files with no data, or whose stream returns nothing, show as an empty preview.
        if (head.Length == 0) return PreviewResult.Empty;
        if (LooksLikeImage(head)) return new PreviewResult(PreviewKind.Image, head, null);
        if (TryDecodeText(head, out string? text)) return new PreviewResult(PreviewKind.Text, head, text);
        return new PreviewResult(PreviewKind.Hex, head, HexDump(head, 1024));
    }

    /// <summary>
    /// Reads up to <paramref name="maxBytes"/> of the recovered content. A sparse run reads as
    /// zeros through the stream, which is the correct rendering of what the file contains.
    /// </summary>
    public static byte[] ReadHead(RecoveredFile file, IBlockDevice device, int maxBytes)
    {
        if (!file.HasData) return Array.Empty<byte>();
        using var source = new RecoveredFileStream(file, device);
        // Caps the buffer at maxBytes, which also keeps the length within int range.
        int wanted = (int)Math.Min(maxBytes, source.Length);
        var buffer = new byte[wanted];
        int got = 0;
        while (got < wanted)
        {
            int n = source.Read(buffer, got, wanted - got);
            if (n <= 0) break;
            got += n;
        }
        // A stream that ends early gives a shorter array, so callers can trust Length as the bytes
        // actually read.
        if (got < wanted) Array.Resize(ref buffer, got);
        return buffer;
    }

    /// <summary>Magic-byte detection of the image formats the viewer handles.</summary>
    public static bool LooksLikeImage(ReadOnlySpan<byte> b)
    {
        // Twelve bytes are needed for the WEBP test, which reads offsets 8 to 11; shorter heads
        // are never images.
        if (b.Length < 12) return false;
        if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return true;               // JPEG
        if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return true; // PNG
        if (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38) return true; // GIF87a/89a
        if (b[0] == 0x42 && b[1] == 0x4D) return true;                                 // BMP
        if (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
            && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50) return true; // WEBP
        if ((b[0] == 0x49 && b[1] == 0x49 && b[2] == 0x2A && b[3] == 0x00)
            || (b[0] == 0x4D && b[1] == 0x4D && b[2] == 0x00 && b[3] == 0x2A)) return true; // TIFF
        if (b[0] == 0x00 && b[1] == 0x00 && b[2] == 0x01 && b[3] == 0x00) return true; // ICO
        return false;
    }

    /// <summary>
    /// Decides whether the bytes are plain text and, when they are, returns the decoded string.
    /// Binary content — any NUL, or more than 1% other control bytes — is rejected. A UTF-16 BOM is respected.
    /// </summary>
    private static bool TryDecodeText(byte[] bytes, out string text)
    {
        text = "";
        // Only the first 64 KiB are examined and decoded, even when the head is larger.
        int n = Math.Min(bytes.Length, 64 * 1024);
        if (n >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        {
            // The byte count is rounded down to even so no half UTF-16 unit is decoded; a head of
            // "FF FE" alone is rejected.
            int len = (n - 2) & ~1;
            if (len <= 0) return false;
            text = System.Text.Encoding.Unicode.GetString(bytes, 2, len);
            return true;
        }
        int controls = 0;
        for (int i = 0; i < n; i++)
        {
            byte c = bytes[i];
            if (c == 0) return false;
            // Tab, line feed, form feed and carriage return are normal in text and not counted.
            // Example: 10,000 bytes allow up to 100 other control bytes.
            if (c < 0x20 && c is not (9 or 10 or 12 or 13)) controls++;
        }
        if (controls > n / 100) return false;
        try
        {
            var decoder = new System.Text.UTF8Encoding(false, true).GetDecoder();
            var chars = new char[n];
            // When the sample is cut short, flush is false so a multi-byte sequence split at the
            // cut is not treated as invalid.
            int count = decoder.GetChars(bytes, 0, n, chars, 0, flush: n == bytes.Length);
            text = new string(chars, 0, count);
            return true;
        }
        catch (System.Text.DecoderFallbackException)
        {
            // Invalid UTF-8 still counts as text and falls back to Latin-1, which maps every byte
            // to a character.
            text = System.Text.Encoding.Latin1.GetString(bytes, 0, n);
            return true;
        }
    }

    /// <summary>A classic 16-bytes-a-line hex dump of the first <paramref name="maxBytes"/> bytes.</summary>
    public static string HexDump(byte[] bytes, int maxBytes)
    {
        int n = Math.Min(bytes.Length, maxBytes);
        var sb = new System.Text.StringBuilder(n * 4);
        for (int o = 0; o < n; o += 16)
        {
            sb.Append(o.ToString("X8")).Append("  ");
            int row = Math.Min(o + 16, n);
            for (int i = o; i < o + 16; i++)
                sb.Append(i < row ? bytes[i].ToString("X2") : "  ").Append(i == o + 7 ? "  " : " ");
            sb.Append(' ');
            for (int i = o; i < row; i++)
                sb.Append(bytes[i] is >= 0x20 and < 0x7F ? (char)bytes[i] : '.');
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
