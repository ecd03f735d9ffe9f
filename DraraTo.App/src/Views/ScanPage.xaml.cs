/*
 * Drives the scan results browser. RebuildContent fills the tile grid from the current tree node
 * and the filtered _view list, or from the whole filtered view when any filter is active. Every
 * filter control leads to RebuildView, and PassesResultFilters holds the per-file size, date, tag
 * and source rules. Opening a folder node pushes the previous node onto a back history, while
 * clicking a file toggles its check, shows its details and starts a preview. A background pass
 * reads tags from files on the opened device, then refills the tag combo and rebuilds the view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DraraTo.App.Views;

public sealed partial class ScanPage : Page
{
    /// <summary>
    /// Category nodes and the root accept every file in the view. A folder node accepts a file only
    /// when MatchesScope matches it against the folder path, and a node with none of these accepts
    /// nothing.
    /// </summary>
    private bool IsUnderNode(ResultTreeNode node, RecoveredFileViewModel vm)
    {
        if (node.Category.HasValue)
        {
            return true;
        }
        if (node.IsRoot)
        {
            return true;
        }
        string folder = node.FolderPath;
        return folder != null && MatchesScope(vm, folder);
    }

    private void RebuildContent()
    {
        // The grid is bound to _content once, on the first rebuild, and later rebuilds update that
        // same collection.
        if (!_contentBound)
        {
            ContentGrid.ItemsSource = _content;
            _contentBound = true;
        }

        ResultTreeNode node = _currentNode;
        if (node == null)
        {
            _content.ReplaceAll(Array.Empty<object>());
            return;
        }

        // Index 0 of each combo is the unfiltered choice, so any later index, any non-blank search
        // text or the good-only check counts as filtering.
        bool filtered = !string.IsNullOrWhiteSpace(SearchBox.Text)
            || GoodOnlyCheck.IsChecked == true
            || DateFilterCombo.SelectedIndex > 0
            || SizeFilterCombo.SelectedIndex > 0
            || SourceFilterCombo.SelectedIndex > 0
            || TagFilterCombo.SelectedIndex > 0;

        // A category node without an extension lists only files; every other node lists its child
        // nodes before its files.
        IEnumerable<object> folders = node.Category.HasValue && node.Extension == null
            ? Enumerable.Empty<object>()
            : node.Children.Cast<object>();

        // When filtered, the grid shows the whole filtered view with no folders, whatever node is
        // current. ApplyViewMode runs afterwards so the placeholder sees the new count.
        _content.SyncTo(filtered
            ? _view.Cast<object>()
            : folders.Concat(_view.Where(vm => IsUnderNode(node, vm))));
        ApplyViewMode();
    }

    private void ApplyViewMode()
    {
        // _viewMode is 0 for tiles, 1 for list and 2 for details.
        TilesToggle.IsChecked = _viewMode == 0;
        ListViewToggle.IsChecked = _viewMode == 1;
        DetailsViewToggle.IsChecked = _viewMode == 2;

        bool tiles = _viewMode == 0;
        bool details = _viewMode == 2;

        PreviewPanel.Visibility = details ? Visibility.Collapsed : Visibility.Visible;
        double width = XamlRoot?.Size.Width ?? ActualWidth;
        // Details mode removes the column. Otherwise the width follows the window: 1500 gives 320,
        // 1200 gives 280, and 900 gives 0 while the panel stays visible.
        PreviewColumn.Width = new GridLength(details ? 0 : width >= 1400 ? 320 : width >= 1000 ? 280 : 0);

        ContentGrid.Visibility = tiles ? Visibility.Visible : Visibility.Collapsed;
        ResultsListView.Visibility = tiles ? Visibility.Collapsed : Visibility.Visible;

        // Tiles judge emptiness by _content, while list and details judge it by the filtered
        // _view.
        bool empty = tiles ? _content.Count == 0 : _view.Count == 0;
        ResultsPlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        // The text is only replaced after scanning when results exist, so an empty filter result
        // reads differently from a scan that found nothing.
        if (empty && !_scanning && _all.Count > 0)
        {
            ResultsPlaceholderText.Text = "No results match the current filter.";
        }
    }

    private void OnContentItemClick(object sender, ItemClickEventArgs e)
    {
        switch (e.ClickedItem)
        {
            case ResultTreeNode node:
                NavigateTo(node);
                break;
            case RecoveredFileViewModel vm:
                // Clicking a file toggles its check instead of selecting it, so the summary and
                // the recover button are refreshed at once. The preview task is not awaited.
                SetChecked(vm, !vm.IsChecked);
                UpdateResultsSummary();
                RecoverSelectedButton.IsEnabled = !_scanning && _checked.Count > 0;
                ShowFileDetails(vm);
                _ = ShowPreviewAsync(vm);
                break;
        }
    }

    private void NavigateTo(ResultTreeNode node)
    {
        ResultTreeNode current = _currentNode;
        // Only a move to a different node is pushed, so clicking the current node adds no
        // duplicate back entry.
        if (current != null && current != node)
        {
            _history.Push(current);
        }
        ApplyTreeNode(node);
        SyncTreeSelection(node);
    }

    private void OnHistoryBackClick(object sender, RoutedEventArgs e)
    {
        if (_history.Count == 0)
        {
            return;
        }
        ResultTreeNode node = _history.Pop();
        ApplyTreeNode(node);
        SyncTreeSelection(node);
        // The back button is disabled once the last entry has been popped.
        HistoryBackButton.IsEnabled = _history.Count > 0;
    }

    private void OnSelectAllCheckClick(object sender, RoutedEventArgs e)
    {
        bool check = SelectAllCheck.IsChecked == true;
        // Only files in the filtered view change, so files hidden by filters keep their check
        // state.
        foreach (RecoveredFileViewModel vm in _view)
        {
            SetChecked(vm, check);
        }
        UpdateResultsSummary();
    }

    private void OnGoodOnlyClick(object sender, RoutedEventArgs e)
    {
        RebuildView();
    }

    private void OnResultFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        // The IsLoaded guard keeps selection changes raised before the page has loaded from
        // rebuilding the view.
        if (IsLoaded)
        {
            RebuildView();
        }
    }

    private async Task TagResultsAsync(ScanTarget target)
    {
        // Any earlier tagging pass is cancelled, and this pass's source becomes the current one.
        _tagCts?.Cancel();
        using var cts = new CancellationTokenSource();
        _tagCts = cts;
        try
        {
            // Candidates need a tagged extension, data, better than poor confidence and a size
            // from 1 byte up to just under 512 MiB. At most 20000 files are taken.
            List<RecoveredFileViewModel> candidates = _all
                .Where(v => TaggedExtensions.Contains(v.Extension)
                    && v.Model.HasData
                    && v.Confidence != RecoveryConfidence.Poor
                    && v.SizeBytes > 0
                    && v.SizeBytes < 512L * 1024 * 1024)
                .Take(20000)
                .ToList();

            // Even with no candidates, the tag filter is refilled so its counts match _all.
            if (candidates.Count == 0)
            {
                FillTagFilter();
                return;
            }

            await Task.Run(() =>
            {
                using IBlockDevice device = target.Open();
                foreach (RecoveredFileViewModel vm in candidates)
                {
                    // Cancellation is checked per file, and the resulting
                    // OperationCanceledException is swallowed below.
                    cts.Token.ThrowIfCancellationRequested();
                    try
                    {
                        // One device is opened for the whole pass and disposed when the background
                        // work ends.
                        using var stream = new RecoveredFileStream(vm.Model, device);
                        vm.Tag = FileTagReader.Read(stream, vm.Extension);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                    {
                        // Unreadable file: it simply stays untagged.
                    }
                }
            }, cts.Token);

            // A superseded pass skips the refill so it cannot overwrite the combo built by the
            // newer pass.
            if (!cts.IsCancellationRequested)
            {
                FillTagFilter();
                RebuildView();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _log.Warn("File tags unavailable: " + ex.Message);
        }
        finally
        {
            // _tagCts is cleared only if it still points at this pass, since a newer pass may
            // already have replaced it.
            if (_tagCts == cts)
            {
                _tagCts = null;
            }
        }
    }

    private void FillTagFilter()
    {
        // The handler is detached while items are cleared and SelectedIndex is reset, so the
        // rebuild triggers no filtering. It is reattached at the end.
        TagFilterCombo.SelectionChanged -= OnResultFilterChanged;
        TagFilterCombo.Items.Clear();
        TagFilterCombo.Items.Add(new ComboBoxItem
        {
            Content = $"{_s["filter.alltags"]} ({_all.Count:N0})",
        });

        // Tagged groups come first and the untagged group last, with larger groups first within
        // each part. For example, A(5), B(12) and untagged(40) are ordered B, A, untagged.
        var groups = _all
            .GroupBy(v => v.Tag ?? "")
            .OrderBy(g => g.Key.Length == 0)
            .ThenByDescending(g => g.Count());
        foreach (IGrouping<string, RecoveredFileViewModel> group in groups)
        {
            // Each item's Tag holds the raw key, with "" for untagged, which PassesResultFilters
            // compares against.
            TagFilterCombo.Items.Add(new ComboBoxItem
            {
                Content = $"{(group.Key.Length == 0 ? _s["filter.notag"] : group.Key)} ({group.Count():N0})",
                Tag = group.Key,
            });
        }

        TagFilterCombo.SelectedIndex = 0;
        TagFilterCombo.SelectionChanged += OnResultFilterChanged;
    }

    private void OnResetFiltersClick(object sender, RoutedEventArgs e)
    {
        // Every filter and both search boxes are reset before a single rebuild.
        SizeFilterCombo.SelectedIndex = 0;
        DateFilterCombo.SelectedIndex = 0;
        SourceFilterCombo.SelectedIndex = 0;
        TagFilterCombo.SelectedIndex = 0;
        GoodOnlyCheck.IsChecked = false;
        SearchBox.Text = "";
        SearchBoxNarrow.Text = "";
        RebuildView();
    }

    private bool PassesResultFilters(RecoveredFileViewModel vm)
    {
        const long MB = 1024L * 1024;
        const long GB = 1024L * MB;

        long size = vm.SizeBytes;
        // Sizes are bucketed in binary units: 1 is under 1 MiB, 2 is up to 100 MiB, 3 is up to 1
        // GiB, and 4 is 1 GiB or more. A 150 MiB file passes only bucket 3.
        bool sizeOk = SizeFilterCombo.SelectedIndex switch
        {
            1 => size < MB,
            2 => size >= MB && size < 100 * MB,
            3 => size >= 100 * MB && size < GB,
            4 => size >= GB,
            _ => true,
        };
        if (!sizeOk)
        {
            return false;
        }

        // Age is measured from local now, so a future date gives a negative age that fails options
        // 3 to 6. Files without a date pass only option 7 or the default.
        TimeSpan? age = vm.Modified.HasValue ? DateTime.Now - vm.Modified.Value : null;
        DateTime? day = vm.Modified?.Date;
        bool dateOk = DateFilterCombo.SelectedIndex switch
        {
            1 => day == DateTime.Today,
            2 => day == DateTime.Today.AddDays(-1),
            3 => age is { TotalDays: >= 0 and <= 7 },
            4 => age is { TotalDays: >= 0 and <= 30 },
            5 => age is { TotalDays: >= 0 and <= 365 },
            6 => age is { TotalDays: > 365 },
            7 => !age.HasValue,
            _ => true,
        };
        if (!dateOk)
        {
            return false;
        }

        // The comparison is ordinal, and untagged files compare as "", so the untagged entry
        // selects exactly them.
        if (TagFilterCombo.SelectedIndex > 0
            && TagFilterCombo.SelectedItem is ComboBoxItem { Tag: string tag }
            && !string.Equals(vm.Tag ?? "", tag, StringComparison.Ordinal))
        {
            return false;
        }

        RecoverySource source = vm.Model.Source;
        // Index 1 keeps every source except shadow copies and carving. The indexes follow the
        // labels: 2 is "carved", 3 is "vss".
        return SourceFilterCombo.SelectedIndex switch
        {
            1 => source is not (RecoverySource.ShadowCopy or RecoverySource.SignatureCarving),
            2 => source == RecoverySource.SignatureCarving,
            3 => source == RecoverySource.ShadowCopy,
            _ => true,
        };
    }

    private static void ShowShellIcon(FontIcon glyph, Image image, ImageSource icon)
    {
        image.Source = icon;
        // The shell icon is preferred, and the font glyph is shown only when no icon exists.
        image.Visibility = icon == null ? Visibility.Collapsed : Visibility.Visible;
        glyph.Visibility = icon == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowNodeDetails(ResultTreeNode node)
    {
        _detailsTarget = node;
        if (node == null)
        {
            // With no node, the details pane is reset and Open is disabled.
            DetailsName.Text = "Select a folder or file";
            DetailsSize.Text = "—";
            DetailsDate.Text = "—";
            DetailsPath.Text = "—";
            DetailsOpenButton.IsEnabled = false;
            return;
        }

        DetailsIcon.Glyph = node.Glyph;
        DetailsIcon.Foreground = node.IconBrush;
        ShowShellIcon(DetailsIcon, DetailsShellIcon, node.TileIcon);
        DetailsName.Text = node.Name;
        DetailsSize.Text = $"{AppServices.FormatBytes(node.SizeBytes)} · {node.Count:N0} {_s["scan.files"]}";
        DetailsDatePanel.Visibility = Visibility.Collapsed;
        DetailsPath.Text = node.FolderPath ?? node.Breadcrumb;
        DetailsOpenButton.Content = "Open";
        // Open is disabled for the node that is already displayed.
        DetailsOpenButton.IsEnabled = node != _currentNode;
        PreviewPlaceholder.Text = _s["scan.preview.hint"];
    }

    private void ShowFileDetails(RecoveredFileViewModel vm)
    {
        _detailsTarget = vm;
        DetailsIcon.Glyph = vm.Glyph;
        DetailsIcon.Foreground = vm.IconBrush;
        ShowShellIcon(DetailsIcon, DetailsShellIcon, vm.ShellIcon);
        DetailsName.Text = vm.Name;
        DetailsSize.Text = $"{vm.SizeDisplay} · {vm.CategoryDisplay} · {_s["preview.chance"]}: {vm.ConfidenceDisplay}";
        DetailsDatePanel.Visibility = Visibility.Visible;
        DetailsDate.Text = vm.ModifiedDisplay.Length == 0 ? "—" : vm.ModifiedDisplay;
        // An empty folder string is shown as the root backslash.
        DetailsPath.Text = vm.Folder.Length == 0 ? "\\" : vm.Folder;
        DetailsOpenButton.Content = "Preview";
        DetailsOpenButton.IsEnabled = true;
    }

    private async void OnDetailsOpenClick(object sender, RoutedEventArgs e)
    {
        // The button acts on whichever kind of item ShowNodeDetails or ShowFileDetails stored
        // last.
        switch (_detailsTarget)
        {
            case ResultTreeNode node:
                NavigateTo(node);
                break;
            case RecoveredFileViewModel vm:
                await ShowPreviewAsync(vm);
                break;
        }
    }

    private void StartMemoryMonitor()
    {
        // Each start gets a fresh policy and cleared flags. The timer is created once and reused,
        // and removing the handler first keeps repeated starts from subscribing twice.
        _memoryPolicy = new MemoryPressurePolicy();
        _memoryPaused = _memoryPromptPending = false;
        _memoryTimer ??= DispatcherQueue.CreateTimer();
        _memoryTimer.Interval = TimeSpan.FromSeconds(1);
        _memoryTimer.Tick -= OnMemoryTick;
        _memoryTimer.Tick += OnMemoryTick;
        _memoryTimer.Start();
    }

    private async Task StopScanSafelyAsync()
    {
        Task stopped = _scanStopped?.Task;
        // Nothing happens when no scan is running or there is no completion source to await.
        if (!_scanning || stopped == null)
        {
            return;
        }
        // The pending request is dropped first. The pause is released after cancelling, so a
        // paused scan is not left waiting while this method awaits its stop.
        _pendingRequest = null;
        _scanCts?.Cancel();
        _engine?.Pause.Resume();
        ScanStatusText.Text = "Stopping safely…";
        await stopped;
    }

    private async void OnResultsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RecoverSelectedButton.IsEnabled = !_scanning && _checked.Count > 0;
        // A preview is shown only for a single selected file, and any other selection clears it.
        if (ResultsListView.SelectedItems.Count == 1
            && ResultsListView.SelectedItems[0] is RecoveredFileViewModel vm)
        {
            await ShowPreviewAsync(vm);
            return;
        }
        ClearPreview();
    }

    private void ShowPreviewText(string text)
    {
        // Text longer than 20000 characters is cut to its first 20000 plus an ellipsis line.
        PreviewText.Text = text.Length > 20000 ? text.Substring(0, 20000) + "\n…" : text;
        PreviewTextScroller.Visibility = Visibility.Visible;
    }

    private void ResetThumb()
    {
        DetailsThumb.Source = null;
        DetailsThumb.Visibility = Visibility.Collapsed;
        DetailsIconHost.Visibility = Visibility.Visible;
        // This restores the default thumbnail height of 120.
        DetailsThumbBorder.Height = 120;
    }

    private void ClearPreview()
    {
        _previewCts?.Cancel();
        ResetThumb();
        PreviewImage.Source = null;
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewTextScroller.Visibility = Visibility.Collapsed;
        PreviewSpinner.IsActive = false;
        PreviewPlaceholder.Text = NodeSummaryText();
        PreviewPlaceholder.Visibility = Visibility.Visible;
        PreviewCaption.Text = "";
    }

    private string Describe(RecoveredFileViewModel vm)
    {
        // The first line always holds name, size, category, type and chance. The folder and notes
        // lines are appended only when they are non-empty.
        string text = $"{vm.Name} · {vm.SizeDisplay} · {vm.CategoryDisplay} · {_s["preview.via"]} {vm.TypeDisplay} · {_s["preview.chance"]}: {vm.ConfidenceDisplay}";
        if (vm.Folder.Length > 0)
        {
            text = text + "\n" + _s["preview.folder"] + ": " + vm.Folder;
        }
        if (vm.Notes.Length > 0)
        {
            text = text + "\n" + vm.Notes;
        }
        return text;
    }
}
