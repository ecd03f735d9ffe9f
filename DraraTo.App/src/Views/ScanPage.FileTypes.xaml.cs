using System.IO;
using System.Text.Json;
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DraraTo.App.Views;

public sealed partial class ScanPage : Page {
    /// <summary>
    /// Settles the leave dialog before navigating.  Returns true when
    /// the user has chosen to leave (scan stopped or allowed to run).
    /// </summary>
    public async Task<bool> ConfirmLeaveScanAsync() {
        if (!_scanning)
            return true;

        // Already showing the confirmation — stay put.
        if (_scanDialogOpen)
            return false;

        // Set before the dialog is built so a second navigation attempt during the await returns
        // false instead of stacking another dialog.
        _scanDialogOpen = true;
        var dialog = new LeaveScanDialog(
            root: XamlRoot!,
            stop: StopScanSafelyAsync);

        // Once the user confirms "stop and leave", close the dialog
        // without waiting for the scan to finish winding down —
        // then leave immediately.
        void HideIfStopConfirmed() {
            if (dialog.StopConfirmed)
                dialog.Hide();
        }

        // The dialog does not close itself when the stop is confirmed, so a half-second timer
        // polls StopConfirmed and hides it while the scan may still be winding down.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(500);
        timer.Tick += (_, _) => HideIfStopConfirmed();

        try {
            // Checked once before the timer starts so a stop confirmed before the first tick still
            // hides the dialog without waiting 500 ms.
            HideIfStopConfirmed();
            timer.Start();
            // Shown with the live scan figures.
            var result = await ShowLeaveScanDialogAsync(dialog);
            // "Continue scan" or dismissal keeps this page open; a stop that went through leaves
            // even when the poll above hid the dialog.
            return result == ContentDialogResult.Primary || dialog.StopConfirmed;
        }
        finally {
            // Runs even if showing the dialog throws, so the timer never keeps polling a dead
            // dialog and the guard flag is always cleared for the next request.
            timer.Stop();
            _scanDialogOpen = false;
        }
    }

    /// <summary>
    /// Start a scan using the settings chosen by the auto-diagnosis.
    /// If a scan is already running this is queued: it replaces the
    /// current scan's request and cancels the running scan.
    /// </summary>
    public void StartScan(ScanRequest request) {
        // Only the newest queued request is kept; an earlier pending one is overwritten.
        // Cancelling lets the running scan end so the pending request can start.
        if (_scanning) {
            _pendingRequest = request;
            _scanCts?.Cancel();
            return;
        }

        // Select the target drive (add it to the list if needed).
        var drives = DriveComboBox.Items.OfType<ScanTarget>().ToList();
        // A target is identified by device path plus start offset, so two partitions on one device
        // stay distinct entries.
        if (!drives.Any(t => t.DevicePath == request.Target.DevicePath && t.StartOffset == request.Target.StartOffset)) {
            drives.Add(request.Target);
            // Reassigning ItemsSource replaces the list so the added target can be selected on the
            // next line; First cannot fail because the target is now present.
            DriveComboBox.ItemsSource = drives;
        }
        DriveComboBox.SelectedItem = drives.First(t => t.DevicePath == request.Target.DevicePath && t.StartOffset == request.Target.StartOffset);

        // A null DeepScan counts as deep; only an explicit false picks quick mode (index 0).
        ScanModeRadios.SelectedIndex = request.DeepScan != false ? 1 : 0;
        UnallocatedOnlyCheckBox.IsChecked = request.CarveUnallocatedOnly;

        // File types: tick the named ones, or all of them for "Everything".
        foreach (var (box, category) in FileTypeItems)
            box.IsChecked = request.Categories == null || request.Categories.Contains(category);
        UpdateFileTypesLabel();

        KeywordBox.Text = request.Keyword ?? "";

        _folderFilter = request.FolderFilter;

        // Starts through the same handler as a user click, so the controls set above are what the
        // scan reads.
        OnScanButtonClick(this, new Microsoft.UI.Xaml.RoutedEventArgs());
    }

    (CheckBox Box, FileCategory Category)[] FileTypeItems => new (CheckBox, FileCategory)[] {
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
    };

    static string TypeLabel(CheckBox box) => box.Content as string ?? "";

    static bool TypeMatches(CheckBox box, FileCategory category, string query) {
        if (query.Length == 0) return true;
        // The same ruleset decides both the display and the action, so
        // typing "pdf" lists Documents and the Documents row as the
        // thing the button will act on.
        if (FileTypeQuery.Identifies(TypeLabel(box), box.Tag as string, query, category))
            return true;
        // Falls back to plain substring matches on the label and on each space-separated tag word;
        // these rows are shown but not ticked.
        if (TypeLabel(box).Contains(query, StringComparison.OrdinalIgnoreCase))
            return true;
        var words = (box.Tag as string ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Any(word => word.Contains(query, StringComparison.OrdinalIgnoreCase));
    }

    void OnFileTypeSearchChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        => ApplyFileTypeSearch();

    void OnFileTypeSearchKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e) {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        var visible = FileTypeItems.Where(i => i.Box.Visibility == Visibility.Visible).ToList();
        // Enter ticks a row only when the search narrows to exactly one; with zero or several
        // visible it does nothing and the key is left unhandled.
        if (visible.Count != 1) return;
        visible[0].Box.IsChecked = true;
        FileTypeSearch.Text = "";
        e.Handled = true;
    }

    void ApplyFileTypeSearch() {
        if (!_componentsReady) return;
        var query = FileTypeSearch.Text.Trim();
        var shown = 0;
        foreach (var (box, category) in FileTypeItems) {
            var show = TypeMatches(box, category, query);
            box.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show) shown++;
        }
        FileTypeEmpty.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Ticking only adds; rows that stop matching as the query changes keep their check state.
        TickTypesFor(query);
    }

    /// <summary>
    /// When the typed words identify a file type, tick it so what the
    /// scan collects matches what the list shows. Rows the words merely
    /// contain are not changed.
    /// </summary>
    void TickTypesFor(string text) {
        foreach (var (box, category) in FileTypeItems) {
            if (FileTypeQuery.Identifies(TypeLabel(box), box.Tag as string, text, category))
                box.IsChecked = true;
        }
    }

    void OnFileTypeToggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        => UpdateFileTypesLabel();

    void OnFileTypesAllClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) {
        foreach (var (box, _) in FileTypeItems)
            box.IsChecked = true;
        FileTypeSearch.Text = "";
        UpdateFileTypesLabel();
    }

    void OnFileTypesNoneClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) {
        foreach (var (box, _) in FileTypeItems)
            box.IsChecked = false;
        FileTypeSearch.Text = "";
        UpdateFileTypesLabel();
    }

    void UpdateFileTypesLabel() {
        if (!_componentsReady) return;
        var all = FileTypeItems;
        var selected = all.Where(i => i.Box.IsChecked == true).Select(i => TypeLabel(i.Box)).ToList();
        // Example: 2 of 12 ticked shows their labels joined by commas; 5 of 12 shows "5 of 12
        // types".
        FileTypeSummary.Text = selected.Count == all.Length ? "All file types"
            : selected.Count == 0 ? "No file types selected"
            : selected.Count <= 3 ? string.Join(", ", selected)
            : $"{selected.Count} of {all.Length} types";
    }

    // Null = no filter (every known file type counts as a result).
    HashSet<FileCategory>? BuildCategoryFilter() {
        var all = FileTypeItems;
        // All ticked returns null rather than the full set, so the scan applies no category filter
        // at all; none ticked returns an empty set.
        if (all.All(item => item.Box.IsChecked == true))
            return null;
        return all.Where(item => item.Box.IsChecked == true)
                  .Select(item => item.Category)
                  .ToHashSet();
    }
}
