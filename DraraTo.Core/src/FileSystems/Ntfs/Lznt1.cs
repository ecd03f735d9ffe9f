namespace DraraTo.Core.FileSystems.Ntfs;

/// <summary>LZNT1 decompression for NTFS compression units.</summary>
/// <remarks>
/// Format per chunk: a little-endian u16 header whose low 12 bits store
/// (data bytes in the chunk - 1) and whose bit 15 marks the chunk as compressed.
/// A chunk produces at most 4 KiB of output; a zero header ends the data.
/// </remarks>
public static class Lznt1
{
    public const int ChunkSize = 4096;

    /// <returns>Bytes produced. Malformed input ends the affected chunk early instead of throwing.</returns>
    public static int Decompress(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        int si = 0, di = 0;

        while (si + 2 <= source.Length && di < destination.Length)
        {
            int header = source[si] | (source[si + 1] << 8);
            si += 2;
            if (header == 0) break;                       // unused tail of the unit

            // Example: header 0xB002 gives 2 + 1 + 2 = 5 bytes for the whole chunk, of which 3
            // follow the header, compressed.
            int chunkLen = (header & 0x0FFF) + 1 + 2;     // header field is (size - 3), counting this u16
            bool compressed = (header & 0x8000) != 0;
            int chunkEnd = Math.Min(si + chunkLen - 2, source.Length);
            int chunkBytesOut = di;
            // Output per chunk is capped at 4096 bytes, so back-references can never reach into an
            // earlier chunk.
            int chunkOutEnd = Math.Min(di + ChunkSize, destination.Length);

            if (!compressed)
            {
                int take = Math.Min(chunkEnd - si, chunkOutEnd - di);
                source.Slice(si, take).CopyTo(destination.Slice(di));
                di += take;
                si = chunkEnd;
                continue;
            }

            // Tokens interleave a flag byte (8 bits, LSB first) with literal or back-reference pairs.
            while (si < chunkEnd && di < chunkOutEnd)
            {
                byte flags = source[si++];
                for (int bit = 0; bit < 8 && si < chunkEnd && di < chunkOutEnd; bit++)
                {
                    if ((flags & (1 << bit)) == 0)
                    {
                        destination[di++] = source[si++];
                        continue;
                    }

                    if (si + 2 > chunkEnd) { si = chunkEnd; break; }
                    int pair = source[si] | (source[si + 1] << 8);
                    si += 2;

                    int produced = di - chunkBytesOut;
                    // The displacement/length split depends on how much has been produced in this chunk.
                    int dispMask = 0xFFF;
                    int dispShift = 12;
                    // The displacement field gains a bit each time output passes 16, 32, 64 and so
                    // on. Example: with 20 bytes produced, 5 bits of length and 11 of
                    // displacement.
                    for (int threshold = 16; threshold < produced; threshold <<= 1)
                    {
                        dispMask >>= 1;
                        dispShift--;
                    }
                    int length = (pair & dispMask) + 3;
                    int displacement = (pair >> dispShift) + 1;
                    // A displacement of zero cannot occur; one larger than the output so far is
                    // malformed and ends the chunk.
                    if (displacement > produced) { si = chunkEnd; break; }   // back-ref before chunk start

                    int copyFrom = di - displacement;
                    // Copies byte by byte so an overlapping reference, such as displacement 1,
                    // repeats the last byte as it grows.
                    for (int k = 0; k < length && di < chunkOutEnd; k++)
                        destination[di++] = destination[copyFrom + k];
                }
            }
            // Resyncs to the declared chunk boundary even if decoding stopped early inside it.
            si = chunkEnd;
        }

        return di;
    }
}
