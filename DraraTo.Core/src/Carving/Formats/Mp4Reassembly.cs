using System.Buffers.Binary;
using System.Text;

namespace DraraTo.Core.Carving.Formats;

/// <summary>
/// Reassembly of MP4/MOV video fragmented by the filesystem into two pieces.
/// Every verdict comes from the container's own structures (ISO 14496-12):
/// the 'moov' sample tables give each frame's exact size and the chunk table gives each
/// frame's exact offset. A wrong boundary fails structurally, because a sample must point at
/// bytes that look like frame data.
/// Scope: frame data before the 'moov', with the 'moov' following the tail fragment; a
/// boundary that cannot be established is refused rather than guessed.
/// </summary>
internal static class Mp4Reassembly
{
    public sealed record VideoTrack(string Codec, List<(long Offset, int Size)> Samples);

    // How far past the media end the 'moov' box is searched for.
    private const long SearchWindow = 1L * 1024 * 1024 * 1024;
    private const int MaxMoovBytes = 64 * 1024 * 1024;
    // Fragment boundaries fall on sector boundaries.
    private const int Alignment = 512;

    /// <summary>
    /// Two extents (head and tail fragment) when a 'moov' after the media end describes frames
    /// that split cleanly into both, otherwise null.
    /// </summary>
    public static IReadOnlyList<CarvedExtent>? TryReassemble(CarveReader r, long start, long mediaEnd)
    {
        byte[] marker = Encoding.ASCII.GetBytes("moov");
        // Candidates are followed until one parses as a coherent file, not given up at the
        // first: a stale tree can sit inside the search window before the real one.
        long match = start + mediaEnd;
        for (int attempt = 0; attempt < 64; attempt++)
        {
            // The window shrinks as the search advances, so every candidate stays within
            // SearchWindow bytes of the media end.
            long at = r.IndexOf(match, SearchWindow - (match - start - mediaEnd), marker);
            if (at < 0)
                break;
            // Resuming four bytes past the marker keeps a candidate that fails from being found
            // again.
            match = at + 4;
            // The four-byte size field precedes the type, so the box starts four bytes before the
            // marker.
            long box = at - 4;
            uint size = r.ReadUInt32BE(box);
            // 108 bytes covers the box header plus a minimal 'mvhd'; the upper cap keeps a garbage
            // size from forcing a huge read.
            if (size is < 108 or > MaxMoovBytes)
                continue;
            byte[] moov = r.Read(box, (int)size);
            // A short read means the box ran off the end of the data; byte 12 is where the first
            // child's type sits when 'mvhd' follows the 8-byte header.
            if (moov.Length < size || Encoding.ASCII.GetString(moov, 12, 4) != "mvhd")
                continue;
            var track = ParseVideoTrack(moov);
            // At least two samples: a single frame coincides with unrelated bytes often enough
            // to make a one-frame reassembly indistinguishable from luck.
            if (track is null || track.Samples.Count < 2)
                continue;
            // The distance from the media end back to the 'moov' is treated as the length of the
            // gap before the tail, so the tail's stored offsets shift by this much.
            long preLength = box - mediaEnd;
            var last = track.Samples[^1];
            // Every sample offset must fall inside the media, and the shift must place the tail
            // after the head.
            if (preLength <= start || last.Offset + last.Size > mediaEnd)
                continue;
            if (FindSplit(r, start, preLength, track) is not { } boundary)
                continue;
            // The whole file ends where the 'moov' box ends, so the tail extent runs up to
            // mediaEnd plus the box size.
            long fileEnd = mediaEnd + size;
            return new[] { new CarvedExtent(start, boundary),
                           new CarvedExtent(preLength + boundary, fileEnd - boundary) };
        }
        return null;
    }

    /// <summary>
    /// Whether the frames look intact at <paramref name="start"/>: up to
    /// <paramref name="samplesToCheck"/> evenly spaced samples and the last one are probed.
    /// </summary>
    public static bool FramesLookIntact(CarveReader r, long start, VideoTrack track, int samplesToCheck = 64)
    {
        // With fewer samples than samplesToCheck the step is 1 and every sample is probed; 1000
        // samples at 64 gives a step of 15.
        int step = Math.Max(1, track.Samples.Count / samplesToCheck);
        for (int i = 0; i < track.Samples.Count; i += step)
        {
            if (!LooksLikeFrame(r, start + track.Samples[i].Offset, track.Samples[i].Size, track.Codec))
                return false;
        }
        // The last sample is probed separately because the stride can skip it.
        var last = track.Samples[^1];
        return LooksLikeFrame(r, start + last.Offset, last.Size, track.Codec);
    }

    /// <summary>
    /// Where the frame data was fragmented, or null when this cannot be established. Frames are
    /// probed one at a time from the head forward and from the tail backward until one does not
    /// look like frame data; the cut lies between the last head frame and the first tail frame.
    /// </summary>
    private static long? FindSplit(CarveReader r, long start, long preLength, VideoTrack track)
    {
        var samples = track.Samples;
        int before = -1;
        // Head frames are read at their stored offsets from start.
        while (before + 1 < samples.Count
               && LooksLikeFrame(r, start + samples[before + 1].Offset, samples[before + 1].Size, track.Codec))
            before++;
        int after = samples.Count;
        // Tail frames are read shifted by preLength and never cross back past the last head frame.
        while (after - 1 > before
               && LooksLikeFrame(r, preLength + samples[after - 1].Offset, samples[after - 1].Size, track.Codec))
            after--;
        // An empty head or tail means no split was seen; more than one unverified sample between
        // them leaves the cut ambiguous.
        if (before < 0 || after == samples.Count || after - before > 2) // at most one sample may sit between the fragments
            return null;
        // The cut falls on a sector boundary between the last head frame and the first tail frame.
        long lo = samples[before].Offset + 1;
        long hi = samples[after].Offset;
        // Rounds the first tail frame's absolute position down to a 512-byte sector; e.g. start
        // 1000 and hi 5000 give 5632 - 1000 = 4632.
        long roundedDown = (start + hi) / Alignment * Alignment - start;
        // If rounding down lands inside the last head frame's start, the next sector boundary
        // above lo is tried instead.
        long boundary = roundedDown >= lo ? roundedDown : (start + lo + Alignment - 1) / Alignment * Alignment - start;
        // The boundary must still lie between the two frames, and the tail must begin after the
        // head.
        if (boundary < lo || boundary > hi || preLength + boundary <= start + boundary)
            return null;
        return boundary;
    }

    /// <summary>
    /// Per-sample membership test: AVC/HEVC sample data starts with a length-prefixed NAL unit
    /// that fits in the sample, MJPEG payloads start with the SOI marker.
    /// </summary>
    private static bool LooksLikeFrame(CarveReader r, long offset, int size, string codec)
    {
        byte[] s = r.Read(offset, 6);
        if (s.Length < 6)
            return false;
        // MJPEG payloads are checked only for the SOI marker.
        if (codec is "jpeg" or "mjpa" or "mjpb")
            return s[0] == 0xFF && s[1] == 0xD8;
        uint length = BinaryPrimitives.ReadUInt32BigEndian(s);
        // The first NAL length must be nonzero and leave room for its 4-byte prefix inside the
        // sample; the 4L keeps the subtraction in long.
        if (length == 0 || length > size - 4L)
            return false;
        int first = s[4];
        // The forbidden_zero_bit of the NAL header must be clear.
        if ((first & 0x80) != 0)
            return false;
        if (codec is "avc1" or "avc3")
        {
            int type = first & 0x1F;
            return type is >= 1 and <= 23; // SPS/PPS/IDR or coded slice (ISO 14496-10 Table 7-1)
        }
        // HEVC carries its type in bits 1-6 of the first header byte and the temporal id in the
        // low three bits of the second.
        int nal = (first >> 1) & 0x3F;
        int temporal = s[5] & 0x07;
        return nal <= 47 && temporal != 0; // HEVC NAL unit type; nuh_temporal_id_plus1 is nonzero
    }

    public static VideoTrack? ParseVideoTrack(byte[] moov)
    {
        // ISO BMFF box tree: the first 'trak' whose handler is 'vide' and has sample tables.
        foreach (var (trakStart, trakEnd) in Children(moov, 8, moov.Length, "trak"))
        {
            var mdia = Children(moov, trakStart, trakEnd, "mdia").FirstOrDefault();
            // A zero End is the default tuple, meaning the child box was not found.
            if (mdia.End == 0)
                continue;
            var hdlr = Children(moov, mdia.Start, mdia.End, "hdlr").FirstOrDefault();
            // The handler type sits 8 bytes into the 'hdlr' payload, after version/flags and
            // pre_defined.
            if (hdlr.End == 0 || hdlr.Start + 12 > hdlr.End
                || Encoding.ASCII.GetString(moov, hdlr.Start + 8, 4) != "vide")
                continue;
            var minf = Children(moov, mdia.Start, mdia.End, "minf").FirstOrDefault();
            var stbl = minf.End == 0 ? default : Children(moov, minf.Start, minf.End, "stbl").FirstOrDefault();
            if (stbl.End == 0)
                continue;
            (int Start, int End) Box(string type) => Children(moov, stbl.Start, stbl.End, type).FirstOrDefault();
            var stsd = Box("stsd");
            var stsz = Box("stsz");
            var stsc = Box("stsc");
            var stco = Box("stco");
            var co64 = Box("co64");
            if (stsd.End == 0 || stsz.End == 0 || stsc.End == 0 || (stco.End == 0 && co64.End == 0))
                continue;
            // Each table needs its full header before entries are read: version/flags plus counts,
            // and for 'stsd' the first entry's type at +12.
            if (stsd.Start + 16 > stsd.End || stsz.Start + 12 > stsz.End || stsc.Start + 8 > stsc.End
                || (stco.End != 0 ? stco.Start + 8 > stco.End : co64.Start + 8 > co64.End))
                continue;

            // The sample descriptor's four-character code names the codec:
            // 'jpeg' is MJPEG and 'avc1' is H.264.
            string codec = Encoding.ASCII.GetString(moov, stsd.Start + 12, 4);
            var chunks = new List<long>();
            if (stco.End != 0)
                for (int i = 0, n = (int)Be32(moov, stco.Start + 4); i < n && stco.Start + 8 + i * 4 + 4 <= stco.End; i++)
                    chunks.Add(Be32(moov, stco.Start + 8 + i * 4));
            else
                for (int i = 0, n = (int)Be32(moov, co64.Start + 4); i < n && co64.Start + 8 + i * 8 + 8 <= co64.End; i++)
                    chunks.Add((long)BinaryPrimitives.ReadUInt64BigEndian(moov.AsSpan(co64.Start + 8 + i * 8)));

            uint fixedSize = Be32(moov, stsz.Start + 4);
            uint sampleCount = Be32(moov, stsz.Start + 8);
            if (sampleCount > int.MaxValue)
                continue;
            int samples = (int)sampleCount;
            // With a per-sample size table, every size entry must fit inside 'stsz'.
            if (fixedSize == 0 && stsz.Start + 12 + (long)samples * 4 > stsz.End)
                continue;

            // 'stsc' runs: first chunk number (1-based) and samples per chunk, in order.
            var runs = new List<(int FirstChunk, int PerChunk)>();
            for (int i = 0, n = (int)Be32(moov, stsc.Start + 4); i < n && stsc.Start + 8 + i * 12 + 12 <= stsc.End; i++)
                runs.Add(((int)Be32(moov, stsc.Start + 8 + i * 12), (int)Be32(moov, stsc.Start + 12 + i * 12)));
            // The first run must begin at chunk 1, or the chunks before it have no run to follow.
            if (runs.Count == 0 || runs[0].FirstChunk > 1)
                continue;

            // Capacity is capped for fixed-size samples, because the stated sample count is not
            // checked against the box size.
            var result = new List<(long Offset, int Size)>(fixedSize == 0 ? samples : Math.Min(samples, chunks.Count));
            int sample = 0;
            for (int chunk = 0; chunk < chunks.Count && sample < samples; chunk++)
            {
                // The run in effect is the last one whose first chunk is at or before this 1-based
                // chunk number.
                int perChunk = runs.Last(run => run.FirstChunk <= chunk + 1).PerChunk;
                long offset = chunks[chunk];
                for (int i = 0; i < perChunk && sample < samples; i++, sample++)
                {
                    int size = fixedSize != 0 ? (int)fixedSize : (int)Be32(moov, stsz.Start + 12 + sample * 4);
                    result.Add((offset, size));
                    // Samples within a chunk are contiguous, so each offset is the previous one
                    // plus its size.
                    offset += size;
                }
            }
            return result.Count > 0 ? new VideoTrack(codec, result) : null;
        }
        return null;
    }

    /// <summary>Sibling boxes of the given type as (payload start, box end) pairs (ISO 14496-12 box headers).</summary>
    internal static IEnumerable<(int Start, int End)> Children(byte[] data, int from, int to, string type)
    {
        int pos = from;
        // Stops at a truncated header, a size below 8, or a box overrunning its parent, so damaged
        // trees end the walk instead of reading out of range.
        while (pos + 8 <= to)
        {
            long size = Be32(data, pos);
            if (size < 8 || pos + size > to)
                yield break;
            string kind = Encoding.ASCII.GetString(data, pos + 4, 4);
            if (kind == type)
                yield return (pos + 8, (int)(pos + size));
            pos += (int)size;
        }
    }

    private static uint Be32(byte[] b, int o) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(o));
}
