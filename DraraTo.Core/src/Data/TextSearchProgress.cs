namespace DraraTo.Core.Data;

/// <summary>How far a raw text search has read, and how many places it has found so far.</summary>
public sealed record TextSearchProgress(long ScannedBytes, long TotalBytes, int Hits);
