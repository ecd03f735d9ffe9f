/*
 * Part of the home page that fills its controls with localized text, runs the first-run tour and
 * shows its info and warning bars. ApplyLanguage calls ApplyStrings, then sets the title for the
 * current category and redraws the drive groups and scan-mode segment. The tour is a chain of
 * three teaching tips, each opened by the previous tip's handler. Both bars show a Restart as
 * Administrator action only while the app is not elevated.
 */
using System.Collections.Generic;
using System.Linq;
using DraraTo.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;
using Windows.System;

namespace DraraTo.App.Views;

/// <summary>
/// Home page: lists drives by category and sets up recovery scans.
/// </summary>
public sealed partial class HomePage : Page
{
    /// <summary>
    /// Assumes the first two scan-mode combo items are quick (index 0) and deep (index 1). Those
    /// two strings are reused for the segmented buttons.
    /// </summary>
    private void ApplyStrings()
    {
        SpecifyLabel.Text = _s["home.specify"];
                SpecifyHint.Text = _s["home.specify.hint"];
        ((ComboBoxItem)ScanModeCombo.Items[0]).Content = _s["home.mode.quick"];
        ((ComboBoxItem)ScanModeCombo.Items[1]).Content = _s["home.mode.deep"];
        FileTypesLabel.Text = _s["home.filetypes"];
        NameContainsLabel.Text = _s["home.namecontains"];
        UnallocatedOnlyCheckBox.Content = _s["home.skip"];
        QuickSegment.Content = _s["home.mode.quick"];
        FullSegment.Content = _s["home.mode.deep"];
        RefreshText.Text = _s["home.refresh"];
        OpenImageText.Text = _s["home.openimage"];
        DropTitle.Text = _s["home.drop.title"];
        DropOr.Text = _s["home.drop.or"];
        ((TextBlock)DropBrowse.Content).Text = _s["home.drop.browse"];
        DropSplit.Text = _s["home.drop.split"];
        DropNote.Text = _s["home.drop.note"];
        TargetLabel.Text = _s["home.target"];
        HelpLinkText.Text = _s["home.cantfind"];
        WarningAction.Content = _s["home.admin.action"];
        KeywordBox.PlaceholderText = _s["home.namecontains.hint"];
        // Passes the string source and all twelve file-type filter controls to
        // FileTypeLabels.Apply in one call.
        FileTypeLabels.Apply(_s,
                 FilterPhotos, FilterDocs, FilterVideo, FilterAudio, FilterEmail,
                 FilterArchives, FilterDatabase, FilterWeb, FilterBookmarks,
                 FilterUnsaved, FilterGames, FilterOther);
        // Redraws the selection text in the new language: with nothing selected it shows the
        // no-selection string, otherwise SetSelection rebuilds the text from _selected.
        if (_selected == null) { SelectionText.Text = _s["home.noselection"]; }
        else { SetSelection(_selected); }
    }

    private void ApplyLanguage()
    {
        ApplyStrings();
        // Every category not matched above falls back to the hard-drive title and subtitle.
        var (title, subtitle) = _category switch
        {
            HomeCategory.Removable => (_s["home.title.removable"], _s["home.sub.removable"]),
            HomeCategory.Images => (_s["home.title.images"], _s["home.sub.images"]),
            HomeCategory.LostPartitions => (_s["home.title.lost"], _s["home.sub.lost"]),
            _ => (_s["home.title.hard"], _s["home.sub.hard"]),
        };
        PageTitle.Text = title;
        PageSubtitle.Text = subtitle;
        // After the strings change, the drive groups and scan-mode segment are redrawn so their
        // text matches.
        RenderGroups();
        UpdateScanModeSegment();
    }

    /// <summary>Starts the first-run tour.</summary>
    public void StartTour()
    {
        // The tour counts as shown as soon as it starts, even if the user never reaches the last
        // tip.
        _settings.OnboardingShown = true;
        // Tie the tour to the first drive grid; without one, use the empty state.
        TipLocation.Target = _groupGrids.FirstOrDefault() is FrameworkElement grid
            ? grid
            : EmptyState;
        TipLocation.IsOpen = true;
    }

    /// <summary>
    /// Tour order is location, options, search. Each Next handler closes the current tip before
    /// targeting and opening the next, so only one tip is open at a time.
    /// </summary>
    private void OnTipLocationNext(TeachingTip sender, object args)
    {
        TipLocation.IsOpen = false;
        TipOptions.Target = ScanModeSegment;
        TipOptions.IsOpen = true;
    }

    private void OnTipOptionsNext(TeachingTip sender, object args)
    {
        TipOptions.IsOpen = false;
        TipSearch.Target = SearchButton;
        TipSearch.IsOpen = true;
    }

    /// <summary>
    /// The last step only closes its tip; nothing follows it.
    /// </summary>
    private void OnTipSearchDone(TeachingTip sender, object args) => TipSearch.IsOpen = false;

    // ── InfoBar hosting ───────────────────────────────────────────────────
    private void ShowInfo(InfoBarSeverity severity, string title, string message)
    {
        // Closing the bar first and reopening it last means a call made while the bar is already
        // open swaps in the new content and sets IsOpen from false back to true.
        HomeInfoBar.IsOpen = false;
        // The elevate button is added only when the process is not elevated and the message
        // contains "Administrator" in any case, e.g. "run as administrator". Otherwise it is set
        // to null, which clears a button left over from an earlier message.
        HomeInfoBar.ActionButton =
            !AppServices.IsElevated && message.Contains("Administrator", StringComparison.OrdinalIgnoreCase)
                ? AppServices.ElevateButton()
                : null;
        HomeInfoBar.Severity = severity;
        HomeInfoBar.Title = title;
        HomeInfoBar.Message = message;
        HomeInfoBar.IsOpen = true;
    }

    /// <summary>
    /// The page's warning bar (drives hidden without Administrator rights, BitLocker disks);
    /// its Restart as Administrator button shows only while the app is not elevated.
    /// </summary>
    private void ShowWarning(string title, string message, bool open)
    {
        WarningBar.Title = title;
        WarningBar.Message = message;
        // When already elevated, the restart action is hidden but the title and message still
        // show.
        WarningAction.Visibility = AppServices.IsElevated ? Visibility.Collapsed : Visibility.Visible;
        WarningBar.IsOpen = open;
    }

    /// <summary>"Can't find your drive?": says why drives can be missing.</summary>
    private void OnHelpElevateClick(object sender, RoutedEventArgs e) =>
        ShowWarning(_s["home.cantfind"],
            "Without Administrator rights Windows does not let the app open whole disks or partitions without a drive letter, so they are not listed. Restart the app as Administrator to see them.",
            true);

    private void OnWarningActionClick(object sender, RoutedEventArgs e)
    {
        // On success the elevated copy starts and this process exits; false means it did not start.
        if (!AppServices.RestartElevated())
            ShowInfo(InfoBarSeverity.Warning, "Could not restart", "Windows did not start the elevated copy, or the prompt was declined.");
    }

    /// <summary>Native handle of the main window.</summary>
    private static IntPtr OwnerHandle =>
        App.MainAppWindow is MainWindow main ? main.Handle : IntPtr.Zero;

    // ── BitLocker ─────────────────────────────────────────────────────────
    private static readonly Dictionary<string, bool> BitLockerCache = new();
}
