/*
 * Code-behind for the home page, which lists scan targets by category and drives their layout. The
 * constructor wires the name-contains autocomplete, strings and the default scan mode, and starts
 * loading the drive catalog if it has not loaded yet. Redraws triggered by language, catalog and
 * session events reach RenderGroups only while the page is loaded. SetCategory swaps titles,
 * artwork and panels for the chosen category, drops any folder scope outside hard drives, then
 * redraws. LoadAsync refreshes the catalog behind a loading bar, reports failures, redraws and may
 * start the onboarding tour.
 */
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace DraraTo.App.Views;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Hard drives is shown until navigation or SetCategory picks another category.
    /// </summary>
    private HomeCategory _category = HomeCategory.HardDrives;
    private ScanTarget? _selected;
    private ScanTarget? _lastSelected;
    private readonly List<GridView> _groupGrids = [];
    private string _partitionStatus = "";
    /// The folder below the drive root the scan is narrowed to (see FolderScope); null scans the whole drive.
    private string? _folderFilter;

    /// The name the selection line shows for _folderFilter, such as "Desktop".
    private string? _folderFilterLabel;

    /// The Key of the highlighted quick-location card; null when none is.
    private string? _activeLocationKey;

    /// <summary>
    /// Shared services are read once from App.Services when the page is constructed.
    /// </summary>
    private readonly TargetCatalog _catalog = App.Services.Catalog;
    private readonly Localizer _s = App.Services.Strings;
    private readonly AppSettings _settings = App.Services.Settings;

    /// <summary>True once the WinUI component graph is initialized. Event handlers and background signal callbacks can arrive during InitializeComponent before x:Name elements exist.</summary>
    private bool _componentsReady;

    private static DataTemplate? SessionTemplate;

    private bool _actionsStyled;
    private StackPanel? _cameraFormats;
    private CancellationTokenSource? _partitionSearch;

    /// <summary>
    /// Builds a fully opaque brush from RGB, with alpha fixed at 255.
    /// </summary>
    private static Brush Tile(byte r, byte g, byte b) =>
        new SolidColorBrush(ColorHelper.FromArgb(255, r, g, b));

    public HomePage()
    {
        InitializeComponent();
        // This is set only after InitializeComponent returns, so code checking it knows the x:Name
        // elements exist.
        _componentsReady = true;
        NameContainsAutoComplete.AttachInline(KeywordBox, KeywordSuggestions, OnNameContainsChanged, DescribeSuggestion);
        SizeChanged += OnPageSizeChangedCompact;
        ApplyStrings();
        // Index 1 is picked when deep scan is the saved default, otherwise index 0.
        ScanModeCombo.SelectedIndex = _settings.DeepScanDefault ? 1 : 0;
        // Language, catalog and session events can fire off the UI thread, so each redraw is
        // marshalled through the dispatcher queue. The services outlive the page, so it holds
        // them only while loaded; a page the frame has left is then free to be collected.
        Action applyLanguage = () => DispatcherQueue.TryEnqueue(ApplyLanguage);
        Action render = () => DispatcherQueue.TryEnqueue(RenderGroups);
        Loaded += (_, _) => { _s.LanguageChanged += applyLanguage; _catalog.Changed += render; App.Services.Sessions.Changed += render; };
        Unloaded += (_, _) => { _s.LanguageChanged -= applyLanguage; _catalog.Changed -= render; App.Services.Sessions.Changed -= render; };
        // The task is discarded, but LoadAsync catches refresh failures itself and then redraws in
        // its finally block.
        if (!_catalog.HasLoaded) _ = LoadAsync();
        UpdateOptionsSummary();
        HelpElevateButton.Visibility = AppServices.IsElevated ? Visibility.Collapsed : Visibility.Visible;
        ShowWarning("", "", false);
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // SetCategory ends with RenderGroups, so both branches redraw the groups.
        if (e.Parameter is HomeCategory category)
        {
            SetCategory(category);
        }
        else
        {
            // No category given - just redraw the locations.
            RenderGroups();
        }

        // The tour starts here only once the catalog has loaded; otherwise the finally block in
        // LoadAsync starts it.
        if (!_settings.OnboardingShown && _catalog.HasLoaded) StartTour();
    }

    public void SetCategory(HomeCategory category)
    {
        _category = category;
        (PageTitle.Text, PageSubtitle.Text) = category switch
        {
            HomeCategory.Removable => (_s["home.title.removable"], _s["home.sub.removable"]),
            HomeCategory.Images => (_s["home.title.images"], _s["home.sub.images"]),
            HomeCategory.LostPartitions => (_s["home.title.lost"], _s["home.sub.lost"]),
            _ => (_s["home.title.hard"], _s["home.sub.hard"]),
        };
        PageSubtitle.Visibility = Visibility.Visible;

        bool images = category == HomeCategory.Images;
        bool removable = category == HomeCategory.Removable;
        // An ActualWidth of 0 means no layout pass has run yet, and that counts as wide so the art
        // shows at first. At a width of 800 it is hidden.
        bool wide = ActualWidth == 0 || ActualWidth >= 1000;

        HeroArt.Visibility = removable && wide ? Visibility.Visible : Visibility.Collapsed;
        PartsArt.Visibility = category == HomeCategory.LostPartitions && wide ? Visibility.Visible : Visibility.Collapsed;
        DrivesArt.Source ??= ArtImages.Load("drives_hero");
        UpdateDrivesArt();

        // The same rule applies to height: 0 or at least 820 shows the empty-state art, so a
        // height of 700 hides it.
        EmptyArt.Visibility = removable && (ActualHeight == 0 || ActualHeight >= 820) ? Visibility.Visible : Visibility.Collapsed;
        EmptyIcon.Visibility = removable ? Visibility.Collapsed : Visibility.Visible;
        EmptyTextStack.HorizontalAlignment = removable ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        EmptyTitle.TextAlignment = EmptyText.TextAlignment = removable ? TextAlignment.Left : TextAlignment.Center;
        EmptyText.Foreground = removable
            ? new SolidColorBrush(ColorHelper.FromArgb(255, 79, 141, 240))
            : (Brush)Application.Current.Resources["ModernistMutedBrush"];
        // In the removable layout the text sits left-aligned in column 1 beside the art; otherwise
        // it spans both columns, centered.
        Grid.SetColumn(EmptyTextStack, removable ? 1 : 0);
        Grid.SetColumnSpan(EmptyTextStack, removable ? 1 : 2);

        ImageDropZone.Visibility = images ? Visibility.Visible : Visibility.Collapsed;

        bool hardDrives = category == HomeCategory.HardDrives;
        LocationsHeader.Visibility = hardDrives ? Visibility.Visible : Visibility.Collapsed;
        ActionsGrid.Visibility = hardDrives ? Visibility.Visible : Visibility.Collapsed;
        // Outside hard drives the folder scope and highlighted location card are cleared, so a
        // later scan is not narrowed to a stale folder. The check skips the work when they are
        // already null.
        if (!hardDrives && (_folderFilter != null || _activeLocationKey != null))
        {
            _folderFilter = null;
            _folderFilterLabel = null;
            _activeLocationKey = null;
        }

        ImagesArt.Visibility = images ? Visibility.Visible : Visibility.Collapsed;
        // The Children.Count guard builds the extension chips only once, so repeated SetCategory
        // calls do not add duplicates.
        if (images && DropExtensions.Children.Count == 0)
        {
            OpenImageIcon.Source = ShellIcons.Stock(3, ShellIcons.Size.Large);
            DropZoneIcon.Source = ShellIcons.Stock(3, ShellIcons.Size.Large);
            foreach (var ext in new[] { ".img", ".dd", ".raw", ".iso", ".001" })
            {
                DropExtensions.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(10, 4, 10, 4),
                    Background = (Brush)Application.Current.Resources["ModernistSurfaceHoverBrush"],
                    BorderBrush = (Brush)Application.Current.Resources["ModernistBorderBrush"],
                    BorderThickness = new Thickness(1),
                    Child = new TextBlock
                    {
                        Text = ext,
                        FontSize = 13,
                        Foreground = (Brush)Application.Current.Resources["ModernistMutedBrush"],
                    },
                });
            }
        }

        RenderGroups();
    }

    private async Task LoadAsync()
    {
        // The refresh button stays disabled while RefreshAsync runs, so the button cannot start a
        // second refresh.
        LoadingBar.Visibility = Visibility.Visible;
        RefreshButton.IsEnabled = false;
        try
        {
            await _catalog.RefreshAsync();
        }
        catch (Exception ex)
        {
            // A failure is logged with its exception and shown in the info bar with the exception
            // message.
            App.Services.Log.Error("Drive enumeration failed", ex);
            ShowInfo(InfoBarSeverity.Error, "Could not list drives", ex.Message);
        }
        finally
        {
            // This runs on success and failure alike, so the groups always redraw from whatever
            // the catalog now holds.
            LoadingBar.Visibility = Visibility.Collapsed;
            RefreshButton.IsEnabled = true;
            RenderGroups();
            if (!_settings.OnboardingShown) StartTour();
        }

        // This is reached even after a failed refresh, because the catch block handles the
        // exception.
        await ExplainConnectedPhonesAsync();
    }
}
