using DraraTo.App.Services;
using Microsoft.UI.Xaml.Controls;

namespace DraraTo.App.Views;

/// <summary>Hero illustration for the Repair files page.</summary>
public sealed partial class RepairArt : UserControl
{
    /// <summary>Loads the art once; a missing asset leaves the image empty.</summary>
    public RepairArt()
    {
        InitializeComponent();
        Art.Source = ArtImages.Load("repair_hero");
    }
}
