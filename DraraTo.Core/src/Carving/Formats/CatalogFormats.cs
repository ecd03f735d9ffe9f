namespace DraraTo.Core.Carving.Formats;

/// <summary>
/// Static-geometry and checksum-walked formats with no natural end. Each length
/// is derived from fields the format actually records, or walked through the
/// records that follow the header.
/// </summary>
internal static class CatalogFormats
{
    private const long MB = 1024 * 1024;
    private const long GB = 1024 * MB;

    /// <param name="headBytes">
    /// Only those the check reads. A match that passes is reported at the cap and
    /// marked as not measured.
    /// </param>
    public static Func<CarveReader, long, MeasureResult?> Checked(int headBytes, Func<byte[], bool> check, long cap, string ext) =>
        (r, start) =>
        {
            var h = r.Read(start, headBytes);
            return h.Length == headBytes && check(h)
                ? new MeasureResult(cap, false, ext, "The format does not record its length; the file ends where the next file starts.")
                : null;
        };

    // ---- 3D models and GIS ---------------------------------------------------
    /// <summary>GLB: length from the header.</summary>
    public static MeasureResult? Glb(CarveReader r, long start)
    {
        var h = r.Read(start, 20);
        if (h.Length < 20 || ExtraFormats.Le32(h, 4) != 2) return null;
        var total = ExtraFormats.Le32(h, 8);
        return total >= 20 && total <= 2 * GB && ExtraFormats.Ascii(h, 16, 4) == "JSON"
            ? new MeasureResult(total, true, "glb")
            : null;
    }

    /// <summary>3DS: the main chunk's length, with its version chunk checked.</summary>
    public static MeasureResult? Studio3ds(CarveReader r, long start)
    {
        var h = r.Read(start, 12);
        if (h.Length < 12 || h[0] != 0x4D || h[1] != 0x4D || ExtraFormats.Le16(h, 6) != 0x0002 || ExtraFormats.Le32(h, 8) != 0x0A) return null;
        var len = ExtraFormats.Le32(h, 2);
        return len >= 16 && len <= GB
            ? new MeasureResult(len, true, "3ds")
            : null;
    }

    /// <summary>Shapefile: the file code, version and shape-type code corroborate; the length is recorded in 16-bit words.</summary>
    public static MeasureResult? Shapefile(CarveReader r, long start)
    {
        var h = r.Read(start, 100);
        if (h.Length < 100 || ExtraFormats.Be32(h, 0) != 9994 || ExtraFormats.Le32(h, 28) != 1000) return null;
        switch (ExtraFormats.Le32(h, 32))
        {
            case 0: case 1: case 3: case 5: case 8: case 11: case 13: case 15: case 18: case 21: case 23: case 25: case 28: case 31: break;
            default: return null;
        }
        var length = (long)ExtraFormats.Be32(h, 24) * 2;
        return length >= 100 ? new MeasureResult(length, true, "shp") : null;
    }

    // ---- LAS/LAZ -------------------------------------------------------------
    /// <summary>
    /// LAS: the offset to the point data plus the point count times the record
    /// length. A compressed cloud is reported without a measured length.
    /// </summary>
    public static MeasureResult? Las(CarveReader r, long start)
    {
        var h = r.Read(start, 375);
        if (h.Length < 227 || h[24] != 1 || h[25] > 4) return null;
        var headerSize = ExtraFormats.Le16(h, 94);
        var record = ExtraFormats.Le16(h, 105);
        var offset = ExtraFormats.Le32(h, 96);
        if (headerSize < 227 || headerSize > 375 || offset < headerSize || offset > GB || record < 20 || record > 1024) return null;
        // The high bit of the point format byte marks a compressed cloud, whose point data is not
        // count times record length.
        if ((h[104] & 0x80) != 0) return new MeasureResult(4 * GB, false, "laz", "Compressed point cloud; length unknown.");
        ulong count = ExtraFormats.Le32(h, 107);
        var version14 = h[25] >= 4 && h.Length >= 375;
        // A zero 32-bit count on a version 1.4 header means the 64-bit legacy-free count at offset
        // 247 carries the number of points.
        if (count == 0 && version14) count = ExtraFormats.Le64(h, 247);
        if (count == 0 || count > 20_000_000_000UL) return null;
        // Example: points at offset 375, 1000 records of 34 bytes each, give 375 + 34000 = 34375.
        var total = offset + (long)count * record;
        // A nonzero count at offset 243 means extended records may follow the points, so the
        // length is not reported as measured.
        var hasEvl = version14 && ExtraFormats.Le32(h, 243) != 0;
        return new MeasureResult(total, !hasEvl, "las", hasEvl ? "Extended records after the points were not measured." : null);
    }

    /// <summary>E57: the physical file length the header records.</summary>
    public static MeasureResult? E57(CarveReader r, long start)
    {
        var h = r.Read(start, 48);
        if (h.Length < 48 || ExtraFormats.Le32(h, 8) != 1) return null;
        var len = ExtraFormats.Le64(h, 16);
        return len >= 48 && len <= (ulong)64 * (ulong)GB ? new MeasureResult((long)len, true, "e57") : null;
    }

    /// <summary>
    /// STEP and IFC: measured to the end marker and its line break. A schema
    /// naming IFC makes the file an IFC model.
    /// </summary>
    public static MeasureResult? Step(CarveReader r, long start)
    {
        var head = r.Read(start, 4096);
        var text = System.Text.Encoding.Latin1.GetString(head);
        var at = text.IndexOf("FILE_SCHEMA", StringComparison.Ordinal);
        var ext = at >= 0 && text.IndexOf("IFC", at, StringComparison.OrdinalIgnoreCase) >= 0 ? "ifc" : "step";
        var end = r.IndexOf(start, 256 * MB, "END-ISO-10303-21;"u8);
        if (end < 0) return new MeasureResult(64 * MB, false, ext, "End marker not found.");
        var len = end + "END-ISO-10303-21;".Length - start;
        var trailer = r.Read(start + len, 2);
        if (trailer.Length > 0 && trailer[0] == 13) len++;
        if (trailer.Length > 0 && (trailer[0] == 10 || trailer.Length > 1 && trailer[1] == 10)) len++;
        return new MeasureResult(len, true, ext);
    }

    // ---- scientific/forensic -------------------------------------------------
    /// <summary>
    /// PCAPNG: walked block by block, each block's trailing length matching its
    /// leading one; at least three blocks are required.
    /// </summary>
    public static MeasureResult? PcapNg(CarveReader r, long start)
    {
        var h = r.Read(start, 12);
        if (h.Length < 12) return null;
        var little = ExtraFormats.Le32(h, 8) == 0x1A2B3C4D;
        uint Rd(byte[] b, int o) => little ? ExtraFormats.Le32(b, o) : ExtraFormats.Be32(b, o);
        if (!little && ExtraFormats.Be32(h, 8) != 0x1A2B3C4D) return null;
        var pos = start;
        var blocks = 0;
        while (pos - start < 8 * GB)
        {
            var b = r.Read(pos, 8);
            if (b.Length < 8) break;
            var type = Rd(b, 0);
            var len = Rd(b, 4);
            // Lengths below 12 cannot hold type, length and trailer, and lengths not a multiple of
            // four break the block alignment.
            if (len < 12 || len % 4 != 0 || len > 256 * MB) break;
            // The block type must be the section header magic or a value that fits in 16 bits;
            // anything else ends the walk.
            if (type is not (0x0A0D0D0A or >= 0 and <= 65535)) break;
            // The trailing copy of the length sits in the block's last four bytes, so a mismatch
            // means the block is not intact.
            var tail = r.Read(pos + len - 4, 4);
            if (tail.Length < 4 || Rd(tail, 0) != len) break;
            pos += len;
            blocks++;
        }
        // Fewer than three intact blocks are treated as a chance match, not a capture.
        return blocks >= 3 ? new MeasureResult(pos - start, true, "pcapng") : null;
    }

    /// <summary>MiniDump: the directory's extents, with the 64-bit memory list's too.</summary>
    public static MeasureResult? MiniDump(CarveReader r, long start)
    {
        const int memory64ListStream = 9;

        var h = r.Read(start, 32);
        if (h.Length < 32 || (ExtraFormats.Le32(h, 4) & 0xFFFF) != 0xA793) return null;
        var streams = ExtraFormats.Le32(h, 8);
        var dir = ExtraFormats.Le32(h, 12);
        if (streams > 100 || streams == 0 || dir < 32 || dir > MB) return null;
        var d = r.Read(start + dir, (int)streams * 12);
        if (d.Length < streams * 12u) return null;
        var end = dir + streams * 12L;
        for (var i = 0; i < streams; i++)
        {
            var type = ExtraFormats.Le32(d, i * 12);
            var size = ExtraFormats.Le32(d, i * 12 + 4);
            var rva = ExtraFormats.Le32(d, i * 12 + 8);
            // The end is the furthest extent reached by any stream, starting from the end of the
            // directory itself.
            end = Math.Max(end, (long)rva + size);
            if (type == memory64ListStream && size >= 16)
            {
                var m = r.Read(start + rva, 16);
                if (m.Length < 16) return null;
                var count = ExtraFormats.Le64(m, 0);
                var datarva = ExtraFormats.Le64(m, 8);
                if (count > 4_000_000 || datarva > (ulong)64 * (ulong)GB) return null;
                // Each memory descriptor is 16 bytes; the read is capped at 64 MB however large
                // the count is.
                var entries = r.Read(start + rva + 16, (int)Math.Min(count * 16, (ulong)(64 * MB)));
                long bytes = 0;
                for (var e = 0; e + 16 <= entries.Length; e += 16)
                    bytes += (long)ExtraFormats.Le64(entries, e + 8);
                // Example: data at 0x2000 with regions of 0x1000 and 0x3000 bytes ends at 0x6000.
                end = Math.Max(end, (long)datarva + bytes);
            }
        }
        return end <= 64 * GB ? new MeasureResult(end, true, "dmp") : null;
    }

    // ---- databases and audio -------------------------------------------------
    /// <summary>
    /// SQLite WAL: no length anywhere, only frames that chain. Frames are walked
    /// while both of their salt copies match the header's.
    /// </summary>
    public static MeasureResult? SqliteWal(CarveReader r, long start)
    {
        var h = r.Read(start, 32);
        if (h.Length < 32) return null;
        var pageSize = ExtraFormats.Be32(h, 8);
        // The page size must be a power of two from 512 to 65536.
        if (pageSize < 512 || pageSize > 65536 || (pageSize & (pageSize - 1)) != 0) return null;
        var window = new ExtraFormats.Window(r);
        var at = start + 32;
        var frames = 0;
        while (at - start < 16 * GB)
        {
            var f = window.At(at, 24);
            // A zero page number ends the walk.
            if (f.Length < 24 || ExtraFormats.Be32(f, 0) == 0) break;
            // A frame belongs to this log only while both salt words match the header's; a stale
            // frame from an earlier log has other salts and ends the walk.
            if (ExtraFormats.Be32(f, 8) != ExtraFormats.Be32(h, 16) || ExtraFormats.Be32(f, 12) != ExtraFormats.Be32(h, 20)) break;
            // Each frame is a 24-byte header followed by one page.
            at += 24 + pageSize;
            frames++;
        }
        return frames == 0 ? null : new MeasureResult(at - start, true, "db-wal");
    }

    /// <summary>DSF: the header's DSD chunk records the total file size.</summary>
    public static MeasureResult? Dsf(CarveReader r, long start)
    {
        var h = r.Read(start, 28);
        if (h.Length < 28 || ExtraFormats.Le64(h, 4) != 28) return null;
        var len = ExtraFormats.Le64(h, 12);
        return len >= 92 && len <= (ulong)64 * (ulong)GB ? new MeasureResult((long)len, true, "dsf") : null;
    }

    /// <summary>DSDIFF: a FRM8 chunk is a size then a form type.</summary>
    public static MeasureResult? Dff(CarveReader r, long start)
    {
        var h = r.Read(start, 16);
        if (h.Length < 16 || ExtraFormats.Ascii(h, 12, 4) != "DSD ") return null;
        // The 64-bit chunk size is built from two big-endian halves.
        var len = ExtraFormats.Be32(h, 4) * 4294967296UL + ExtraFormats.Be32(h, 8);
        // The size excludes the 12 bytes of chunk ID and size field, so they are added back.
        return len >= 4 && len <= (ulong)64 * (ulong)GB ? new MeasureResult((long)len + 12, true, "dff") : null;
    }

    /// <summary>WavPack: blocks walked by their recorded sizes.</summary>
    public static MeasureResult? WavPack(CarveReader r, long start)
    {
        const int wvpkHeader = 12;
        var window = new ExtraFormats.Window(r);
        var at = start;
        var blocks = 0;
        while (at - start < 4 * GB)
        {
            var h = window.At(at, wvpkHeader);
            if (h.Length < wvpkHeader || ExtraFormats.Ascii(h, 0, 4) != "wvpk") break;
            var blockSize = ExtraFormats.Le32(h, 4);
            var version = ExtraFormats.Le16(h, 8);
            if (version < 0x402 || version > 0x410 || blockSize < 24 || blockSize > 16 * MB) break;
            // The recorded block size excludes the first eight bytes of the block header.
            at += 8 + blockSize;
            blocks++;
        }
        return blocks == 0 ? null : new MeasureResult(at - start, true, "wv");
    }

    // ---- audio and video -----------------------------------------------------
    /// <summary>
    /// A Creative Voice File: the data blocks are walked to the terminator block.
    /// </summary>
    public static MeasureResult? Voc(CarveReader r, long start)
    {
        var h = r.Read(start, 26);
        if (h.Length < 26 || ExtraFormats.Le16(h, 20) != 0x1A) return null;
        var dataOff = ExtraFormats.Le16(h, 22);
        // The word after the data offset must equal its complement plus 0x1234, kept to 16 bits.
        if (ExtraFormats.Le16(h, 24) != ((~dataOff + 0x1234) & 0xFFFF)) return null;
        var at = start + 26;
        for (var guard = 0; guard < 1_000_000; guard++)
        {
            var blk = r.Read(at, 4);
            if (blk.Length < 1) return null;
            if (blk[0] == 0)
                return guard == 0 ? null : new MeasureResult(at + 1 - start, true, "voc");
            if (blk.Length < 4 || blk[0] > 9) return null;
            // The block length is a 24-bit little-endian value after the type byte, excluding the
            // four header bytes.
            at += 4 + (blk[1] | (blk[2] << 8) | (blk[3] << 16));
        }
        return null;
    }

    /// <summary>IVF: a 32-byte header followed by 12-byte frame headers, walked up to the recorded frame count.</summary>
    public static MeasureResult? Ivf(CarveReader r, long start)
    {
        var h = r.Read(start, 32);
        if (h.Length < 32 || ExtraFormats.Le16(h, 6) != 32 || ExtraFormats.Ascii(h, 8, 4) is not ("VP80" or "VP90" or "AV01")) return null;
        var frames = (long)ExtraFormats.Le32(h, 24);
        var window = new ExtraFormats.Window(r);
        var at = start + 32;
        var seen = 0;
        // A zero frame count in the header means walk until a frame header fails.
        while (at - start < 16 * GB && (frames == 0 || seen < frames))
        {
            var f = window.At(at, 12);
            if (f.Length < 12) break;
            var size = ExtraFormats.Le32(f, 0);
            if (size == 0 || size > 64 * MB) break;
            at += 12 + size;
            seen++;
        }
        return seen == 0 ? null : new MeasureResult(at - start, true, "ivf");
    }

    /// <summary>
    /// Cineon and DPX: the header records the total file size, which must lie
    /// past the offset to the image data.
    /// </summary>
    public static MeasureResult? FilmFrame(CarveReader r, long start)
    {
        const string sdpxSignature = "SDPX";

        var h = r.Read(start, 24);
        if (h.Length < 24) return null;
        if (h[0] == 0x80)
        {
            var image = ExtraFormats.Be32(h, 20);
            // For Cineon the image offset field at 20 is taken as the length and must exceed the
            // field at 4.
            return ExtraFormats.Be32(h, 4) >= image ? null : new MeasureResult(image, true, "cin");
        }
        var be = ExtraFormats.Ascii(h, 0, 4) == sdpxSignature;
        // The magic's byte order decides how every later field is read.
        var data = be ? ExtraFormats.Be32(h, 16) : ExtraFormats.Le32(h, 16);
        return (be ? ExtraFormats.Be32(h, 4) : ExtraFormats.Le32(h, 4)) >= data ? null : new MeasureResult(data, true, "dpx");
    }

    // ---- images --------------------------------------------------------------
    /// <summary>
    /// The ISO base media box walker, parameterized by the codestream box
    /// types a family allows and its default extension. JP2, JPX and JPM are
    /// told apart by the brand in the file type box.
    /// </summary>
    public static Func<CarveReader, long, MeasureResult?> Boxes(string defaultExt, params string[] codestreamBoxes) => (r, start) =>
    {
        var at = start;
        var ext = defaultExt;
        var sawCodestream = false;
        var unbounded = false;
        for (var guard = 0; guard < 10_000; guard++)
        {
            var head = r.Read(at, 16);
            if (head.Length < 8) break;
            long size = ExtraFormats.Be32(head, 0);
            var type = ExtraFormats.Ascii(head, 4, 4);
            if (!MediaFormats.IsBoxType(type)) break;
            // A size of 1 means a 64-bit size follows the type.
            if (size == 1 && head.Length >= 16) size = (long)ExtraFormats.Be32(head, 8) * 4_294_967_296L + ExtraFormats.Be32(head, 12);
            if (type == "ftyp" && defaultExt == "jp2" && head.Length >= 12)
                ext = ExtraFormats.Ascii(head, 8, 4) switch
                {
                    "jpx " => "jpx",
                    "jpm " => "jpm",
                    _ => "jp2",
                };
            if (codestreamBoxes.Contains(type)) sawCodestream = true;
            // A size of 0 means the box runs to the end of the file, so the length cannot be
            // measured.
            if (size == 0) { unbounded = true; break; }
            if (size < 8) break;
            at += size;
            if (at - start > 4 * GB) break;
        }
        // Without a codestream box the run of boxes is not taken as an image of this family.
        if (!sawCodestream) return null;
        return unbounded
            ? new MeasureResult(GB, false, ext, "The image data box runs to the end of the file.")
            : new MeasureResult(at - start, true, ext);
    };

    /// <summary>
    /// QOI: a header whose channel and colorspace bytes are defined, and a
    /// byte-exact end marker. The marker is searched for in a bounded window, so
    /// a member whose marker is gone yields nothing rather than a guess.
    /// </summary>
    public static MeasureResult? Qoi(CarveReader r, long start)
    {
        const int qoiHeader = 14;
        const int endMarkerLength = 8;

        var h = r.Read(start, qoiHeader);
        if (h.Length < qoiHeader || ExtraFormats.Be32(h, 4) == 0 || ExtraFormats.Be32(h, 8) == 0) return null;
        int channels = h[12];
        if (channels is not (3 or 4) || h[13] > 1) return null;
        // The largest possible size is every pixel coded at channels plus one bytes, plus header
        // and eight-byte end marker.
        var maxLen = qoiHeader + (long)ExtraFormats.Be32(h, 4) * ExtraFormats.Be32(h, 8) * (channels + 1) + endMarkerLength;
        if (maxLen > 2 * GB) return null;
        var remaining = maxLen - qoiHeader;
        var end = r.IndexOf(start + qoiHeader, remaining, new byte[] { 0, 0, 0, 0, 0, 0, 0, 1 });
        // The length runs to the end of the eight-byte marker.
        return end >= 0 ? new MeasureResult(end + endMarkerLength - start, true, "qoi") : null;
    }

    /// <summary>
    /// WebAssembly: sections have no bounding header, so a module's length is
    /// the sum it walks. A section larger than a gigabyte, or a size LEB128
    /// beyond five bytes, ends the walk.
    /// </summary>
    public static MeasureResult? Wasm(CarveReader r, long start)
    {
        var window = new ExtraFormats.Window(r);
        var at = start + 8;
        var sections = 0;
        for (var guard = 0; guard < 100_000; guard++)
        {
            var h = window.At(at, 6);
            // Section ids above 12 are not accepted, which ends the walk.
            if (h.Length < 2 || h[0] > 12) break;
            long size = 0;
            var i = 1;
            var shift = 0;
            for (; i < 6 && i < h.Length; i++)
            {
                size |= (long)(h[i] & 0x7F) << shift;
                shift += 7;
                // A byte without its high bit ends the LEB128; i is moved past it so it counts in
                // the section length.
                if ((h[i] & 0x80) == 0) { i++; break; }
            }
            // A last size byte whose high bit is still set means the LEB128 did not end within five
            // bytes.
            if (size == 0 || size > GB || (h[i - 1] & 0x80) != 0) break;
            // Each section is its id byte, its LEB128 size bytes, then size bytes of content.
            at += i + size;
            sections++;
        }
        return sections == 0 ? null : new MeasureResult(at - start, true, "wasm");
    }

    // ---- certificates and models ---------------------------------------------
    /// <summary>DER: a SEQUENCE with a two-byte length, opening as a PKCS#12 store or an X.509 v3 certificate.</summary>
    public static MeasureResult? Der(CarveReader r, long start)
    {
        var h = r.Read(start, 16);
        if (h.Length < 16 || h[0] != 0x30 || h[1] != 0x82) return null;
        // With a 0x82 length the content length is two big-endian bytes, and four header bytes are
        // added; example: 0x03 0x20 gives 804.
        long total = 4 + ((h[2] << 8) | h[3]);
        var pkcs12 = h[4] == 0x02 && h[5] == 0x01 && h[6] == 3 && h[7] == 0x30;
        var certificate = h[4] == 0x30 && h[5] == 0x82 && h[8] == 0xA0 && h[9] == 3 && h[10] == 2 && h[11] == 1 && h[12] == 2;
        // A PKCS#12 store is saved as pfx and a certificate as cer.
        return (pkcs12 || certificate) && total >= 0x40 ? new MeasureResult(total, true, pkcs12 ? "pfx" : "cer") : null;
    }

    /// <summary>
    /// SafeTensors: the JSON header's own length plus the largest data offset
    /// it records.
    /// </summary>
    public static MeasureResult? SafeTensors(CarveReader r, long start)
    {
        const int jsonPrefix = 8;

        var h = r.Read(start, 16);
        if (h.Length < 16) return null;
        var headerLen = ExtraFormats.Le64(h, 0);
        if (headerLen < 16 || headerLen > (ulong)(100 * MB) || h[jsonPrefix] != 0x7B) return null;
        var json = System.Text.Encoding.UTF8.GetString(r.Read(start + jsonPrefix, (int)headerLen));
        // A decoded string much shorter than the header length, or one without a closing brace or
        // a dtype key, is not taken as a header.
        if (json.Length < (int)headerLen / 2 || !json.TrimEnd().EndsWith('}') || !json.Contains("\"dtype\"", StringComparison.Ordinal)) return null;
        long payload = 0;
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(json, @"""data_offsets""\s*:\s*\[\s*(\d+)\s*,\s*(\d+)\s*\]"))
            payload = Math.Max(payload, long.Parse(m.Groups[2].Value));
        return new MeasureResult(jsonPrefix + (long)headerLen + payload, true, "safetensors");
    }

    // ---- ROM images ----------------------------------------------------------
    /// <summary>NES (iNES): the header's counts make the length.</summary>
    public static MeasureResult? Nes(CarveReader r, long start)
    {
        const int romHeader = 16;
        const int prgSize = 16384;
        const int chrSize = 8192;

        var h = r.Read(start, romHeader);
        if (h.Length < romHeader || h[4] == 0 || (h[7] & 0x0C) != 0 || h[11] != 0 || h[12] != 0 || h[13] != 0 || h[14] != 0 || h[15] != 0) return null;
        // Bit 2 of byte 6 adds a 512-byte trainer; example: 2 PRG and 1 CHR banks give 16 + 32768
        // + 8192 = 40976.
        var len = romHeader + ((h[6] & 4) != 0 ? 512 : 0) + h[4] * (long)prgSize + h[5] * (long)chrSize;
        return new MeasureResult(len, true, "nes");
    }

    /// <summary>Game Boy: the header checksum confirms the header, and the ROM size code gives the length.</summary>
    public static MeasureResult? GameBoy(CarveReader r, long start)
    {
        const int cgbFlagAt = 323;
        const int headerAt = 308;
        const int romBank = 32768;

        var h = r.Read(start, 336);
        if (h.Length < 336) return null;
        // Size codes above 8 are rejected.
        if (h[328] > 8) return null;
        var sum = 0;
        // The header checksum subtracts each byte and one more for each, over offsets 308 through
        // 332, and is compared modulo 256.
        for (var i = headerAt; i <= 332; i++) sum = sum - h[i] - 1;
        if ((byte)sum != h[333]) return null;
        // Size code n gives 32 KB shifted left by n; example: code 3 gives 262144.
        return new MeasureResult((long)romBank << h[328], true, (h[cgbFlagAt] & 0x80) != 0 ? "gbc" : "gb");
    }

    /// <summary>WAD: the header's lump count and directory offset say where it ends.</summary>
    public static MeasureResult? Wad(CarveReader r, long start)
    {
        var h = r.Read(start, 12);
        if (h.Length < 12) return null;
        var lumps = ExtraFormats.Le32(h, 4);
        var dirOffset = ExtraFormats.Le32(h, 8);
        if (lumps > 200_000 || lumps == 0 || dirOffset < 12 || dirOffset > 512 * MB) return null;
        // Each directory entry is 16 bytes and the directory is taken to end the file.
        return new MeasureResult(dirOffset + lumps * 16L, true, "wad");
    }

    /// <summary>
    /// cpio newc and crc: hexadecimal ASCII fields, walked by their recorded
    /// name and data sizes to the trailer entry.
    /// </summary>
    public static MeasureResult? Cpio(CarveReader r, long start)
    {
        var window = new ExtraFormats.Window(r);
        var at = start;
        var entries = 0;
        while (entries < 5_000_000 && at - start < 64 * GB)
        {
            var h = window.At(at, 110);
            if (h.Length < 110 || ExtraFormats.Ascii(h, 0, 6) is not ("070701" or "070702")) return null;
            if (!uint.TryParse(ExtraFormats.Ascii(h, 54, 8), System.Globalization.NumberStyles.HexNumber, null, out var fileSize)
                || !uint.TryParse(ExtraFormats.Ascii(h, 94, 8), System.Globalization.NumberStyles.HexNumber, null, out var nameSize)) return null;
            if (nameSize > 4096 || nameSize == 0) return null;
            var name = window.At(at + 110, (int)nameSize);
            if (name.Length < nameSize) return null;
            // The header and name are padded together to a multiple of four.
            at += (110 + nameSize + 3L) & ~3L;
            entries++;
            if (nameSize >= 10 && ExtraFormats.Ascii(name, 0, 10) == "TRAILER!!!")
                return entries >= 2 ? new MeasureResult(at - start, true, "cpio") : null;
            // The data is padded to a multiple of four as well.
            at += (fileSize + 3L) & ~3L;
        }
        return null;
    }
}
