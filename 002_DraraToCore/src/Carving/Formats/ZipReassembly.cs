namespace DraraTo.Core.Carving.Formats;

/// <summary>
/// ZIP helpers shared by the carver and document salvage.
/// </summary>
public static class ZipReassembly
{
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Feeds <paramref name="data"/> into a running CRC-32 (the ZIP polynomial). The caller seeds
    /// 0xFFFFFFFF and complements the result, so one file can be checked in pieces.
    /// </summary>
    public static uint Crc32Update(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
