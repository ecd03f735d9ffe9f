using DraraTo.App.Services;
using Microsoft.UI.Xaml.Controls;

namespace DraraTo.App.Views;

/// <summary>
/// Hero illustration for the USB / SD card selection page.
/// </summary>
public sealed partial class UsbSdArt : UserControl
{
    public UsbSdArt()
    {
        InitializeComponent();
        // A missing asset file leaves the image empty; the constructor still succeeds.
        this.Art.Source = ArtImages.Load("usb_sd_hero");
    }

    /// <summary>Switches between the hero image and the compact one.</summary>
    public bool Compact
    {
        // Setter only; each set reloads through the shared cache, so toggling does not reread the
        // file.
        set => this.Art.Source = ArtImages.Load(value ? "usb_sd_empty" : "usb_sd_hero");
    }
}
