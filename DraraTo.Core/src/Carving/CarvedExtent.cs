namespace DraraTo.Core.Carving;

/// <summary>One run of a carved file's bytes; <see cref="SourceOffset"/> is absolute on the device.</summary>
public sealed record CarvedExtent(long SourceOffset, long Length);
