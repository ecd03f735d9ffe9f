namespace DraraTo.Core.Carving.Formats
{
    internal static class BroadcastFormats
    {
        private const long Cap = 16L * 1024 * 1024 * 1024;

        // Packets whose sync bytes must line up before a stream is accepted.
        private const int MinimumPackets = 64;

        // Packets read per step of the walk.
        private const int ChunkPackets = 8192;

        public static MeasureResult? TransportStream(CarveReader r, long start)
        {
            // 192-byte packets (M2TS, sync after a 4-byte prefix) or 188 (TS), 0x47 at a fixed interval
            var first = r.Read(start, 192 * 4);
            // M2TS checks packets 1..3 at byte 4; TS checks packets 0..2 at byte 0.
            bool m2ts = first.Length >= 192 * 4 && first[192 * 1 + 4] == 0x47
                && first[192 * 2 + 4] == 0x47 && first[192 * 3 + 4] == 0x47;
            bool ts = first.Length >= 188 * 4 && first[188 * 0] == 0x47
                && first[188 * 1] == 0x47 && first[188 * 2] == 0x47;
            if (!m2ts && !ts) return null;

            // Confirm it isn't coincidental over a longer run of packets
            var data = r.Read(start, 192 * MinimumPackets);
            int packet, offsetIntoPacket;
            if (Synced(data, 192, 4))
            {
                packet = 192;
                offsetIntoPacket = 4;
            }
            else if (Synced(data, 188, 0))
            {
                packet = 188;
                offsetIntoPacket = 0;
            }
            else
            {
                return null;
            }

            long end = start;
            while (end - start < Cap)
            {
                var chunk = r.Read(end, packet * ChunkPackets);
                int n = chunk.Length / packet;
                int i = 0;
                // Counts packets while each keeps its sync byte; a short read gives fewer packets
                // and ends the walk.
                for (; i < n && chunk[i * packet + offsetIntoPacket] == 0x47; i++) { }
                end += (long)i * packet;
                // A full step with no break continues; anything less means the stream ended in
                // this step.
                if (i < ChunkPackets) break;   // run of sync bytes broken here
            }
            return new MeasureResult(end - start, true, packet == 192 ? "mts" : "ts", null);
        }

        private static bool Synced(byte[] data, int packet, int sync)
        {
            if (data.Length < packet * MinimumPackets) return false;
            for (int i = 0; i < MinimumPackets; i++)
            {
                if (data[i * packet + sync] != 0x47) return false;
            }
            // A real stream carries a packet with PID zero among the first ones
            for (int i = 0; i < MinimumPackets; i++)
            {
                int b1 = data[i * packet + sync + 1], b2 = data[i * packet + sync + 2];
                // The PID is the low 5 bits of b1 followed by b2; zero is required in at least one
                // of the first packets.
                if (((b1 & 0x1F) << 8 | b2) == 0) return true;
            }
            return false;
        }

        public static MeasureResult? Mxf(CarveReader r, long start)
        {
            var key = r.Read(start, 16);
            if (key.Length < 16 || key[13] != 0x02) return null;

            // BER-encoded length immediately after the 16-byte key
            if (!TryBer(r, start + 16, out long partLen, out int lenBytes) || partLen < 64)
                return null;

            // Partition pack value: version(4), KAGSize(4), ThisPartition(8),
            // PreviousPartition(8), FooterPartition(8)
            long valueStart = start + 16 + lenBytes;
            // Skips version, KAGSize, ThisPartition and PreviousPartition (4+4+8+8 bytes) to reach
            // FooterPartition.
            long footer = (long)r.ReadUInt64BE(valueStart + 4 + 4 + 8 + 8);
            if (footer == 0)
                return new MeasureResult(4L * 1024 * 1024 * 1024, false, "mxf", "Open MXF (no footer written): length is an estimate.");

            // The footer must lie past the header partition pack and within Cap.
            if (footer < 16 + lenBytes + partLen || footer > Cap)
                return null;

            // Walk KLV packets from the footer partition until the keys stop.
            long f = start + footer;
            for (int i = 0; i < 1000000; i++)
            {
                var pk = r.Read(f, 4);
                // Each packet key must begin with the four prefix bytes checked here.
                if (pk.Length < 4 || pk[0] != 0x06 || pk[1] != 0x0E || pk[2] != 0x2B || pk[3] != 0x34) break;
                if (!TryBer(r, f + 16, out long len, out int lb)) break;
                f += 16 + lb + len;
            }

            if (f == start + footer)
                return new MeasureResult(footer, false, "mxf", "Footer partition not found where the header says.");

            return new MeasureResult(f - start, true, "mxf", null);
        }

        private static bool TryBer(CarveReader r, long offset, out long length, out int bytes)
        {
            length = 0; bytes = 0;
            var b = r.Read(offset, 9);
            if (b.Length == 0) return false;
            // Short form: a byte below 0x80 is the length itself.
            if (b[0] < 0x80) { length = b[0]; bytes = 1; return true; }
            int n = b[0] & 0x7F;
            // Long form: the low 7 bits count the length bytes that follow, 1 to 8; 0x83 00 01 00
            // gives 256.
            if (n > 8 || n == 0 || b.Length < 1 + n) return false;
            for (int i = 1; i <= n; i++) length = (length << 8) | b[i];
            bytes = 1 + n;
            // Eight length bytes can set the sign bit; a negative result is rejected.
            return length >= 0;
        }
    }
}
