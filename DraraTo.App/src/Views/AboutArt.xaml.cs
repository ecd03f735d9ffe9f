namespace DraraTo.App.Views
{
    /// <summary>
    /// AboutArt.
    /// </summary>
    public sealed partial class AboutArt : global::Microsoft.UI.Xaml.Controls.UserControl
    {
        public AboutArt()
        {
            InitializeComponent();
            // The Art element exists only after InitializeComponent, so the image is set after it.
            Art.Source = global::DraraTo.App.Services.ArtImages.Load("about_hero");
        }
    }
}
