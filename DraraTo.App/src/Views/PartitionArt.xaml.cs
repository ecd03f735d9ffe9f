/*
 * User control that shows the image ArtImages loads under the name partition_hero when
 * constructed.
 */
using DraraTo.App.Services;
using Microsoft.UI.Xaml.Controls;
namespace DraraTo.App.Views;
public sealed partial class PartitionArt : UserControl
{
    public PartitionArt()
    {
        InitializeComponent();
        Art.Source = ArtImages.Load("partition_hero");
    }

    public bool Plain { set { } }
}
