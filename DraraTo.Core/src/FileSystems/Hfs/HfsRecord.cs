using System;
using System.Collections.Generic;
namespace DraraTo.Core.FileSystems.Hfs;
/// <summary>
/// A catalog record for an HFS or HFS+ file or folder.
/// </summary>
public sealed record HfsRecord(
    bool IsFolder,
    uint Id,
    uint ParentId,
    string Name,
    long Size,
    uint TotalBlocks,
    IReadOnlyList<(uint StartBlock, uint BlockCount)> Extents,
    DateTime? Modified,
    long ResourceSize = 0,
    uint ResourceBlocks = 0,
    IReadOnlyList<(uint StartBlock, uint BlockCount)>? ResourceExtents = null);
