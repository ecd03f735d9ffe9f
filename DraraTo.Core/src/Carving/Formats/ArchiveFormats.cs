/*
 * Measures how long a ZIP, RAR, 7z or gzip candidate is from a given start offset, reading through
 * a CarveReader. Each method first checks header fields and returns null when they are
 * implausible; otherwise it returns a MeasureResult with a length, whether that length was
 * measured exactly, an extension and an optional note. When no end can be found, some results fall
 * back to ZipCap and are marked inexact. ZIP measurement hands consistency failures to
 * ZipReassembly and kind detection to ZipKinds.
 */
using System;

namespace DraraTo.Core.Carving.Formats
{
    internal static class ArchiveFormats
    {
        private const long ZipCap = 4L * 1024 * 1024 * 1024;   // 4 GiB, classic limit

        public static MeasureResult? Zip(CarveReader r, long start)
        {
            var head = r.Read(start, 30);
            if (head.Length < 30) return null;

            // Reject local headers whose version, method or filename length
            // make no sense.
            int version = head[4];
            ushort method = BitConverter.ToUInt16(head, 8);
            int nameLength = BitConverter.ToUInt16(head, 26);
            // The header is rejected if the version byte exceeds 63, the method isn't in the
            // listed set, or the filename length falls outside 1 to 512.
            bool implausible = version > 63
                || method is not (0 or 8 or 9 or 12 or 14 or 93 or 95 or 98 or 99)
                || nameLength == 0 || nameLength > 512;
            if (implausible)
                return null;

            var eocd = new byte[] { 0x50, 0x4B, 0x05, 0x06 };
            // The end-of-central-directory signature is searched for only within ZipCap bytes of
            // the local header.
            long cdPos = r.IndexOf(start + 30, ZipCap, eocd);
            if (cdPos < 0)
                return new MeasureResult(ZipCap, false, "zip", "End-of-central-directory record not found.");

            // An EOCD match whose directory offsets don't line up may belong to a
            // fragmented or damaged file. Keep looking rather than accepting the
            // first match.
            long candidate = cdPos;
            // At most 16 EOCD candidates are tried before falling back to the first match.
            for (int tries = 0; tries < 16 && candidate >= 0; tries++)
            {
                long cdSize = r.ReadUInt32LE(candidate + 12);
                long cdOffset = r.ReadUInt32LE(candidate + 16);
                long commentLen = r.ReadUInt16LE(candidate + 20);
                // The EOCD record is 22 bytes plus its comment, so a candidate at start+1000 with
                // no comment ends at start+1022, a length of 1022.
                long end = candidate + 22 + commentLen;

                // This requires the central directory to sit directly before the EOCD: for
                // example, start 0, cdOffset 900 and cdSize 100 match a candidate at 1000.
                if (start + cdOffset + cdSize == candidate)
                {
                    string kind = ZipKinds.Guess(r, start, end - start, candidate, nameLength, out string? why);
                    return new MeasureResult(end - start, true, kind, why);
                }
                var reassembled = ZipReassembly.TryReassemble(r, start, candidate);
                if (reassembled != null)
                {
                    // For a reassembled file the length is the sum of its fragments, not the span
                    // from start to end.
                    long total = 0;
                    foreach (var e in reassembled) total += e.Length;
                    string kind = ZipKinds.Guess(r, start, end - start, candidate, nameLength, out string? why);
                    return new MeasureResult(total, true, kind,
                        $"Reassembled from {reassembled.Count} fragments." + (why == null ? "" : " " + why))
                    { Extents = reassembled };
                }
                // The next search begins 4 bytes past this signature, and the window shrinks so it
                // never reaches beyond ZipCap from start.
                candidate = r.IndexOf(candidate + 4, ZipCap - (candidate + 4 - start), eocd);
            }

            // Nothing consistent - report the first match and let the user judge by
            // opening the extracted file.
            long fallbackEnd = cdPos + 22 + r.ReadUInt16LE(cdPos + 20);
            string fallbackKind = ZipKinds.Guess(r, start, fallbackEnd - start, cdPos, nameLength, out string? fallbackWhy);
            return new MeasureResult(fallbackEnd - start, false, fallbackKind,
                "Directory offsets don't match: the file may be fragmented or damaged." +
                (fallbackWhy == null ? "" : " " + fallbackWhy));
        }

        public static MeasureResult? Rar(CarveReader r, long start)
        {
            // RAR5 "Rar!\x1A\x07\x01\x00", RAR4 "Rar!\x1A\x07\x00"
            var h = r.Read(start, 8);
            if (h.Length < 8) return null;
            // Byte 6 separates the two markers: 0x01 followed by 0x00 means RAR5, and a lone 0x00
            // means RAR4.
            bool rar5 = h[6] == 0x01 && h[7] == 0x00;
            if (!rar5 && h[6] != 0x00) return null;
            if (rar5) return new MeasureResult(ZipCap, false, "rar", "RAR5 archive; end not walked.");

            // RAR4: closing block type 0x7B ("{")
            long pos = start + 7;
            // Each RAR4 block header holds its type at byte 2, flags at 3 and size at 5; flag
            // 0x8000 adds a 32-bit data size read from byte 7.
            for (int i = 0; i < 1_000_000; i++)
            {
                var b = r.Read(pos, 11);
                if (b.Length < 7) break;
                byte type = b[2];
                ushort flags = BitConverter.ToUInt16(b, 3);
                int size = BitConverter.ToUInt16(b, 5);
                // A header size below 7 would not move past its own header, so the walk stops.
                if (size < 7) break;
                long add = size;
                if ((flags & 0x8000) != 0 && b.Length >= 11)
                    add += BitConverter.ToUInt32(b, 7);
                pos += add;
                if (type == 0x7B)
                    return new MeasureResult(pos - start, true, "rar", null);
                // The walk stops on a block type outside 0x72 to 0x7B or once it passes 32 GiB.
                if (type is < 0x72 or > 0x7B || pos - start > 32L * 1024 * 1024 * 1024) break;
            }
            // Math.Max keeps the reported length at least as long as the 7-byte marker.
            return new MeasureResult(Math.Max(pos - start, 7), false, "rar", "End-of-archive block not found.");
        }

        public static MeasureResult? SevenZip(CarveReader r, long start)
        {
            var h = r.Read(start, 32);
            if (h.Length < 32 || h[6] != 0x00) return null;   // major version must be 0
            ulong offset = BitConverter.ToUInt64(h, 12);
            ulong nextSize = BitConverter.ToUInt64(h, 20);
            if (offset > 64UL * 1024 * 1024 * 1024 || nextSize > 1024UL * 1024 * 1024) return null;
            // The next header's offset counts from the end of the 32-byte start header, so offset
            // 1000 with size 50 gives 1082.
            return new MeasureResult(32 + (long)offset + (long)nextSize, true, "7z", null);
        }

        public static MeasureResult? Gzip(CarveReader r, long start)
        {
            var h = r.Read(start, 10);
            // Byte 2 must be compression method 8, and flag bits 5 to 7 must be clear.
            if (h.Length < 10 || h[2] != 0x08 || (h[3] & 0b1110_0000) != 0) return null;
            // The compressed length isn't stored up front.
            // Hand back a capped unknown-length result
            return new MeasureResult(ZipCap, false, "gz", null);
        }
    }
}
