using DraraTo.App.Services;
using DraraTo.Core.Preview;
using DraraTo.Core.Recovery;
using DraraTo.Core.Scanning;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using Windows.System;

namespace DraraTo.App.Views;

/// <summary>
/// Runs the scan and shows its results, with the preview pane and recovery actions.
/// </summary>
public sealed partial class ScanPage : Page
{
    private async void OnRecoverSelectedClick(object sender, RoutedEventArgs e)
    {
        if (_selected.Count == 0)
        {
            return;
        }
        List<RecoveredFile> files = _selected.Select(v => v.File).ToList();
        await RunRecoveryAsync(files);
    }

    private async Task RunRecoveryAsync(List<RecoveredFile> files)
    {
        // The setting reads inverted: when asking each time, the default destination is passed;
        // otherwise the last folder is resolved. The workflow receives the XamlRoot, so any prompt
        // is left to it.
        string destination = AppServices.Instance.Settings.Current.AskForDestinationEachTime
            ? RecoveryDefaults.DefaultDestination
            : RecoveryDefaults.ResolveDestination(AppServices.Instance.Settings.Current.LastDestinationFolder);
        using CancellationTokenSource cts = new();
        TextBlock statusText = new() { Text = $"0 of {files.Count} files · 0 B of 0 B\n…", TextWrapping = TextWrapping.Wrap };
        ProgressBar progressBar = new() { Minimum = 0, Maximum = 1 };
        Button openFolder = new() { Content = "Open folder", Visibility = Visibility.Collapsed };
        openFolder.Click += async (_, _) => await Launcher.LaunchFolderPathAsync(destination);
        ContentDialog dialog = new()
        {
            Title = "Recovering files",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = RecoveryDefaults.PreviewWarning, TextWrapping = TextWrapping.Wrap },
                    statusText,
                    progressBar,
                    openFolder,
                },
            },
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        dialog.Closing += (_, args) =>
        {
            // While recovery runs, any close (Cancel button or Escape) is turned into a
            // cancellation request and the dialog stays open; only after the task sets
            // _recoveryFinished can it close normally.
            if (!_recoveryFinished)
            {
                cts.Cancel();
                args.Cancel = true; // stay open until the task observes the cancellation
                statusText.Text = "Cancelling…";
            }
        };
        Progress<RecoveryProgress> progress = new(p =>
        {
            // Byte progress is preferred; with no known total it falls back to file count, and
            // Math.Max guards an empty list from dividing by zero. For example 3 of 4 files with
            // BytesTotal 0 gives 0.75.
            progressBar.Value = p.BytesTotal > 0 ? Math.Clamp((double)p.BytesDone / p.BytesTotal, 0, 1)
                : (double)p.FilesDone / Math.Max(1, p.FilesTotal);
            statusText.Text = $"{p.FilesDone:N0} of {p.FilesTotal:N0} files · {AppServices.FormatBytes(p.BytesDone)} of {AppServices.FormatBytes(p.BytesTotal)}\n{p.CurrentFile}";
        });
        _recoveryFinished = false;
        _recoveryInProgress = true;
        // Not awaited: the dialog stays up while recovery runs, and the workflow below closes it
        // on cancel or failure through Hide.
        _ = DialogTheme.ShowThemedAsync(dialog);
        try
        {
            await RecoveryWorkflow.RecoverAsync(this.XamlRoot, files, destination, progress, cts.Token);
            // Set before the dialog can be dismissed, so the Closing handler no longer cancels and
            // the user can close the finished dialog to read the result.
            _recoveryFinished = true;
            openFolder.Visibility = Visibility.Visible;
            ShowInfo(InfoBarSeverity.Success, "Recovery complete", $"Recovered files to {destination}.");
            // The destination is only remembered after a full success, not after cancellation or
            // failure.
            AppServices.Instance.Settings.Current.LastDestinationFolder = destination;
            AppServices.Instance.Settings.Current.Save();
        }
        catch (OperationCanceledException)
        {
            // Must be set before Hide, otherwise the Closing handler would veto the hide and the
            // dialog would stay open.
            _recoveryFinished = true;
            dialog.Hide();
            ShowInfo(InfoBarSeverity.Informational, "Recovery cancelled", "Any files already copied were left in place.");
        }
        catch (Exception ex)
        {
            _recoveryFinished = true;
            dialog.Hide();
            _log.Error("Recovery failed", ex);
            ShowInfo(InfoBarSeverity.Error, "Recovery failed", ex.Message);
        }
        finally
        {
            _recoveryInProgress = false;
        }
    }

    private async void OnRecoverAllClick(object sender, RoutedEventArgs e)
    {
        List<(CheckBox box, FileCategory category)> boxes = [];
        List<RecoveredFile> files = _all.Select(v => v.File).ToList();
        CheckBox intactOnly = new() { Content = "Recover only files whose content checked out (exclude uncertain results)" };
        CheckBox namedOnly = new() { Content = "Recover only files whose original name was recovered" };
        TextBlock summary = new() { Margin = new(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
        ContentDialog dialog = new()
        {
            Title = "Advanced recovery",
            CloseButtonText = "Cancel",
            PrimaryButtonText = "Recover",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Recomputed from the live checkbox states each time, so the summary and the final pick
        // always agree. A file needs its category checked, and each refinement option that is on
        // excludes uncertain or carved files.
        List<RecoveredFile> Selected()
        {
            return files.Where(f =>
                boxes.Any(b => b.box.IsChecked == true && b.category == f.Category) &&
                (intactOnly.IsChecked != true || f.Confidence != RecoveryConfidence.Uncertain) &&
                (namedOnly.IsChecked != true || f.Source != RecoverySource.Carved)).ToList();
        }

        void Refresh()
        {
            List<RecoveredFile> picked = Selected();
            // Negative sizes count as zero so an unknown size cannot shrink the total.
            summary.Text = $"{picked.Count:N0} of {files.Count:N0} files will be recovered ({AppServices.FormatBytes(picked.Sum(f => Math.Max(0L, f.SizeBytes)))}).";
            // Recover stays disabled while nothing would be picked, such as when every category is
            // unchecked.
            dialog.IsPrimaryButtonEnabled = picked.Count > 0;
        }
        StackPanel categoryPanel = new() { Spacing = 2, Margin = new(8, 0, 0, 0) };
        IEnumerable<FileCategory> categoriesPresent = files.Select(f => f.Category).Distinct();
        bool useGroups = AppServices.Instance.Settings.Current.GroupFilesByType;
        // Groups are sorted by name, except the Other group, which always goes last.
        foreach (IGrouping<string, FileCategory> group in categoriesPresent
            .GroupBy(c => FileCategoryMap.GroupOf(c))
            .OrderBy(g => g.Key == FileCategoryMap.OtherGroup ? 1 : 0)
            .ThenBy(g => g.Key))
        {
            Expander expander = new()
            {
                Header = $"{group.Key}  ({files.Count(f => group.Contains(f.Category)):N0})",
                IsExpanded = true,
                Padding = new(4),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            StackPanel groupPanel = new() { Spacing = 2, Margin = new(4, 0, 0, 0) };
            foreach (FileCategory category in group.OrderBy(c => FileCategoryMap.DisplayName(c)))
            {
                CheckBox box = new() { IsChecked = true, Content = $"{FileCategoryMap.DisplayName(category)}  ({files.Count(f => f.Category == category):N0})" };
                box.Checked += (_, _) => Refresh();
                box.Unchecked += (_, _) => Refresh();
                boxes.Add((box, category));
                // Without grouping, the boxes go straight into the flat panel and the expander
                // built above is discarded.
                if (useGroups)
                {
                    groupPanel.Children.Add(box);
                }
                else
                {
                    categoryPanel.Children.Add(box);
                }
            }
            if (useGroups)
            {
                expander.Content = groupPanel;
                categoryPanel.Children.Add(expander);
            }
        }
        foreach (CheckBox option in new[] { intactOnly, namedOnly })
        {
            option.Checked += (_, _) => Refresh();
            option.Unchecked += (_, _) => Refresh();
        }
        dialog.Content = new StackPanel { Spacing = 6, Children = { categoryPanel, new TextBlock { Text = "Refine further" }, intactOnly, namedOnly, summary } };
        Refresh();
        if (await DialogTheme.ShowThemedAsync(dialog) != ContentDialogResult.Primary)
        {
            return;
        }
        // Read again after the dialog closes, using the final checkbox states.
        List<RecoveredFile> picked = Selected();
        if (picked.Count == 0)
        {
            return;
        }
        await RunRecoveryAsync(picked);
    }

    private async Task ShowPreviewAsync(RecoveredFileViewModel vm)
    {
        // Any earlier preview still loading is cancelled, so a slower, older result cannot
        // overwrite this one.
        _previewCts?.Cancel();
        CancellationTokenSource cts = new();
        _previewCts = cts;
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewTextScroller.Visibility = Visibility.Collapsed;
        PreviewPlaceholder.Visibility = Visibility.Collapsed;
        ResetThumb();
        PreviewSpinner.IsActive = true;
        PreviewCaption.Text = Describe(vm);
        try
        {
            // Checked after the spinner starts; the finally block still stops it when returning
            // early.
            CarvedFile? target = _currentTarget;
            if (target is null)
            {
                return;
            }
            // The bytes are read off the UI thread; the bitmap source is created on the UI thread
            // (it belongs to it).
            PreviewResult result = await Task.Run(() => PreviewService.Load(target, vm.File.Checkpoints), cts.Token);
            // Task.Run only observes the token before it starts, so cancellation is checked again
            // after the load returns.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }
            switch (result.Kind)
            {
                case PreviewKind.Image:
                    BitmapImage bitmap = new() { DecodePixelWidth = 640 };
                    using (IRandomAccessStream imageStream = new MemoryStream(result.Bytes!).AsRandomAccessStream())
                    {
                        try
                        {
                            await bitmap.SetSourceAsync(imageStream);
                        }
                        catch (Exception)
                        {
                            // A decode failure caused by a newer preview taking over is ignored
                            // instead of being shown as corrupt data.
                            if (cts.IsCancellationRequested)
                            {
                                return;
                            }
                            ShowPreviewText("Image data is present but could not be decoded; it may be truncated or overwritten.\n\n"
                                + PreviewService.HexDump(result.Bytes!, 512));
                            return;
                        }
                    }
                    // SetSourceAsync yields, so a newer preview may have started meanwhile.
                    if (cts.Token.IsCancellationRequested)
                    {
                        return;
                    }
                    PreviewImage.Source = bitmap;
                    PreviewImage.Visibility = Visibility.Visible;
                    // Reuse the thumbnail for the details view too.
                    DetailsThumb.Source = bitmap;
                    DetailsThumb.Visibility = Visibility.Visible;
                    DetailsIconHost.Visibility = Visibility.Collapsed;
                    DetailsThumbBorder.Height = 200;
                    break;
                case PreviewKind.Text:
                case PreviewKind.Hex:
                    ShowPreviewText(result.Text ?? "");
                    break;
                default:
                    PreviewPlaceholder.Text = "No data is available for this file.";
                    PreviewPlaceholder.Visibility = Visibility.Visible;
                    break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (cts.IsCancellationRequested)
            {
                return;
            }
            _log.Warn($"Preview failed for {vm.Name}: {ex.Message}");
            PreviewPlaceholder.Text = $"Preview unavailable: {ex.Message}";
            PreviewPlaceholder.Visibility = Visibility.Visible;
        }
        finally
        {
            // Only the newest preview clears the spinner and the shared field; an older one that
            // finishes late leaves the newer one's state alone.
            if (_previewCts == cts)
            {
                PreviewSpinner.IsActive = false;
                _previewCts = null;
            }
            cts.Dispose();
        }
    }

    private async Task<ContentDialogResult> ShowLeaveScanDialogAsync()
    {
        LeaveScanDialog dialog = new(XamlRoot);
        void Update()
        {
            // Progress reads 1 once the scan is done and null while the bar is indeterminate.
            double? progress = !_scanning ? 1 : !ScanProgressBar.IsIndeterminate ? ScanProgressBar.Value : null;
            dialog.Update(
                progress,
                (_all.Count + _incoming.Count).ToString("N0"),
                AppServices.FormatBytes(_all.Sum(v => v.SizeBytes) + _incoming.Sum(v => v.SizeBytes)),
                _scanning ? _paused ? "Scan paused" : "Scanning in progress…" : "Scan finished",
                ScanStatusText.Text,
                _scanning);
        }
        Update();
        // The numbers update every second while the dialog is open, and the timer stops however
        // the dialog closes.
        DispatcherQueueTimer timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (_, _) => Update();
        timer.Start();
        try
        {
            return await DialogTheme.ShowThemedAsync(dialog);
        }
        finally
        {
            timer.Stop();
        }
    }

    private async void CheckMemory()
    {
        if (!_scanning || _finishing || !SystemMemory.TryRead(out MemoryReading reading))
        {
            return;
        }
        // The policy is only consulted while not already paused for memory, so the pause, stopping
        // of tree updates and warning happen once per low-memory episode.
        if (!_memoryPaused && _memoryPolicy.Observe(reading.Total, reading.Available, reading.CommitAvailable))
        {
            _memoryPaused = _memoryPromptPending = true;
            // Pauses through the same handler as the button, unless the user had already paused.
            if (!_paused)
            {
                OnPauseClick(this, new RoutedEventArgs());
            }
            _treeTimer.Stop();
            _tagCts?.Cancel();
            ShowInfo(InfoBarSeverity.Warning, "Scan paused: low memory", "Free memory before resuming, or stop the scan to recover the files already found.");
        }
        // The prompt stays pending until it can be shown: not over another scan dialog, and only
        // while this page is the one displayed. A later call shows it.
        if (!_memoryPromptPending || _scanDialogOpen || Frame?.Content != this)
        {
            return;
        }
        // Set before the first await so a re-entrant call cannot open a second dialog.
        _scanDialogOpen = true;
        LowMemoryDialog dialog = new(XamlRoot);
        dialog.Update(reading, _all.Count + _incoming.Count);
        DispatcherQueueTimer timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (_, _) =>
        {
            if (SystemMemory.TryRead(out MemoryReading current))
            {
                dialog.Update(current, _all.Count + _incoming.Count);
            }
        };
        try
        {
            timer.Start();
            ContentDialogResult result = await DialogTheme.ShowThemedAsync(dialog);
            // Cleared once answered, so dismissing with None keeps the scan paused without asking
            // again.
            _memoryPromptPending = false;
            if (result == ContentDialogResult.None) return;
            // Both choices stop the scan first; Secondary then leaves the page, and the primary
            // choice recovers everything found.
            await StopScanSafelyAsync();
            if (result == ContentDialogResult.Secondary)
            {
                Main?.GoHome();
                return;
            }
            // Every found file is checked so the recovery covers all of them.
            foreach (RecoveredFileViewModel foundFile in _all)
            {
                SetChecked(foundFile, true);
            }
            UpdateResultsSummary();
            OnRecoverSelectedClick(this, new RoutedEventArgs());
        }
        catch (Exception ex)
        {
            _log.Error("Low-memory warning", ex);
        }
        finally
        {
            timer.Stop();
            _scanDialogOpen = false;
        }
    }
}
