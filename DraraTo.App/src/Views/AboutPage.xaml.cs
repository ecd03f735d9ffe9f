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
            // Runs once here so the texts are filled before the first load; later language changes
            // re-run it through the handler below.
            ApplyChrome();
            // The localizer outlives the page, so the page holds its event only while loaded.
            global::System.Action applyChrome = () => DispatcherQueue.TryEnqueue(ApplyChrome);
            // ApplyChrome is queued on the page's dispatcher, so it runs on the UI thread
            // whichever thread raises LanguageChanged.
            Loaded += (_, _) => App.Services.Strings.LanguageChanged += applyChrome;
            // Removal only works with the same delegate instance that was added, which is why the
            // handler is kept in one captured local.
            Unloaded += (_, _) => App.Services.Strings.LanguageChanged -= applyChrome;

            var logoPath = global::System.IO.Path.Combine(global::System.AppContext.BaseDirectory, "Assets", "logo.png");
            // When the file is missing, the logo keeps whatever the XAML gives it.
            if (global::System.IO.File.Exists(logoPath))
            {
                LogoImage.Source = new global::Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new global::System.Uri(logoPath));
            }

            // The four feature icons are drawn at 38; the two link icons below are drawn at 28.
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
            // CurrentFile is read on every apply, so a language change also refreshes the shown
            // log path.
            LogPathText.Text = strings["about.log"] + " " + App.Services.Log.CurrentFile;
            // The localized format takes the year as {0}; a format item above {0} in that string
            // makes string.Format throw a FormatException.
            CopyrightText.Text = string.Format(strings["about.copyright"], global::System.DateTime.Now.Year);
        }

        private async void OnEulaClick(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            var eulaPath = global::System.IO.Path.Combine(global::System.AppContext.BaseDirectory, "EULA.txt");
            if (global::System.IO.File.Exists(eulaPath))
            {
                // UseShellExecute opens the text file in its associated app; without it .NET can
                // only start executables, and the call throws.
                global::System.Diagnostics.Process.Start(new global::System.Diagnostics.ProcessStartInfo(eulaPath) { UseShellExecute = true });
                return;
            }
            // Without a local EULA file the text is opened in the browser instead.
            await global::Windows.System.Launcher.LaunchUriAsync(new global::System.Uri("https://calvira.example/eula"));
        }

        private void OnPageSizeChanged(object sender, global::Microsoft.UI.Xaml.SizeChangedEventArgs e)
        {
            // There are two breakpoints. For example, width 800 is narrow but not compact: the
            // side panel folds under the main one and the padding stays wide.
            var narrow = e.NewSize.Width < 1000;
            var compact = e.NewSize.Width < 720;
            ContentStack.Padding = new global::Microsoft.UI.Xaml.Thickness(compact ? 20 : 32, compact ? 44 : 24, compact ? 20 : 32, 24);

            // A zero width hides column 1 while narrow; the side element moves to column 0, row 1
            // instead.
            Columns.ColumnDefinitions[1].Width = narrow
                ? new global::Microsoft.UI.Xaml.GridLength(0)
                : new global::Microsoft.UI.Xaml.GridLength(2, global::Microsoft.UI.Xaml.GridUnitType.Star);

            // This relies on the second child of Columns being the side panel.
            var side = (global::Microsoft.UI.Xaml.FrameworkElement)Columns.Children[1];
            global::Microsoft.UI.Xaml.Controls.Grid.SetColumn(side, narrow ? 0 : 1);
            global::Microsoft.UI.Xaml.Controls.Grid.SetRow(side, narrow ? 1 : 0);
            // The two Auto rows are added only on the first size change, so repeated resizes never
            // add more.
            if (Columns.RowDefinitions.Count == 0)
            {
                Columns.RowDefinitions.Add(new global::Microsoft.UI.Xaml.Controls.RowDefinition { Height = global::Microsoft.UI.Xaml.GridLength.Auto });
                Columns.RowDefinitions.Add(new global::Microsoft.UI.Xaml.Controls.RowDefinition { Height = global::Microsoft.UI.Xaml.GridLength.Auto });
            }
            Columns.RowSpacing = 18;
        }
    }
}
