using System.Buffers.Binary;
using System.IO;

namespace DraraTo.Core.Repair;

/// <summary>
/// Repair a damaged MP4/MOV/M4V/3GP recording that still has its picture DATA on disk.
///
/// A recording's index (the 'moov' box) is written at the END of the file, so a recording
/// that was cut short is left without one. The picture data itself - the 'mdat' box - is
/// still there. The index is rebuilt from the frames found in that data. Their display
/// order is read from the H.264 or H.265 bitstream, and the track layout comes from a
/// template index: the file's own, or one taken from a reference recording.
///
/// The output uses the SAME codec and resolution as the template, and never re-encodes,
/// so quality loss is nil.
/// </summary>
public static partial class VideoRepair
{
    /// <summary>moov is rebuilt, never streamed - it has to sit on disk and stay in memory.</summary>
    private const long MaxMoov = 64L * 1024 * 1024;   // 64 MB

    /// <summary>Repairs the recovered file at <paramref name="damagedPath"/> by rebuilding its index (<c>moov</c> box) from the recording itself.</summary>
    public static VideoRepairResult Repair(string damagedPath, string? referencePath = null,
        string? outputPath = null, CancellationToken ct = default)
    {
        // Say clearly what this is when the file is not a video container at all.
        var foreign = ForeignContainer(damagedPath);
        // A non-null name here means the file's signature belongs to another format, so nothing
        // below would find a usable index or frames in it.
        if (foreign is not null)
            return Fail("This file is " + foreign + ". Video repair rebuilds MP4, MOV, M4V and 3GP recordings (H.264 or H.265).");

        byte[]? template = null;
        string source = "";

        // Best source: the file's OWN index, untouched. A recording can end in a good 'moov'
        // index whose offsets (stco/co64) still point at the real mdat at the start of the
        // file. The file is unchanged until it is actually found to need repair.
        var boxes = TopLevelBoxes(damagedPath);
        // A missing box comes back as the default Box with Size 0, which the size test below
        // rejects.
        var ownMoov = boxes.FirstOrDefault(b => b.Type == "moov");
        // The size cap keeps a corrupt or huge size field from allocating more than 64 MB in
        // TryReadBox.
        if (ownMoov.Size > 0 && ownMoov.Size <= MaxMoov
            && TryReadBox(damagedPath, ownMoov, out var own) && Mp4Tables.IsUsableTemplate(own))
        {
            (template, source) = (own, "its own index");
        }

        // The reference is only consulted when the file's own index is absent, oversized or
        // unusable.
        if (template is null && referencePath is not null)
        {
            var refBoxes = TopLevelBoxes(referencePath);
            var refMoov = refBoxes.FirstOrDefault(b => b.Type == "moov");
            if (refMoov.Size > 0 && refMoov.Size <= MaxMoov
                && TryReadBox(referencePath, refMoov, out var t) && Mp4Tables.IsUsableTemplate(t))
            {
                (template, source) = (t, "the reference video");
            }
        }

        if (template is null)
        {
            // The two messages differ because the user's next step differs: supply a reference, or
            // pick a better one.
            return Fail(referencePath is null
                ? "This video's index is missing. Add a working video recorded on the same camera or phone, with the same settings, as a reference."
                : "The reference video has no usable video track. Choose a working MP4/MOV from the same camera or phone.");
        }

        // A file that already has a valid index and a complete 'mdat' is CLOSED. Rebuilding it
        // is never right: a closed file is either playable as it is, or genuinely damaged.
        if (source == "its own index" && MediaClosed(boxes, new FileInfo(damagedPath).Length))
        {
            // Only reached when the template is the file's own index; a closed file using a
            // reference template falls through and is rebuilt.
            return Fail("This video already has its index and the recording was closed. It was left unchanged. If it still won't play, the picture data itself is damaged.");
        }

        var codec = Mp4Tables.Codec(template);
        // Display order and frame scanning only understand these four sample entry types, so
        // anything else stops here before the scan.
        if (codec != "avc1" && codec != "avc3" && codec != "hvc1" && codec != "hev1")
            return Fail($"Repair supports H.264 and H.265 video; this camera records {codec}.");
        bool hevc = codec == "hvc1" || codec == "hev1";

        var mdat = boxes.FirstOrDefault(b => b.Type == "mdat");
        long fileLength = new FileInfo(damagedPath).Length;

        const long signatureLength = 32;   // where a headerless file's frames begin

        long pictureStart, dataEnd;
        // Offset > 0 with Size 0 is an 'mdat' that runs to end of file; both zero means no 'mdat'
        // box was found.
        if (mdat.Size > 0 || mdat.Offset > 0)
        {
            // HeaderSize is 8 or 16 depending on whether the box used a 64-bit size, so frames
            // start after either form.
            pictureStart = mdat.Offset + mdat.HeaderSize;
            // No size, or a size running past a file that was cut short: everything to the end.
            dataEnd = mdat.Size == 0 || mdat.Offset + mdat.Size > fileLength ? fileLength : mdat.Offset + mdat.Size;
        }
        else
        {
            // No 'mdat' box at all. The frames start right after the file signature and the
            // scan reads through to the end of the file.
            pictureStart = Math.Min(fileLength, signatureLength);
            // For example, a 10,000,000-byte file with no 'mdat' is scanned from byte 32 to byte
            // 10,000,000.
            dataEnd = fileLength;
        }

        var frames = FrameScanner.Scan(damagedPath, pictureStart, dataEnd, hevc, ct);
        // One frame gives no duration or order to rebuild, so fewer than two is treated as no
        // usable data.
        if (frames.Count < 2)
            return Fail("No video frames were found in the file; the media data itself is gone or overwritten.");

        // Order and flags come from the codec's parameter sets.
        var display = hevc ? HevcDisplayOrder(damagedPath, template, frames) : DisplayOrder(damagedPath, template, frames);
        // display may be null when the parameter sets or slice headers cannot be read; RebuildMoov
        // receives it as it is.
        var moov = Mp4Tables.RebuildMoov(template, frames, out var duration, display);

        // The picture data stays on disk exactly as found; the rebuilt index is appended as the
        // file's last box. Stream straight from the damaged file into the new one, holding one
        // buffer at a time.
        var output = RepairOutput.Write(damagedPath, outputPath,
            Path.GetFileNameWithoutExtension(damagedPath) + "_repaired" + Path.GetExtension(damagedPath),
            outStream =>
            {
                using (var inStream = File.OpenRead(damagedPath))
                {
                    var chunk = new byte[1024 * 1024];
                    int got;
                    while ((got = inStream.Read(chunk)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        outStream.Write(chunk, 0, got);
                    }
                    // Turn the file's old index into a 'free' box.
                    if (ownMoov.Size > 0)
                    {
                        // Only the 4-byte type is overwritten, so the old box keeps its size and
                        // every later offset stays valid.
                        outStream.Position = ownMoov.Offset + 4;
                        outStream.Write("free"u8);
                    }
                    // A 32-bit 'mdat' size of zero meant "to end of file", and one running past a
                    // file that was cut short would hide the index behind it; now that the index
                    // follows it, give it its real size.
                    if ((mdat.Size == 0 || mdat.Offset + mdat.Size > dataEnd) && mdat.Offset > 0 && mdat.HeaderSize == 8)
                    {
                        outStream.Position = mdat.Offset;
                        Span<byte> sz = stackalloc byte[4];
                        BinaryPrimitives.WriteUInt32BigEndian(sz,
                            (uint)Math.Min(uint.MaxValue, dataEnd - mdat.Offset));
                        outStream.Write(sz);
                    }
                    // Truncating at dataEnd drops whatever followed the picture data, so the new
                    // index starts exactly where the media ends.
                    outStream.Position = dataEnd;
                    outStream.SetLength(dataEnd);
                    outStream.Write(moov);
                }
            }, ct);

        int keyframes = frames.Count(f => f.Keyframe);
        string how = $"Rebuilt the index for {frames.Count:N0} frames ({duration:hh\\:mm\\:ss}) using {source}. Sound is not restored yet.";
        // Local function, so the early returns above can build a failure result with no frames and
        // zero duration.
        VideoRepairResult Fail(string message) => new(false, null, 0, 0, TimeSpan.Zero, message);
        return new VideoRepairResult(true, output, frames.Count, keyframes, duration, how);
    }

    /// <summary>
    /// Display order for each frame, derived from the stream's own sequence parameter set.
    /// null when it cannot be read.
    /// </summary>
    private static int[]? DisplayOrder(string path, byte[] template, List<VideoFrame> frames)
    {
        var order = H264Order.FromAvcC(Mp4Tables.AvcC(template));
        if (order is null) return null;
        using var stream = File.OpenRead(path);
        var head = new byte[64];
        var facts = new List<(int Poc, bool Idr, bool Ref)>(frames.Count);
        foreach (var f in frames)
        {
            // A frame without a known slice offset cannot be ordered, so the whole order is
            // abandoned rather than left partial.
            if (f.SliceOffset < 0) return null;
            // Skips the 4-byte length prefix to land on the NAL header byte.
            stream.Position = f.SliceOffset + 4;
            int got = stream.Read(head, 0, head.Length);
            // NAL unit type 5 is an IDR slice; head[0] is the NAL header read just above.
            facts.Add((order.PocLsb(head.AsSpan(0, got)), (head[0] & 0x1F) == 5, f.Reference));
        }
        return order.CompositionOffsets(facts);
    }

    /// <summary>Derives each frame's display order for H.265 (HEVC) streams from the stream's own parameter sets.</summary>
    private static int[]? HevcDisplayOrder(string path, byte[] template, List<VideoFrame> frames)
    {
        var order = HevcOrder.FromHvcC(Mp4Tables.HvcC(template));
        if (order is null) return null;
        using var stream = File.OpenRead(path);
        var head = new byte[64];
        var facts = new List<(int Poc, bool Idr, bool Ref)>(frames.Count);
        foreach (var f in frames)
        {
            if (f.SliceOffset < 0) return null;
            stream.Position = f.SliceOffset + 4;
            int got = stream.Read(head, 0, head.Length);
            // An HEVC NAL header is 2 bytes, and at least one slice byte must follow it.
            if (got < 3) return null;
            var (type, tid) = HevcOrder.Header(head);
            var (idr, reference) = HevcOrder.Classify(type, tid);
            facts.Add((order.PocLsb(head.AsSpan(0, got)), idr, reference));
        }
        return order.CompositionOffsets(facts);
    }

    /// <summary>Every top-level box as (type, offset, size). Pure box walk; no video semantics.</summary>
    internal readonly record struct Box(string Type, long Offset, long Size, int HeaderSize);

    /// <summary>Walks the file's top-level boxes, reading 16 header bytes per box, and returns a Box list.</summary>
    internal static List<Box> TopLevelBoxes(string path)
    {
        var boxes = new List<Box>();
        using var stream = File.OpenRead(path);
        var header = new byte[16];
        long offset = 0;
        // The 10,000-box cap ends the walk on files whose headers chain into garbage.
        while (offset + 8 <= stream.Length && boxes.Count < 10000)
        {
            stream.Position = offset;
            int got = stream.Read(header, 0, 16);
            if (got < 8) break;
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            // Latin-1 keeps the copyright byte 0xA9 as '\u00a9', which ASCII would turn into '?'.
            var type = System.Text.Encoding.Latin1.GetString(header, 4, 4);
            // A type of non-printable bytes means the walk has left valid box structure, so it
            // stops instead of recording junk.
            if (type.Any(c => !(char.IsAsciiLetterOrDigit(c) || c == ' ' || c == '\u00a9'))) break;
            int headerSize = 8;
            // Size 1 means the real size is a 64-bit value after the type; it needs the full 16
            // bytes to be read.
            if (size == 1 && got >= 16) { size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8)); headerSize = 16; }
            boxes.Add(new Box(type, offset, size, headerSize));
            // Stops on size 0, and on a size smaller than its own header, which would not move the
            // offset forward.
            if (size == 0 || size < headerSize) break;   // size 0: box runs to end of file
            offset += size;
        }
        return boxes;
    }

    /// <summary>
    /// True when the file already HAS a complete 'mdat' ending at or before end-of-file - the
    /// recording was closed, so an existing index is meant to be read and must not be replaced.
    /// </summary>
    private static bool MediaClosed(List<Box> boxes, long fileLength)
    {
        var mdat = boxes.FirstOrDefault(b => b.Type == "mdat");
        // Size must exceed the header so that a to-end-of-file 'mdat' (size 0) or an empty one
        // never counts as closed.
        return mdat.Size > mdat.HeaderSize && mdat.Offset + mdat.Size <= fileLength;
    }

    /// <summary>Returns true only when the box was fully read within the file's bounds.</summary>
    private static bool TryReadBox(string path, Box box, out byte[] data)
    {
        data = Array.Empty<byte>();
        using var stream = File.OpenRead(path);
        // A box whose declared size runs past the end of a truncated file is rejected, not partly
        // read.
        if (box.Offset + box.Size > stream.Length) return false;
        data = new byte[box.Size];
        stream.Position = box.Offset;
        stream.ReadExactly(data);
        return true;
    }
}
