using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace DraraTo.App.Views;

public sealed partial class ScanPage : Page
{
    // ---------------- Core scanning ----------------

    // Start / Stop scan.
    private async void OnScanButtonClick(object sender, RoutedEventArgs e)
    {
        // A second click while scanning acts as Stop: it only requests cancellation, and the loop
        // below exits through the OperationCanceledException branch, whose finally restores the
        // controls. Start stays disabled until then, so a third click cannot cancel a source that
        // is already being disposed.
        if (_scanning)
        {
            _scanCts?.Cancel();
            ScanStatusText.Text = _s["scan.status.stopping"];
            StartScanButton.IsEnabled = false;
            return;
        }

        var target = DriveComboBox.SelectedItem as ScanTarget;
        if (target is null)
        {
            ShowInfo(InfoBarSeverity.Informational, "Choose a source", "Select a drive or open a disk image first.");
            return;
        }

        var categories = BuildCategoryFilter();
        // A null filter means no restriction; an empty, non-null list means the user cleared every
        // type, and that scan could only return nothing.
        if (categories is not null && categories.Count == 0)
        {
            ShowInfo(InfoBarSeverity.Informational, "No file types selected", "Pick at least one file type to scan for.");
            return;
        }

        ResetResults();
        // Must happen before the scan opens the source, so a preview handle cannot hold the device
        // the engine needs.
        ClosePreviewDevice(); // release any lock on the source; the preview reopens on demand
        _currentTarget = target;
        _scanning = true;
        // RunContinuationsAsynchronously keeps code awaiting _scanStopped from running inline
        // inside the finally block below, before the scan's own cleanup has unwound.
        _scanStopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        SetScanControlsEnabled(false);
        ScanInfoBar.IsOpen = false;

        // On a narrow window the settings pane is an overlay; tuck it away so
        // the scan results and progress are what the user sees.
        if (SetupSplit.DisplayMode == SplitViewDisplayMode.Overlay)
        {
            SetupSplit.IsPaneOpen = false;
        }

        _scanCts = new CancellationTokenSource();
        _paused = false;
        _treeFolderFilter = null;
        _categoryFilter = null;
        _extensionFilter = null;
        // -1 matches no file count, so the next RebuildTree builds the tree again instead of
        // reusing one from earlier results.
        _treeBuiltFor = -1;
        FolderTree.ItemsSource = null;
        _treeTimer.Start();
        var deep = ScanModeRadios.SelectedIndex == 1;
        StatusIcon.Glyph = deep ? "\uE9F5" : "\uE945";
        StatusTitle.Text = deep ? _s["scan.status.deep"] : _s["scan.status.quick"];
        ScanProgressBar.IsIndeterminate = true;
        ScanProgressBar.Value = 0;
        ScanStatusText.Text = _s["scan.status.starting"];
        _flushTimer.Start();

        // BuildCategoryFilter is called again, not reused from above, so the engine gets its own
        // list rather than the one checked for emptiness.
        var options = new ScanOptions(
            DeepScan: deep,
            Categories: BuildCategoryFilter(),
            Keyword: string.IsNullOrWhiteSpace(KeywordBox.Text) ? null : KeywordBox.Text.Trim(),
            CarveUnallocatedOnly: UnallocatedOnlyCheckBox.IsChecked == true,
            VerifyContent: target.Kind == TargetKind.DiskImage || TrimDetector.IsTrimActive(target.DevicePath),
            FilterSystemPaths: true,
            FolderScope: _folderFilter);
        var progress = new Progress<ScanProgress>(OnScanProgress);
        _engine = new RecoveryEngine();
        // A fresh engine is resumed explicitly, so the scan never starts in a paused state.
        _engine.Pause.Resume();
        // The local copy keeps the handler and the code after the await on this scan's engine,
        // even after the finally block sets _engine to null.
        var engine = _engine;

        // Folder paths are resolved on a background stage; rebuild the tree then.
        engine.PathsResolved += resolved => DispatcherQueue.TryEnqueue(() =>
        {
            FlushIncoming(); // show path-enriched rows
            foreach (var vm in _all)
            {
                vm.RefreshPath();
            }

            _treeBuiltFor = -1;
            RebuildTree();
            RebuildView();
            OrganizingOverlay.Visibility = Visibility.Collapsed;
        });

        ScanTargetLabel.Text = target.DisplayName + " · " +
                               (deep ? _s["scan.mode.deep"] : _s["scan.mode.quick"]) +
                               (_folderFilter is null ? "" : $" · only {_folderFilter}");

        _log.Info($"Scan started: {target.DisplayName} deep={deep}");
        // The local start time is used for the elapsed time in the completion message;
        // _scanStarted feeds RemainingText.
        var started = DateTime.Now;
        _scanStarted = started;
        _finishing = false;
        StartMemoryMonitor();

        GoodNewsBanner.Visibility = Visibility.Collapsed; // reappears if a quick scan finds files
        var showCompletion = false;
        try
        {
            await foreach (var file in engine.ScanAsync(target, options, progress, _scanCts.Token))
            {
                _incoming.Add(new RecoveredFileViewModel(file));
            }

            // Rows are batched into _incoming and shown by _flushTimer. Without this final flush,
            // the files that arrive after the last tick would be missing from the count and from
            // the saved session.
            FlushIncoming(); // make sure every last file is on screen before the banner
            RebuildView();
            // Whole minutes, not the "m" part, which would drop the hours of a long deep scan.
            var took = DateTime.Now - started;
            ScanStatusText.Text = string.Format(_s["scan.status.complete"],
                    $"{(int)took.TotalMinutes}:{took:ss}", _all.Count.ToString("N0")) +
                (_folderFilter is null ? "." : $" · {_view.Count:N0} under {_folderFilter}");
            if (!AppServices.DiagnosticSkip("notify"))
            {
                NotifyIfBackground(_s["scan.status.finished"],
                    $"{target.DisplayName}: {_all.Count:N0} {_s["scan.files"]} ({AppServices.FormatBytes(_all.Sum(v => v.SizeBytes))})");
            }

            if (engine.LastDiagnostics is { } diag)
            {
                _log.Info("Scan diagnostics: " + diag); // for diagnosing "0 found" reports
            }

            // From here on, late progress reports are ignored by OnScanProgress, so they cannot
            // overwrite the completion text.
            _finishing = true;
            SearchingText.Visibility = Visibility.Collapsed;
            // A quick scan found files? Offer to look deeper for more.
            if (_all.Count > 0 && !deep && !AppServices.DiagnosticSkip("goodnews"))
            {
                GoodNewsBanner.Visibility = Visibility.Visible;
            }

            ScanProgressBar.Value = 1;
            if (_all.Count == 0)
            {
                ShowInfo(InfoBarSeverity.Informational, "Nothing found",
                    deep
                        ? "No deleted or lost files were found on this source."
                        : "No deleted files are listed in the filesystem. Try a Deep scan to carve lost files from raw sectors.");
            }
            else
            {
                // Remember the scan so it can be reopened later without rescanning.
                var session = new ScanSession
                {
                    Target = target,
                    DeepScan = deep,
                    Files = _all.Select(v => v.Model).ToList(),
                };
                // A null result from SaveAsync counts as a failed save; the completion dialog then
                // warns the user to recover files before leaving.
                _sessionSaved = !AppServices.DiagnosticSkip("session") &&
                                await App.Services.Sessions.SaveAsync(session) is not null;

                // Where did the results go, at a glance? A dialog, not just a line
                // in the footer: the window may have been in the background, and
                // this is the answer to "did it work?".
                showCompletion = !AppServices.DiagnosticSkip("dialog");

                // Tag the results with their categories in the background.
                TagResultsAsync(target);

                // Did the scan find files the drive had already erased? On a TRIM
                // drive, permanently deleted files turn to zeroes within seconds.
                // Say so, once, with the reason.
                if (engine.LastErasedCount > 0)
                {
                    _log.Info($"Content check: {engine.LastErasedCount:N0} of {_all.Count:N0} files were already erased by the drive (TRIM)");
                    ShowInfo(InfoBarSeverity.Warning,
                        $"{engine.LastErasedCount:N0} files were already erased by the drive",
                        "This drive uses TRIM: when a file is deleted permanently, the SSD clears its content within seconds. Those files are marked Poor. Open Filter and tick \"Only files with a good chance\" to hide them. Files still in the Recycle Bin, and files on hard disks, USB drives and memory cards, are not affected.");
                }
            }
        }
        catch (OperationCanceledException)
        {
            FlushIncoming();
            ScanStatusText.Text = string.Format(_s["scan.status.stopped"], _all.Count.ToString("N0"));
        }
        catch (Exception ex)
        {
            FlushIncoming();
            _log.Error("Scan failed", ex);
            ScanStatusText.Text = _s["scan.status.failed"];
            ShowInfo(InfoBarSeverity.Error, "Could not scan this source", ex.Message);
        }
        finally
        {
            // The memory monitor may have paused the scan; when it has, the final tree rebuild and
            // the completion dialog are skipped.
            _memoryTimer?.Stop();
            // The inner try/finally ensures _scanStopped is always completed, even if the cleanup
            // throws, so anything awaiting the stop is never left waiting.
            try
            {
                _flushTimer.Stop();
                _treeTimer.Stop();
                if (!_memoryPaused)
                {
                    RebuildTree(); // final tree with the folders discovered late
                }
                StatusTitle.Text = _all.Count == 0
                    ? _s["scan.status.none"]
                    : $"{_s["scan.status.finished"]} · {_all.Count:N0} {_s["scan.files"]} ({AppServices.FormatBytes(_all.Sum(v => v.SizeBytes))})";
                StatusIcon.Glyph = "\uE73E";
                HideRing();
                _paused = false;
                // A stopped scan may still be paused; resuming releases any engine work that is
                // waiting on the pause gate before the engine is dropped.
                _engine?.Pause.Resume();
                PauseIcon.Glyph = "\uE769";
                PauseText.Text = _s["scan.action.pause"];
                _engine = null;
                _scanning = false;
                ScanProgressBar.IsIndeterminate = false;
                SetScanControlsEnabled(true);
                _scanCts.Dispose();
                _scanCts = null;
                UpdateResultsSummary();
            }
            finally
            {
                _scanStopped?.TrySetResult();
            }
        }

        // Shown after `finally`, once the scan's own state is settled, which in
        // turn lets the queued scan start cleanly.
        if (showCompletion && !_scanDialogOpen && !_memoryPaused)
        {
            await ShowScanCompletedDialogAsync();
        }

        // A scan request that arrived while this one was running starts only now, after every
        // piece of state above has been reset.
        if (_pendingRequest is { } queued)
        {
            _pendingRequest = null;
            StartScan(queued);
        }
    }

    private void OnGoodNewsDeepScanClick(object sender, RoutedEventArgs e)
    {
        ScanModeRadios.SelectedIndex = 1; // switch the mode card before scanning again
        // Routed through the same handler, so the new scan gets the full reset and the same checks
        // as a normal Start.
        OnScanButtonClick(sender, e);
    }

    private void OnGoodNewsCloseClick(object sender, RoutedEventArgs e)
    {
        GoodNewsBanner.Visibility = Visibility.Collapsed;
    }

    // Tells the user what the scan turned up, and in particular how much of it
    // the drive had already lost. "Great - most of your files are intact" and
    // "only some files are left" are the two things this tool must not get
    // backwards, so the wording follows the recovery confidence, not the count:
    // a disk full of low-confidence leftovers is not a highly successful scan.
    private async Task ShowScanCompletedDialogAsync()
    {
        var bytes = _all.Sum(v => v.SizeBytes);
        var intact = _all.Count(v => v.Confidence == RecoveryConfidence.Good);
        // Only Good counts as intact. For example, 7 Good out of 10 gives 0.7, which
        // produces the "Great news" wording; 2 out of 10 gives 0.2, which produces the cautious
        // wording. An empty list gives 0, which avoids a division by zero.
        var fraction = _all.Count == 0 ? 0 : (double)intact / _all.Count;

        var verdict = fraction >= 0.7
            ? "Great news: most of your files are highly recoverable."
            : fraction >= 0.3
                ? "Good news: many files are recoverable; some have partly reused clusters."
                : "Some files are recoverable. Files marked Poor were partly overwritten; a Deep scan may find better copies.";

        var stats = new Grid { ColumnSpacing = 12, Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(8) };
        stats.Background = (Brush)Application.Current.Resources["ModernistSurfaceHoverBrush"];
        stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        stats.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var findings = Stat($"{_all.Count:N0}", _s["done.files"]);
        var size = Stat(AppServices.FormatBytes(bytes), _s["done.size"]);
        var divider = new Rectangle { Width = 1, Fill = (Brush)Application.Current.Resources["ModernistBorderBrush"] };
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(size, 2);
        stats.Children.Add(findings);
        stats.Children.Add(divider);
        stats.Children.Add(size);

        var body = new StackPanel { Spacing = 14, MinWidth = 420 };
        body.Children.Add(new Border
        {
            Width = 64, Height = 64, CornerRadius = new CornerRadius(32),
            HorizontalAlignment = HorizontalAlignment.Center,
            Background = (Brush)Application.Current.Resources["ModernistSuccessBrush"],
            Child = new FontIcon { Glyph = "\uE73E", FontSize = 30, Foreground = new SolidColorBrush(Colors.White) },
        });
        body.Children.Add(stats);
        body.Children.Add(new InfoBar
        {
            IsOpen = true, IsClosable = false,
            Severity = fraction >= 0.3 ? InfoBarSeverity.Success : InfoBarSeverity.Warning,
            Message = verdict,
        });
        body.Children.Add(new TextBlock
        {
            Text = _sessionSaved
                ? "This scan has been saved; reopen it any time from Recent scans on the Home page."
                : "This scan could not be saved. Recover the files you need before you leave this page.",
            Style = (Style)Application.Current.Resources["ModernistCaption"],
            TextWrapping = TextWrapping.Wrap,
        });

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot, Title = _s["done.title"],
            Content = body,
            PrimaryButtonText = _s["done.go"], DefaultButton = ContentDialogButton.Primary,
            // Modernist-styled primary button, like the app's other actions.
            PrimaryButtonStyle = (Style)Application.Current.Resources["ModernistPrimaryButton"],
        };
        // A failure in the dialog is only logged, so it cannot surface as an exception out of the
        // async void scan handler.
        try
        {
            await DialogTheme.ShowThemedAsync(dialog);
        }
        catch (Exception ex)
        {
            _log.Error("Scan-completed dialog", ex);
        }
    }

    /// <summary>One figure of the completion dialog: the value large, its label small beneath.</summary>
    private static StackPanel Stat(string value, string label) => new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        Children =
        {
            new TextBlock
            {
                Text = value,
                Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                HorizontalAlignment = HorizontalAlignment.Center,
            },
            new TextBlock
            {
                Text = label,
                Style = (Style)Application.Current.Resources["ModernistCaption"],
                HorizontalAlignment = HorizontalAlignment.Center,
            },
        },
    };

    // Reflects an opened scan session in the UI without rebuilding its target.
    public void LoadSession(ScanSession session, string path)
    {
        if (_scanning)
        {
            ShowInfo(InfoBarSeverity.Informational, "Scan in progress", "Stop the running scan before opening a saved one.");
            return;
        }

        // Show the scanned source in the drive picker (add it if it's not there).
        var items = DriveComboBox.Items.OfType<ScanTarget>().ToList();
        // A target is identified by its device path and start offset together, so two partitions
        // on the same disk stay distinct.
        var match = items.FirstOrDefault(t => t.DevicePath == session.Target.DevicePath &&
                                              t.StartOffset == session.Target.StartOffset);
        if (match is null)
        {
            match = session.Target;
            items.Add(match);
            // ItemsSource is replaced with a new list, so the picker also shows the target added
            // from the session.
            DriveComboBox.ItemsSource = items;
        }

        DriveComboBox.SelectedItem = match;
        ScanModeRadios.SelectedIndex = session.DeepScan ? 1 : 0;

        ResetResults();
        ClosePreviewDevice();
        _currentTarget = match;
        _folderFilter = null;
        _treeFolderFilter = null;
        _categoryFilter = null;
        _extensionFilter = null;
        _treeBuiltFor = -1;
        ScanInfoBar.IsOpen = false;

        foreach (var file in session.Files)
        {
            _incoming.Add(new RecoveredFileViewModel(file));
        }

        // Session files go through the same _incoming path as live results, so the tree, the view
        // and the filters are built the same way.
        FlushIncoming();
        RebuildTree();
        RebuildView();

        StatusIcon.Glyph = "\uE73E";
        StatusTitle.Text = $"Saved scan · {_all.Count:N0} {_s["scan.files"]} ({AppServices.FormatBytes(_all.Sum(v => v.SizeBytes))})";
        ScanStatusText.Text = $"Scanned {session.CreatedUtc.ToLocalTime():g} · {(session.DeepScan ? _s["scan.mode.deep"] : _s["scan.mode.quick"])} · {System.IO.Path.GetFileName(path)}";
        ScanProgressBar.IsIndeterminate = false;
        ScanProgressBar.Value = 1;
        SetScanControlsEnabled(true);
        UpdateResultsSummary();
        _log.Info($"Opened saved scan {path}: {_all.Count} files");
    }

    private void OnScanProgress(ScanProgress p)
    {
        // While paused, show the paused state instead of progress.
        if (_paused)
        {
            StatusTitle.Text = _s["scan.status.paused"];
            ScanStatusText.Text = _s["scan.status.pausedDetail"];
            return;
        }
        // Ignore late reports once the scan is finishing or over.
        if (p.Phase == ScanPhase.Completed || !_scanning || _finishing)
        {
            return;
        }

        // The organizing pass gets its own overlay so the window never looks
        // idle while the found files are being arranged.
        if (p.Phase == ScanPhase.ResolvingPaths && p.Total > 0 && !AppServices.DiagnosticSkip("organize"))
        {
            var organized = (double)p.Current / p.Total;
            OrganizingOverlay.Visibility = Visibility.Visible;
            OrganizingTitle.Text = p.Message + "…";
            OrganizingPercent.Text = $"{organized:P1}";
            OrganizingCount.Text = $"{p.Current:N0} / {p.Total:N0}";
            OrganizingBar.Value = organized;
            Main?.Taskbar.SetValue(organized);
            ScanStatusText.Text = $"{p.Message} ({organized:P0})";
            return;
        }

        ScanStatusText.Text = p.Fraction is double done && p.Phase is ScanPhase.FileSystem or ScanPhase.DeepScan
            ? $"{p.Message} ({done:P0}){RemainingText(done)} — {p.FilesFound:N0} found" +
              (p.Phase == ScanPhase.FileSystem && p.Total > 0
                  ? $" · Reading sectors: {p.Current / 512:N0} / {p.Total / 512:N0}"
                  : "")
            : p.Message;
        if (p.Fraction is { } value)
        {
            ScanProgressBar.IsIndeterminate = false;
            ScanProgressBar.Value = value;
            ShowRing(value);
            if (!_paused)
            {
                Main?.Taskbar.SetValue(value);
            }
        }
        else
        {
            ScanProgressBar.IsIndeterminate = true;
            if (!_paused)
            {
                Main?.Taskbar.SetIndeterminate();
            }
        }
    }

    private static MainWindow? Main => App.MainAppWindow as MainWindow;

    // "About 4m left" once the scan is far enough along to extrapolate.
    private string RemainingText(double fraction)
    {
        var elapsed = DateTime.Now - _scanStarted;
        // Estimates from under 3% done or under 5 seconds swing too widely to show. The estimate
        // is elapsed × (1−f)/f; for example, 60 s at 0.25 gives 180 s, shown as "about 3m 0s
        // left".
        if (fraction < 0.03 || elapsed.TotalSeconds < 5)
        {
            return "";
        }

        var remaining = TimeSpan.FromSeconds(elapsed.TotalSeconds * (1 - fraction) / fraction);
        return remaining.TotalHours >= 1
            ? $" · about {(int)remaining.TotalHours}h {remaining.Minutes}m left"
            : remaining.TotalMinutes >= 1
                ? $" · about {(int)remaining.TotalMinutes}m {remaining.Seconds}s left"
                : $" · about {remaining.Seconds}s left";
    }

    // Toasts only while the window is in the background.
    private static void NotifyIfBackground(string title, string text)
    {
        if (Main is { IsForeground: false } window)
        {
            window.Notifications.Show(title, text);
        }
    }

    private void SetScanControlsEnabled(bool enabled)
    {
        // Start becomes Stop while a scan runs; otherwise it's Start.
        StartScanButton.IsEnabled = true;
        ScanButtonText.Text = enabled ? "Start scan" : "Stop scan";
        ScanButtonIcon.Glyph = enabled ? "\uE768" : "\uE71A";

        DriveComboBox.IsEnabled = enabled;
        RefreshDrivesButton.IsEnabled = enabled;
        OpenImageButton.IsEnabled = enabled;
        ScanModeRadios.IsEnabled = enabled;
        FileTypeSearch.IsEnabled = enabled;
        foreach (var (box, _) in FileTypeItems)
        {
            box.IsEnabled = enabled;
        }

        FileTypesSelectButton.IsEnabled = enabled;
        FileTypesClearButton.IsEnabled = enabled;
        KeywordBox.IsEnabled = enabled;
        UnallocatedOnlyCheckBox.IsEnabled = enabled;
        // Recover buttons also require a selection or visible results, not only an idle scanner.
        RecoverSelectedButton.IsEnabled = enabled && _checked.Count > 0;
        RecoverAllButton.IsEnabled = enabled && _view.Count > 0;

        // Pause / Stop are shown only during a scan.
        PauseButton.IsEnabled = !enabled;
        StopButton.IsEnabled = !enabled;
        PauseButton.Visibility = StopButton.Visibility = enabled
            ? Visibility.Collapsed
            : Visibility.Visible;

        // Leave no stale taskbar progress once a scan has finished.
        if (enabled)
        {
            Main?.Taskbar.Clear();
            OrganizingOverlay.Visibility = Visibility.Collapsed;
        }

        // Hide the search indicator whenever no scan is running.
        SearchingText.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;
    }
}
