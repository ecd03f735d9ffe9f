namespace DraraTo.Core.Repair;

/// <summary>
/// One frame (access unit) found in a broken recording's media data; it becomes one sample of
/// the rebuilt index.
/// </summary>
/// <param name="Offset">Where the frame's first length-prefixed NAL unit starts in the file.</param>
/// <param name="Size">Bytes from <paramref name="Offset"/> to the end of the frame's last NAL unit.</param>
/// <param name="Keyframe">Whether decoding can start here (H.264 IDR, H.265 IRAP picture).</param>
/// <param name="SliceOffset">Where the length prefix of the frame's first slice starts, or -1 when unknown.</param>
/// <param name="Reference">Whether later frames' picture order counts are derived from this one.</param>
internal sealed record VideoFrame(long Offset, int Size, bool Keyframe, long SliceOffset, bool Reference);
