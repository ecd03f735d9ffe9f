namespace DraraTo.App.Views
{
    /// <summary>
    /// Picks the folder template for tree nodes and the file template for
    /// everything else.
    /// </summary>
    public sealed class ContentTemplateSelector : global::Microsoft.UI.Xaml.Controls.DataTemplateSelector
    {
        public global::Microsoft.UI.Xaml.DataTemplate FolderTemplate { get; set; } = null!;
        public global::Microsoft.UI.Xaml.DataTemplate FileTemplate { get; set; } = null!;

        protected override global::Microsoft.UI.Xaml.DataTemplate SelectTemplateCore(object item)
        {
            if (item is ResultTreeNode) return FolderTemplate;
            return FileTemplate;
        }
        protected override global::Microsoft.UI.Xaml.DataTemplate SelectTemplateCore(object item, global::Microsoft.UI.Xaml.DependencyObject container)
            => SelectTemplateCore(item);
    }
}
