using System.Buffers;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Core.Data;

/// <summary>
/// Finds text whose file entry is gone by reading the raw device for a phrase, in UTF-8 (which
/// covers ASCII) and in UTF-16LE (what Windows calls "Unicode" text), ignoring case. The text
/// around a hit is the run of readable characters on either side of it, since a deleted text
/// file usually sits in clusters of its own, ended by zero slack or other data.
/// </summary>
public static class RawTextSearch
{
    /// <summary>Bytes read at a time: a whole number of sectors of any size.</summary>
    private const int BufferSize = 1 << 20;

    /// <summary>Raw bytes looked at around a hit for its one-line preview.</summary>
    private const int PreviewBytes = 160;

    /// <summary>
    /// Cap on each saved file: far more than a note or letter holds, while the readable run
    /// ends most extracts long before it.
    /// </summary>
    private const int SaveMaxBytes = 1 << 20;

    /// <summary>
    /// Reads the whole device once and yields each place the phrase occurs, in either encoding,
    /// as it is found. Progress is reported after every buffer read.
    /// </summary>
    public static IEnumerable<TextHit> Search(IBlockDevice device, string phrase,
        IProgress<TextSearchProgress> progress, CancellationToken ct)
    {
        TextEncodingKind[] encodings = [TextEncodingKind.Utf8, TextEncodingKind.Utf16];
        var patterns = encodings.Select(e => Alternatives(phrase, e)).ToArray();
        // The bytes a match can start with, for a fast scan to the next candidate.
        var firstBytes = patterns.Select(p => SearchValues.Create(
            p.Length == 0 ? [] : p[0].Select(a => a[0]).Distinct().ToArray())).ToArray();
        // A match starting in the last keep bytes of a buffer may run into the next one, so
        // those bytes are carried over and their starts are looked at with the next buffer:
        // every start is looked at exactly once, so a phrase across two buffers is found once.
        int keep = Math.Max(0, patterns.Max(p => p.Sum(c => c.Max(a => a.Length))) - 1);
        var window = new byte[keep + BufferSize];
        int carried = 0;
        long windowStart = 0;
        long length = device.Length;
        int hits = 0;
        // Per encoding, the first offset a new match may start at, so a match never starts
        // inside the previous one.
        var next = new long[patterns.Length];

        for (long pos = 0; pos < length; pos += BufferSize)
        {
            ct.ThrowIfCancellationRequested();
            int read = device.Read(pos, window.AsSpan(carried, BufferSize));
            int filled = carried + read;
            bool last = read < BufferSize || pos + BufferSize >= length;
            int starts = last ? filled : Math.Max(0, filled - keep);

            var found = new List<(long Offset, int Length, TextEncodingKind Encoding)>();
            for (int p = 0; p < patterns.Length; p++)
            {
                int i = (int)Math.Max(0, next[p] - windowStart);
                while (i < starts)
                {
                    int k = window.AsSpan(i, starts - i).IndexOfAny(firstBytes[p]);
                    if (k < 0) break;
                    i += k;
                    int matched = MatchLength(window.AsSpan(i, filled - i), patterns[p]);
                    if (matched == 0) { i++; continue; }
                    found.Add((windowStart + i, matched, encodings[p]));
                    i += matched;
                    next[p] = windowStart + i;
                }
            }

            hits += found.Count;
            progress.Report(new TextSearchProgress(Math.Min(pos + read, length), length, hits));
            foreach (var (offset, matched, encoding) in found.OrderBy(f => f.Offset))
            {
                var hit = new TextHit(offset, matched, encoding, "");
                // One line for the results list: line breaks and runs of spaces become one space.
                var around = ReadAround(device, hit, PreviewBytes)
                    .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                yield return hit with { Preview = string.Join(' ', around) };
            }

            if (last) break;
            int rest = filled - starts;
            window.AsSpan(starts, rest).CopyTo(window);
            carried = rest;
            windowStart += starts;
        }
    }

    /// <summary>The readable text around a hit, at most <paramref name="maxBytes"/> raw bytes of it.</summary>
    public static string Extract(IBlockDevice device, TextHit hit, int maxBytes) =>
        ReadAround(device, hit, maxBytes);

    /// <summary>
    /// Writes the text around each hit to its own UTF-8 file in <paramref name="folder"/>, named
    /// after the hit's offset, and returns the paths written.
    /// </summary>
    public static IReadOnlyList<string> SaveAll(IBlockDevice device, List<TextHit> hits, string folder)
    {
        var paths = new List<string>();
        foreach (var hit in hits)
        {
            var path = Path.Combine(folder, $"text-at-{hit.Offset}.txt");
            File.WriteAllText(path, ReadAround(device, hit, SaveMaxBytes));
            paths.Add(path);
        }
        return paths;
    }

    /// <summary>
    /// Reads up to maxBytes around the hit and keeps the readable characters touching it on
    /// either side, split evenly unless one side runs out of text first.
    /// </summary>
    private static string ReadAround(IBlockDevice device, TextHit hit, int maxBytes)
    {
        bool utf16 = hit.Encoding == TextEncodingKind.Utf16;
        int budget = Math.Max(0, maxBytes - hit.Length);
        // An even distance back keeps UTF-16 characters aligned with the hit.
        long back = Math.Min(hit.Offset, budget) & ~1L;
        var window = device.ReadBytes(hit.Offset - back, (int)back + hit.Length + budget);
        int from = (int)back, to = Math.Min(window.Length, from + hit.Length);

        int before = Walk(window, from, budget, utf16, backward: true);
        int after = Walk(window, to, budget, utf16, backward: false);
        // Half the budget each side, and what one side leaves unused goes to the other.
        int takeBefore = Math.Min(before, Math.Max(budget / 2, budget - after));
        int takeAfter = Math.Min(after, budget - takeBefore);
        // Walked again with the final limits so both ends fall between whole characters.
        takeBefore = Walk(window, from, takeBefore, utf16, backward: true);
        takeAfter = Walk(window, to, takeAfter, utf16, backward: false);

        var encoding = utf16 ? Encoding.Unicode : Encoding.UTF8;
        return encoding.GetString(window, from - takeBefore, takeBefore + (to - from) + takeAfter);
    }

    /// <summary>
    /// Bytes of readable characters running from <paramref name="at"/> backward or forward, up
    /// to <paramref name="limit"/> bytes without splitting a character.
    /// </summary>
    private static int Walk(byte[] data, int at, int limit, bool utf16, bool backward)
    {
        int walked = 0;
        while (true)
        {
            OperationStatus status;
            Rune rune;
            int size;
            if (utf16)
            {
                // Windows and .NET run little-endian, so the bytes read as chars directly. The
                // hit lies an even distance into data, so whole chars end at it; an odd trailing
                // byte forward is left out by the cast.
                var chars = MemoryMarshal.Cast<byte, char>(
                    backward ? data.AsSpan(0, at - walked) : data.AsSpan(at + walked));
                status = backward ? Rune.DecodeLastFromUtf16(chars, out rune, out size)
                                  : Rune.DecodeFromUtf16(chars, out rune, out size);
                size *= 2;
            }
            else
            {
                status = backward ? Rune.DecodeLastFromUtf8(data.AsSpan(0, at - walked), out rune, out size)
                                  : Rune.DecodeFromUtf8(data.AsSpan(at + walked), out rune, out size);
            }
            if (status != OperationStatus.Done || !IsReadable(rune) || walked + size > limit)
                return walked;
            walked += size;
        }
    }

    /// <summary>Text characters and the tab and line breaks of text files; not controls or unassigned code points.</summary>
    private static bool IsReadable(Rune rune) =>
        rune.Value is '\t' or '\n' or '\r'
        || Rune.GetUnicodeCategory(rune) is not (UnicodeCategory.Control or UnicodeCategory.OtherNotAssigned
            or UnicodeCategory.PrivateUse or UnicodeCategory.Surrogate);

    /// <summary>
    /// The phrase as bytes of one encoding, one set of alternatives per character (as typed,
    /// lower and upper case), so case is ignored whatever the script.
    /// </summary>
    private static byte[][][] Alternatives(string phrase, TextEncodingKind encoding)
    {
        var text = encoding == TextEncodingKind.Utf16 ? Encoding.Unicode : Encoding.UTF8;
        return phrase.EnumerateRunes()
            .Select(r => new[] { r, Rune.ToLowerInvariant(r), Rune.ToUpperInvariant(r) }
                .Distinct().Select(c => text.GetBytes(c.ToString())).ToArray())
            .ToArray();
    }

    /// <summary>Length in bytes of the match at the start of data, or 0 when there is none.</summary>
    private static int MatchLength(ReadOnlySpan<byte> data, byte[][][] pattern)
    {
        int at = 0;
        foreach (var alternatives in pattern)
        {
            // Encodings of different characters are never prefixes of each other, so the first
            // alternative that fits is the only one.
            int size = 0;
            foreach (var a in alternatives)
                if (data[at..].StartsWith(a)) { size = a.Length; break; }
            if (size == 0) return 0;
            at += size;
        }
        return at;
    }
}
