/*
 * Collects the home page's scan options and turns them into a scan request. File-type checkboxes
 * can be filtered by a search box, and both that box and the name box tick any types their text
 * identifies. Option changes flow into UpdateOptionsSummary, which rewrites the summary labels and
 * repaints the Quick/Full pair and the start button. A segment click or a drive-card click reaches
 * OnSearchClick, which checks the selection, builds a ScanRequest from the checkboxes, keyword and
 * folder filter, and hands it to the main window. The handlers share _selected, _category,
 * _folderFilter and _componentsReady, and several of them do nothing until _componentsReady is
 * set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DraraTo.App.Views;

public sealed partial class HomePage
{
    /// <summary>File type rows, matching xaml order.</summary>
    private (CheckBox Box, FileCategory Category)[] FileTypeItems =>
    [
        (FilterPhotos, FileCategory.Photos),
        (FilterDocs, FileCategory.Documents),
        (FilterVideo, FileCategory.Video),
        (FilterAudio, FileCategory.Audio),
        (FilterEmail, FileCategory.Email),
        (FilterArchives, FileCategory.Archives),
        (FilterDatabase, FileCategory.Database),
        (FilterWeb, FileCategory.WebFiles),
        (FilterBookmarks, FileCategory.Bookmarks),
        (FilterUnsaved, FileCategory.Unsaved),
        (FilterGames, FileCategory.Games),
        (FilterOther, FileCategory.Other),
    ];

    /// <summary>The label shown on a file type box.</summary>
    private static string TypeLabel(CheckBox box) => box.Content as string ?? "";

    /// <summary>A type matches when the query identifies it, or appears in its label
    /// or in one of its extensions.</summary>
    private static bool TypeMatches(CheckBox box, FileCategory category, string query)
    {
        // An empty query matches every type, so clearing the search box brings every row back.
        if (query.Length == 0) return true;
        // FileTypeQuery.Identifies gets the first say; only if it declines are the label and the
        // extension list searched for the query as a plain substring.
        if (FileTypeQuery.Identifies(TypeLabel(box), box.Tag as string, query, category))
            return true;
        if (TypeLabel(box).Contains(query, System.StringComparison.OrdinalIgnoreCase))
            return true;
        // Tag holds space-separated extensions, so a query of "pn" matches a Tag of "jpg png"
        // through "png"; a box with no string Tag has no extensions and fails here.
        var extensions = (box.Tag as string ?? "")
            .Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        return extensions.Any(word => word.Contains(query, System.StringComparison.OrdinalIgnoreCase));
    }

    private void OnFileTypeSearchChanged(object sender, TextChangedEventArgs e) => ApplyFileTypeSearch();

    private void OnFileTypeSearchKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Enter ticks the one visible type; with zero or several rows visible the key is left
        // unhandled and nothing changes.
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        var matches = FileTypeItems.Where(i => i.Box.Visibility == Visibility.Visible).ToList();
        if (matches.Count != 1) return;
        matches[0].Box.IsChecked = true;
        // Clearing the text fires OnFileTypeSearchChanged, which shows all rows again.
        FileTypeSearch.Text = "";
        e.Handled = true;
    }

    private void ApplyFileTypeSearch()
    {
        // Nothing is touched until _componentsReady is set.
        if (!_componentsReady) return;
        string query = FileTypeSearch.Text.Trim();
        int visible = 0;
        foreach (var (box, category) in FileTypeItems)
        {
            bool match = TypeMatches(box, category, query);
            box.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
            if (match) visible++;
        }
        // The empty-state text shows only when the query hid every row.
        FileTypeEmpty.Visibility = visible == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Searching also ticks the types the query identifies; this only ever ticks, so narrowing
        // the search never clears an earlier tick.
        TickTypesFor(query);
    }

    /// <summary>The name box also ticks the file types its text identifies.</summary>
    private void OnNameContainsChanged()
    {
        // Like the search box, the name text only adds ticks; it never removes one.
        TickTypesFor(KeywordBox.Text);
        UpdateOptionsSummary();
    }

    private void TickTypesFor(string text)
    {
        foreach (var (box, category) in FileTypeItems)
            if (FileTypeQuery.Identifies(TypeLabel(box), box.Tag as string, text, category))
                box.IsChecked = true;
    }

    /// <summary>The suggestion with the type it picks, so that the match is visible.</summary>
    private string DescribeSuggestion(string suggestion)
    {
        // FirstOrDefault over value tuples yields a tuple with a null Box when nothing matches,
        // which is what the null check below tests.
        var match = FileTypeItems.FirstOrDefault(i => FileTypeQuery.Identifies(
            TypeLabel(i.Box), i.Box.Tag as string, suggestion, i.Category));
        // A match appends the type's label after a spaced dot; no match returns the suggestion
        // unchanged.
        return match.Box is null ? suggestion : suggestion + "   ·   " + TypeLabel(match.Box);
    }

    private void OnOptionsChanged(object sender, object e) => UpdateOptionsSummary();

    private void OnPageSizeChangedCompact(object sender, SizeChangedEventArgs e)
    {
        // Below 820 high the page counts as compact, and below 1000 wide the hero art is hidden; a
        // 1200 by 800 page is compact but not narrow, so the hero shows at 96 high.
        bool compact = e.NewSize.Height < 820;
        bool narrow = e.NewSize.Width < 1000;
        HeroArt.Visibility = (_category == HomeCategory.Removable && !narrow) ? Visibility.Visible : Visibility.Collapsed;
        PartsArt.Visibility = (_category == HomeCategory.LostPartitions && !narrow) ? Visibility.Visible : Visibility.Collapsed;
        // The camera formats panel may not exist; when it does, it stacks vertically below 900
        // wide.
        if (_cameraFormats is not null)
            _cameraFormats.Orientation = e.NewSize.Width < 900 ? Orientation.Vertical : Orientation.Horizontal;
        // EmptyArt is only changed for removable drives; other categories keep whatever visibility
        // it already has.
        if (_category == HomeCategory.Removable)
            EmptyArt.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        HeroArt.Height = compact ? 96 : 120;
    }

    private void UpdateDrivesArt()
    {
        // Uses the same 1000 width threshold as the hero art, but reads the page's current
        // ActualWidth rather than a new size.
        DrivesArtHost.Visibility = _category == HomeCategory.Removable && ActualWidth >= 1000
            ? Visibility.Visible : Visibility.Collapsed;

        const double BaseTop = 56;
        double top = BaseTop;
        // With the info bar open and measured, the art starts 4 below the bar's bottom edge in the
        // host's coordinates; otherwise it sits at the fixed top of 56.
        if (HomeInfoBar.IsOpen && HomeInfoBar.ActualHeight > 0 && DrivesArtHost.Parent is UIElement host)
        {
            top = HomeInfoBar.TransformToVisual(host).TransformPoint(
                new Windows.Foundation.Point(0, HomeInfoBar.ActualHeight)).Y + 4;
        }
        DrivesArtHost.Margin = new Thickness(0, top, 20, 0);
    }

    private void OnHomeInfoBarSizeChanged(object sender, SizeChangedEventArgs e) => UpdateDrivesArt();
    private void OnHomeInfoBarClosed(InfoBar sender, InfoBarClosedEventArgs args) => UpdateDrivesArt();

    private void OnActionsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The panel may not yet be an ItemsWrapGrid, or the width may still be zero; either way
        // there is nothing to size.
        if (ActionsGrid.ItemsPanelRoot is not ItemsWrapGrid panel || e.NewSize.Width <= 0) return;
        int columns = e.NewSize.Width >= 520 ? 2 : 1;
        UpdateDrivesArt();
        // At 700 wide there are two columns, each floor(350) - 1 = 349, one less than half so both
        // fit on a row; at 500 wide one item of 499 fills the row.
        panel.ItemWidth = Math.Floor(e.NewSize.Width / columns) - 1;
    }

    private void OnSegmentClick(object sender, RoutedEventArgs e)
    {
        // The tag is the scan mode index, "0" for Quick and "1" for Full.
        if (sender is not Button { Tag: string tag }) return;
        // Quick on a source that cannot be quick-scanned switches to Full, explains why, and still
        // starts the scan if a source is selected.
        if (tag == "0" && !CanQuickScan)
        {
            if (ScanModeCombo.SelectedIndex != 1)
                ScanModeCombo.SelectedIndex = 1; // fires OnOptionsChanged and repaints.
            else
                UpdateScanModeSegment(); // already Full; keep the button label and color in sync.
            ShowInfo(InfoBarSeverity.Informational,
                "Full scan is required",
                "This source has no file-system records a quick scan can read. Full scan stays selected.");
            if (_selected is not null) OnSearchClick(sender, e);
            return;
        }
        // A tag that is not a number is ignored.
        if (!int.TryParse(tag, out int mode)) return;
        if (ScanModeCombo.SelectedIndex != mode)
            ScanModeCombo.SelectedIndex = mode; // fires OnOptionsChanged and repaints.
        else
            UpdateScanModeSegment(); // already on this mode; keep label and color in sync.
        OnSearchClick(sender, e);
    }

    /// <summary>
    /// With nothing selected Quick counts as available; a disk image never allows it, and other
    /// targets depend on their detected file system.
    /// </summary>
    private bool CanQuickScan => _selected is null
        || (_selected.Kind != TargetKind.DiskImage && FileSystemDetector.SupportsQuickScan(_selected.FileSystem));

    private void UpdateScanModeSegment()
    {
        var res = Microsoft.UI.Xaml.Application.Current.Resources;
        // Index 1 of the combo is Full scan; any other index is treated as Quick.
        bool deep = ScanModeCombo.SelectedIndex == 1;

        // Quick Scan is never disabled: it auto-upgrades to Full when needed.
        QuickSegment.IsEnabled = true;
        ToolTipService.SetToolTip(QuickSegment, CanQuickScan
            ? "Find files using file-system records, including unknown file extensions."
            : "This source requires Full scan. Select a supported partition for Quick scan.");
        ToolTipService.SetToolTip(FullSegment,
            "Search file-system records, then search raw data for supported file signatures.");

        // Exactly one of the pair is painted as selected, following the combo.
        foreach (var (button, selected) in new (Button Button, bool Selected)[] { (QuickSegment, !deep), (FullSegment, deep) })
            PaintModeButton(button, selected, res);

        // The start button's caption follows the mode, and its tooltip also covers the
        // no-selection case.
        SearchButtonText.Text = deep ? _s["home.start.full"] : _s["home.start.quick"];
        ToolTipService.SetToolTip(SearchButton,
            _selected is null ? "Select a drive, card, or disk image first."
            : deep ? "Start a full scan of the selected source."
            : "Start a quick scan of the selected source.");
        PaintPrimaryButton(SearchButton, res);
    }

    private static void PaintPrimaryButton(Button button, ResourceDictionary res)
    {
        var accent = (Microsoft.UI.Xaml.Media.Brush)res["ModernistAccentBrush"];
        var fg = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
        button.Background = accent;
        button.Foreground = fg;
        button.BorderThickness = new Thickness(0);
        // Override theme resources so PointerOver/Pressed do not fade back to white-on-white.
        foreach (var key in new[] { "ButtonBackground", "ButtonBackgroundPointerOver", "ButtonBackgroundPressed", "ButtonBackgroundDisabled" })
            button.Resources[key] = accent;
        // The disabled keys get the accent colors too, so a disabled start button keeps the same
        // look.
        foreach (var key in new[] { "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed", "ButtonForegroundDisabled" })
            button.Resources[key] = fg;
    }

    /// <summary>
    /// Unlike the primary button, no disabled keys are set here, so a disabled segment falls back
    /// to the theme.
    /// </summary>
    private static void PaintModeButton(Button button, bool selected, ResourceDictionary res)
    {
        var fill = selected ? (Microsoft.UI.Xaml.Media.Brush)res["ModernistInfoBrush"]
                            : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        var ring = selected ? (Microsoft.UI.Xaml.Media.Brush)res["ModernistInfoBrush"]
                            : (Microsoft.UI.Xaml.Media.Brush)res["ModernistBorderBrush"];
        var fg   = selected ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)
                            : (Microsoft.UI.Xaml.Media.Brush)res["ModernistTextBrush"];
        button.Background = fill;
        button.BorderBrush = ring;
        button.Foreground = fg;
        button.BorderThickness = new Thickness(1);
        button.FontWeight = selected ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal;
        // The hover and pressed keys get the same brushes, so the selected state does not flicker
        // while the pointer is on the button.
        foreach (var key in new[] { "ButtonBackground", "ButtonBackgroundPointerOver", "ButtonBackgroundPressed" })
            button.Resources[key] = fill;
        foreach (var key in new[] { "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed" })
            button.Resources[key] = fg;
        foreach (var key in new[] { "ButtonBorderBrush", "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed" })
            button.Resources[key] = ring;
    }

    private void OnFileTypesAllClick(object sender, RoutedEventArgs e)
    {
        // Clearing the search after ticking re-shows every row via TextChanged; without it, hidden
        // rows would be ticked but out of view.
        foreach (var (box, _) in FileTypeItems) box.IsChecked = true;
        FileTypeSearch.Text = "";
        UpdateOptionsSummary();
    }

    private void OnFileTypesNoneClick(object sender, RoutedEventArgs e)
    {
        foreach (var (box, _) in FileTypeItems) box.IsChecked = false;
        FileTypeSearch.Text = "";
        UpdateOptionsSummary();
    }

    private void UpdateOptionsSummary()
    {
        if (!_componentsReady) return;
        var selected = FileTypeItems.Where(i => i.Box.IsChecked == true)
                                    .Select(i => TypeLabel(i.Box))
                                    .ToList();
        // The start button is enabled on every update; having no types ticked is caught in
        // OnSearchClick instead.
        SearchButton.IsEnabled = true;

        // With 12 types, all ticked gives "all file types", two ticked gives their labels joined
        // by a comma, and five ticked gives "5 file types".
        string summary = selected.Count == FileTypeItems.Length ? "all file types"
            : selected.Count == 0 ? "no file types"
            : selected.Count <= 2 ? string.Join(", ", selected)
            : $"{selected.Count} file types";
        // The count form reads as "5 / 12"; the all and none cases get their own wording.
        FileTypeSummary.Text = selected.Count == FileTypeItems.Length ? _s["home.filetypes.all"]
            : selected.Count == 0 ? "No file types selected"
            : $"{selected.Count} / {FileTypeItems.Length}";

        // Unallocated only applies to Full Scan.
        UnallocatedOnlyCheckBox.IsEnabled = ScanModeCombo.SelectedIndex == 1;

        // Quick/Full segmented pair: Quick is always clickable (auto-upgrades
        // to Full), so we only repaint the visual state, never disable it.
        UpdateScanModeSegment();

        // The trailing "Scan options" label changes only under a non-default
        // option; otherwise it reverts to the plain label.
        bool hasOption = selected.Count != FileTypeItems.Length
            || !string.IsNullOrWhiteSpace(KeywordBox.Text);
        // For example the options label, then the summary, then the trimmed keyword, joined by
        // spaced dots.
        OptionsSummary.Text = hasOption
            ? _s["home.options"] + " · " + summary + (string.IsNullOrWhiteSpace(KeywordBox.Text) ? "" : " · " + KeywordBox.Text.Trim())
            : _s["home.options"];
    }

    private void OnCardScanClick(object sender, RoutedEventArgs e)
    {
        // Only a card whose DataContext is a DriveCardViewModel can start a scan.
        if ((sender as FrameworkElement)?.DataContext is not DriveCardViewModel vm) return;
        // A drive card is a different source from the folder that was being
        // previewed, so the folder restriction cannot apply to it.
        if (_folderFilter is null || _selected is null || !SameVolume(vm.Target, _selected))
        {
            _folderFilter = null;
            _folderFilterLabel = null;
            HighlightLocation(null);
        }
        // Selection comes after the folder check because that check compares the card with the
        // previous selection.
        SetSelection(vm.Target);
        // Start the scan immediately. Quick Scan auto-upgrades to Full if the
        // partition's file system has no record data to read.
        OnSearchClick(sender, e);
    }

    /// <summary>The same partition or card, however it is reached, such as a drive
    /// card and its device path.</summary>
    private static bool SameVolume(ScanTarget a, ScanTarget b) =>
        string.Equals(a.DevicePath, b.DevicePath, StringComparison.OrdinalIgnoreCase)
        && a.StartOffset == b.StartOffset && a.Length == b.Length;

    /// <summary>The path of a folder below its drive root, for narrowing a scan;
    /// null for a drive root itself.</summary>
    private static string? FolderScope(string folderPath)
    {
        // "D:\Photos\2020\" becomes "D:\Photos\2020" with root "D:\", and the slice below gives
        // "\Photos\2020".
        string path = Path.GetFullPath(folderPath).TrimEnd('\\');
        string root = Path.GetPathRoot(path) ?? "";
        // A drive root such as "D:\" trims to "D:", which is no longer than its root, so null is
        // returned.
        if (root.Length == 0 || path.Length <= root.TrimEnd('\\').Length) return null;
        return "\\" + path[root.Length..].Trim('\\');
    }

    private void OnSearchClick(object sender, RoutedEventArgs e)
    {
        // Without a source nothing is built; the user is told to pick one.
        if (_selected is null)
        {
            ShowInfo(InfoBarSeverity.Informational, "Select a source",
                "Choose a drive, memory card, or disk image, then start the scan.");
            return;
        }

        // Belt and braces: a stray click path that reaches here with Quick on
        // an unsupported source must run as a Full scan, not a misreported empty Quick.
        if (!CanQuickScan) ScanModeCombo.SelectedIndex = 1;

        var fileTypes = FileTypeItems;
        // An empty selection is refused here.
        if (!fileTypes.Any(i => i.Box.IsChecked == true))
        {
            ShowInfo(InfoBarSeverity.Informational, "No file types selected",
                "Pick at least one file type in Scan options.");
            return;
        }

        // Null is passed when every box is ticked and a set of the ticked categories otherwise.
        IReadOnlySet<FileCategory>? categories = fileTypes.All(i => i.Box.IsChecked == true)
            ? null
            : fileTypes.Where(i => i.Box.IsChecked == true).Select(i => i.Category).ToHashSet();

        var request = new ScanRequest(
            _selected,
            DeepScan: ScanModeCombo.SelectedIndex == 1,
            CarveUnallocatedOnly: UnallocatedOnlyCheckBox.IsChecked == true,
            Categories: categories,
            Keyword: string.IsNullOrWhiteSpace(KeywordBox.Text) ? null : KeywordBox.Text.Trim(),
            FolderFilter: _folderFilter);

        // The mode just used is saved as the default.
        _settings.DeepScanDefault = request.DeepScan;

        // If the main window is not a MainWindow the request is dropped and an error is shown.
        if (App.MainAppWindow is MainWindow mw) mw.StartScan(request);
        else ShowInfo(InfoBarSeverity.Error, "Could not start the scan",
            "The main window is not ready. Close the app and open it again.");
    }
}
