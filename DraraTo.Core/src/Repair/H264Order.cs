namespace DraraTo.Core.Repair;

/// <summary>
/// Display order of an H.264 stream: each frame's picture order count is read from its first
/// slice header, with the field sizes given by the sequence parameter set (ISO 14496-10 7.3.2.1,
/// 7.3.3, 8.2.1.1).
/// </summary>
internal sealed class H264Order
{
    private readonly int _log2MaxFrameNum;
    private readonly int _log2MaxPocLsb;
    private readonly bool _frameMbsOnly;
    private readonly bool _separateColourPlane;

    private H264Order(int log2MaxFrameNum, int log2MaxPocLsb, bool frameMbsOnly, bool separateColourPlane)
    {
        (_log2MaxFrameNum, _log2MaxPocLsb, _frameMbsOnly, _separateColourPlane) =
            (log2MaxFrameNum, log2MaxPocLsb, frameMbsOnly, separateColourPlane);
    }

    /// <summary>
    /// Reads the first sequence parameter set of an 'avcC' record. Null when there is none, or
    /// when the stream does not signal its order as picture order count type 0: type 2 means
    /// display order is decode order (so no offsets are needed), and type 1 is left unordered.
    /// </summary>
    public static H264Order? FromAvcC(byte[]? avcC)
    {
        // avcC: version, profile, compatibility, level, length size, SPS count, then each SPS
        // behind a 16-bit length.
        if (avcC is null || avcC.Length < 8 || (avcC[5] & 0x1F) == 0)
            return null;
        int length = avcC[6] << 8 | avcC[7];
        if (8 + length > avcC.Length)
            return null;
        var b = new Bits(avcC.AsSpan(8, length), 1);
        int profile = b.U(8);
        b.Skip(16);   // constraint flags and level
        b.Ue();       // seq_parameter_set_id
        bool separate = false;
        if (profile is 100 or 110 or 122 or 244 or 44 or 83 or 86 or 118 or 128 or 138 or 139 or 134 or 135)
        {
            int chroma = b.Ue();
            if (chroma == 3) separate = b.Flag();
            b.Ue();
            b.Ue();
            b.Flag();
            if (b.Flag())   // seq_scaling_matrix_present_flag
                for (int i = 0; i < (chroma != 3 ? 8 : 12); i++)
                    if (b.Flag()) SkipScalingList(b, i < 6 ? 16 : 64);
        }
        int log2MaxFrameNum = b.Ue() + 4;
        if (b.Ue() != 0)   // pic_order_cnt_type
            return null;
        int log2MaxPocLsb = b.Ue() + 4;
        b.Ue();     // max_num_ref_frames
        b.Flag();   // gaps_in_frame_num_value_allowed_flag
        b.Ue();     // pic_width_in_mbs_minus1
        b.Ue();     // pic_height_in_map_units_minus1
        return new H264Order(log2MaxFrameNum, log2MaxPocLsb, b.Flag(), separate);
    }

    /// <summary>pic_order_cnt_lsb of a slice NAL unit (starting at its header byte).</summary>
    public int PocLsb(ReadOnlySpan<byte> nal)
    {
        var b = new Bits(nal, 1);
        b.Ue();   // first_mb_in_slice
        b.Ue();   // slice_type
        b.Ue();   // pic_parameter_set_id
        if (_separateColourPlane) b.Skip(2);
        b.Skip(_log2MaxFrameNum);
        if (!_frameMbsOnly && b.Flag()) b.Flag();   // field_pic_flag, bottom_field_flag
        if (nal.Length > 0 && (nal[0] & 0x1F) == 5) b.Ue();   // idr_pic_id
        return b.U(_log2MaxPocLsb);
    }

    /// <summary>Each frame's composition offset in frame durations, from its order facts.</summary>
    public int[]? CompositionOffsets(List<(int Poc, bool Idr, bool Ref)> frames) =>
        CompositionOffsets(frames, 1 << _log2MaxPocLsb);

    /// <summary>
    /// Each frame's composition offset in frame durations: its place in display order less its
    /// place in decode order, all raised by one amount so none is negative (an MP4 'ctts' of
    /// version 0 holds no negative offsets). Shared with H.265, whose counts wrap the same way.
    /// </summary>
    internal static int[]? CompositionOffsets(List<(int Poc, bool Idr, bool Ref)> frames, int maxPocLsb)
    {
        int n = frames.Count;
        var poc = new long[n];
        var period = new int[n];
        long prevMsb = 0;
        int prevLsb = 0, periods = 0;
        for (int i = 0; i < n; i++)
        {
            var (lsb, idr, reference) = frames[i];
            long msb;
            // An IDR restarts the count; the first frame found is taken as a start too.
            if (idr || i == 0)
            {
                if (i > 0) periods++;
                msb = 0;
            }
            // The low bits wrapped forwards or backwards since the last reference frame.
            else if (lsb < prevLsb && prevLsb - lsb >= maxPocLsb / 2)
                msb = prevMsb + maxPocLsb;
            else if (lsb > prevLsb && lsb - prevLsb > maxPocLsb / 2)
                msb = prevMsb - maxPocLsb;
            else
                msb = prevMsb;
            poc[i] = msb + lsb;
            period[i] = periods;
            if (reference || idr || i == 0)
                (prevMsb, prevLsb) = (msb, lsb);
        }

        // Nothing from after a restart is shown before what came ahead of it.
        var order = Enumerable.Range(0, n).OrderBy(i => period[i]).ThenBy(i => poc[i]).ToArray();
        var display = new int[n];
        for (int k = 0; k < n; k++)
            display[order[k]] = k;
        int shift = 0;
        for (int i = 0; i < n; i++)
            shift = Math.Max(shift, i - display[i]);
        return Enumerable.Range(0, n).Select(i => display[i] - i + shift).ToArray();
    }

    private static void SkipScalingList(Bits b, int size)
    {
        int last = 8, next = 8;
        for (int j = 0; j < size; j++)
        {
            if (next != 0)
                next = (last + b.Se() + 256) % 256;
            last = next == 0 ? last : next;
        }
    }

    /// <summary>
    /// Bit reader over a NAL unit's payload with its emulation prevention bytes (00 00 03)
    /// removed. Reading past the end yields zero bits, so a short header gives a wrong count,
    /// never an exception.
    /// </summary>
    internal sealed class Bits
    {
        private readonly byte[] _data;
        private long _bit;

        /// <summary>Reads <paramref name="nal"/> after its <paramref name="headerBytes"/>-byte header.</summary>
        public Bits(ReadOnlySpan<byte> nal, int headerBytes)
        {
            var data = new List<byte>(nal.Length);
            int zeros = 0;
            for (int i = Math.Min(headerBytes, nal.Length); i < nal.Length; i++)
            {
                if (zeros >= 2 && nal[i] == 3) { zeros = 0; continue; }
                zeros = nal[i] == 0 ? zeros + 1 : 0;
                data.Add(nal[i]);
            }
            _data = data.ToArray();
        }

        /// <summary>One bit as a flag.</summary>
        public bool Flag() => U(1) == 1;

        /// <summary>An unsigned value of <paramref name="bits"/> bits (at most 31).</summary>
        public int U(int bits)
        {
            int value = 0;
            for (int i = 0; i < bits; i++, _bit++)
            {
                long at = _bit >> 3;
                int bit = at < _data.Length ? (_data[at] >> (7 - (int)(_bit & 7))) & 1 : 0;
                value = value << 1 | bit;
            }
            return value;
        }

        /// <summary>Passes over <paramref name="bits"/> bits.</summary>
        public void Skip(int bits) => _bit += bits;

        /// <summary>An Exp-Golomb coded unsigned value, ue(v).</summary>
        public int Ue()
        {
            int zeros = 0;
            while (zeros < 31 && U(1) == 0) zeros++;
            return (1 << zeros) - 1 + U(zeros);
        }

        /// <summary>An Exp-Golomb coded signed value, se(v).</summary>
        public int Se()
        {
            int k = Ue();
            return (k & 1) != 0 ? (k + 1) / 2 : -(k / 2);
        }
    }
}
