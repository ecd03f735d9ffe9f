/*
 * Hosts the application's main window. It sizes and decorates the native window, builds a custom
 * title bar, and routes the navigation pane to the Home, scan, tools, license and about pages
 * shown in one content frame. Pages and the tray call its public methods (StartScan, GoHome,
 * OpenSessionAsync, ShowError) rather than navigating themselves, so the selected pane entry and
 * the frame's page stay in step. A counter shared by StartScan, OnContentNavigated and
 * OnNavSelectionChanged stops selection changes raised during a scan launch from navigating again.
 * Closing while the license is not paid is cancelled and confirmed through a dialog, and theme,
 * language and license changes are reapplied to the live window.
 */
using System;
using System.IO;
using System.Linq;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT.Interop;
using DraraTo.Core.Licensing;
using DraraTo.Core.Recovery;
using DraraTo.App.Services;
using DraraTo.App.Views;

namespace DraraTo.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Used only by IsForeground, which compares the system's foreground window with this window's
    /// handle.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// The WinUI AppWindow for this window, set by ConfigureWindow. The Closing subscription, the
    /// title bar setup, the inset math and the caption button painting all check it for null and
    /// skip their work without it.
    /// </summary>
    private AppWindow? _appWindow;

    /// <summary>
    /// Order matters here. ConfigureWindow must run first because it sets _appWindow, which the
    /// Closing subscription and ConfigureTitleBar rely on. ConfigureTitleBar runs before
    /// ApplyTheme, so the theme-specific caption colours that ApplyTheme paints replace the dark
    /// defaults set by ConfigureTitleBar.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        TitleBarVersion.Text = AppServices.Version;
        Title = "CalviRa Data Recovery " + AppServices.Version;
        ConfigureWindow();
        if (_appWindow != null)
        {
            _appWindow.Closing += OnAppWindowClosing;
        }

        // Taskbar progress and the tray icon are both bound to this window's native handle. The
        // tray uses the same AppIcon.ico that ConfigureWindow applies to the window.
        Taskbar = new TaskbarProgress(Handle, App.Services.Log);
        Tray = new TrayIcon(Handle, "CalviRa Data Recovery",
            Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico"), App.Services.Log);
        Tray.OpenRequested += BringToFront;
        // Scan from the tray first restores the window, then returns to the hard-drive list
        // through the normal pane selection path.
        Tray.ScanRequested += () =>
        {
            BringToFront();
            GoHome();
        };
        // Exit from the tray sets _closeConfirmed before calling Close, so OnAppWindowClosing lets
        // the window close without showing the exit dialog.
        Tray.ExitRequested += () =>
        {
            _closeConfirmed = true;
            Close();
        };
        // The notifier gets a lambda rather than the tray object, so it reads the Tray property at
        // the moment it needs it.
        Notifications = new Notifier(() => Tray);
        // Disposing the tray on Closed ties the icon's lifetime to the window's.
        Closed += (_, _) => Tray.Dispose();

        ConfigureTitleBar();
        ApplyTheme(App.Services.Settings.Theme);
        // The handler queues the refresh on the dispatcher, so the XAML badge is updated on the UI
        // thread whichever thread raises Changed. The direct call below fills the badge at
        // startup.
        App.Services.License.Changed += () => DispatcherQueue.TryEnqueue(RefreshLicenseBadge);
        RefreshLicenseBadge();
        ApplyStrings();
        BuildLanguageMenu();
        // Language follows the same pattern: strings are applied once now, and again on the UI
        // thread for every LanguageChanged.
        App.Services.Strings.LanguageChanged += () => DispatcherQueue.TryEnqueue(ApplyStrings);

        // Subscribed before the first navigation, so pane visibility is worked out for the initial
        // Home page as well.
        ContentFrame.Navigated += OnContentNavigated;
        ContentFrame.Navigate(typeof(HomePage), HomeCategory.HardDrives, new SuppressNavigationTransitionInfo());
    }

    /// <summary>
    /// Read fresh on each access. Taskbar, Tray, IsForeground, ConfigureWindow and the DPI lookups
    /// all go through it.
    /// </summary>
    public nint Handle => WindowNative.GetWindowHandle(this);
    public TaskbarProgress Taskbar { get; }
    public TrayIcon Tray { get; }
    public Notifier Notifications { get; }

    /// <summary>
    /// True only when this window's native handle is the one the system reports as foreground.
    /// </summary>
    public bool IsForeground => GetForegroundWindow() == Handle;

    // Tells packaged (Store) installs from unpackaged ones.
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, System.Text.StringBuilder? packageFullName);

    /// <summary>
    /// Callable from any thread: the restore is queued onto this window's dispatcher and carried
    /// out by the tray's ShowMainWindow.
    /// </summary>
    public void BringToFront() => DispatcherQueue.TryEnqueue(() => Tray.ShowMainWindow());

    // Closing the window on the free tier asks "Are you sure?" first. Exit paths that
    // already confirmed (tray Exit) set the flag and close directly.
    private bool _closeConfirmed;
    /// <summary>
    /// Set while the exit dialog is on screen. Repeated close requests, such as several clicks on
    /// the close button, then do not try to open a second ContentDialog, since only one can be open
    /// at a time.
    /// </summary>
    private bool _exitDialogOpen;

    /// <summary>
    /// Paid licenses and already confirmed exits return early, and the window closes. Otherwise the
    /// close is cancelled and the confirmation runs asynchronously; the task is discarded because
    /// the event cannot wait for it.
    /// </summary>
    private void OnAppWindowClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closeConfirmed || App.Services.License.IsPaid) return;
        args.Cancel = true;          // Closed then fires once the user picks a real button
        if (_exitDialogOpen) return;
        _ = ShowExitDialogAsync();
    }

    /// <summary>
    /// Builds the dialog content in code: a warning text plus two ExitRow cards whose buttons open
    /// web pages without closing the dialog. Only "Quit anyway" ends the app. It sets
    /// _closeConfirmed and calls Close again, and this time OnAppWindowClosing lets the close
    /// through. If the dialog cannot be shown, the error is logged and the window stays open.
    /// </summary>
    private async System.Threading.Tasks.Task ShowExitDialogAsync()
    {
        var content = new StackPanel { Spacing = 10, MinWidth = 420 };
        content.Children.Add(new TextBlock
        {
            Text = "Files you have not recovered yet can still be lost: every new write to the drive may overwrite them. Finish recovering before you close.",
            TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["ModernistBody"]
        });
        // The upgrade link appends the running version as a query value, as OnBuyNowClick and
        // OnUpdatesClick also do.
        content.Children.Add(ExitRow(
            "Found your files? Recover them with PRO.",
            "Upgrade to PRO",
            accent: true,
            onClick: () => Windows.System.Launcher.LaunchUriAsync(new Uri(
                "https://calvira.example/product/data-recovery-pro/?version=" + AppServices.Version)).AsTask()));
        content.Children.Add(ExitRow(
            "Can't find your lost data?",
            "Contact support",
            accent: false,
            onClick: () => Windows.System.Launcher.LaunchUriAsync(
                new Uri("https://calvira.example/support")).AsTask()));

        // Close is the default button, so pressing Enter keeps the app open rather than quitting.
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Wait — you may still be at risk of losing data",
            Content = content,
            PrimaryButtonText = "Quit anyway",
            CloseButtonText = "Back to the app",
            DefaultButton = ContentDialogButton.Close
        };
        dialog.PrimaryButtonStyle = (Style)Application.Current.Resources["ModernistSecondaryButton"];

        // Checked again right before showing. The flag is cleared in finally, so it is set for
        // exactly as long as the dialog is awaited.
        if (_exitDialogOpen) return;
        _exitDialogOpen = true;
        try
        {
            var result = await DialogTheme.ShowThemedAsync(dialog);
            if (result != ContentDialogResult.Primary) return;   // either button keeps the app open
            _closeConfirmed = true;
            Close();
        }
        catch (Exception ex)
        {
            App.Services.Log.Error("Exit dialog could not be shown", ex);
        }
        finally { _exitDialogOpen = false; }
    }

    // One "card" row of the exit dialog: the question on the left, its button on the
    // right.
    private static Grid ExitRow(string question, string action, bool accent, Func<System.Threading.Tasks.Task> onClick)
    {
        // Two-column card. The star column lets the question wrap and take the remaining width,
        // while the Auto column sizes to the button and its 150 px minimum. The accent flag only
        // picks the primary or secondary button style.
        var grid = new Grid
        {
            ColumnSpacing = 12,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(8),
            Background = (Brush)Application.Current.Resources["ModernistSurfaceHoverBrush"]
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new TextBlock
        {
            Text = question,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        var button = new Button
        {
            Content = action,
            MinWidth = 150,
            Style = (Style)Application.Current.Resources[accent ? "ModernistPrimaryButton" : "ModernistSecondaryButton"]
        };
        // Each click awaits a fresh task from onClick, so repeated clicks each launch their own
        // request.
        button.Click += async (_, _) => await onClick();
        Grid.SetColumn(button, 1);

        grid.Children.Add(text);
        grid.Children.Add(button);
        return grid;
    }

    // ── page frame ─────────────────────────────────────────

    // The scan page is the one sealed surface: the pane goes away while it is shown.
    private void OnContentNavigated(object sender, Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        // The pane is hidden on ScanPage and shown on every other page. When it already matches,
        // the method returns early and the hand-off counter is left alone.
        bool paneVisible = e.SourcePageType != typeof(ScanPage);
        if (RootNav.IsPaneVisible == paneVisible) return;

        bool handoff = _scanHandoff > 0;     // part of a scan launch: keep the hand-off open until this pass has settled
        // Toggling the pane can raise selection changes. During a scan launch, the counter is
        // raised for this pass, so OnNavSelectionChanged keeps treating those changes as part of
        // the hand-off.
        if (handoff) _scanHandoff++;
        try
        {
            RootNav.IsPaneVisible = paneVisible;
        }
        finally
        {
            // Low priority runs after pending higher-priority work, such as the layout the pane
            // change sets off. That puts this decrement, which balances the increment above, last.
            if (handoff) DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => _scanHandoff--);
        }
    }

    /// <summary>
    /// Guards the selection restore in OnNavSelectionChanged. Setting SelectedItem there raises
    /// SelectionChanged again, and this flag makes that nested call return at once.
    /// </summary>
    private bool _restoringNav;
    /// <summary>
    /// True while the leave-scan confirmation is awaited. A second Home request during that time
    /// only puts the selection back on Results.
    /// </summary>
    private bool _homeNavigationPending;

    // A scan launch navigates to the scan page in the same breath as it says so:
    // the hand-off flag makes the selection change opening the page right then
    // invisible, so it never navigates again nor leaves the results selected.
    private int _scanHandoff;

    // Opens the scan page and starts the scan on it.
    public void StartScan(ScanRequest request)
    {
        ResultsNavItem.IsEnabled = true;   // results are about to exist
        // Worked trace: this increment takes the counter to 1. If the navigation below hides the
        // pane, OnContentNavigated raises it to 2 and queues its own decrement. Selection changes
        // raised meanwhile see a positive counter and either return or restore Results. Both
        // low-priority decrements later bring the counter back to 0, after which selection changes
        // navigate normally.
        _scanHandoff++;
        try
        {
            // Navigating only when the scan page is not already shown keeps an existing page in
            // place. The request goes in both as the navigation parameter and to the page's
            // StartScan below.
            if (ContentFrame.CurrentSourcePageType != typeof(ScanPage))
            {
                ContentFrame.Navigate(typeof(ScanPage), request, new SuppressNavigationTransitionInfo());
            }

            // The scan page belongs to the Results entry.
            if (!ReferenceEquals(RootNav.SelectedItem, ResultsNavItem))
            {
                RootNav.SelectedItem = ResultsNavItem;
            }

            // If the frame does not hold a ScanPage at this point, no scan starts and an error
            // notice is shown instead.
            if (ContentFrame.Content is ScanPage page)
            {
                page.StartScan(request);
            }
            else
            {
                ShowError("Could not start the scan", "The scan page did not open.");
            }
        }
        catch (Exception ex)
        {
            // Any exception from the navigation or from the page's StartScan is logged and shown
            // in the info bar, and the finally still ends the hand-off.
            App.Services.Log.Error("Could not start the scan", ex);
            ShowError("Could not start the scan", ex.Message);
        }
        finally
        {
            // End the hand-off only once the layout pass that follows has settled.
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => _scanHandoff--);
        }
    }

    // Back to the hard-drive list on the Home page.
    public void GoHome()
    {
        // Goes through the pane selection, so leaving a scan page still asks for confirmation in
        // OnNavSelectionChanged.
        SelectNavItem("hard");
    }

    // Selects the navigation entry with the given tag.
    public void OpenTools(string which)
    {
        // The tag must match one of the pane items; SelectNavItem throws otherwise.
        SelectNavItem(which);
    }

    // Selects the navigation entry for a Home category.
    public void SelectCategory(HomeCategory category)
    {
        // Unlisted categories, HardDrives included, map to "hard". NavigateFor maps the tags back
        // to categories the same way.
        SelectNavItem(category switch
        {
            HomeCategory.Removable => "removable",
            HomeCategory.Images => "images",
            HomeCategory.LostPartitions => "lost",
            _ => "hard"
        });
    }

    public void OpenImage(string imagePath)
    {
        // Switches the pane to the images category. The path reaches the Home page only if the
        // frame holds a HomePage once that selection has been handled; otherwise nothing opens.
        SelectNavItem("images");
        if (ContentFrame.Content is HomePage home)
        {
            home.OpenImage(imagePath);
        }
    }

    // Called by the Home page's "Recent scans" cards and for a .tpscan file given on the command line.
    public async System.Threading.Tasks.Task OpenSessionAsync(string path)
    {
        ScanSession loaded;
        try
        {
            loaded = await ScanSession.LoadAsync(path);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or System.Text.Json.JsonException)
        {
            // Only I/O, data-format and JSON errors are reported here, and the method then returns
            // without changing the selection or the page. Other exception types propagate to the
            // caller.
            App.Services.Log.Error("Could not open saved scan", ex);
            ShowError("Could not open the saved scan", ex.Message);
            return;
        }

        // Selects the Results entry first. The scan page is then opened with a drill-in transition
        // only if it is not already shown, and the loaded session goes to whichever ScanPage the
        // frame holds.
        ResultsNavItem.IsEnabled = true;
        SelectNavItem("scan");
        if (ContentFrame.CurrentSourcePageType != typeof(ScanPage))
        {
            ContentFrame.Navigate(typeof(ScanPage), null, new DrillInNavigationTransitionInfo());
        }
        if (ContentFrame.Content is ScanPage page)
        {
            page.LoadSession(loaded, path);
        }
    }

    /// <summary>
    /// Shorthand for an error-severity notice in the shared info bar.
    /// </summary>
    public void ShowError(string title, string message)
    {
        ShowNotice(InfoBarSeverity.Error, title, message);
    }

    /// <summary>
    /// All notices share one InfoBar, so a new notice replaces the title, text and severity of any
    /// notice still open.
    /// </summary>
    public void ShowNotice(InfoBarSeverity severity, string title, string message)
    {
        GlobalInfoBar.Title = title;
        GlobalInfoBar.Message = message;
        GlobalInfoBar.Severity = severity;
        GlobalInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Looks up the pane item by its Tag across both the main and the footer items. First throws if
    /// no item carries the tag, so callers must pass a tag that exists.
    /// </summary>
    private void SelectNavItem(string tag)
    {
        var item = RootNav.MenuItems.Concat(RootNav.FooterMenuItems)
            .OfType<NavigationViewItem>()
            .First(i => (string)i.Tag == tag);
        if (ReferenceEquals(RootNav.SelectedItem, item))
        {
            // No selection change means no SelectionChanged: navigate directly
            NavigateFor(tag);
        }
        else
        {
            RootNav.SelectedItem = item;
        }
    }

    /// <summary>
    /// Decides what a pane selection means, checking in this order: a scan hand-off in progress,
    /// then the confirmation for leaving the scan page for Home, then plain navigation through
    /// NavigateFor. It is async void because the confirmation is awaited; selections that arrive
    /// during that await meet _homeNavigationPending.
    /// </summary>
    private async void OnNavSelectionChanged(NavigationView sender,
        NavigationViewSelectionChangedEventArgs args)
    {
        // Non-item selections, including a null SelectedItem, are ignored.
        if (args.SelectedItem is not NavigationViewItem item) return;
        string tag = (string)item.Tag;

        // A scan launch is in flight (StartScan is opening (or has just opened) the
        // scan page right now): whatever this change is, it is part of that hand-off,
        // never a cue to navigate again or to leave the results page. Restore the
        // selection if it drifted from Results.
        if (_scanHandoff > 0)
        {
            // Nested calls raised by the restore below, and selections of the scan entry itself,
            // need no correction.
            if (_restoringNav || tag == "scan") return;
            _restoringNav = true;
            try { RootNav.SelectedItem = ResultsNavItem; }
            finally { _restoringNav = false; }
            return;
        }

        // Leaving the scan page for Home asks first; a second request while that
        // question is open stays on Results.
        if (tag == "hard" && ContentFrame.Content is ScanPage scanPage)
        {
            if (_homeNavigationPending)
            {
                RootNav.SelectedItem = ResultsNavItem;
                return;
            }
            _homeNavigationPending = true;
            bool confirmed;
            // If the confirmation throws, the error is shown and the request counts as declined,
            // so the user stays on Results.
            try { confirmed = await scanPage.ConfirmLeaveScanAsync(); }
            catch (Exception ex) { ShowError("Could not return home", ex.Message); confirmed = false; }
            finally { _homeNavigationPending = false; }
            if (!confirmed)
            {
                RootNav.SelectedItem = ResultsNavItem;
                return;
            }
        }

        // Reached for every accepted selection, including a confirmed return home.
        NavigateFor(tag);
    }

    /// <summary>
    /// Maps a tag to a page. Unknown tags fall through to the default branch and open the
    /// hard-drive list, so each Home category needs no case of its own.
    /// </summary>
    private void NavigateFor(string tag)
    {
        switch (tag)
        {
            case "license": NavigateTo(typeof(LicensePage)); break;
            case "about": NavigateTo(typeof(AboutPage)); break;

            case "repair":
            case "tools":
                // Repair and tools share ToolsPage and pass their tag as the navigation parameter.
                // This case navigates even when ToolsPage is already shown, so switching between
                // the two reloads the page with the other tag.
                ContentFrame.Navigate(typeof(ToolsPage), tag, new SuppressNavigationTransitionInfo());
                break;

            case "scan":
                NavigateTo(typeof(ScanPage));
                break;

            default:
                var category = tag switch
                {
                    "removable" => HomeCategory.Removable,
                    "images" => HomeCategory.Images,
                    "lost" => HomeCategory.LostPartitions,
                    _ => HomeCategory.HardDrives
                };
                // Reusing the Home page avoids a navigation when only the category changes.
                // Otherwise the category goes in as the navigation parameter.
                if (ContentFrame.Content is HomePage home)
                {
                    home.SetCategory(category);     // page already present: switch its list in place
                }
                else
                {
                    ContentFrame.Navigate(typeof(HomePage), category, new SuppressNavigationTransitionInfo());
                }
                break;
        }
    }

    /// <summary>
    /// Navigates with no parameter and no transition. When the frame already shows that page type
    /// it does nothing, so re-selecting an entry keeps the current page instance.
    /// </summary>
    private void NavigateTo(Type page)
    {
        if (ContentFrame.CurrentSourcePageType != page)
        {
            ContentFrame.Navigate(page, null, new SuppressNavigationTransitionInfo());
        }
    }

    /// <summary>
    /// Runs on the UI thread, at startup and through the dispatcher after each license change. A
    /// tier name ending in " (TESTING)" shows that suffix as " · TESTING": "Tier (TESTING)" becomes
    /// "Tier · TESTING". The dot appears only for paid tiers.
    /// </summary>
    private void RefreshLicenseBadge()
    {
        var license = App.Services.License;
        TitleBarBadgeText.Text = license.TierName.Replace(" (TESTING)", " · TESTING");
        TitleBarBadgeDot.Visibility = license.IsPaid ? Visibility.Visible : Visibility.Collapsed;
        // The Upgrade button is always shown.
        UpgradeButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Pulls every visible label from the localizer by key, so each call fully relabels the window
    /// for the current language. The Activate menu entry reuses license.activate with an ellipsis,
    /// and both log menu entries share menu.log.
    /// </summary>
    private void ApplyStrings()
    {
        var s = App.Services.Strings;

        NavRecoveryHeader.Content = s["nav.recovery"];
        NavToolsHeader.Content = s["nav.tools.header"];
        NavRepair.Content = s["nav.repair"];
        NavTools.Content = s["nav.tools"];

        MenuTheme.Text = s["menu.theme"];
        ThemeSystemItem.Text = s["menu.theme.system"];
        ThemeLightItem.Text = s["menu.theme.light"];
        ThemeDarkItem.Text = s["menu.theme.dark"];
        MenuDiskTools.Text = s["menu.disktools"];
        NavSessionHeader.Content = s["nav.session"];
        NavHard.Content = s["nav.hard"];
        NavRemovable.Content = s["nav.removable"];
        NavImages.Content = s["nav.images"];
        NavLost.Content = s["nav.lost"];
        ResultsNavItem.Content = s["nav.results"];
        NavLicense.Content = s["nav.license"];
        NavAbout.Content = s["nav.about"];

        UpgradeText.Text = s["title.buy"];
        ToolTipService.SetToolTip(UpgradeButton, s["title.upgrade"]);
        ToolTipService.SetToolTip(HelpButton, s["title.help"]);
        HelpButtonText.Text = s["title.help.short"];
        MenuActivate.Text = s["license.activate"] + "…";
        MenuLicense.Text = s["nav.license"];
        MenuAbout.Text = s["nav.about"];
        MenuTour.Text = s["menu.tour"];
        MenuGuide.Text = s["menu.guide"];
        MenuSupport.Text = s["menu.support"];
        MenuLog.Text = s["menu.log"];
        MenuLogAgain.Text = s["menu.log"];
        MenuUpdates.Text = s["menu.updates"];
        MenuDiskMgmt.Text = s["menu.diskmgmt"];
        MenuHealth.Text = s["menu.health"];
        ToolTipService.SetToolTip(LanguageButton, s["title.language"]);

        // Right-to-left languages mirror the window.
        if (Content is FrameworkElement root)
        {
            root.FlowDirection = s.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }
    }

    /// <summary>
    /// Fills the language flyout once and checks the item whose code equals the current one. The
    /// short label keeps only the part before the first hyphen, upper-cased: "pt-BR" gives "PT" and
    /// "de" gives "DE".
    /// </summary>
    private void BuildLanguageMenu()
    {
        var current = App.Services.Strings.CurrentCode;
        LanguageCodeText.Text = current.Split('-')[0].ToUpperInvariant();

        foreach (var language in Localizer.Languages)
        {
            var item = new ToggleMenuFlyoutItem
            {
                Text = language.NativeName,
                Tag = language.Code,
                IsChecked = language.Code == current
            };
            // A click saves the choice in settings, switches the localizer, updates the short
            // label, and unchecks every other toggle item so only the clicked one stays checked.
            // The relabelling itself comes through the LanguageChanged handler set up in the
            // constructor.
            item.Click += (_, _) =>
            {
                App.Services.Settings.Language = language.Code;
                App.Services.Strings.SetLanguage(language.Code);
                LanguageCodeText.Text = language.Code.Split('-')[0].ToUpperInvariant();
                foreach (var sibling in LanguageMenu.Items.OfType<ToggleMenuFlyoutItem>())
                    sibling.IsChecked = ReferenceEquals(sibling, item);
            };
            LanguageMenu.Items.Add(item);
        }

    }

    /// <summary>
    /// Opens the product page in the default browser with the running version appended.
    /// </summary>
    private async void OnBuyNowClick(object sender, RoutedEventArgs e)
    {
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://calvira.example/product/data-recovery-pro/?version=" + AppServices.Version));
    }

    /// <summary>
    /// Shows a key entry dialog built in code. Activate passes the typed text to ActivatePro.
    /// Argument, I/O and access errors show their message under the box and cancel the button
    /// click, so the dialog stays open for another try. The secondary button opens the license page
    /// through the pane, and Cancel just closes.
    /// </summary>
    private async void OnUpgradeClick(object sender, RoutedEventArgs e)
    {
        var s = App.Services.Strings;

        // Input is forced to upper case and capped at 200 characters; Return does not add a line.
        var keyBox = new TextBox
        {
            PlaceholderText = "DALNENIX-XXXXX-XXXXX-…",
            CharacterCasing = CharacterCasing.Upper,
            AcceptsReturn = false,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = 200
        };
        var error = new TextBlock
        {
            Foreground = (Brush)Application.Current.Resources["ModernistDangerBrush"],
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };

        // Paste straight from the license email
        var paste = new Button
        {
            Content = "Paste",
            Style = (Style)Application.Current.Resources["ModernistSecondaryButton"]
        };
        // Only text-format clipboard content is used; any other format leaves the box unchanged.
        paste.Click += async (_, _) =>
        {
            try
            {
                var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
                if (content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                    keyBox.Text = await content.GetTextAsync();
            }
            catch (Exception) { /* clipboard busy: keep whatever was typed */ }
        };

        // Same layout as ExitRow: the key box stretches and the Paste button sizes to its content.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(paste, 1);
        row.Children.Add(keyBox);
        row.Children.Add(paste);

        var panel = new StackPanel { Spacing = 10, MinWidth = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = "Enter your license to unlock unlimited recovery. No reinstall or rescan is needed after activation.",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(row);
        panel.Children.Add(error);
        panel.Children.Add(new HyperlinkButton
        {
            Content = "Don't have a license? Buy one at calvira.example",
            NavigateUri = new Uri("https://calvira.example/product/data-recovery-pro/"),
            Padding = new Thickness(0)
        });

        var activation = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = s["license.activate"] + " · CalviRa Data Recovery",
            Content = panel,
            PrimaryButtonText = s["license.activate"],
            SecondaryButtonText = s["nav.license"],
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        activation.PrimaryButtonStyle = (Style)Application.Current.Resources["ModernistPrimaryButton"];

        // Activation stays open on a bad key so the message is right where the user looks
        activation.PrimaryButtonClick += (_, args) =>
        {
            try
            {
                App.Services.License.ActivatePro(keyBox.Text);
            }
            catch (ArgumentException ex)
            {
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            {
                error.Text = ex.Message;
                error.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
        };

        // A successful activation closes the dialog with the Primary result, which needs nothing
        // further here.
        var result = await DialogTheme.ShowThemedAsync(activation);
        if (result == ContentDialogResult.Secondary)
        {
            SelectNavItem("license");
        }
    }

    private async void OnHelpClick(object sender, RoutedEventArgs e)
    {
        // Opens the support page in the default browser.
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://calvira.example/support"));
    }

    private async void OnGuideClick(object sender, RoutedEventArgs e)
    {
        // Opens the online recovery guide in the default browser.
        await Windows.System.Launcher.LaunchUriAsync(new Uri("https://calvira.example/data-recovery/"));
    }

    // Store installs can't self-install — send them to the Store instead.
    private static bool IsStorePackage()
    {
        try
        {
            int n = 0;
            // With a zero length and no buffer, an unpackaged process gets
            // APPMODEL_ERROR_NO_PACKAGE, while a packaged one gets a different code because the
            // buffer is too small. Any other result therefore counts as packaged. If the call
            // itself cannot run, the install is treated as unpackaged.
            return GetCurrentPackageFullName(ref n, null) != 15700; // APPMODEL_ERROR_NO_PACKAGE
        }
        catch { return false; }
    }

    /// <summary>
    /// Packaged installs go to the Store page. Otherwise the status in update.json is used. If it
    /// is missing, unreadable, not "ok" or holds an unparsable version, the product page opens.
    /// With a usable status, a reported 2.2.0 against a running 2.1.3 offers Download, while an
    /// equal or older version reports up to date.
    /// </summary>
    private async void OnUpdatesClick(object sender, RoutedEventArgs e)
    {
        if (IsStorePackage())
        {
            await Windows.System.Launcher.LaunchUriAsync(
                new Uri("ms-windows-store://pdp/?productid=YOUR_STORE_PRODUCT_ID"));
            return;
        }
        string upgradeUrl = "https://calvira.example/product/data-recovery-pro/?version=" + AppServices.Version;

        // The update check writes its outcome to update.json; read that instead of checking here.
        var status = ReadUpdateStatus();
        if (status is null || status.Status != "ok" ||
            !Version.TryParse(status.LatestVersion, out var latest))
        {
            // No usable status to compare against: open the product page.
            await Windows.System.Launcher.LaunchUriAsync(new Uri(upgradeUrl));
            return;
        }

        // Assumes the app version is a valid version string; Version.Parse throws otherwise.
        var current = Version.Parse(AppServices.Version);
        // Versions compare component by component, and a missing component counts as lower, so a
        // reported 2.1 is older than a running 2.1.0.
        bool updateAvailable = latest > current;
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = updateAvailable ? "Update available" : "You're up to date",
            Content = updateAvailable
                // A reported "2.1" has no build part, and ToString(3) throws on it.
                ? $"Version {latest.ToString(latest.Build < 0 ? 2 : 3)} is available. You have {AppServices.Version}."
                : $"Version {AppServices.Version} is the latest (checked {status.CheckedUtc.ToLocalTime():g}).",
            PrimaryButtonText = updateAvailable ? "Download" : "Open website",
            CloseButtonText = updateAvailable ? "Later" : "OK",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.PrimaryButtonStyle = (Style)Application.Current.Resources["ModernistPrimaryButton"];

        var result = await DialogTheme.ShowThemedAsync(dialog);
        if (result == ContentDialogResult.Primary)
        {
            // Download uses the reported URL only when an update exists and the URL is non-empty.
            // Every other Primary choice opens the product page.
            string url = updateAvailable && !string.IsNullOrEmpty(status.DownloadUrl)
                ? status.DownloadUrl
                : upgradeUrl;
            await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
        }
    }

    /// <summary>
    /// Snapshot of update.json. Text fields are empty strings, not null, when absent, and
    /// CheckedUtc is default(DateTime) when the timestamp is missing or cannot be parsed.
    /// </summary>
    private sealed record UpdateStatus(
        string Status, string LatestVersion, string DownloadUrl, DateTime CheckedUtc);

    /// <summary>
    /// Reads update.json from the machine-wide application data folder, under DraraTo. A missing
    /// file, an I/O or access error, or malformed JSON gives null. A parsed document yields a
    /// record, with Str returning "" for any property that is absent or not a string.
    /// </summary>
    private static UpdateStatus? ReadUpdateStatus()
    {
        string path = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "DraraTo", "update.json");
        try
        {
            if (!System.IO.File.Exists(path)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(path));
            static string Str(System.Text.Json.JsonElement root, string name)
                => root.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
                    ? v.GetString() ?? "" : "";
            var root = doc.RootElement;
            // A timestamp with no offset is read as UTC, and one with an offset is converted to
            // UTC. The TryParse result is ignored, so a failed parse leaves the default value.
            DateTime.TryParse(Str(root, "checkedUtc"),
                null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var checkedUtc);
            return new UpdateStatus(Str(root, "status"), Str(root, "latestVersion"),
                Str(root, "downloadUrl"), checkedUtc);
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private async void OnLogFolderClick(object sender, RoutedEventArgs e)
    {
        // Derives the folder from the current log file's path and creates it if needed, since
        // CreateDirectory does nothing for an existing folder, then opens it in the shell.
        string folder = Path.GetDirectoryName(App.Services.Log.CurrentFile) ?? "";
        Directory.CreateDirectory(folder);
        App.Services.Log.Info("Log folder opened.");
        await Windows.System.Launcher.LaunchFolderPathAsync(folder);
    }

    private void OnTourClick(object sender, RoutedEventArgs e)
    {
        // GoHome goes through the pane selection. The tour starts only if the frame holds the Home
        // page afterwards, so a declined or still pending leave-scan confirmation starts nothing.
        GoHome();
        if (ContentFrame.Content is HomePage home)
        {
            home.StartTour();
        }
    }

    /// <summary>
    /// Both menu entries select the matching pane item, so the pane highlight follows.
    /// </summary>
    private void OnMenuLicenseClick(object sender, RoutedEventArgs e) => SelectNavItem("license");
    private void OnMenuAboutClick(object sender, RoutedEventArgs e) => SelectNavItem("about");

    /// <summary>
    /// Used by ConfigureWindow and UpdateTitleBarInsets to turn the window's DPI into a scale
    /// factor against 96.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    // Icons are loaded straight from the ICO file at the sizes the system metrics ask for.
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint LoadImageW(nint hInstance, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern nint SendMessageW(nint hWnd, uint Msg, nint wParam, nint lParam);

    /// <summary>
    /// Gives the taskbar and the window corner icons loaded at the sizes the system metrics report,
    /// falling back to 32 and 16 px when a metric is unavailable. A zero handle means that load
    /// failed, and that size is skipped.
    /// </summary>
    private static void ApplyTaskbarIcon(nint hwnd, string iconPath)
    {
        // WM_SETICON (128) with both the big and the small icon.
        int bigSize = GetSystemMetrics(11);     // SM_CXICON
        int smallSize = GetSystemMetrics(49);   // SM_CXSMICON
        if (bigSize <= 0) bigSize = 32;
        if (smallSize <= 0) smallSize = 16;
        nint big = LoadImageW(0, iconPath, 1 /*IMAGE_ICON*/, bigSize, bigSize, 0x10 /*LR_LOADFROMFILE*/);
        nint small = LoadImageW(0, iconPath, 1, smallSize, smallSize, 0x10);
        if (big != 0) SendMessageW(hwnd, 128, 1 /*ICON_BIG*/, big);
        if (small != 0) SendMessageW(hwnd, 128, 0 /*ICON_SMALL*/, small);
    }

    /// <summary>
    /// Gets the AppWindow, then centres a 1380x880 logical window in the nearest display's work
    /// area. Worked example at 144 DPI (scale 1.5) on a 1920x1040 work area at the origin: width =
    /// min(2070, 1920-60) = 1860, height = min(1320, 1040-60) = 980, so the window sits at (30, 30)
    /// and its minimum size becomes 1080x810. Art and icons are loaded only if their files exist.
    /// </summary>
    private void ConfigureWindow()
    {
        var windowId = Win32Interop.GetWindowIdFromWindow(Handle);
        _appWindow = AppWindow.GetFromWindowId(windowId);

        // Sizes below are logical: scale them up on high-DPI displays, and never go
        // larger than the work area on small ones.
        double scale = Math.Max(1.0, GetDpiForWindow(Handle) / 96.0);
        var work = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Nearest).WorkArea;
        // The scale is clamped to at least 1, so sizes never shrink below 96 DPI. The 40 px margin
        // is scaled too.
        int width = (int)Math.Min(1380 * scale, work.Width - 40 * scale);
        int height = (int)Math.Min(880 * scale, work.Height - 40 * scale);

        _appWindow.MoveAndResize(new RectInt32(
            work.X + (work.Width - width) / 2,
            work.Y + (work.Height - height) / 2,
            width,
            height));

        // Both background images load up front, whatever the theme; a missing file leaves that
        // image without a source.
        string backgroundArt = Path.Combine(AppContext.BaseDirectory, "Assets", "Art", "background_waves.jpg");
        if (File.Exists(backgroundArt))
        {
            BackgroundArt.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(backgroundArt));
        }
        string backgroundArtLight = Path.Combine(AppContext.BaseDirectory, "Assets", "Art", "background_waves_light.jpg");
        if (File.Exists(backgroundArtLight))
        {
            BackgroundArtLight.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(backgroundArtLight));
        }

        // The ICO goes both to AppWindow.SetIcon and to ApplyTaskbarIcon, which sends native icons
        // at system-metric sizes.
        string icon = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        if (File.Exists(icon))
        {
            _appWindow.SetIcon(icon);
            ApplyTaskbarIcon(Handle, icon);
        }

        string titleIcon = Path.Combine(AppContext.BaseDirectory, "Assets", "icon-512.png");
        if (File.Exists(titleIcon))
        {
            TitleBarIcon.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(titleIcon));
        }

        if (_appWindow.Presenter is OverlappedPresenter presenter)
        {
            // Lower bound scales with DPI so it stays 720x540 logical px.
            presenter.IsResizable = true;
            presenter.IsMaximizable = true;
            presenter.PreferredMinimumWidth = (int)(720 * scale);
            presenter.PreferredMinimumHeight = (int)(540 * scale);
        }
    }

    private void OnThemeClick(object sender, RoutedEventArgs e)
    {
        // Menu items carry "light", "dark" or an empty tag. An empty tag is stored as null, which
        // ApplyTheme treats as following the system.
        if (sender is not FrameworkElement element) return;

        string? theme = element.Tag as string;
        theme = string.IsNullOrEmpty(theme) ? null : theme;

        App.Services.Settings.Theme = theme;
        ApplyTheme(theme);
    }

    private void ApplyTheme(string? theme)
    {
        // Any value other than light or dark, null included, gives ElementTheme.Default.
        var requested = ElementTheme.Default;

        switch (theme)
        {
            case "light":
                requested = ElementTheme.Light;
                break;
            case "dark":
                requested = ElementTheme.Dark;
                break;
        }

        // Theme is set once on the root element.
        if (Content is FrameworkElement frameworkElement)
        {
            frameworkElement.RequestedTheme = requested;

            // Removing the handler before adding it leaves exactly one subscription however often
            // ApplyTheme runs. The menu check marks and caption colours are refreshed on every
            // call.
            frameworkElement.ActualThemeChanged -= OnRootThemeChanged;
            frameworkElement.ActualThemeChanged += OnRootThemeChanged;
        }

        ThemeSystemItem.IsChecked = requested == ElementTheme.Default;
        ThemeLightItem.IsChecked = requested == ElementTheme.Light;
        ThemeDarkItem.IsChecked = requested == ElementTheme.Dark;

        PaintCaptionButtons();
    }

    private void OnRootThemeChanged(FrameworkElement sender, object args)
    {
        PaintCaptionButtons();
    }

    // The min/max/close buttons do not follow the app theme on their own, so match
    // their colors to the actual theme.
    private void PaintCaptionButtons()
    {
        if (_appWindow == null || !AppWindowTitleBar.IsCustomizationSupported()) return;

        // Uses the actual theme rather than the requested one, so with Default the colours follow
        // the system setting, and ActualThemeChanged triggers a repaint when it changes.
        bool light = (Content as FrameworkElement)?.ActualTheme == ElementTheme.Light;
        var titleBar = _appWindow.TitleBar;
        titleBar.ButtonForegroundColor = light
            ? ColorHelper.FromArgb(255, 0x14, 0x16, 0x1B)
            : ColorHelper.FromArgb(255, 0xF2, 0xF3, 0xF5);
        titleBar.ButtonInactiveForegroundColor = light
            ? ColorHelper.FromArgb(255, 0x5B, 0x62, 0x70)
            : ColorHelper.FromArgb(255, 0x9A, 0xA1, 0xAD);
        titleBar.ButtonHoverBackgroundColor = light
            ? ColorHelper.FromArgb(255, 0xED, 0xEF, 0xF3)
            : ColorHelper.FromArgb(255, 0x2A, 0x2F, 0x3A);
        titleBar.ButtonHoverForegroundColor = light ? Colors.Black : Colors.White;
    }

    // Tools that ship with Windows are reached from the app menu, not a separate launcher
    private void OnDiskManagementClick(object sender, RoutedEventArgs e) => LaunchTool("diskmgmt.msc");

    /// <summary>
    /// Errors from the drive health dialog appear in the info bar instead of escaping the async
    /// void handler.
    /// </summary>
    private async void OnDriveHealthClick(object sender, RoutedEventArgs e)
    {
        try
        {
            await Views.DriveHealthDialog.ShowAsync(Content.XamlRoot);
        }
        catch (Exception ex)
        {
            ShowError("Drive health", ex.Message);
        }
    }

    /// <summary>
    /// Starts the target through the shell, which a .msc file needs because it is opened by file
    /// association rather than run directly. Launch failures are logged as warnings and otherwise
    /// ignored.
    /// </summary>
    private static void LaunchTool(string target)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            App.Services.Log.Warn($"Could not open {target}: {ex.Message}");
        }
    }

    // ── custom title bar ───────────────────────────────────

    private void ConfigureTitleBar()
    {
        // Extends the XAML content into the title bar and makes DragRegion the draggable area. The
        // caption buttons get transparent backgrounds so the app's own title bar shows behind
        // them, plus a dark default palette that ApplyTheme repaints. The inset columns are
        // recomputed each time the title bar changes size.
        if (!AppWindowTitleBar.IsCustomizationSupported() || _appWindow == null) return;

        ExtendsContentIntoTitleBar = true;
        SetTitleBar(DragRegion);

        var titleBar = _appWindow.TitleBar;
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = ColorHelper.FromArgb(255, 0xF2, 0xF3, 0xF5);
        titleBar.ButtonInactiveForegroundColor = ColorHelper.FromArgb(255, 0x9A, 0xA1, 0xAD);
        titleBar.ButtonHoverBackgroundColor = ColorHelper.FromArgb(255, 0x2A, 0x2F, 0x3A);
        titleBar.ButtonHoverForegroundColor = Colors.White;

        UpdateTitleBarInsets();
        AppTitleBar.SizeChanged += (_, _) => UpdateTitleBarInsets();
    }

    /// <summary>
    /// LeftInset and RightInset come in physical pixels, while Grid widths are logical, so both are
    /// divided by the DPI scale. A 210 px right inset at 150% becomes a 140-unit column that keeps
    /// the title content clear of the caption buttons.
    /// </summary>
    private void UpdateTitleBarInsets()
    {
        if (_appWindow == null) return;
        double scale = Math.Max(1.0, GetDpiForWindow(Handle) / 96.0);
        TitleBarLeftInset.Width = new GridLength(_appWindow.TitleBar.LeftInset / scale);
        TitleBarRightInset.Width = new GridLength(_appWindow.TitleBar.RightInset / scale);
    }
}
