namespace DraraTo.Core.Repair;

/// <summary>
/// Finds the frames of an H.264 or H.265 stream stored MP4-style (each NAL unit behind a 4-byte
/// big-endian length) in a recording's media data, so an index can be rebuilt for them.
/// </summary>
internal static class FrameScanner
{
    private const int LengthSize = 4;
    private const int WindowSize = 1024 * 1024;

    /// <summary>
    /// The frames between <paramref name="start"/> and <paramref name="end"/>, in file order.
    /// Bytes that are not NAL units (sound interleaved with the picture, or damage) end the
    /// current frame; the scan picks up again at the next place where a frame is seen to open.
    /// </summary>
    public static List<VideoFrame> Scan(string path, long start, long end, bool hevc, CancellationToken ct)
    {
        var frames = new List<VideoFrame>();
        using var handle = File.OpenHandle(path);
        var window = new byte[WindowSize];
        long windowStart = 0;
        int windowLength = 0;

        // The frame being collected: from its first NAL unit to the end of its last one.
        long frameStart = -1, frameEnd = -1, slice = -1, largest = 0, lastEnd = start;
        bool key = false, reference = false;

        long pos = start;
        int steps = 0;
        while (pos + LengthSize + 3 <= end)
        {
            if ((++steps & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            // Within the walk a NAL unit needs no more proof than its size, unless it is larger
            // than the frames so far: then another NAL unit must follow it.
            if (!Nal(pos, out int length, out int type, out int tid, out bool firstSlice, capped: true)
                && !(Chained(pos, false, 1) && Nal(pos, out length, out type, out tid, out firstSlice)))
            {
                Close();
                pos = Resync(pos + 1);
                if (pos < 0) break;
                continue;
            }
            bool vcl = Vcl(type);
            if (Opens(type, firstSlice) && slice >= 0)
                Close();
            if (frameStart < 0)
                frameStart = pos;
            if (vcl && slice < 0)
            {
                slice = pos;
                if (hevc)
                {
                    // IRAP pictures (BLA, IDR, CRA) are where decoding can start.
                    key = type is >= 16 and <= 21;
                    reference = HevcOrder.Classify(type, tid).Reference;
                }
                else
                {
                    key = type == 5;
                    reference = (Byte(pos + LengthSize) & 0x60) != 0;   // nal_ref_idc
                }
            }
            frameEnd = pos + LengthSize + length;
            pos = frameEnd;
        }
        Close();
        return frames;

        // A frame without a slice (a stray parameter set) carries no picture and is dropped.
        void Close()
        {
            if (slice >= 0)
            {
                frames.Add(new VideoFrame(frameStart, (int)(frameEnd - frameStart), key, slice, reference));
                largest = Math.Max(largest, frameEnd - frameStart);
                lastEnd = frameEnd;
            }
            frameStart = frameEnd = slice = -1;
            key = reference = false;
        }

        // The next place where a frame opens and is shown not to be chance: by two more NAL units
        // chained behind it, or, for a frame alone between runs of sound (finely interleaved
        // files, whose sound may also come first), by Alone while no other frame opens inside it
        // after the start of its own first slice (a length read from sound would reach over real
        // frames). A frame inside counts when it passes Alone, with the frame behind it passing
        // too, and ends within the candidate or opens within 4 KB of its start (a look-alike in
        // sound running into the next real frame): look-alikes elsewhere in a large frame run out
        // of it. An emulation prevention byte (00 00 03) read as a length opens no frame inside.
        long Resync(long from)
        {
            for (long p = from; p + LengthSize + 3 <= end; p++)
            {
                if ((p & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
                if (Chained(p, true, 2))
                    return p;
                if (!Alone(p, out long sliceAt, out long next))
                    continue;
                bool inside = false;
                for (long q = sliceAt + 1; !inside && q < next; q++)
                    inside = !(Byte(q + 1) == 0 && Byte(q + 2) == 3)
                        && Alone(q, out _, out long after, strict: true) && (after <= next || q < p + 4096);
                if (!inside)
                    return p;
            }
            return -1;
        }

        // A frame opens at p: parameter sets or SEI, if any, lead to the first slice of a
        // picture, and no unit holds a byte pattern that NAL units never hold; and another frame
        // opens within 4 KB after it (or the data ends), one that passes Alone too when strict.
        bool Alone(long p, out long sliceAt, out long next, bool strict = false)
        {
            sliceAt = next = p;
            for (int units = 0; ; units++)
            {
                if (units == 4 || !Nal(next, out int length, out int type, out _, out bool first, capped: true)
                    || !Opens(type, first) || !Clean(next + LengthSize, length))
                    return false;
                sliceAt = next;
                next += LengthSize + length;
                if (Vcl(type))
                    break;
            }
            for (long q = next; q < next + 4096; q++)
                if (q + LengthSize + 3 > end
                    || (Nal(q, out _, out int t, out _, out bool f) && Opens(t, f) && (!strict || Alone(q, out _, out _))))
                    return true;
            return false;
        }

        // A NAL unit never holds 00 00 00, 00 00 01, 00 00 02, or 00 00 03 followed by a byte
        // above 03 (H.264 7.4.1, H.265 7.4.2); sound read as one often does.
        bool Clean(long from, int length)
        {
            long last = from + length;
            for (long i = from; i + 2 < last; i++)
                if (Byte(i) == 0 && Byte(i + 1) == 0
                    && (Byte(i + 2) < 3 || (Byte(i + 2) == 3 && i + 3 < last && Byte(i + 3) > 3)))
                    return false;
            return true;
        }

        // A NAL unit (one that opens a frame, if asked) starts at p with as many more linked
        // behind it, or with the data ending behind them.
        bool Chained(long p, bool opening, int links)
        {
            if (!Nal(p, out int length, out int type, out _, out bool first) || (opening && !Opens(type, first)))
                return false;
            long next = p + LengthSize + length;
            for (int link = 0; link < links; link++)
            {
                if (next + LengthSize + 3 > end)
                    return true;
                if (!Nal(next, out length, out _, out _, out _))
                    return false;
                next += LengthSize + length;
            }
            return true;
        }

        // Parameter sets, SEI and access unit delimiters come before a frame's slices, so after a
        // slice they open the next frame (H.264 7.4.1.2.3, H.265 7.4.2.4.4); so does a slice that
        // is the first of its picture.
        bool Opens(int type, bool firstSlice) => hevc
            ? type is >= 32 and <= 35 or 39 || (Vcl(type) && firstSlice)
            : type is >= 6 and <= 9 or (>= 14 and <= 18) || (type is 1 or 2 or 5 && firstSlice);

        // Slices (video coding layer NAL units) carry the picture.
        bool Vcl(int type) => hevc ? type < 32 : type is >= 1 and <= 5;

        // Whether a length-prefixed NAL unit that fits before the end starts at p, with its type,
        // temporal id (H.265) and whether it is the first slice of a picture.
        bool Nal(long p, out int length, out int type, out int tid, out bool firstSlice, bool capped = false)
        {
            type = tid = 0;
            firstSlice = false;
            // No NAL unit reaches 16 MB (a high bit rate 4K frame stays far below), so the length's
            // top byte is 0; testing it first keeps a byte-by-byte resync cheap.
            if (Byte(p) != 0)
            {
                length = 0;
                return false;
            }
            long size = Byte(p + 1) << 16 | Byte(p + 2) << 8 | Byte(p + 3);
            length = (int)size;
            int h0 = Byte(p + 4), h1 = Byte(p + 5), h2 = Byte(p + 6);
            // Where asked, no NAL unit is larger than four times the largest frame so far: a
            // length read from sound or damage would otherwise swallow the frames behind it. The
            // bytes passed over since the last frame raise the limit, so a scene far busier than
            // the frames before it is soon followed again.
            if (size < 2 || p + LengthSize + size > end || (capped && largest > 0 && size > 4 * Math.Max(largest, p - lastEnd))
                || (h0 & 0x80) != 0)
                return false;
            if (hevc)
            {
                type = (h0 >> 1) & 0x3F;
                tid = (h1 & 7) - 1;
                // Types 10-15 and 22-31 are reserved slices, 41-47 reserved, 48-63 unspecified;
                // nuh_layer_id is 0 in a single-layer stream.
                if (tid < 0 || size < 3 || !(type is <= 9 or (>= 16 and <= 21) or (>= 32 and <= 40))
                    || (h0 & 1) != 0 || (h1 & 0xF8) != 0)
                    return false;
                // first_slice_segment_in_pic_flag is the first bit after the 2-byte header.
                firstSlice = (h2 & 0x80) != 0;
                return true;
            }
            type = h0 & 0x1F;
            // 0 and 24-31 are not used inside MP4 samples.
            if (type is 0 or > 23)
                return false;
            // first_mb_in_slice is ue(v); a leading 1 bit means macroblock 0, the picture's start
            // (data partitions B and C, types 3 and 4, carry no slice header).
            firstSlice = (h1 & 0x80) != 0;
            if (!firstSlice || type is not (1 or 2 or 5))
                return true;
            // slice_type, the ue(v) behind it, is at most 9, and I or SI (2, 4, 7, 9) in an IDR
            // picture.
            var header = new H264Order.Bits([(byte)h1, (byte)h2], 0);
            header.Ue();   // first_mb_in_slice
            int sliceType = header.Ue();
            return sliceType <= 9 && (type != 5 || sliceType is 2 or 4 or 7 or 9);
        }

        // Reads through a 1 MB window, so byte-by-byte resync costs no system call per byte.
        int Byte(long p)
        {
            if (p < windowStart || p >= windowStart + windowLength)
            {
                windowStart = p;
                windowLength = 0;
                int read;
                while (windowLength < window.Length
                       && (read = RandomAccess.Read(handle, window.AsSpan(windowLength), p + windowLength)) > 0)
                    windowLength += read;
                if (windowLength == 0) return 0;
            }
            return window[p - windowStart];
        }
    }
}
