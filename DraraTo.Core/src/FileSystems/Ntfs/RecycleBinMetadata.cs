using System.Buffers.Binary;
using System.Text;

namespace DraraTo.Core.FileSystems.Ntfs;

/// <summary>
/// Reads the Windows Recycle Bin's own bookkeeping. A file deleted to the bin becomes two files in
/// $Recycle.Bin\&lt;SID&gt;: "$R" + six characters + the original extension holds the data, and
/// "$I" + the same suffix holds the original path, size and deletion time.
/// </summary>
public static class RecycleBinMetadata
{
    // Version 1 (Vista to 8.1) keeps the path in a fixed 260-character field; version 2
    // (Windows 10 on) stores its length in characters before it.
    private const int HeaderBytes = 0x18;
    private const int FixedPathChars = 260;

    /// <summary>The original name, folder and deletion time one $I file records.</summary>
    public sealed class Entry
    {
        /// <summary>File name the user gave the file before deleting it.</summary>
        public string? OriginalName { get; init; }

        /// <summary>Folder it was deleted from, volume-relative with backslashes ("\Users\me").</summary>
        public string? OriginalFolder { get; init; }

        /// <summary>When it went to the bin, UTC.</summary>
        public DateTime? DeletedUtc { get; init; }
    }

    /// <summary>
    /// True when <paramref name="fileName"/> is a bin file: <paramref name="kind"/> is 'I' for the
    /// metadata or 'R' for the payload, and <paramref name="binFileName"/> is the part after
    /// "$I"/"$R", which the two files of one deletion share.
    /// </summary>
    public static bool TryClassify(string fileName, out char kind, out string? binFileName)
    {
        kind = '\0';
        binFileName = null;
        // "$R" + six capital letters or digits, then nothing or the extension. The case, length
        // and dot checks keep NTFS's own "$R..." names ($Reparse, $RmMetadata) out.
        if (fileName.Length < 8 || fileName[0] != '$' || (fileName[1] != 'I' && fileName[1] != 'R')) return false;
        for (int i = 2; i < 8; i++)
            if (!char.IsAsciiLetterUpper(fileName[i]) && !char.IsAsciiDigit(fileName[i])) return false;
        if (fileName.Length > 8 && fileName[8] != '.') return false;
        kind = fileName[1];
        binFileName = fileName.Substring(2);
        return true;
    }

    /// <summary>Decodes a $I file of either layout, or null when it is neither.</summary>
    public static Entry? Parse(byte[] residentData)
    {
        if (residentData.Length < HeaderBytes) return null;
        long version = BinaryPrimitives.ReadInt64LittleEndian(residentData);
        long fileTime = BinaryPrimitives.ReadInt64LittleEndian(residentData.AsSpan(0x10));
        int pathStart, pathChars;
        if (version == 1)
        {
            pathStart = HeaderBytes;
            pathChars = FixedPathChars;
        }
        else if (version == 2)
        {
            if (residentData.Length < HeaderBytes + 4) return null;
            pathStart = HeaderBytes + 4;
            pathChars = BinaryPrimitives.ReadInt32LittleEndian(residentData.AsSpan(HeaderBytes));
        }
        else return null;

        // A short record keeps what it has; the path ends at its first null character.
        pathChars = Math.Max(0, Math.Min(pathChars, (residentData.Length - pathStart) / 2));
        var path = Encoding.Unicode.GetString(residentData, pathStart, pathChars * 2);
        int nul = path.IndexOf('\0');
        if (nul >= 0) path = path[..nul];
        if (path.Length == 0) return null;

        // "C:\Users\me\report.docx": the drive letter is dropped so the folder reads like the
        // other volume paths the scanner builds.
        int slash = path.LastIndexOf('\\');
        string folder = slash < 0 ? "" : path[..slash];
        if (folder.Length >= 2 && folder[1] == ':') folder = folder[2..];
        if (!folder.StartsWith('\\')) folder = "\\" + folder;

        DateTime? deleted = null;
        if (fileTime > 0 && fileTime <= DateTime.MaxValue.ToFileTimeUtc())
            deleted = DateTime.FromFileTimeUtc(fileTime);

        return new Entry { OriginalName = path[(slash + 1)..], OriginalFolder = folder, DeletedUtc = deleted };
    }
}
