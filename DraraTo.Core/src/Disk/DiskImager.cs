using System.Diagnostics;

namespace DraraTo.Core.Disk;

/// <summary>
/// Images a possibly failing drive to a file in ddrescue-style passes: copy every block once,
/// retry the blocks that were skipped, then scrape failed blocks sector by sector. A map beside
/// the image records the progress and every range that could not be read.
/// </summary>
public sealed class DiskImager
{
    public int BlockSize { get; init; } = 1024 * 1024;
    public int MaxSkipBlocks { get; init; } = 64;

    /// <summary>
    /// Runs <see cref="Image"/> on a worker thread.
    /// </summary>
    public Task<ImagingResult> ImageAsync(IBlockDevice source, string imagePath,
        IProgress<ImagingProgress>? progress = null, CancellationToken ct = default)
        => Task.Run(() => Image(source, imagePath, progress, ct), ct);

    /// <summary>The image path is the single argument: the findings map sits beside it as
    /// &lt;imagePath&gt;.map. To resume an interrupted imaging, call again with the same path - the image
    /// must still be intact (the map is only trusted against its recorded Length) and the block size
    /// must match the map's. Either mismatch is a hard error rather than a silent restart, so an area
    /// of the drive that was not yet recovered is never treated as though it had been scraped.</summary>
    public ImagingResult Image(IBlockDevice source, string imagePath,
        IProgress<ImagingProgress>? progress = null, CancellationToken ct = default)
    {
        long length = source.Length;
        if (length <= 0) throw new IOException("The drive did not report its size, so it can't be imaged.");
        // Scraping reads one sector at a time, so a block must be a whole number of sectors.
        int sectorSize = Math.Max(512, source.SectorSize);
        if (BlockSize <= 0 || BlockSize % sectorSize != 0)
            throw new ArgumentException("Block size must be a positive multiple of the sector size.");
        if (MaxSkipBlocks <= 0) throw new ArgumentOutOfRangeException(nameof(MaxSkipBlocks));

        // The map sits beside the image: imaging resumes from it automatically.
        string mapPath = imagePath + MapSuffix;
        ImageMap? map = File.Exists(mapPath) && File.Exists(imagePath)
            ? ImageMap.Load(mapPath, length, BlockSize) : null;
        // An image without a map, or one whose size differs from the drive, cannot be told apart
        // from unrelated data, so it is refused rather than overwritten.
        if (File.Exists(imagePath) && (map is null || new FileInfo(imagePath).Length != length))
            throw new IOException("The existing image has no valid matching resume map or has a different length. Choose a new image path.");
        bool resumed = map is not null;
        // One status byte per block, rounded up, so a drive of 2.5 blocks gets 3 entries and the
        // last block is short.
        map ??= new ImageMap(length, BlockSize, new byte[(length - 1) / BlockSize + 1]);
        using var image = new FileStream(imagePath, resumed ? FileMode.Open : FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.Read, 64 * 1024);
        // Sizing up front lets blocks be written at their own offsets in any order, as phases 2
        // and 3 do.
        if (image.Length != length) image.SetLength(length);
        byte[] buffer = new byte[BlockSize];
        var stopwatch = Stopwatch.StartNew();
        var checkpoint = Stopwatch.StartNew();
        ImagingPhase phase = ImagingPhase.Copying;

        void report(long position, bool force = false)
        {
            // Progress goes out at most every 250 ms and the flush and save at most every 5 s,
            // unless forced, so a fast copy is not slowed by constant map writes.
            if (!force && stopwatch.ElapsedMilliseconds < 250) return;
            if (checkpoint.ElapsedMilliseconds > 5000 || force)
            {
                // The image is flushed before the map is saved, so the map never marks a block as
                // good whose bytes are not yet on disk.
                image.Flush(true);
                map.Save(mapPath);
                checkpoint.Restart();
            }
            stopwatch.Restart();
            progress?.Report(new ImagingProgress(phase, position, length,
                map.RescuedBytes, map.BadBytes));
        }

        try
        {
            // Phase 1 - every untried block is read once; after a failure the following blocks
            // are skipped, the skip doubling with each further failure and resetting on success.
            int skip = 1;
            for (long block = 0; block < map.Blocks.Length; block++)
            {
                ct.ThrowIfCancellationRequested();
                if (map.Blocks[block] != BlockUntried) continue;
                if (CopyBlock(source, image, map, block, buffer)) skip = 1;
                else
                {
                    // After this, the loop's own increment moves one block further, so a failure
                    // at block 10 with skip 1 resumes at 12, and the skipped block 11 stays
                    // untried for phase 2.
                    block += skip;   // resume just past the bad area...
                    // With MaxSkipBlocks 64 the skip runs 1, 2, 4 ... 64 and then stays at 64
                    // until a block reads again.
                    skip = (int)Math.Min((long)skip * 2, MaxSkipBlocks);
                }
                report(block * BlockSize);
            }

            // Phase 2 - re-read skipped blocks, still one attempt each, from the
            // end of the drive backwards.
            phase = ImagingPhase.RetryingSkipped;
            for (long block = map.Blocks.Length - 1; block >= 0; block--)
            {
                ct.ThrowIfCancellationRequested();
                if (map.Blocks[block] != BlockUntried) continue;
                CopyBlock(source, image, map, block, buffer);
                report(block * BlockSize);
            }

            // Phase 3 - failed blocks are scraped one sector at a time: only the bytes actually
            // read count as rescued, the rest is zero-filled in the image and recorded as bad.
            phase = ImagingPhase.ScrapingBadAreas;
            byte[] sectorBuffer = new byte[sectorSize];
            for (long block = 0; block < map.Blocks.Length; block++)
            {
                if (map.Blocks[block] != BlockFailed) continue;
                long blockStart = block * BlockSize;
                long blockEnd = Math.Min(blockStart + BlockSize, length);
                long good = 0;
                var failed = new List<(long Offset, long Length)>();
                for (long o = blockStart; o < blockEnd; o += sectorSize)
                {
                    ct.ThrowIfCancellationRequested();
                    int span = (int)Math.Min(sectorSize, blockEnd - o);
                    sectorBuffer.AsSpan().Clear();   // a failed read must not leave the old volume's bytes in the image
                    // A reported count is clamped to the span, so a device claiming more or
                    // negative bytes cannot push the offsets out of the block.
                    int got = source.TryReadOnce(o, sectorBuffer.AsSpan(0, span), out int read) ? Math.Clamp(read, 0, span) : 0;
                    if (got < span)
                    {
                        sectorBuffer.AsSpan(got, span - got).Clear();   // the unrescued tail is zeros, not stale bytes
                        // Only the unread tail of a sector is recorded as bad; a sector read in
                        // full adds nothing.
                        failed.Add((o + got, span - got));
                    }
                    image.Position = o;
                    image.Write(sectorBuffer, 0, span);
                    good += got;
                    report(o);
                }
                map.RescuedBytes += good;
                // Bad ranges are added in ascending offset order here, which AddBad relies on to
                // join adjacent ranges.
                foreach (var (off, len) in failed) map.AddBad(off, len);
                // Marked as scraped only after the whole block is done, so a cancellation
                // mid-block leaves it failed and a resume scrapes it again from its start.
                map.Blocks[block] = BlockScraped;
            }
            phase = ImagingPhase.Completed;
        }
        finally
        {
            image.Flush(true);
            map.Save(mapPath);
            progress?.Report(new ImagingProgress(phase, length, length,
                map.RescuedBytes, map.BadBytes));
        }
        return new ImagingResult(imagePath, length, map.RescuedBytes, map.BadBytes, map.BadRanges);
    }

    /// <summary>&lt;imagePath&gt;.map - keeping the findings map beside the image means an interrupted imaging resumes from it.</summary>
    public const string MapSuffix = ".map";

    private const byte BlockUntried = 0;
    private const byte BlockGood = 1;
    private const byte BlockFailed = 2;
    private const byte BlockScraped = 3;

    /// <summary>True when the whole block was read and written to the image.</summary>
    private bool CopyBlock(IBlockDevice source, FileStream image, ImageMap map, long block, byte[] buffer)
    {
        long offset = block * BlockSize;
        // The last block may be shorter than BlockSize, so the read never runs past the drive's
        // end.
        int span = (int)Math.Min(BlockSize, map.Length - offset);
        // A short read counts as a failure of the whole block; its partial bytes are not written
        // and are left for scraping.
        if (!source.TryReadOnce(offset, buffer.AsSpan(0, span), out int read) || read != span)
        {
            map.Blocks[block] = BlockFailed;
            return false;
        }
        image.Position = offset;
        image.Write(buffer, 0, read);
        map.Blocks[block] = BlockGood;
        map.RescuedBytes += read;
        return true;
    }

    /// <summary>
    /// The findings map: a status per block, the rescued byte count and the coalesced ranges
    /// that could not be read, saved as text beside the image.
    /// </summary>
    private sealed class ImageMap(long length, int blockSize, byte[] blocks)
    {
        public long Length { get; } = length;
        public int BlockSize { get; } = blockSize;
        public byte[] Blocks { get; } = blocks;
        public List<(long Offset, long Length)> BadRanges { get; } = [];
        /// <summary>Bytes actually read back (NOT arithmetic from the bad ranges, as that would miss
        /// zero-filled sector gaps inside ranges and leave them uncounted - the imaging has to report
        /// exactly what it recovered).</summary>
        public long RescuedBytes { get; set; }
        /// <summary>
        /// Summed on each call, so the cost grows with the number of ranges.
        /// </summary>
        public long BadBytes => BadRanges.Sum(r => r.Length);

        /// <summary>Coalesce ranges so a mostly-failing drive doesn't mean a map with one entry per failed block.</summary>
        public void AddBad(long offset, long length)
        {
            if (BadRanges.Count > 0)
            {
                var (previousOffset, previousLength) = BadRanges[^1];
                // Only the most recent range is checked, so ranges that touch but arrive out of
                // order stay separate entries.
                if (previousOffset + previousLength == offset)
                {
                    BadRanges[^1] = (previousOffset, previousLength + length);
                    return;
                }
            }
            BadRanges.Add((offset, length));
        }

        public void Save(string path)
        {
            var text = new System.Text.StringBuilder();
            text.AppendLine("# CalviRa disk image map v1");
            text.AppendLine($"length={Length}");
            text.AppendLine($"block={BlockSize}");
            text.AppendLine($"rescued={RescuedBytes}");
            // Run-length encoded as count:status pairs, so a large drive's map stays small
            // rather than writing one entry per block.
            text.Append("blocks=");
            // A map of 5 good blocks then 2 failed ones is written as 5:1,2:2,
            for (long start = 0; start < Blocks.Length;)
            {
                long end = start + 1;
                while (end < Blocks.Length && Blocks[end] == Blocks[start]) end++;
                text.Append(end - start).Append(':').Append(Blocks[start]).Append(',');
                start = end;
            }
            text.AppendLine();
            text.AppendLine("bad=" + string.Join(';', BadRanges.Select(r => $"{r.Offset}+{r.Length}")));
            // Written beside and swapped in, so a crash during a save leaves the previous map intact
            // rather than a half-written map that can no longer be loaded at all.
            string temp = path + ".tmp";
            File.WriteAllText(temp, text.ToString());
            // The move replaces the old map in a single step, so a reader sees either the old map
            // or the new one.
            File.Move(temp, path, overwrite: true);
        }

        public static ImageMap? Load(string path, long length, int blockSize)
        {
            try
            {
                var fields = File.ReadAllLines(path)
                    .Where(l => l.Contains('='))
                    .ToDictionary(l => l[..l.IndexOf('=')], l => l[(l.IndexOf('=') + 1)..]);
                if (!long.TryParse(fields.GetValueOrDefault("length"), out long savedLength)
                    || !int.TryParse(fields.GetValueOrDefault("block"), out int savedBlockSize)
                    || !long.TryParse(fields.GetValueOrDefault("rescued"), out long rescued)
                    // A map is only good for the image it describes, not merely the file name it describes it under.
                    || savedLength != length || savedBlockSize != blockSize) return null;
                // Built only after validation: a mismatched map is refused, not reused.
                var map = new ImageMap(length, blockSize, new byte[(length - 1) / blockSize + 1]);
                map.RescuedBytes = rescued;
                long at = 0;
                foreach (string run in fields.GetValueOrDefault("blocks", "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = run.Split(':');
                    byte status = byte.Parse(parts[1]);
                    long count = long.Parse(parts[0]);
                    // Array.Fill throws when a run overruns the block count, which the catch turns
                    // into no map.
                    Array.Fill(map.Blocks, status, (int)at, (int)count);
                    at += count;
                }
                // Runs that cover fewer blocks than the drive also reject the map, so no block's
                // status is silently left as untried zeros.
                if (at != map.Blocks.Length) return null;
                foreach (string part in fields.GetValueOrDefault("bad", "").Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] range = part.Split('+');
                    map.BadRanges.Add((long.Parse(range[0]), long.Parse(range[1])));
                }
                return map;
            }
            catch
            {
                // An unreadable or damaged map counts as no map.
                return null;
            }
        }
    }
}
