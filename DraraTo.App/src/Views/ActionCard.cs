using Microsoft.UI.Xaml.Media;

namespace DraraTo.App.Views;

/// <summary>
/// One quick-location card on the Home page (Recycle Bin, Desktop, Downloads, a folder, a disk
/// image, a drive backup); <see cref="Key"/> tells the click handler which job to start.
/// </summary>
/// <param name="Glyph">Segoe icon glyph drawn on the tile.</param>
/// <param name="Title">Card title.</param>
/// <param name="Subtitle">Second line, also the tooltip.</param>
/// <param name="Key">The job: "recycle", "desktop", "downloads", "folder", "image" or "backup".</param>
/// <param name="Tile">Colour of the icon tile.</param>
public sealed record ActionCard(string Glyph, string Title, string Subtitle, string Key, Brush Tile);
