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
            Art.Source = global::DraraTo.App.Services.ArtImages.Load("about_hero");
        }
    }
}
namespace DraraTo.App.Views
{
    /// <summary>
    /// AboutPage.
    /// </summary>
    public sealed partial class AboutPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        public AboutPage()
        {
            InitializeComponent();
            ApplyChrome();
            // The localizer outlives the page, so the page holds its event only while loaded.
            global::System.Action applyChrome = () => DispatcherQueue.TryEnqueue(ApplyChrome);
            Loaded += (_, _) => App.Services.Strings.LanguageChanged += applyChrome;
            Unloaded += (_, _) => App.Services.Strings.LanguageChanged -= applyChrome;

            var logoPath = global::System.IO.Path.Combine(global::System.AppContext.BaseDirectory, "Assets", "logo.png");
            if (global::System.IO.File.Exists(logoPath))
            {
                LogoImage.Source = new global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new global::System.Uri(logoPath));
            }

            IconShield.Source = global::DraraTo.App.Services.SvgIcons.Load("shield-check", 38);
            IconLightning.Source = global::DraraTo.App.Services.SvgIcons.Load("lightning", 38);
            IconDrive.Source = global::DraraTo.App.Services.SvgIcons.Load("drive", 38);
            IconGear.Source = global::DraraTo.App.Services.SvgIcons.Load("gear", 38);
            IconGlobe.Source = global::DraraTo.App.Services.SvgIcons.Load("globe", 28);
            IconHelp.Source = global::DraraTo.App.Services.SvgIcons.Load("help", 28);
        }

        private void ApplyChrome()
        {
            global::DraraTo.App.Services.Localizer strings = App.Services.Strings;
            AboutTitle.Text = strings["about.heading"];
            VersionText.Text = "Version " + global::DraraTo.App.Services.AppServices.Version + "  ·  "
                + (global::DraraTo.App.Services.AppServices.IsElevated ? strings["about.admin"] : strings["about.notadmin"]);
            LogPathText.Text = strings["about.log"] + " " + App.Services.Log.CurrentFile;
            CopyrightText.Text = string.Format(strings["about.copyright"], global::System.DateTime.Now.Year);
        }

        private async void OnEulaClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var eulaPath = global::System.IO.Path.Combine(global::System.AppContext.BaseDirectory, "EULA.txt");
            if (global::System.IO.File.Exists(eulaPath))
            {
                global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(eulaPath) { UseShellExecute = true });
                return;
            }
            await global::Windows.System.Launcher.LaunchUriAsync(new global::System.Uri("https://calvira.example/eula"));
        }

        private void OnPageSizeChanged(object sender, global::Microsoft.UI.Xaml.SizeChangedEventArgs e)
        {
            var narrow = e.NewSize.Width < 1000;
            var compact = e.NewSize.Width < 720;
            ContentStack.Padding = new global::Microsoft.UI.Xaml.Thickness(compact ? 20 : 32, compact ? 44 : 24, compact ? 20 : 32, 24);

            Columns.ColumnDefinitions[1].Width = narrow
                ? new global::Microsoft.UI.Xaml.GridLength(0)
                : new global::Microsoft.UI.Xaml.GridLength(2, global::Microsoft.UI.Xaml.GridUnitType.Star);

            var side = (global::Microsoft.UI.Xaml.FrameworkElement)Columns.Children[1];
            global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(side, narrow ? 0 : 1);
            global::Microsoft.UI.Xaml.Controls.Grid.SetRow(side, narrow ? 1 : 0);
            if (Columns.RowDefinitions.Count == 0)
            {
                Columns.RowDefinitions.Add(new global::Microsoft.UI.Xaml.Controls.RowDefinition { Height = global::Microsoft.UI.Xaml.GridLength.Auto });
                Columns.RowDefinitions.Add(new global::Microsoft.UI.Xaml.Controls.RowDefinition { Height = global::Microsoft.UI.Xaml.GridLength.Auto });
            }
            Columns.RowSpacing = 18;
        }
    }
}
namespace DraraTo.App.Views
{
    public sealed class BulkObservableCollection<T> : global::System.Collections.ObjectModel.ObservableCollection<T>
    {
        /// <summary>
        /// Incrementally syncs the collection to match <paramref name="items"/>:
        /// if <paramref name="items"/> is a pure append-only extension (the common
        /// streaming case where we only ever add new nodes to a growing tree), we
        /// simply Add() the tail — existing containers stay realized so scroll
        /// position and hover state are preserved.  Any structural change (insert
        /// in middle, sort reorder, removal) falls back to a full replace.
        /// </summary>
        public void SyncTo(global::System.Collections.Generic.IEnumerable<T> items)
        {
            var list = items as global::System.Collections.Generic.IList<T> ?? global::System.Linq.Enumerable.ToList(items);
            var isAppendOnly = list.Count >= Count;
            for (int i = 0; isAppendOnly && i < Count; i++)
            {
                if (!object.Equals(Items[i], list[i]))
                {
                    isAppendOnly = false;
                }
            }
            if (!isAppendOnly)
            {
                // The shape changed; do the single-notify replace.
                ReplaceAll(list);
                return;
            }
            // Pure suffix add: existing items untouched -> minimal UI churn.
            for (int i = Count; i < list.Count; i++)
            {
                base.Add(list[i]);
            }
        }

        /// <summary>
        /// Replaces all items and raises a single Reset notification. Use this
        /// instead of Clear()+Add() loops so the UI only re-renders once instead
        /// of once per item.
        /// </summary>
        public void ReplaceAll(global::System.Collections.Generic.IEnumerable<T> items)
        {
            CheckReentrancy();
            Items.Clear();
            foreach (var item in items)
            {
                Items.Add(item);
            }
            OnPropertyChanged(new global::System.ComponentModel.PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new global::System.ComponentModel.PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new global::System.Collections.Specialized.NotifyCollectionChangedEventArgs(
                global::System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
        }
    }
}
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
