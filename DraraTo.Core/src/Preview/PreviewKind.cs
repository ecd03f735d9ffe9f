namespace DraraTo.Core.Preview;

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
