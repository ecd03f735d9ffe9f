using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DraraTo.Core.Recovery;

namespace DraraTo.Core.Carving
{
    public sealed class SignatureCarver
    {
        public int Granularity { get; init; } = 512;

        // One read per chunk instead of one per candidate offset
        private const int ChunkSize = 8 * 1024 * 1024;

        private const string UnknownCaution =
            "Allocation status of this area was not read, so it is not confirmed free space.";

        private readonly int Overlap;   // headers that straddle a chunk edge are seen whole

        private readonly IReadOnlyList<FileSignature> _signatures;

        public SignatureCarver() : this(FileSignatureDatabase.All) { }

        public SignatureCarver(IReadOnlyList<FileSignature> signatures)
        {
            _signatures = signatures;
            int farthest = signatures.Count == 0
                ? 64 : System.Linq.Enumerable.Max(signatures, s => s.HeaderOffset + s.Header.Length);
            // Overlap is the farthest header end rounded up to 512 plus one more block; a farthest
            // of 600 gives 1024 + 512 = 1536.
            Overlap = (farthest + 511) / 512 * 512 + 512;

            // Signatures grouped by header offset, then bucketed by the first header byte.
            _lookup = signatures
                .GroupBy(s => s.HeaderOffset)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    // Index 0..255 by the first header byte; empty slots stay null, which Match
                    // skips.
                    var buckets = new List<FileSignature>[256];
                    foreach (var s in g)
                        (buckets[s.Header[0]] ??= new List<FileSignature>()).Add(s);
                    return (g.Key, buckets);
                })
                .ToArray();
        }

        // Ordered by HeaderOffset
        private readonly (int Offset, List<FileSignature>[] ByFirstByte)[] _lookup;

        /// <summary>
        /// Scans a byte range for known file signatures and yields every hit.
        /// Offsets are absolute on the device.
        /// </summary>
        public IEnumerable<CarvedFile> Carve(
            Disk.IBlockDevice device, long startOffset, long length,
            FileSystems.IAllocationMap? allocation = null,
            IProgress<ScanProgress>? progress = null,
            CancellationToken ct = default, PauseGate? pause = null)
        {
            // A length of zero or less means scan to the end of the device.
            long end = length > 0 ? startOffset + length : device.Length;
            if (end <= startOffset) yield break;

            var reader = new CarveReader(device);
            var chunk = new byte[ChunkSize];
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int found = 0;

            // Start on a Granularity boundary so every tested offset is aligned; with 512, a start
            // of 1300 begins at 1024.
            long position = startOffset - startOffset % Granularity;
            CarvedFile? pending = null;

            while (position < end)
            {
                ct.ThrowIfCancellationRequested();
                pause?.Wait(ct);

                // Skip the parts of the volume that still hold files.
                if (allocation != null)
                {
                    long free = allocation.NextFreeOffset(position, end);
                    // Only jump when the free gap is at least a chunk away; shorter runs of used
                    // space are skipped cluster by cluster inside the chunk.
                    if (free - position >= ChunkSize)
                    {
                        // A pending file that started before this point ends where the space in
                        // use begins.
                        if (pending != null && position >= pending.StartOffset)
                        {
                            yield return Finalize(pending, position);
                            pending = null;
                        }
                        // Round the free offset down so the scan stays aligned.
                        position = free - free % Granularity;
                        if (position >= end) break;

                        if (sw.ElapsedMilliseconds > 250)
                        {
                            sw.Restart();
                            progress?.Report(new ScanProgress(ScanPhase.DeepScan, position - startOffset,
                                end - startOffset, $"Deep scan {Disk.VolumeEnumerator.FormatSize(position - startOffset)} " +
                                $"of {Disk.VolumeEnumerator.FormatSize(end - startOffset)} (skipping space in use)", found));
                        }
                        continue;
                    }
                }

                int want = (int)System.Math.Min(ChunkSize, end - position);
                int got = device.Read(position, chunk.AsSpan(0, want));
                if (got <= 0) break;
                reader.SetChunk(chunk, position, got);

                // A short read or reaching the end means no later chunk will see the overlap, so
                // it is scanned here.
                bool lastChunk = got < want || position + got >= end;
                // The last Overlap bytes are left for the next chunk, which starts at position +
                // usable and rereads them, so a header that straddles the edge is matched whole
                // there. Overlap is only a multiple of 512, so usable is rounded down to Granularity
                // to keep the next chunk's start, and every offset it tests, aligned.
                int usable = lastChunk ? got : (got - Overlap) / Granularity * Granularity;

                int i = 0;
                bool jumped = false;
                while (i < usable)
                {
                    long off = position + i;

                    // Clusters in use hold live files; jump to the end of the cluster.
                    if (allocation != null && allocation.IsAllocatedAtOffset(off))
                    {
                        long clusterEnd = ClusterEnd(allocation, off);
                        if (pending != null && off >= pending.StartOffset) { yield return Finalize(pending, off); pending = null; }
                        // Subtract one Granularity because the loop adds it back; clamped to
                        // usable so the jump never leaves the chunk.
                        i = (int)System.Math.Min(clusterEnd - position, usable) - Granularity;
                        // Keeps i from going below -Granularity, so after the step it is at least
                        // zero.
                        if (i < -Granularity) i = -Granularity;
                        // The step below always advances one Granularity, so this
                        // lands the next test at the first granule of the next cluster.
                    }
                    else
                    {
                        var hit = Match(chunk, i, got, reader, off);
                        if (hit != null)
                        {
                            // Flag hits in areas whose allocation status is unknown.
                            if (allocation != null)
                            {
                                // Cluster index relative to the allocation map's base; offsets
                                // before the base give a negative index and are not flagged.
                                long cluster = (off - allocation.ClusterBaseOffset) / allocation.ClusterSize;
                                if (cluster >= 0 && allocation.AllocationOf(cluster)
                                        == FileSystems.ClusterAllocation.Unknown)
                                    hit = hit with { Notes = string.IsNullOrEmpty(hit.Notes)
                                        ? UnknownCaution : hit.Notes + " " + UnknownCaution };
                            }

                            if (pending != null)
                            {
                                // A new header ends the previous unmeasured file.
                                yield return Finalize(pending, hit.StartOffset);
                                pending = null;
                            }

                            // Measured files are complete; go on scanning after their
                            // first stretch.
                            if (hit.Exact || hit.FinalLength)
                            {
                                found++;
                                yield return hit;
                                // Only the first extent is skipped; later fragments lie elsewhere
                                // on the device and the area between is still scanned.
                                long stop = AlignUp(hit.StartOffset + (hit.Extents?[0].Length ?? hit.Length), Granularity);
                                // If the file runs past this chunk's usable part, continue the
                                // outer loop from its end instead of indexing beyond the buffer.
                                if (stop >= position + usable)
                                {
                                    position = stop;
                                    jumped = true;
                                    break;
                                }
                                i = (int)(stop - position) - Granularity;
                            }
                            else
                            {
                                // Size unknown: ends at the next known header, or at a cap.
                                pending = hit;
                                found++;
                            }
                        }
                    }

                    i += Granularity;
                }

                // After a jump position already points past the measured file.
                if (!jumped)
                    position += usable;

                // Close out anything with a known max size that never hit a boundary
                if (pending != null && position - pending.StartOffset >= pending.Signature.MaxSizeBytes)
                {
                    yield return Finalize(pending, pending.StartOffset + pending.Signature.MaxSizeBytes);
                    pending = null;
                }

                if (sw.ElapsedMilliseconds > 250)
                {
                    sw.Restart();
                    progress?.Report(new ScanProgress(ScanPhase.DeepScan, position - startOffset, end - startOffset,
                        $"Deep scan {Disk.VolumeEnumerator.FormatSize(position - startOffset)} of " +
                        Disk.VolumeEnumerator.FormatSize(end - startOffset), found));
                }
            }

            // Whatever is still open ends at the scan end.
            if (pending != null)
                yield return Finalize(pending, end);

            progress?.Report(new ScanProgress(ScanPhase.DeepScan, end - startOffset, end - startOffset,
                "Deep scan complete", found));
        }

        private CarvedFile? Match(byte[] chunk, int index, int chunkLength, CarveReader reader, long absoluteStart)
        {
            foreach (var (headerOffset, buckets) in _lookup)
            {
                int p = index + headerOffset;
                // The header offset can reach past the bytes read near the end of the device.
                if (p >= chunkLength) continue;
                var candidates = buckets[chunk[p]];
                if (candidates == null) continue;

                foreach (var sig in candidates)
                {
                    if (p + sig.Header.Length > chunkLength) continue;
                    if (!chunk.AsSpan(p, sig.Header.Length).SequenceEqual(sig.Header)) continue;

                    MeasureResult? measured = null;
                    try { measured = sig.Measure(reader, absoluteStart); }
                    catch (System.Exception ex) when (ex is System.IO.IOException or ArgumentException)
                    {
                        // A header match that isn't a real instance can make measuring
                        // read past what the reader holds; treat it as no match.
                    }

                    if (measured is { Length: > 0 })
                    {
                        if (measured.Extents is { Count: > 0 })
                            return new CarvedFile(sig, absoluteStart, measured.Length,
                                                  measured.Exact,
                                                  measured.Extension ?? sig.Extension, measured.Notes)
                            { Extents = measured.Extents };

                        // Fragmented results keep their measured length; single runs are clipped
                        // to the signature cap and to the device end.
                        long length = System.Math.Min(measured.Length, sig.MaxSizeBytes);
                        if (reader.Length > 0) length = System.Math.Min(length, reader.Length - absoluteStart);
                        return new CarvedFile(sig, absoluteStart, length,
                                              measured.Exact && length == measured.Length,
                                              measured.Extension ?? sig.Extension, measured.Notes)
                        { FinalLength = measured.FinalLength && length == measured.Length };
                    }
                }
            }
            return null;
        }

        private static CarvedFile Finalize(CarvedFile pending, long boundary)
        {
            // Never longer than the measured or capped length, and never negative if the boundary
            // lies before the start.
            long len = System.Math.Max(0, System.Math.Min(pending.Length, boundary - pending.StartOffset));
            // A length set by a boundary is never exact.
            return pending with { Length = len, Exact = false };
        }

        /// <returns>The offset where the cluster holding `offset` ends.</returns>
        private static long ClusterEnd(FileSystems.IAllocationMap map, long offset)
        {
            long cluster = (offset - map.ClusterBaseOffset) / map.ClusterSize;
            return map.ClusterBaseOffset + (cluster + 1) * map.ClusterSize;
        }

        private static long AlignUp(long value, int alignment)
            => (value + alignment - 1) / alignment * alignment;
    }
}
