using System.Buffers.Binary;
using System.Text;
using DraraTo.Core.Carving.Formats;

namespace DraraTo.Core.Repair;

/// <summary>
/// Reads a template 'moov' index and writes a new one whose video sample tables describe the
/// frames found in a broken recording (ISO 14496-12 8.6 and 8.7). The template keeps what the
/// frames cannot tell: codec setup, resolution, time scale and frame rate.
/// </summary>
internal static class Mp4Tables
{
    // Payload ranges (after the 8-byte header) of the video track's boxes.
    private readonly record struct VideoBoxes(
        (int Start, int End) Trak, (int Start, int End) Mdia, (int Start, int End) Minf,
        (int Start, int End) Stbl, (int Start, int End) Stsd);

    /// <summary>Whether the 'moov' describes a video track with sample tables to take as a template.</summary>
    public static bool IsUsableTemplate(byte[] moov) =>
        Mp4Reassembly.ParseVideoTrack(moov) is not null && Find(moov) is not null;

    /// <summary>The video track's sample entry type, such as "avc1" or "hvc1".</summary>
    public static string Codec(byte[] moov) => Mp4Reassembly.ParseVideoTrack(moov)?.Codec ?? "";

    /// <summary>The payload of the video sample entry's 'avcC' box, or null.</summary>
    public static byte[]? AvcC(byte[] moov) => Config(moov, "avcC");

    /// <summary>The payload of the video sample entry's 'hvcC' box, or null.</summary>
    public static byte[]? HvcC(byte[] moov) => Config(moov, "hvcC");

    /// <summary>
    /// A copy of the template with only its video track, whose sample tables now list
    /// <paramref name="frames"/>: one sample per chunk at the frame's own file offset, each frame
    /// lasting the template's frame duration. <paramref name="displayOrder"/> gives each frame's
    /// composition offset in frame durations (from H264Order/HevcOrder); null when display order is
    /// decode order. The track's edit list then starts at the first frame shown.
    /// </summary>
    public static byte[] RebuildMoov(byte[] template, List<VideoFrame> frames, out TimeSpan duration, int[]? displayOrder)
    {
        var v = Find(template)!.Value;
        (int Start, int End) moov = (8, template.Length);
        var mvhd = Child(template, moov, "mvhd");
        var tkhd = Child(template, v.Trak, "tkhd");
        var mdhd = Child(template, v.Mdia, "mdhd");
        uint movieScale = Timescale(template, mvhd);
        uint mediaScale = Timescale(template, mdhd);

        uint delta = FrameDuration(template, Child(template, v.Stbl, "stts"), mediaScale);
        long mediaDuration = frames.Count * (long)delta;
        long movieDuration = mediaDuration * movieScale / Math.Max(1u, mediaScale);
        duration = TimeSpan.FromSeconds(mediaDuration / (double)Math.Max(1u, mediaScale));

        // Offsets in ticks; the earliest presentation time is where playback should begin.
        bool reordered = displayOrder is not null && displayOrder.Length == frames.Count && displayOrder.Any(o => o != 0);
        long firstShown = reordered ? Enumerable.Range(0, frames.Count).Min(i => i + (long)displayOrder![i]) * delta : 0;

        var stbl = Box("stbl", [
            template.AsSpan(v.Stsd.Start - 8, v.Stsd.End - v.Stsd.Start + 8).ToArray(),
            FullBox("stts", 1, frames.Count, delta),
            reordered ? Ctts(displayOrder!, delta) : [],
            FullBox("stss", [frames.Count(f => f.Keyframe), .. frames.Select((f, i) => (f, i)).Where(x => x.f.Keyframe).Select(x => (long)x.i + 1)]),
            FullBox("stsc", 1, 1, 1, 1),
            FullBox("stsz", [0, frames.Count, .. frames.Select(f => (long)f.Size)]),
            frames.Any(f => f.Offset > uint.MaxValue)
                ? Co64(frames)
                : FullBox("stco", [frames.Count, .. frames.Select(f => f.Offset)]),
        ]);
        var minf = Splice(template, v.Minf, (v.Stbl, stbl));
        var mdia = Splice(template, v.Mdia, (mdhd, WithDuration(template, mdhd, 16, mediaDuration)), (v.Minf, minf));

        // The template's edit list described its own timing; a new one is written only to skip
        // the composition offset before the first frame shown.
        byte[] edts = reordered
            ? Box("edts", [FullBox("elst", 1, movieDuration, firstShown, 0x00010000)])
            : [];
        var trakEdits = new List<((int Start, int End) Box, byte[] With)>
        {
            (tkhd, [.. WithDuration(template, tkhd, 20, movieDuration), .. edts]),
            (v.Mdia, mdia),
        };
        foreach (var old in Mp4Reassembly.Children(template, v.Trak.Start, v.Trak.End, "edts"))
            trakEdits.Add((old, []));
        var trak = Splice(template, v.Trak, [.. trakEdits]);

        // Other tracks (sound, timecode) point at data this index no longer describes, and
        // 'mvex' would announce movie fragments that are not there; both are left out.
        var moovEdits = new List<((int Start, int End) Box, byte[] With)>
        {
            (mvhd, WithDuration(template, mvhd, 16, movieDuration)),
        };
        foreach (var t in Mp4Reassembly.Children(template, moov.Start, moov.End, "trak"))
            moovEdits.Add((t, t == v.Trak ? trak : []));
        foreach (var m in Mp4Reassembly.Children(template, moov.Start, moov.End, "mvex"))
            moovEdits.Add((m, []));
        return Splice(template, moov, [.. moovEdits]);
    }

    // The first track whose handler is 'vide' and that has a sample description; the same walk
    // as Mp4Reassembly.ParseVideoTrack.
    private static VideoBoxes? Find(byte[] moov)
    {
        foreach (var trak in Mp4Reassembly.Children(moov, 8, moov.Length, "trak"))
        {
            var mdia = Child(moov, trak, "mdia");
            var hdlr = mdia.End == 0 ? default : Child(moov, mdia, "hdlr");
            if (hdlr.End == 0 || hdlr.Start + 12 > hdlr.End || Encoding.ASCII.GetString(moov, hdlr.Start + 8, 4) != "vide")
                continue;
            var minf = Child(moov, mdia, "minf");
            var stbl = minf.End == 0 ? default : Child(moov, minf, "stbl");
            var stsd = stbl.End == 0 ? default : Child(moov, stbl, "stsd");
            // Durations are patched in these headers, so the track needs them as well.
            if (stsd.End == 0 || stsd.Start + 16 > stsd.End || Child(moov, mdia, "mdhd").End == 0
                || Child(moov, trak, "tkhd").End == 0 || Child(moov, (8, moov.Length), "mvhd").End == 0)
                continue;
            return new VideoBoxes(trak, mdia, minf, stbl, stsd);
        }
        return null;
    }

    private static (int Start, int End) Child(byte[] data, (int Start, int End) parent, string type) =>
        Mp4Reassembly.Children(data, parent.Start, parent.End, type).FirstOrDefault();

    // The codec configuration box inside the first sample entry: after the entry's 8-byte header,
    // a VisualSampleEntry has 78 bytes of fixed fields before its child boxes.
    private static byte[]? Config(byte[] moov, string type)
    {
        if (Find(moov) is not { } v)
            return null;
        int entry = v.Stsd.Start + 8;
        long entryEnd = Math.Min(v.Stsd.End, entry + BinaryPrimitives.ReadUInt32BigEndian(moov.AsSpan(entry)));
        var box = Mp4Reassembly.Children(moov, entry + 8 + 78, (int)entryEnd, type).FirstOrDefault();
        return box.End == 0 ? null : moov[box.Start..box.End];
    }

    // mvhd and mdhd keep the time scale 12 bytes into a version 0 payload, 20 into version 1.
    private static uint Timescale(byte[] data, (int Start, int End) box) =>
        BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(box.Start + (data[box.Start] == 1 ? 20 : 12)));

    // The template's most common frame duration; with no 'stts' entries, 30 frames a second.
    private static uint FrameDuration(byte[] data, (int Start, int End) stts, uint timescale)
    {
        uint best = 0, bestCount = 0;
        if (stts.End != 0 && stts.Start + 8 <= stts.End)
        {
            uint entries = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(stts.Start + 4));
            for (int i = 0; i < entries && stts.Start + 16 + i * 8 <= stts.End; i++)
            {
                uint count = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(stts.Start + 8 + i * 8));
                uint delta = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(stts.Start + 12 + i * 8));
                if (count > bestCount && delta > 0) (best, bestCount) = (delta, count);
            }
        }
        return best > 0 ? best : Math.Max(1, timescale / 30);
    }

    // A copy of a full box with its duration field set: <paramref name="v0Offset"/> bytes into a
    // version 0 payload (32 bits), 8 further into version 1 (64 bits).
    private static byte[] WithDuration(byte[] data, (int Start, int End) box, int v0Offset, long value)
    {
        var copy = data[(box.Start - 8)..box.End];
        if (data[box.Start] == 1)
            BinaryPrimitives.WriteUInt64BigEndian(copy.AsSpan(8 + v0Offset + 8), (ulong)value);
        else
            BinaryPrimitives.WriteUInt32BigEndian(copy.AsSpan(8 + v0Offset), (uint)Math.Min(value, uint.MaxValue));
        return copy;
    }

    // Composition offsets in ticks, consecutive equal ones as one (count, offset) entry.
    private static byte[] Ctts(int[] offsets, uint delta)
    {
        var runs = new List<(long Count, long Value)>();
        foreach (int value in offsets)
        {
            if (runs.Count > 0 && runs[^1].Value == value * (long)delta)
                runs[^1] = (runs[^1].Count + 1, runs[^1].Value);
            else
                runs.Add((1, value * (long)delta));
        }
        return FullBox("ctts", [runs.Count, .. runs.SelectMany(r => new[] { r.Count, r.Value })]);
    }

    // The parent box rebuilt with each listed child box (by payload range) replaced.
    private static byte[] Splice(byte[] data, (int Start, int End) parent, params ((int Start, int End) Box, byte[] With)[] edits)
    {
        var parts = new List<byte[]>();
        int at = parent.Start;
        foreach (var (box, with) in edits.OrderBy(e => e.Box.Start))
        {
            parts.Add(data[at..(box.Start - 8)]);
            parts.Add(with);
            at = box.End;
        }
        parts.Add(data[at..parent.End]);
        return Box(Encoding.ASCII.GetString(data, parent.Start - 4, 4), parts);
    }

    private static byte[] Box(string type, IEnumerable<byte[]> parts)
    {
        var payload = parts.SelectMany(p => p).ToArray();
        var box = new byte[8 + payload.Length];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Encoding.ASCII.GetBytes(type, box.AsSpan(4));
        payload.CopyTo(box, 8);
        return box;
    }

    // A version 0 full box (flags 0) of 32-bit fields.
    private static byte[] FullBox(string type, params long[] fields)
    {
        var payload = new byte[4 + fields.Length * 4];
        for (int i = 0; i < fields.Length; i++)
            BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4 + i * 4), (uint)fields[i]);
        return Box(type, [payload]);
    }

    private static byte[] Co64(List<VideoFrame> frames)
    {
        var payload = new byte[8 + frames.Count * 8];
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4), (uint)frames.Count);
        for (int i = 0; i < frames.Count; i++)
            BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(8 + i * 8), (ulong)frames[i].Offset);
        return Box("co64", [payload]);
    }
}
