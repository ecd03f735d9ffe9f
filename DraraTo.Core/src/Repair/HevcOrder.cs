namespace DraraTo.Core.Repair;

/// <summary>
/// Display order of an H.265 stream: each picture's order count is read from its first slice
/// segment header, with the field sizes given by the sequence and picture parameter sets
/// (ISO 23008-2 7.3.2.2, 7.3.2.3, 7.3.6.1, 8.3.1).
/// </summary>
internal sealed class HevcOrder
{
    private readonly int _log2MaxPocLsb;
    private readonly bool _separateColourPlane;
    private readonly bool _outputFlagPresent;
    private readonly int _extraSliceHeaderBits;

    private HevcOrder(int log2MaxPocLsb, bool separateColourPlane, bool outputFlagPresent, int extraSliceHeaderBits)
    {
        (_log2MaxPocLsb, _separateColourPlane, _outputFlagPresent, _extraSliceHeaderBits) =
            (log2MaxPocLsb, separateColourPlane, outputFlagPresent, extraSliceHeaderBits);
    }

    /// <summary>Reads the first SPS and PPS of an 'hvcC' record; null when either is missing.</summary>
    public static HevcOrder? FromHvcC(byte[]? hvcC)
    {
        // hvcC: 22 bytes of profile and stream facts, then arrays of NAL units, each array a type
        // byte and a 16-bit count, each unit behind a 16-bit length.
        if (hvcC is null || hvcC.Length < 23)
            return null;
        byte[]? sps = null, pps = null;
        int pos = 23;
        for (int a = 0; a < hvcC[22] && pos + 3 <= hvcC.Length; a++)
        {
            int type = hvcC[pos] & 0x3F;
            int count = hvcC[pos + 1] << 8 | hvcC[pos + 2];
            pos += 3;
            for (int j = 0; j < count && pos + 2 <= hvcC.Length; j++)
            {
                int length = hvcC[pos] << 8 | hvcC[pos + 1];
                if (pos + 2 + length > hvcC.Length)
                    return null;
                var unit = hvcC.AsSpan(pos + 2, length).ToArray();
                if (type == 33) sps ??= unit;
                if (type == 34) pps ??= unit;
                pos += 2 + length;
            }
        }
        if (sps is null || pps is null)
            return null;

        var s = new H264Order.Bits(sps, 2);
        s.Skip(4);              // sps_video_parameter_set_id
        int subLayers = s.U(3); // sps_max_sub_layers_minus1
        s.Flag();
        // profile_tier_level: 96 bits for the general profile and level, then per sub-layer
        // presence flags (padded to 8 pairs) and 88 + 8 bits for each present one.
        s.Skip(96);
        var profilePresent = new bool[subLayers];
        var levelPresent = new bool[subLayers];
        for (int i = 0; i < subLayers; i++)
            (profilePresent[i], levelPresent[i]) = (s.Flag(), s.Flag());
        if (subLayers > 0)
            s.Skip(2 * (8 - subLayers));
        for (int i = 0; i < subLayers; i++)
            s.Skip((profilePresent[i] ? 88 : 0) + (levelPresent[i] ? 8 : 0));
        s.Ue();   // sps_seq_parameter_set_id
        bool separate = s.Ue() == 3 && s.Flag();
        s.Ue();   // pic_width_in_luma_samples
        s.Ue();   // pic_height_in_luma_samples
        if (s.Flag())   // conformance_window_flag
            for (int i = 0; i < 4; i++) s.Ue();
        s.Ue();   // bit_depth_luma_minus8
        s.Ue();   // bit_depth_chroma_minus8
        int log2MaxPocLsb = s.Ue() + 4;

        var p = new H264Order.Bits(pps, 2);
        p.Ue();     // pps_pic_parameter_set_id
        p.Ue();     // pps_seq_parameter_set_id
        p.Flag();   // dependent_slice_segments_enabled_flag
        bool outputFlag = p.Flag();
        return new HevcOrder(log2MaxPocLsb, separate, outputFlag, p.U(3));
    }

    /// <summary>NAL unit type and temporal id from the 2-byte NAL unit header.</summary>
    public static (int Type, int Tid) Header(byte[] nal) => ((nal[0] >> 1) & 0x3F, (nal[1] & 7) - 1);

    /// <summary>
    /// Idr: the picture restarts the order count (IDR and BLA pictures). Reference: later order
    /// counts are derived from it, which holds for temporal layer 0 pictures other than RADL,
    /// RASL and sub-layer non-reference pictures (8.3.1, prevTid0Pic).
    /// </summary>
    public static (bool Idr, bool Reference) Classify(int type, int tid) =>
        (type is >= 16 and <= 20,
         tid == 0 && type is not (6 or 7 or 8 or 9) && !(type <= 14 && type % 2 == 0));

    /// <summary>
    /// slice_pic_order_cnt_lsb of a picture's first slice segment (starting at its NAL header);
    /// IDR pictures carry none, their count is 0.
    /// </summary>
    public int PocLsb(ReadOnlySpan<byte> nal)
    {
        int type = (nal[0] >> 1) & 0x3F;
        if (type is 19 or 20)
            return 0;
        var b = new H264Order.Bits(nal, 2);
        // The frame scanner points at the first slice segment of each picture, so
        // first_slice_segment_in_pic_flag is set and no segment address follows.
        b.Flag();
        if (type is >= 16 and <= 23) b.Flag();   // no_output_of_prior_pics_flag
        b.Ue();   // slice_pic_parameter_set_id
        b.Skip(_extraSliceHeaderBits);
        b.Ue();   // slice_type
        if (_outputFlagPresent) b.Flag();
        if (_separateColourPlane) b.Skip(2);
        return b.U(_log2MaxPocLsb);
    }

    /// <summary>Each picture's composition offset in frame durations, from its order facts.</summary>
    public int[]? CompositionOffsets(List<(int Poc, bool Idr, bool Ref)> frames) =>
        H264Order.CompositionOffsets(frames, 1 << _log2MaxPocLsb);
}
