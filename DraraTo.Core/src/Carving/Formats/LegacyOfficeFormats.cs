namespace DraraTo.Core.Carving.Formats;

/// <summary>Excel 97-2003 BIFF workbooks and Word 1.x/2.x documents.</summary>
internal static class LegacyOfficeFormats
{
    /// <summary>
    /// Upper bound on how far the BIFF walk may go; WinWord also uses it to reject an implausible
    /// cbMac.
    /// </summary>
    private const long ExcelCap = 64L * 1024 * 1024;
    private const int MaxBiffRecord = 2080;
    private const ushort Eof = 0x000A;

    /// <summary>
    /// A BIFF file is one BOF...EOF stream of 4-byte record headers. Every
    /// record is bounded and either a known type or nested, so a marker's
    /// `0809` word can't wander: the walk ends at the byte where the
    /// balance of BOF against EOF closes, and only then is it believable.
    /// </summary>
    public static MeasureResult? Biff(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 8);
        if (h.Length < 8) return null;
        ushort dataType = BitConverter.ToUInt16(h, 6);
        // The word at offset 6 of the first BOF record must be one of the five stream types
        // checked here (0x0005 is the workbook globals of Excel 5 to 2003), otherwise this is not
        // a workbook.
        if (dataType is not (0x0005 or 0x0010 or 0x0020 or 0x0040 or 0x0100)) return null;

        long pos = start;
        int depth = 0, records = 0;
        while (pos - start < ExcelCap)
        {
            byte[] rh = r.Read(pos, 4);
            if (rh.Length < 4) return null;
            ushort type = BitConverter.ToUInt16(rh, 0);
            ushort length = BitConverter.ToUInt16(rh, 2);
            // A zero type with zero length is treated as empty space rather than a record, so the
            // walk stops there instead of spinning through zeros.
            if (length > MaxBiffRecord || (type == 0 && length == 0)) return null;
            // Nested BOFs (for example one per sheet) raise the depth, so only the EOF that closes
            // the outermost BOF ends the file.
            if (type is 0x0009 or 0x0209 or 0x0409 or 0x0809) depth++;   // BOF
            else if (type == Eof)
            {
                if (length != 0) return null;
                if (--depth == 0)
                {
                    // A BOF immediately followed by its EOF counts as too few records to trust the
                    // match.
                    if (records < 2) return null;
                    // The length includes the 4-byte header of the closing EOF record.
                    return new MeasureResult(pos + 4 - start, true, "xls");
                }
            }
            records++;
            pos += 4 + length;
        }
        return null;
    }

    /// <summary>
    /// Word 1.x/2.x (.doc), before Word 6 moved to OLE. No header gives the
    /// total length, so a header that passes the checks carves flagged and
    /// capped.
    /// </summary>
    public static MeasureResult? WinWord(CarveReader r, long start)
    {
        byte[] h = r.Read(start, 36);
        if (h.Length < 36) return null;
        uint fillPages = BitConverter.ToUInt32(h, 24);
        uint cbMac = BitConverter.ToUInt32(h, 28);
        // fillPages must be at least 128 and cbMac at least as large, and cbMac at most 64 MiB;
        // anything else is taken as a false match.
        if (fillPages < 128 || cbMac < fillPages || cbMac > ExcelCap) return null;

        const long cap = 16L * 1024 * 1024;
        return new MeasureResult(cap, false, "doc",
            "Word 1.x/2.x document: the length is an estimate.");
    }
}
