using DraraTo.Core.Recovery;

namespace DraraTo.Core.FileSystems.Ntfs;

/// <summary>
/// Decodes an NTFS mapping-pairs (data run) stream into absolute cluster runs. A run without
/// an offset field is sparse.
/// </summary>
public static class DataRunParser
{
    public static List<ClusterRun> Parse(byte[] buffer, int offset) => Parse(buffer, offset, buffer.Length);

    /// <param name="end">One past the last mapping-pairs byte; lengths and offsets must all lie inside it.</param>
    public static List<ClusterRun> Parse(byte[] buffer, int offset, int end)
    {
        var runs = new List<ClusterRun>();
        long currentLcn = 0;
        int p = offset;
        end = Math.Min(end, buffer.Length);

        while (p < end)
        {
            byte header = buffer[p++];
            if (header == 0) break;                       // terminator

            int lengthSize = header & 0x0F;
            int offsetSize = (header >> 4) & 0x0F;
            // Each field is at most eight bytes so its value fits a long; a run whose fields would
            // pass the end stops decoding.
            if (lengthSize == 0 || lengthSize > 8 || offsetSize > 8 || p + lengthSize + offsetSize > end)
                break;                                    // malformed: keep what decoded so far

            long clusterCount = ReadLittleEndian(buffer, p, lengthSize, signed: false);
            p += lengthSize;
            // Zero and negative lengths carry no data and, taken into the running LCN, would
            // repeat the same extent endlessly.
            if (clusterCount <= 0) break;

            if (offsetSize == 0)
            {
                runs.Add(ClusterRun.Sparse(clusterCount));
            }
            else
            {
                long delta = ReadLittleEndian(buffer, p, offsetSize, signed: true);
                p += offsetSize;
                // Each offset is signed and relative to the previous run's LCN; sparse runs leave
                // the running LCN untouched.
                currentLcn += delta;
                if (currentLcn < 0) break;                // LCNs are unsigned; a negative one is corruption
                runs.Add(new ClusterRun(currentLcn, clusterCount));
            }
        }

        return runs;
    }

    private static long ReadLittleEndian(byte[] buffer, int offset, int size, bool signed)
    {
        long value = 0;
        for (int i = 0; i < size; i++)
            value |= (long)buffer[offset + i] << (8 * i);

        if (signed && size < 8)
        {
            long signBit = 1L << (size * 8 - 1);
            // Sign-extends short fields: a one-byte 0xFF becomes -1, so a run can point back
            // before the previous one.
            if ((value & signBit) != 0)
                value -= 1L << (size * 8);
        }
        return value;
    }
}
