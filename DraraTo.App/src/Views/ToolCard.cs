using Microsoft.UI.Xaml.Media;

namespace DraraTo.App.Views;

// A tool shown as a card: a glyph, the name, a one-line description and an accent
// colour from which the card's brushes are derived.
public sealed record ToolCard(string Key, string Glyph, string Title, string Subtitle, Brush Tile)
{
    public IReadOnlyList<string> Chips { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Tile must be a SolidColorBrush; any other brush makes every derived brush throw on access.
    /// </summary>
    private Windows.UI.Color Accent => ((SolidColorBrush)Tile).Color;

    /// <summary>
    /// Scales each channel toward black; f below 1 darkens, e.g. R 200 with f 0.42 gives 84. The
    /// cast truncates.
    /// </summary>
    private static Windows.UI.Color Mix(Windows.UI.Color c, double f, byte a = 255) =>
        Windows.UI.Color.FromArgb(a, (byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));

    /// <summary>
    /// Moves each channel toward white by fraction f, e.g. R 100 with f 0.25 gives 138; f 0 keeps
    /// the colour.
    /// </summary>
    private static Windows.UI.Color Lift(Windows.UI.Color c, double f) =>
        Windows.UI.Color.FromArgb(255,
            (byte)(c.R + (255 - c.R) * f),
            (byte)(c.G + (255 - c.G) * f),
            (byte)(c.B + (255 - c.B) * f));

    /// <summary>
    /// Runs diagonally from top-left to bottom-right.
    /// </summary>
    private static LinearGradientBrush Gradient(Windows.UI.Color a, Windows.UI.Color b) =>
        new()
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops =
            {
                new GradientStop { Color = a, Offset = 0 },
                new GradientStop { Color = b, Offset = 1 },
            },
        };

    // A darkened accent gradient behind the card.
    public Brush CardBackground => Gradient(Mix(Accent, 0.42), Mix(Accent, 0.14));

    // The accent at partial alpha as the card's outline.
    public Brush CardBorder =>
        new SolidColorBrush(Windows.UI.Color.FromArgb(153, Accent.R, Accent.G, Accent.B));

    public Brush IconFill => Gradient(Lift(Accent, 0.25), Accent);

    public Brush IconStroke => new SolidColorBrush(Lift(Accent, 0.55));

    public Brush TileGradient => Gradient(Lift(Accent, 0.2), Mix(Accent, 0.8));
}

// A titled group of tool cards.
public sealed record ToolSection(string Title, IReadOnlyList<ToolCard> Cards);
