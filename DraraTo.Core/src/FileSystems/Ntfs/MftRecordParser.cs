using DraraTo.Core.Recovery;

namespace DraraTo.Core.FileSystems.Ntfs;

/// <summary>
/// Decodes one raw MFT <c>FILE</c> record: applies the Update Sequence fixup, then walks the
/// resident attribute list picking up just what recovery needs — the $FILE_NAME (a directory's
/// children are found by matching their parent's reference), the unnamed $DATA's residency and
/// size or its non-resident runlist, and the times.
/// </summary>
public static class MftRecordParser
{
    /// <summary>
    /// Parses record <paramref name="recordNumber"/> from its raw bytes; null when the bytes are
    /// not a usable FILE record.
    /// </summary>
    public static MftRecord? Parse(byte[] record, uint recordNumber, int bytesPerSector)
    {
        // 48 bytes covers every fixed header field read below, up to the base reference at 0x20.
        if (record.Length < 48 || record[0] != 'F' || record[1] != 'I' || record[2] != 'L' || record[3] != 'E')
            return null;

        // Fixup runs before any field is read, because attribute bytes that span a sector end are
        // only valid once the end-words are restored. A mismatch still yields a record, flagged as
        // FixupMismatch.
        bool fixupOk = ApplyUpdateSequenceFixup(record, bytesPerSector);

        ushort sequence     = BitConverter.ToUInt16(record, 0x10);
        ushort firstAttrOff = BitConverter.ToUInt16(record, 0x14);
        ushort flags        = BitConverter.ToUInt16(record, 0x16);
        uint   usedSize     = BitConverter.ToUInt32(record, 0x18);
        ulong  baseRef      = BitConverter.ToUInt64(record, 0x20);

        bool inUse       = (flags & 0x0001) != 0;
        bool isDirectory = (flags & 0x0002) != 0;

        // An attribute offset inside the header or past the buffer means the header itself is
        // unusable.
        if (firstAttrOff < 48 || firstAttrOff >= record.Length)
            return null;

        // A zero or oversized used-size falls back to the whole buffer rather than rejecting the
        // record.
        int limit = usedSize > 0 && usedSize <= record.Length ? (int)usedSize : record.Length;

        // Pick the best $FILE_NAME of possibly several (long+DOS): prefer Win32, then Win32&DOS, then POSIX.
        string bestName = "";
        // Holds the rank, not the raw namespace byte; 255 guarantees the first usable name always
        // wins.
        byte bestNamespace = 255;           // lower rank = better
        ulong parentRef = 0;
        ushort parentSeq = 0;

        // -1 marks "no size seen yet" so a FILE_NAME size is only used when no $DATA size came
        // first.
        long realSize = -1, allocSize = 0;
        DateTime? modified = null;
        bool dataResident = false, hasAttrList = false, isCompressed = false, isEncrypted = false;
        byte[]? residentData = null;
        var runs = new List<ClusterRun>();
        bool sawData = false;
        int unitClusters = 16;              // NTFS default compression-unit size (64 KB at 4 KB clusters)

        int offset = firstAttrOff;
        while (offset + 8 <= limit)
        {
            uint type = BitConverter.ToUInt32(record, offset);
            // Zero is treated as an end as well, so zeroed slack after the last attribute does not
            // get parsed.
            if (type == 0xFFFFFFFFu || type == 0)
                break;                      // end marker
            uint length = BitConverter.ToUInt32(record, offset + 4);
            // A length under the 16-byte common header, or one running past the used size, would
            // never advance safely, so the walk stops.
            if (length < 16 || offset + length > limit)
                break;
            int next = offset + (int)length;

            bool nonResident = record[offset + 8] != 0;
            byte nameLen = record[offset + 9];
            var attributeFlags = (MftAttributeFlags)BitConverter.ToUInt16(record, offset + 12);

            switch ((MftAttributeType)type)
            {
                case MftAttributeType.AttributeList:
                    hasAttrList = true;
                    break;

                case MftAttributeType.StandardInformation:
                    if (!nonResident)
                    {
                        int valOffS = offset + BitConverter.ToUInt16(record, offset + 0x14);
                        if (valOffS + 16 <= next)           // need at least to the modify time
                            modified = ToDateTime(BitConverter.ToInt64(record, valOffS + 8));
                    }
                    break;

                case MftAttributeType.FileName:
                    if (!nonResident)
                    {
                        int valOffF = offset + BitConverter.ToUInt16(record, offset + 0x14);
                        if (valOffF + 66 <= next)
                        {
                            byte nameChars     = record[valOffF + 64];
                            byte nameNamespace = record[valOffF + 65];
                            if (valOffF + 66 + nameChars * 2 <= next)
                            {
                                string fileName = System.Text.Encoding.Unicode.GetString(record, valOffF + 66, nameChars * 2);
                                // Win32 (1) ranks 0, Win32&DOS (3) ranks 1, POSIX (0) ranks 2; a
                                // DOS-only name (2) ranks 3 and is kept only when nothing better
                                // exists.
                                int rank = nameNamespace switch { 1 => 0, 3 => 1, 0 => 2, _ => 3 };
                                if (rank < bestNamespace)
                                {
                                    bestNamespace = (byte)rank;
                                    bestName      = fileName;
                                    ulong parentField = BitConverter.ToUInt64(record, valOffF + 0x00);
                                    parentRef = parentField & 0x0000_FFFF_FFFF_FFFFUL;
                                    parentSeq = (ushort)(parentField >> 48);
                                    // FILE_NAME sizes are only a fallback; a later $DATA attribute
                                    // overwrites both realSize and allocSize.
                                    allocSize = BitConverter.ToInt64(record, valOffF + 0x28);
                                    if (realSize < 0)
                                        realSize = BitConverter.ToInt64(record, valOffF + 0x30);
                                }
                            }
                        }
                    }
                    break;

                case MftAttributeType.Data:
                    // The FIRST data attribute (instance order) is the unnamed $DATA. A named
                    // stream must NEVER overwrite these values, even when it arrives later in the record.
                    if (nameLen != 0 || sawData)
                        break;
                    sawData = true;
                    isCompressed = (attributeFlags & MftAttributeFlags.Compressed) != 0;
                    isEncrypted = (attributeFlags & MftAttributeFlags.Encrypted) != 0;
                    if (!nonResident)
                    {
                        uint valLen    = BitConverter.ToUInt32(record, offset + 0x10);
                        int  valOff    = offset + BitConverter.ToUInt16(record, offset + 0x14);
                        long valEnd    = valOff + valLen;
                        // valLen is read unchecked from disk, so it is bounded before allocating;
                        // valEnd is long so a large valLen cannot wrap.
                        if (valOff >= offset && valLen <= int.MaxValue && valEnd <= next)
                        {
                            residentData = new byte[(int)valLen];
                            Array.Copy(record, valOff, residentData, 0, (int)valLen);
                            realSize = valLen;
                            dataResident = true;
                        }
                    }
                    else
                    {
                        int runsOff = offset + BitConverter.ToUInt16(record, offset + 0x20);
                        // 0x38 is the end of the allocated and real size fields; a truncated
                        // header keeps the earlier sizes.
                        if (offset + 0x38 <= next)              // full non-resident header present
                        {
                            allocSize = BitConverter.ToInt64(record, offset + 0x28);
                            realSize  = BitConverter.ToInt64(record, offset + 0x30);

                            // Compression unit size at 0x22: 2^value clusters; 4 KB clusters → 16 is 64 KB.
                            int unitShift = record[offset + 0x22];
                            // Only shifts 1 to 7 are accepted, giving 2 to 128 clusters; 0 or
                            // larger values keep the default of 16.
                            if (isCompressed && unitShift is > 0 and < 8)
                                unitClusters = 1 << unitShift;
                        }
                        // A runlist offset outside this attribute leaves runs empty rather than
                        // reading into the next attribute.
                        if (runsOff > offset && runsOff < next)
                            runs = DataRunParser.Parse(record, runsOff, next);
                        dataResident = false;
                    }
                    break;
            }

            offset = next;
        }

        return new MftRecord
        {
            RecordNumber           = recordNumber,
            InUse                  = inUse,
            IsDirectory            = isDirectory,
            SequenceNumber         = sequence,
            BaseRecordReference    = baseRef,
            ParentDirectoryRecord  = parentRef,
            ParentSequence         = parentSeq,
            FileName               = bestName,
            RealSize               = Math.Max(0, realSize),
            AllocatedSize          = allocSize,
            ModifiedUtc            = modified,
            DataIsResident         = dataResident,
            ResidentData           = residentData,
            DataRuns               = runs,
            HasAttributeList       = hasAttrList,
            IsCompressed           = isCompressed,
            CompressionUnitClusters = unitClusters,
            IsEncrypted            = isEncrypted,
            FixupMismatch          = !fixupOk,
        };
    }

    /// <summary>
    /// Applies the Update Sequence (torn-write detection). Each 512-byte sector's last two
    /// bytes were replaced at write time by an Update Sequence Number; the stored values are
    /// restored from the USA array. Returns false if the end-words disagreed with the number.
    /// </summary>
    private static bool ApplyUpdateSequenceFixup(byte[] record, int bytesPerSector)
    {
        // A zero or negative sector size would make every end-word offset meaningless, so the
        // record is reported as a mismatch.
        if (bytesPerSector <= 0)
            return false;
        // Always 512-byte words regardless of the volume's logical sector size.
        bytesPerSector = Math.Min(bytesPerSector, 512);

        ushort usaOffset = BitConverter.ToUInt16(record, 4);
        ushort usaCount  = BitConverter.ToUInt16(record, 6);
        // USA entry 0 is the sequence number itself, so at least one sector entry needs a count of
        // 2 or more.
        if (usaOffset < 8 || usaCount < 2 || usaOffset + usaCount * 2L > record.Length)
            return false;

        bool consistent = true;
        byte usnLo = record[usaOffset];
        byte usnHi = record[usaOffset + 1];

        for (int i = 1; i < usaCount; i++)
        {
            // For sector i (1-based) the end-word sits at i*512-2, e.g. sector 2 ends at bytes
            // 1022-1023.
            int endWord = i * bytesPerSector - 2;
            int usaEntry = usaOffset + i * 2;
            // A buffer shorter than the count says stops early instead of throwing; sectors
            // already checked keep their result.
            if (endWord + 2 > record.Length)
                break;
            if (record[endWord] != usnLo || record[endWord + 1] != usnHi)
                consistent = false;
            // Restore the original bytes regardless.
            record[endWord]     = record[usaEntry];
            record[endWord + 1] = record[usaEntry + 1];
        }
        return consistent;
    }

    private static DateTime? ToDateTime(long fileTime)
    {
        // Zero or negative means the time was never set; values outside DateTime's range come back
        // as null instead of throwing.
        if (fileTime <= 0)
            return null;
        try { return DateTime.FromFileTimeUtc(fileTime); }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
