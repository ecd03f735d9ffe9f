/*
 * Manages the scan page's result list: its selection, column-header sorting, paired search boxes,
 * progress ring, summary text, localized labels, info bar and preview-device teardown. Every check
 * handler goes through SetChecked, which keeps the _checked set and the _checkedBytes total in
 * step. Each handler then calls UpdateResultsSummary, which works out the header tri-state,
 * counts, tooltips and button enablement from _view (the filtered rows on screen) and _all (every
 * recovered file). Tapping a column header only changes SortComboBox; OnSortChanged then redraws
 * the arrows and rebuilds the view.
 */
using System.Linq;
using System.IO;
using Windows.System;
using DraraTo.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using DraraTo.Core.Recovery;

namespace DraraTo.App.Views;

public sealed partial class ScanPage : Page
{
    /// <summary>
    /// A Recycle Bin scope matches any file flagged FromRecycleBin, whatever its folder. Any other
    /// scope matches its own folder or a subfolder. Adding "\\" before the prefix test keeps a
    /// scope of C:\Data from matching C:\Database.
    /// </summary>
    private static bool MatchesScope(RecoveredFileViewModel vm, string scope)
    {
        if (scope.EndsWith(@"\$Recycle.Bin", StringComparison.OrdinalIgnoreCase) && vm.Model.FromRecycleBin)
        {
            return true;
        }
        var folder = NormalizeFolder(vm.Folder);
        var target = NormalizeFolder(scope);
        return folder.Equals(target, StringComparison.OrdinalIgnoreCase)
               || folder.StartsWith(target + "\\", StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------ sorting by column header

    private void OnHeaderTapped(object sender, TappedRoutedEventArgs e)
    {
        // Each header's Tag holds its sort option index as text; a missing or non-numeric tag is
        // ignored. Changing SelectedIndex raises SelectionChanged, so OnSortChanged does the arrow
        // update and the rebuild.
        if (sender is FrameworkElement { Tag: string tag } && int.TryParse(tag, out int index))
        {
            // Tapping the active header again returns to the default order (index 0).
            SortComboBox.SelectedIndex = SortComboBox.SelectedIndex == index ? 0 : index;
        }
    }

    private void UpdateHeaderArrows()
    {
        foreach (var (textName, key, optionIndex) in HeaderSorts)
        {
            if (FindName(textName) is TextBlock label)
            {
                // Each label is rebuilt from its localized text, so arrows never pile up. Only the
                // header whose option is selected gets an arrow: ▼ for options 3 and 4, ▲ for the
                // rest.
                label.Text = _s[key] + (SortComboBox.SelectedIndex == optionIndex ? (optionIndex is 3 or 4 ? " ▼" : " ▲") : "");
            }
        }
    }

    // ------------------------------------------------------------------ filtering and results

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // The two boxes mirror each other. An edit in the narrow box is copied into SearchBox and
        // returns at once, because that copy raises SearchBox's own TextChanged, which then starts
        // the filter. Filtering is left to _filterTimer rather than done here.
        if (sender == SearchBoxNarrow && SearchBox.Text != SearchBoxNarrow.Text)
        {
            SearchBox.Text = SearchBoxNarrow.Text;
            return;
        }
        if (sender == SearchBox && SearchBoxNarrow.Text != SearchBox.Text) SearchBoxNarrow.Text = SearchBox.Text;
        _filterTimer.Start();
    }

    /// <summary>
    /// The fraction is expected in 0–1, and both displays are clamped. For example, 0.456 gives a
    /// ring value of 45.6 and text "46", while 1.2 gives 100 and "100". The status badge is hidden
    /// while the ring shows, and HideRing reverses this.
    /// </summary>
    private void ShowRing(double fraction)
    {
        ScanRing.Visibility = Visibility.Visible;
        ScanRing.Value = Math.Clamp(fraction * 100, 0, 100);
        ScanPercentValue.Text = ((int)Math.Round(Math.Clamp(fraction, 0, 1) * 100)).ToString();
        ScanPercent.Visibility = Visibility.Visible;
        StatusBadge.Visibility = Visibility.Collapsed;
    }

    private void HideRing()
    {
        ScanRing.Visibility = Visibility.Collapsed;
        ScanPercent.Visibility = Visibility.Collapsed;
        StatusBadge.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Paused takes priority over the mode; radio index 1 means deep, and any other index means
    /// quick.
    /// </summary>
    private string ScanPhaseTitle() => _paused
        ? _s["scan.status.paused"]
        : (ScanModeRadios.SelectedIndex == 1 ? _s["scan.status.deep"] : _s["scan.status.quick"]);

    // ------------------------------------------------------------------ selection

    private void SetChecked(RecoveredFileViewModel vm, bool value)
    {
        // Add and Remove report whether the set actually changed, so the byte total moves only on
        // a real transition. Checking a 10 MB file twice adds 10 MB once. IsChecked is still set
        // every time so the row's box matches.
        if (value ? _checked.Add(vm) : _checked.Remove(vm))
        {
            _checkedBytes += value ? vm.SizeBytes : -vm.SizeBytes;
        }
        vm.IsChecked = value;
    }

    private void OnRowCheckClick(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox { DataContext: RecoveredFileViewModel row } cb)
        {
            // An indeterminate (null) box counts as unchecked. The summary is refreshed even when
            // the sender isn't a bound row.
            SetChecked(row, cb.IsChecked == true);
        }
        UpdateResultsSummary();
    }

    private void OnHeaderCheckClick(object sender, RoutedEventArgs e)
    {
        var check = HeaderCheckBox.IsChecked == true;
        // Only rows in _view are affected; files checked but hidden by the filter keep their
        // state.
        foreach (var row in _view)
        {
            SetChecked(row, check);
        }
        UpdateResultsSummary();
    }

    private void OnTreeCheckClick(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox { DataContext: ResultTreeNode node } cb)
        {
            return;
        }
        var check = cb.IsChecked == true;
        // The tree covers the whole result set, so every file in _all is tested, not only the
        // visible rows.
        node.SetCheckedRecursive(check);
        foreach (var vm in _all)
        {
            if (NodeCovers(node, vm))
            {
                SetChecked(vm, check);
            }
        }
        UpdateResultsSummary();
    }

    private static bool NodeCovers(ResultTreeNode node, RecoveredFileViewModel vm)
    {
        // The root covers everything, and folder nodes reuse MatchesScope, Recycle Bin rule
        // included. Other nodes match by category, narrowed by extension when one is set. A node
        // with neither folder nor category covers nothing.
        if (node.IsRoot)
        {
            return true;
        }
        if (node.FolderPath is { } folder)
        {
            return MatchesScope(vm, folder);
        }
        return node.Category is { } category && vm.Category == category
               && (node.Extension is null || vm.Extension == node.Extension);
    }

    private void OnSortChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateHeaderArrows();
        // The arrows update at any time, but the view is rebuilt only once the page has loaded.
        if (IsLoaded)
        {
            RebuildView();
        }
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        // If every visible row is already checked, the button clears them; otherwise it checks
        // them all. With an empty view nothing changes.
        var all = _view.Count > 0 && _view.All(_checked.Contains);
        foreach (var vm in _view)
        {
            SetChecked(vm, !all);
        }
        UpdateResultsSummary();
    }

    private void UpdateResultsSummary()
    {
        var selected = _checked.Count;
        var selectedBytes = _checkedBytes;
        // The header box mirrors the rows currently on screen, not every recovered file.
        var checkedHere = _view.Count == 0 ? 0 : _view.Count(_checked.Contains);
        // No visible rows checked gives false, all checked gives true, and some gives null
        // (indeterminate). For example, 3 of 5 checked gives null.
        HeaderCheckBox.IsChecked = checkedHere == 0 ? false : (checkedHere == _view.Count ? true : null);

        var count = _view.Count == _all.Count
            ? $"{_all.Count:N0} items"
            : $"{_view.Count:N0} of {_all.Count:N0} items"; // count reflects the active search/filter
        ResultsSummaryText.Text = selected > 0
            ? $"{count} · {selected:N0} selected ({AppServices.FormatBytes(selectedBytes)})"
            : count;
        SelectAllButton.Content = checkedHere == _view.Count && _view.Count > 0 ? _s["scan.clear"] : _s["scan.selectall"];
        SelectAllButton.IsEnabled = _view.Count > 0;
        SelectAllCheck.IsEnabled = _view.Count > 0;
        SelectAllCheck.IsChecked = HeaderCheckBox.IsChecked;
        RecoverAllButton.IsEnabled = !_scanning && _view.Count > 0;
        RecoverSelectedButton.IsEnabled = !_scanning && selected > 0;
        // The tooltip reports selections hidden by the filter. With 12 selected and 8 of them
        // visible, it ends "; 4 selected outside this view."
        ToolTipService.SetToolTip(RecoverSelectedButton, selected > 0
            ? $"Recover {selected:N0} selected files ({AppServices.FormatBytes(selectedBytes)})" +
              (selected > checkedHere ? $"; {selected - checkedHere:N0} selected outside this view." : ".")
            : _s["scan.recover.hint"]);

        // Running status bar: results are always "so far", never a final count.
        if (_scanning)
        {
            // The total is summed over _all on every call while scanning.
            var totalBytes = _all.Sum(v => v.SizeBytes);
            StatusTitle.Text = $"{ScanPhaseTitle()} · {_s["scan.status.found"]}: {_all.Count:N0} ({AppServices.FormatBytes(totalBytes)})";
        }

        // Empty state: tell the user why the list is empty (mid-scan hint, filter hint, or no results).
        var empty = _view.Count == 0;
        ResultsPlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // The Show all button appears only after scanning, when a filter hides every result.
        var showAllButton = empty && !_scanning && _all.Count > 0;
        ShowAllButton.Visibility = showAllButton ? Visibility.Visible : Visibility.Collapsed;
        if (showAllButton)
        {
            ShowAllButton.Content = $"Show all {_all.Count:N0} files";
        }
        if (empty)
        {
            ResultsPlaceholderText.Text = _scanning
                ? "Scanning… recoverable files appear here as they are found."
                : (_all.Count > 0 ? "No results match the current filter." : "Choose a drive or disk image, then press Start scan. Recoverable files appear here as they are found.");
        }
    }

    // ------------------------------------------------------------------ license status

    private void RefreshLicenseStatus()
    {
        // Paid licenses show tier, unlimited and masked key; free ones show the limit text and
        // keep the upgrade link visible.
        LicenseStatusText.Text = _license.IsPaid
            ? $"{_license.TierName} · {_s["license.unlimited"]} · {_license.MaskedKey}"
            : _s["license.free"] + " · " + _s["license.limit"];
        UpgradeLink.Visibility = _license.IsPaid ? Visibility.Collapsed : Visibility.Visible;
    }

    // ------------------------------------------------------------------ strings

    private void ApplyStrings()
    {
        // Filter combos.
        string[] dates = { "filter.anydate", "filter.today", "filter.yesterday", "filter.7d", "filter.30d", "filter.12m", "filter.older", "filter.nodate" };
        // Keys are applied by position, so the array order must match the combo's item order. The
        // loop stops at whichever of the two is shorter.
        for (int i = 0; i < dates.Length && i < DateFilterCombo.Items.Count; i++)
        {
            ((ComboBoxItem)DateFilterCombo.Items[i]).Content = _s[dates[i]];
        }
        string[] sizes = { "filter.anysize", "filter.lt1", "filter.1to100", "filter.100to1g", "filter.gt1g" };
        for (int i = 0; i < sizes.Length && i < SizeFilterCombo.Items.Count; i++)
        {
            ((ComboBoxItem)SizeFilterCombo.Items[i]).Content = _s[sizes[i]];
        }
        string[] srcs = { "filter.anymethod", "filter.named", "filter.carved", "filter.vss" };
        for (int i = 0; i < srcs.Length && i < SourceFilterCombo.Items.Count; i++)
        {
            ((ComboBoxItem)SourceFilterCombo.Items[i]).Content = _s[srcs[i]];
        }
        ResetFiltersText.Text = _s["filter.reset"];

        PathTab.Content = _s["tab.path"];
        TypeTab.Content = _s["tab.type"];
        SelectAllCheck.Content = _s["scan.selectall.check"];
        ResultsHeading.Text = _s["scan.results"];
        RecoverButtonText.Text = _s["scan.recover"];
        PauseText.Text = _paused ? _s["scan.action.resume"] : _s["scan.action.pause"];
        StopText.Text = _s["scan.action.stop"];
        OptionsButtonText.Text = _s["scan.options"];
        SearchBox.PlaceholderText = _s["scan.filter"];
        SearchBoxNarrow.PlaceholderText = _s["scan.filter"];
        RecoverAllText.Text = _s["scan.recoverall"];
        QuickRadio.Content = _s["scan.mode.quick"];
        DeepRadio.Content = _s["scan.mode.deep"];
        SortFound.Content = _s["scan.sort.found"];
        SortName.Content = _s["scan.sort.name"];
        SortFolder.Content = _s["scan.sort.folder"];
        SortSize.Content = _s["scan.sort.size"];
        SortDate.Content = _s["scan.sort.date"];
        SortChance.Content = _s["scan.sort.chance"];
        PreserveFoldersCheckBox.Content = _s["scan.recreate"];
        ColName.Text = _s["scan.col.name"];
        ColFolder.Text = _s["scan.col.folder"];
        ColSize.Text = _s["scan.col.size"];
        ColModified.Text = _s["scan.col.modified"];
        ColVia.Text = _s["scan.col.via"];
        ColChance.Text = _s["scan.col.chance"];
        // Header label text, arrow included, comes from UpdateHeaderArrows, so it must run here to
        // pick up new strings.
        UpdateHeaderArrows();
        PreviewLabel.Text = _s["scan.preview"];
        PreviewPlaceholder.Text = _s["scan.preview.hint"];
        ResultsPlaceholderText.Text = _s["scan.empty"];
        FilterButtonText.Text = _s["filter.button"];
        ToolTipService.SetToolTip(FilterButton, _s["filter.button"]);
        ToolTipService.SetToolTip(SetupToggleButton, _s["scan.options"]);

        // File-type checkboxes (Images, Documents, … Other).
        FileTypeLabels.Apply(_s, FilterPhotos, FilterDocs, FilterVideo, FilterAudio,
            FilterEmail, FilterArchives, FilterDatabase, FilterWeb, FilterBookmarks, FilterUnsaved, FilterGames, FilterOther);
    }

    // ------------------------------------------------------------------ info / preview helpers

    private void ShowInfo(InfoBarSeverity severity, string title, string message, Button? action = null)
    {
        // Close first so the bar re-opens (and re-flows) instead of keeping a stale action button.
        ScanInfoBar.IsOpen = false;
        // A caller's button wins. Otherwise, a non-elevated process whose message mentions
        // Administrator gets an elevate button, and any other case gets none.
        ScanInfoBar.ActionButton = action ?? ((!AppServices.IsElevated && message.Contains("Administrator", StringComparison.OrdinalIgnoreCase))
            ? AppServices.ElevateButton()
            : null);
        ScanInfoBar.Severity = severity;
        ScanInfoBar.Title = title;
        ScanInfoBar.Message = message;
        ScanInfoBar.IsOpen = true;
    }

    /// <summary>
    /// Falls back to IntPtr.Zero when the main window isn't a MainWindow.
    /// </summary>
    private static IntPtr OwnerHandle => (App.MainAppWindow as MainWindow)?.Handle ?? IntPtr.Zero;

    // ------------------------------------------------------------------ preview transport

    private void ClosePreviewDevice()
    {
        // Pending preview work is cancelled first. Disposing and clearing inside _previewGate
        // orders this with any other code taking that lock, and the null field makes a second call
        // a no-op.
        _previewCts?.Cancel();
        lock (_previewGate)
        {
            _previewDevice?.Dispose();
            _previewDevice = null;
        }
    }
}
