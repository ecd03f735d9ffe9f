using DraraTo.App.Services;
using Microsoft.UI.Xaml.Media;

namespace DraraTo.App.Views;

/// <summary>One card of the Home page's "Recent scans": a saved scan that can be opened again.</summary>
/// <param name="Glyph">Segoe icon glyph drawn on the tile.</param>
/// <param name="Title">Name of the scanned drive or image.</param>
/// <param name="Line1">When the scan ran and how (quick or deep).</param>
/// <param name="Line2">How many files it found and their size.</param>
/// <param name="Tile">Colour of the icon tile.</param>
/// <param name="Info">The saved session the card opens or deletes.</param>
public sealed record SessionCard(string Glyph, string Title, string Line1, string Line2, Brush Tile, SessionInfo Info);
