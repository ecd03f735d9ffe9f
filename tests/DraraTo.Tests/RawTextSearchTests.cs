using System.Text;
using DraraTo.Core.Data;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;

namespace DraraTo.Tests;

public class RawTextSearchTests
{
    private const string Utf8Sentence = "Meet me at Maple Street Supplies on Friday.";
    private const string Utf16Sentence = "Invoice from MAPLE STREET supplies, paid in full.";

    /// <summary>Random bytes with each text placed at its offset, zero slack around it as a deleted file leaves.</summary>
    private static byte[] Noise(int length, params (long At, byte[] Text)[] texts)
    {
        var data = new byte[length];
        new Random(8).NextBytes(data);
        foreach (var (at, text) in texts)
        {
            // Two zero bytes on each side bound the text, and Extract is expected to return
            // exactly the sentence.
            data.AsSpan((int)at - 2, text.Length + 4).Clear();
            text.CopyTo(data, at);
        }
        return data;
    }

    [Fact]
    public void FindsPhraseInUtf8AndUtf16AndSavesTheTextAroundIt()
    {
        using var device = new MemoryBlockDevice(Noise(64 * 1024,
            (5000, Encoding.UTF8.GetBytes(Utf8Sentence)), (40001, Encoding.Unicode.GetBytes(Utf16Sentence))));

        var hits = RawTextSearch.Search(device, "maple street Supplies",
            new Progress<TextSearchProgress>(), CancellationToken.None).ToList();

        // "Meet me at " is 11 bytes, giving 5011. "Invoice from " is 13 UTF-16 chars, so the hit
        // is 26 bytes past the odd offset 40001. Matching ignores case.
        Assert.Equal([(5011L, TextEncodingKind.Utf8), (40001L + 26, TextEncodingKind.Utf16)],
            hits.Select(h => (h.Offset, h.Encoding)));
        Assert.Equal(Utf8Sentence, RawTextSearch.Extract(device, hits[0], 4096));
        Assert.Equal(Utf16Sentence, RawTextSearch.Extract(device, hits[1], 4096));
        Assert.Equal(Utf16Sentence, hits[1].Preview);

        var folder = Directory.CreateTempSubdirectory().FullName;
        var paths = RawTextSearch.SaveAll(device, hits, folder);
        Assert.Equal([Utf8Sentence, Utf16Sentence], paths.Select(File.ReadAllText));
    }

    [Fact]
    public void PhraseAcrossTwoReadBuffersIsFoundOnce()
    {
        // The search reads 1 MiB at a time; the phrase starts 7 bytes before the second read.
        using var device = new MemoryBlockDevice(Noise((1 << 20) + 4096,
            ((1 << 20) - 7, Encoding.UTF8.GetBytes("lost letter"))));
        var progress = new LastProgress();

        var hit = Assert.Single(RawTextSearch.Search(device, "LOST LETTER", progress, CancellationToken.None));

        Assert.Equal((1 << 20) - 7, hit.Offset);
        // The last report covers every byte and counts one hit, not two from the overlap.
        Assert.Equal(new TextSearchProgress(device.Length, device.Length, 1), progress.Last);
    }

    /// <summary>Keeps the last report synchronously; Progress&lt;T&gt; would post it later.</summary>
    private sealed class LastProgress : IProgress<TextSearchProgress>
    {
        public TextSearchProgress? Last { get; private set; }
        public void Report(TextSearchProgress value) => Last = value;
    }
}
