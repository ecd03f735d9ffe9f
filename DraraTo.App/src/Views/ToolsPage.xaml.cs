/*
 * Drives one page that shows either a launcher of utility cards or a grid of file-repair cards,
 * chosen by the navigation parameter. OnNavigatedTo sets the shape flags and then ApplyPage
 * rebuilds titles, brushes and card lists from localized strings. While the page is loaded, a
 * language change queues ApplyPage again. Card clicks go through OnCardClick, which is guarded by
 * a busy flag and dispatches to repair routines, dialogs, external launches or the main window's
 * category switch. Every repair goes through RunRepairAsync: pick a file, run the core repair off
 * the UI thread, optionally ask for a reference file and retry, then report in the InfoBar, or in
 * the main window's notice if the page has already been left.
 */
using DraraTo.App.Services;
using DraraTo.Core.Recovery;
using DraraTo.Core.Repair;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using WinRT.Interop;
using Windows.Storage.Pickers;

namespace DraraTo.App.Views;

/// <summary>Two pages share this view: the CalviRa Tools launcher, and the Repair and Rescue page.</summary>
public sealed partial class ToolsPage : Page
{
    /// <summary>
    /// Set only by RunRepairAsync for the length of one repair, so a second repair request is
    /// dropped rather than queued.
    /// </summary>
    private bool _repairRunning;
    /// <summary>
    /// True for any navigation parameter other than the exact string "tools", including null or a
    /// non-string parameter.
    /// </summary>
    private bool _isRepair;
    /// <summary>
    /// Stays false until the first navigation, so a language change before then does not apply a
    /// shape that was never chosen; nothing resets it.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// Held across every await in OnCardClick, so clicks made while a dialog or repair is open are
    /// ignored; the finally there clears it even when the awaited work throws.
    /// </summary>
    private bool _toolBusy;

    /// <summary>
    /// Semicolon-separated patterns in the form the file picker filter takes; the first pick and
    /// the reference pick both use this list, so both accept the same photo types.
    /// </summary>
    private const string PhotoPatterns =
        "*.jpg;*.jpeg;*.jpe;*.jfif;*.jif;*.png;*.gif;*.bmp;*.dib;*.tif;*.tiff;*.webp;*.heic;*.heif;*.avif;" +
        "*.ico;*.tga;*.jp2;*.cr2;*.cr3;*.nef;*.arw;*.dng;*.orf;*.rw2;*.raf;*.raw";
    /// <summary>
    /// Shared the same way by the damaged-video pick and the reference-video pick.
    /// </summary>
    private const string VideoPatterns =
        "*.mp4;*.mov;*.m4v;*.3gp;*.3g2;*.qt;*.f4v;*.avi;*.mkv;*.webm;*.wmv;*.asf;*.flv;*.mpg;*.mpeg;*.mpe;" +
        "*.ts;*.m2ts;*.mts;*.vob;*.ogv";

    /// <summary>A solid brush for a card tile.</summary>
    private static Brush Tile(byte r, byte g, byte b) =>
        new SolidColorBrush(ColorHelper.FromArgb(255, r, g, b));

    /// <summary>The native handle of the current window, to anchor the file dialogs to it.</summary>
    private nint OwnerHandle => App.MainAppWindow is { } w ? WindowNative.GetWindowHandle(w) : nint.Zero;

    // The header art only shows when the content is at least 1000px wide.
    private void OnContentSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // This mirrors the shape set in ApplyPage, which applies the same width rule for a
        // language change that no size change follows.
        HeaderArt.Visibility = _isRepair && e.NewSize.Width >= 1000
            ? Visibility.Visible : Visibility.Collapsed;
        // The two conditions differ only in _isRepair, so at most one of the two pieces of header
        // art is visible at a time.
        ToolsArt.Visibility = !_isRepair && e.NewSize.Width >= 1000
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Strings are read from this localizer when ApplyPage runs, so the card texts show the
    /// language that was current at the last apply.
    /// </summary>
    private readonly Services.Localizer _s = App.Services.Strings;

    public ToolsPage()
    {
        InitializeComponent();
        // Posting to the page's dispatcher keeps the control updates on the page's UI thread, and
        // _shown is checked when the queued work runs, not when the event fires.
        Action applyLanguage = () =>
        {
            DispatcherQueue.TryEnqueue(() => { if (_shown) ApplyPage(); });
        };
        // The localizer outlives the page, so the page holds its event only while loaded.
        Loaded += (_, _) => _s.LanguageChanged += applyLanguage;
        // Removal only works because the same delegate instance is used for both += and -=; a
        // fresh lambda here would not match and the page would stay subscribed.
        Unloaded += (_, _) => _s.LanguageChanged -= applyLanguage;
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // For example, a parameter of "tools" gives the launcher, while "repair" or null gives the
        // repair shape.
        _isRepair = (e.Parameter as string) != "tools";
        _shown = true;
        // ApplyPage runs on every navigation and builds new card arrays, so coming back to the
        // page re-reads all strings.
        ApplyPage();
    }

    // ------------------------------------------------------------------
    // One page, two shapes: switches between the Tools launcher and the Repair grid.
    // ------------------------------------------------------------------

    private void ApplyPage()
    {
        bool repair = _isRepair;
        var res = Application.Current.Resources;
        RepairPanel.Visibility = repair ? Visibility.Visible : Visibility.Collapsed;
        Sections.Visibility = repair ? Visibility.Collapsed : Visibility.Visible;
        // ActualWidth is used here because a language change brings no SizeChanged event; before
        // the first layout it is 0, so the art stays collapsed until OnContentSizeChanged runs.
        HeaderArt.Visibility = repair && ToolsContent.ActualWidth >= 1000 ? Visibility.Visible : Visibility.Collapsed;
        ToolsArt.Visibility = !repair && ToolsContent.ActualWidth >= 1000 ? Visibility.Visible : Visibility.Collapsed;

        if (repair)
        {
            PageTitle.Text = _s["repair.title"];
            PageSubtitle.Text = _s["repair.blurb"];
            PageSubtitle2.Text = _s["repair.blurb2"];
            PageSubtitle2.Visibility = Visibility.Visible;
            HeaderTile.Background = Gradient(139, 92, 246, 79, 70, 229);   // violet → indigo
            HeaderGlyph.Glyph = "\uE90F";
            // Section headers are upper-cased with invariant rules, so the casing does not depend
            // on the current culture.
            RepairSectionTitle.Text = _s["repair.section"].ToUpperInvariant();
            // The keys "video", "photo" and "document" must match the cases in OnCardClick; the
            // chips are display text only and have no effect on which files the picker accepts.
            RepairGrid.ItemsSource = new[]
            {
                new ToolCard("video", "\uE768", _s["repair.video"], _s["repair.video.blurb"],
                    Tile(139, 92, 246)) { Chips = new[] { "MP4", "MOV", "M4V", "3GP", "AVI", "MKV", "WMV", "MPEG" } },
                new ToolCard("photo", "\uEB9F", _s["repair.photo"], _s["repair.photo.blurb"],
                    Tile(249, 115, 22)) { Chips = new[] { "JPEG", "PNG", "GIF", "BMP", "TIFF", "WEBP", "HEIC", "RAW" } },
                new ToolCard("document", "\uE8A5", _s["repair.doc"], _s["repair.doc.blurb"],
                    Tile(59, 130, 246)) { Chips = new[] { "DOCX", "XLSX", "PPTX", "ODT", "ODS", "ODP" } },
            };
            Footnote.Text = _s["repair.note"];
            FootnoteCard.Visibility = Visibility.Visible;
            // The footnote brushes are set on every repair apply because the Tools shape collapses
            // the same card.
            FootnoteCard.Background = (Brush)res["ModernistSurfaceBrush"];
            FootnoteCard.BorderBrush = (Brush)res["ModernistBorderBrush"];
            FootnoteBadge.Background = new SolidColorBrush(ColorHelper.FromArgb(64, 245, 197, 24));
            FootnoteGlyph.Glyph = "\uEA80";
            FootnoteGlyph.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 250, 204, 21));
            // Returning here keeps the Tools-shape code below from overwriting the repair header
            // and footnote.
            return;
        }

        PageTitle.Text = _s["tools.title"];
        PageSubtitle.Text = _s["tools.blurb"];
        PageSubtitle2.Visibility = Visibility.Collapsed;
        HeaderTile.Background = Gradient(51, 65, 85, 30, 41, 59);          // slate
        HeaderGlyph.Glyph = "\uEC7A";
        // Each card key is matched in OnCardClick; a key with no matching case there does nothing
        // when clicked.
        Sections.ItemsSource = new[]
        {
            new ToolSection(_s["tools.section"].ToUpperInvariant(), new[]
            {
                new ToolCard("backup", "\uE896", _s["tools.backup"], _s["tools.backup.blurb"], Tile(239, 68, 68)),
                new ToolCard("rescue", "\uE7BA", _s["tools.rescue"], _s["tools.rescue.blurb"], Tile(236, 72, 153)),
                new ToolCard("partitions", "\uE721", _s["tools.partitions"], _s["tools.partitions.blurb"], Tile(34, 197, 94)),
                new ToolCard("image", "\uEB9F", _s["tools.image"], _s["tools.image.blurb"], Tile(139, 92, 246)),
                new ToolCard("text", "\uE8D2", _s["tools.text"], _s["tools.text.blurb"], Tile(245, 158, 11)),
            }),
            new ToolSection(_s["tools.windows"].ToUpperInvariant(), new[]
            {
                new ToolCard("diskmgmt", "\uEDA2", _s["menu.diskmgmt"], _s["tools.disk.blurb"], Tile(14, 142, 240)),
                new ToolCard("health", "\uE95E", _s["tools.health"], _s["tools.health.blurb"], Tile(20, 184, 166)),
            }),
        };
        FootnoteCard.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The gradient runs diagonally from the top-left corner (first color) to the bottom-right
    /// corner (second color).
    /// </summary>
    private static Brush Gradient(byte r1, byte g1, byte b1, byte r2, byte g2, byte b2) => new LinearGradientBrush
    {
        StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1),
        GradientStops =
        {
            new GradientStop { Color = ColorHelper.FromArgb(255, r1, g1, b1), Offset = 0 },
            new GradientStop { Color = ColorHelper.FromArgb(255, r2, g2, b2), Offset = 1 },
        },
    };

    // 1 column below 640px, 2 at 640–1000, 3 above 1000 — so cards never shrink to slivers.
    private void OnToolGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // A zero width is skipped because it would give an ItemWidth of Floor(0 / 1) - 1 = -1.
        if (sender is not GridView gv || gv.ItemsPanelRoot is not ItemsWrapGrid gvGrid || e.NewSize.Width <= 0) return;
        int cols = e.NewSize.Width >= 1000 ? 3 : e.NewSize.Width >= 640 ? 2 : 1;
        // Example: a width of 1500 gives 3 columns and an ItemWidth of Floor(500) - 1 = 499, so
        // three items fit in 1497px within the 1500px row.
        gvGrid.ItemWidth = Math.Floor(e.NewSize.Width / cols) - 1;
    }

    private void OnRepairGridSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The sender is ignored and RepairGrid is always used; its thresholds are lower, so at
        // 800px there are 2 columns of Floor(400) - 1 = 399.
        if (RepairGrid.ItemsPanelRoot is not ItemsWrapGrid wg || e.NewSize.Width <= 0) return;
        int cols = e.NewSize.Width >= 900 ? 3 : e.NewSize.Width >= 600 ? 2 : 1;
        wg.ItemWidth = Math.Floor(e.NewSize.Width / cols) - 1;
    }

    // ------------------------------------------------------------------
    // Card dispatch
    // ------------------------------------------------------------------

    private async void OnCardClick(object sender, ItemClickEventArgs e)
    {
        if (_toolBusy || e.ClickedItem is not ToolCard card) return;
        _toolBusy = true;
        try
        {
            // Any key not listed below falls through the switch, and the finally simply clears the
            // busy flag.
            switch (card.Key)
            {
                // Repair
                case "video": await RunRepairAsync(RepairVideo); break;
                case "photo": await RunRepairAsync(RepairPhoto); break;
                case "document": await RunRepairAsync(RepairDocument); break;

                // Windows
                case "diskmgmt": Launch("diskmgmt.msc"); break;

                // Cards that belong to other pages
                case "backup":
                // "backup" and "image" share this branch; "backup" reaches the default arm of the
                // switch expression below.
                case "image":
                case "partitions":
                    // If the main window is not a MainWindow, this click does nothing.
                    if (App.MainAppWindow is MainWindow w)
                        w.SelectCategory(card.Key switch
                        {
                            "partitions" => HomeCategory.LostPartitions,
                            "image" => HomeCategory.Images,
                            // Backing up a drive is an action card of the hard-drive list.
                            _ => HomeCategory.HardDrives,
                        });
                    break;
                case "rescue":
                    await ShowRescueGuideAsync();
                    break;

                // Utilities
                case "text":
                    // The owner handle anchors any file dialog the search opens to this window.
                    await TextSearchDialog.ShowAsync(XamlRoot, OwnerHandle);
                    break;
                case "health":
                    // The finally hides the overlay again even if the health dialog throws.
                    Busy.Visibility = Visibility.Visible;
                    try { await DriveHealthDialog.ShowAsync(XamlRoot); }
                    finally { Busy.Visibility = Visibility.Collapsed; }
                    break;
            }
        }
        finally { _toolBusy = false; }
    }

    /// <summary>Every repair runs the same way: pick a file, repair it, say what happened.</summary>
    private async Task RunRepairAsync(Func<Task> repair)
    {
        if (_repairRunning) return;
        _repairRunning = true;
        // Disabling the grid and raising the overlay make the running repair visible; the finally
        // below restores both on every exit path.
        RepairGrid.IsEnabled = false;
        // Closes the previous result so an old message is not left next to a new run.
        Info.IsOpen = false;
        Busy.Visibility = Visibility.Visible;
        try
        {
            await repair();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Only these three exception types become an error message; any other exception is not
            // caught here and passes to the caller.
            Show(InfoBarSeverity.Error, "Repair failed", ex.Message);
        }
        finally
        {
            Busy.Visibility = Visibility.Collapsed;
            RepairGrid.IsEnabled = true;
            _repairRunning = false;
        }
    }

    private async Task RepairVideo()
    {
        // A null path means the picker was cancelled, and the repair ends without any message.
        string? path = Pick("Choose the video that won't play", ("Videos", VideoPatterns));
        if (path is null) return;

        // Task.Run moves the repair off the UI thread; the await brings the result back before the
        // page is updated.
        var result = await Task.Run(() => VideoRepair.Repair(path));
        // A missing reference is detected only by the word "reference" in a failed result's
        // message, ignoring case; a success never triggers the reference path.
        if (!result.Success && result.Message.Contains("reference", StringComparison.OrdinalIgnoreCase))
        {
            // Declining the dialog ends the repair without a report, as a cancelled pick does.
            if (!await AskForReferenceAsync("This video's index is missing", "Choose a WORKING video recorded on the same camera or phone with the same settings (resolution and frame rate). Its codec setup is used to rebuild the damaged one."))
                return;
            string? reference = Pick("Choose a working video from the same device", ("Videos", VideoPatterns));
            if (reference is null) return;
            // The second result replaces the first and is reported whatever it is; there is no
            // third attempt.
            result = await Task.Run(() => VideoRepair.Repair(path, reference));
        }
        Report(result.Success, "Video", result.Message, result.OutputPath);
    }

    private async Task RepairPhoto()
    {
        string? path = Pick("Choose the photo that won't open", ("Photos", PhotoPatterns));
        if (path is null) return;

        var result = await Task.Run(() => PhotoRepair.Repair(path));
        // Same reference detection and single retry as RepairVideo.
        if (!result.Success && result.Message.Contains("reference", StringComparison.OrdinalIgnoreCase))
        {
            if (!await AskForReferenceAsync("This photo's header is damaged", "Choose a WORKING photo taken with the same camera or phone, at the same size and quality setting. Its header is used to decode the damaged photo."))
                return;
            string? reference = Pick("Choose a working photo from the same camera", ("Photos", PhotoPatterns));
            if (reference is null) return;
            result = await Task.Run(() => PhotoRepair.Repair(path, reference));
        }
        Report(result.Success, "Photo", result.Message, result.OutputPath);
    }

    private async Task RepairDocument()
    {
        string? path = Pick("Choose the document that won't open", ("Office and OpenDocument files",
            "*.docx;*.docm;*.dotx;*.xlsx;*.xlsm;*.xltx;*.pptx;*.pptm;*.potx;*.ppsx;" +
            "*.odt;*.ott;*.ods;*.ots;*.odp;*.otp"));
        if (path is null) return;

        // A document that passes this check is not salvaged; the user gets an informational notice
        // instead.
        bool healthy = await Task.Run(() => DocumentSalvage.IsHealthy(path));
        if (healthy)
        {
            Show(InfoBarSeverity.Informational, "Nothing to repair",
                "Every part of this document checks out. If Office still refuses it, it may be " +
                "password-protected or from a newer Office version.");
            return;
        }

        var result = await Task.Run(() => DocumentSalvage.TrySalvage(path));
        // A null salvage result counts as a failure; otherwise the message counts the parts, e.g.
        // 5 intact and 2 damaged gives "5 intact part(s) rebuilt into a repaired copy; 2 damaged
        // part(s) gave up their text. Saved: …", and the first saved path is revealed.
        if (result is null)
            Report(false, "Document", "No readable parts were found; the content is gone or overwritten.", null);
        else
            Report(true, "Document",
                $"{result.IntactParts} intact part(s) rebuilt into a repaired copy" +
                (result.DamagedParts > 0 ? $"; {result.DamagedParts} damaged part(s) gave up their text" : "") +
                ". Saved: " + string.Join(", ", result.AllPaths.Select(Path.GetFileName)) + ".",
                result.AllPaths.First());
    }

    /// <summary>
    /// A success becomes a success notice; a failure whose message contains "left unchanged" or
    /// "structurally complete" becomes an informational notice; any other failure becomes an error.
    /// </summary>
    private void Report(bool success, string what, string message, string? output)
    {
        if (success)
        {
            Show(InfoBarSeverity.Success, what + " repaired", message);
            // The output is revealed only on success and only when a path was returned.
            if (output is not null) AppActions.Reveal(output);
        }
        else if (message.Contains("left unchanged", StringComparison.OrdinalIgnoreCase)
                 || message.Contains("structurally complete", StringComparison.OrdinalIgnoreCase))
            Show(InfoBarSeverity.Informational, "Nothing to repair", message);   // a diagnosis, not a failure
        else
            Show(InfoBarSeverity.Error, what + " could not be repaired", message);
    }

    /// <summary>
    /// Returns true only for the primary button; Cancel, or any other way the dialog closes, counts
    /// as declining.
    /// </summary>
    private async Task<bool> AskForReferenceAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Choose reference…",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            PrimaryButtonStyle = (Style)Application.Current.Resources["ModernistPrimaryButton"],
        };
        return await DialogTheme.ShowThemedAsync(dialog) == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Explains the rescue USB for a PC that will not start: a bootable stick that can copy a
    /// user's files elsewhere and scan for deleted ones. Building it needs the Windows ADK, so
    /// this either points to the build script or to the ADK download.
    /// </summary>
    private async Task ShowRescueGuideAsync()
    {
        // The path is built under the 32-bit Program Files folder, and only the existence of this
        // folder is checked, not what it contains.
        string adk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Windows Kits", "10", "Assessment and Deployment Kit", "Windows Preinstallation Environment");
        bool ready = Directory.Exists(adk);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Rescue a PC that won't start",
            Content = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Text = "The rescue USB starts the broken PC into a small recovery environment " +
                    $"(Windows PE) with CalviRa Rescue, which can:\n" +
                    $"  •  copy Desktop, Documents, Pictures and other personal folders to an external drive;\n" +
                    $"  •  scan for and recover deleted files.\n\n" +
                    (ready
                        ? "Windows PE is installed on this PC. Run scripts\\build-rescue-usb.ps1 -UsbDrive F: " +
                          "from an Administrator PowerShell to write the stick (it will be erased)."
                        : "Making the stick needs Microsoft's free Windows ADK and its Windows PE add-on on " +
                          "this (working) PC. Install both, then come back here.") +
                    "\n\nThen boot the broken PC from the USB stick and choose that drive.",
            },
            PrimaryButtonText = ready ? "OK" : "Get Windows ADK",
            CloseButtonText = ready ? "" : "Close",
            PrimaryButtonStyle = (Style)Application.Current.Resources["ModernistPrimaryButton"],
        };
        // The download link opens only when the primary button is pressed and the folder was
        // missing; when ready, the primary button just closes, and the empty close text hides the
        // second button.
        if (await DialogTheme.ShowThemedAsync(dialog) == ContentDialogResult.Primary && !ready)
            Launch("https://learn.microsoft.com/windows-hardware/get-started/adk-install");
    }

    /// <summary>
    /// The "All files" filter is always offered second; callers treat a null return as a cancelled
    /// pick.
    /// </summary>
    private string? Pick(string title, (string Name, string Patterns) filter) =>
        FolderDialogInterop.PickFile(OwnerHandle, title, filter, ("All files", "*.*"));

    /// <summary>
    /// A page that is no longer loaded sends the message to the main window instead; if that window
    /// is not a MainWindow, the message still goes to this page's InfoBar.
    /// </summary>
    private void Show(InfoBarSeverity severity, string title, string message)
    {
        // A repair runs from this page, but its result may arrive after the user already left it.
        if (!IsLoaded && App.MainAppWindow is MainWindow w)
        {
            w.ShowNotice(severity, title, message);
            return;
        }
        Info.Severity = severity;
        Info.Title = title;
        Info.Message = message;
        Info.IsOpen = true;
    }

    private void Launch(string target)
    {
        // Shell execution lets a console name such as diskmgmt.msc, or a web address, open with
        // its registered handler; only Win32Exception is turned into a message.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Win32Exception ex) { Show(InfoBarSeverity.Error, "Could not open it", ex.Message); }
    }
}
