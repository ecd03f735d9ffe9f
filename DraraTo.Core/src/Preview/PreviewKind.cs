namespace DraraTo.Core.Preview;

/// <summary>What a file preview shows in the GUI.</summary>
public enum PreviewKind
{
    /// <summary>
    /// Image is 0, so a default value means Image, not Empty.
    /// </summary>
    Image,
    Text,
    Hex,
    Empty,
}
