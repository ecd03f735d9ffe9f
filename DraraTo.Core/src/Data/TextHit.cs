using DraraTo.Core.Recovery;

namespace DraraTo.Core.Data;

/// <summary>
/// One place on the device where the searched phrase was found: where its bytes start, how many
/// bytes the match covers, which encoding matched, and a one-line look at the text around it.
/// </summary>
public sealed record TextHit(long Offset, int Length, TextEncodingKind Encoding, string Preview);
