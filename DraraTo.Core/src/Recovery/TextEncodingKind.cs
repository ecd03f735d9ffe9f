/*
 * Two text encodings; Utf8 comes first, so it is zero and the default value.
 */
namespace DraraTo.Core.Recovery;

public enum TextEncodingKind
{
    Utf8,
    Utf16,
}
