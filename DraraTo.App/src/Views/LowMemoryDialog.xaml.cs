/*
 * Dialog showing memory use and files found, sized to its XamlRoot. Resize runs at construction
 * and on each root change while open, since the Changed handler is attached on Opened and removed
 * on Closed. Update fills the texts and bar and enables the primary button only when files exceed
 * zero.
 */
using System;
using DraraTo.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace DraraTo.App.Views;
public sealed partial class LowMemoryDialog : ContentDialog
{
    public LowMemoryDialog(XamlRoot root)
    {
        InitializeComponent();
        XamlRoot = root;
        Resize();
        Opened += (_, _) => root.Changed += OnRootChanged;
        Closed += (_, _) => root.Changed -= OnRootChanged;
    }
    private void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => Resize();
    private void Resize()
    {
        // A root width of 300 gives 188, raised to 260; a width of 1200 gives 1088, capped at 920.
        Body.Width = Math.Clamp(XamlRoot.Size.Width - 112, 260, 920);
        BodyScroll.MaxHeight = Math.Max(160, XamlRoot.Size.Height - 230);
        // Keep enough space beside the image for the important status text.
        MemoryArt.Visibility = Body.Width >= 650 ? Visibility.Visible : Visibility.Collapsed;
    }
    internal void Update(MemoryReading memory, int files)
    {
        Usage.Text = $"{AppServices.FormatBytes(memory.Used)} / {AppServices.FormatBytes(memory.Total)}";
        // A Total of zero shows 0 instead of dividing by zero.
        UsageBar.Value = memory.Total > 0 ? (double)memory.Used / memory.Total * 100 : 0;
        Available.Text = $"Available RAM: {AppServices.FormatBytes(memory.Available)} · Commit headroom: {AppServices.FormatBytes(memory.CommitAvailable)}";
        Found.Text = $"{files:N0} files found so far. These results remain available.";
        IsPrimaryButtonEnabled = files > 0;
    }
    private void OnDismissClick(object sender, RoutedEventArgs args) => Hide();
}
