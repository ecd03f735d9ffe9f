using Microsoft.UI.Xaml.Controls;

namespace DraraTo.App.Views;

/// <summary>Illustrated art for the disk-image screens.</summary>
public sealed partial class DiskImageArt : UserControl
{
	public DiskImageArt()
	{
		InitializeComponent();
		// Loaded once per instance at construction; the image never changes afterwards.
		Art.Source = Services.ArtImages.Load("disk_image_hero");
	}
}
