/*
 * Groups recovered files by kind; values follow declaration order, so inserting a member renumbers
 * every later one.
 */
namespace DraraTo.Core.Recovery;

public enum FileCategory
{
    Photos,
    Documents,
    Video,
    Audio,
    Email,
    Archives,
    Other,
    Database,
    WebFiles,
    Bookmarks,
    Unsaved,
    Games,
}
