/*
 * Lists the drives, partitions and disk images that can be scanned, and describes the selected
 * one. Sets the scan mode hint, copies picked files out under a cancellable progress dialog,
 * exports the visible results to CSV and leaves the page on request. The constructor wires the
 * results list to `_view` and creates the flush, filter and tree timers that keep the results
 * display current. A generation counter lets only the newest drive refresh apply its list and turn
 * the refresh button back on. Recovery releases the preview device first, records license usage
 * from the bytes it wrote, then saves a report next to the recovered files.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraraTo.App.Services;
using DraraTo.Core.Carving;
using DraraTo.Core.Disk;
using DraraTo.Core.Licensing;
using DraraTo.Core.Preview;
using DraraTo.Core.Recovery;
using Windows.Storage.Pickers;

namespace DraraTo.App.Views;

/// <summary>
/// One page does the whole job: pick what to scan, scan, watch results appear, narrow them, recover.
/// </summary>
public sealed partial class ScanPage : Page
{
    private readonly BulkObservableCollection<object> _content = new();
    private readonly Stack<ResultTreeNode> _history = new();
    private MemoryPressurePolicy _memoryPolicy = new();
    private readonly List<RecoveredFileViewModel> _all = new();
    /// <summary>
    /// Items source of the results list. Export reads from it, so only what the current filters
    /// leave visible is exported.
    /// </summary>
    private readonly BulkObservableCollection<RecoveredFileViewModel> _view = new();
    private readonly List<RecoveredFileViewModel> _incoming = new();
    private readonly LicenseManager _license = App.Services.License;
    private readonly AppLog _log = App.Services.Log;
    private readonly Localizer _s = App.Services.Strings;
    private int _treeBuiltFor = -1;
    private readonly HashSet<RecoveredFileViewModel> _checked = new();
    private bool _shownTreeIsPath = true;
    private readonly object _previewGate = new();

    // Page state the other pieces share.
    private bool _componentsReady;
    private bool _contentBound;
    private bool _scanning;
    private bool _paused;
    private bool _finishing;
    private bool _memoryPaused;
    private bool _memoryPromptPending;
    private bool _recoveryFinished;
    private bool _scanDialogOpen;
    private bool _sessionSaved;
    private bool _suppressTreeSelection;
    private long _checkedBytes;
    /// <summary>
    /// Generation counter for drive refreshes: each `LoadDrivesAsync` call takes the next value,
    /// and only the call that still holds the latest value may apply its list or re-enable the
    /// refresh button.
    /// </summary>
    private int _driveLoad;
    /// <summary>0 tiles, 1 list, 2 details (the Tag of the view buttons).</summary>
    private int _viewMode;
    private DateTime _scanStarted;
    private RecoveryEngine? _engine;
    private ScanRequest? _pendingRequest;
    private TaskCompletionSource? _scanStopped;
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _tagCts;
    private CancellationTokenSource? _previewCts;
    private IBlockDevice? _previewDevice;
    private ResultTreeNode? _currentNode;
    /// <summary>The folder node or file the details card shows.</summary>
    private object? _detailsTarget;
    // Scope of the results: the folder the scan was asked for, the folder or category picked in
    // the tree, and the extension under that category.
    private string? _folderFilter;
    private string? _treeFolderFilter;
    private FileCategory? _categoryFilter;
    private string? _extensionFilter;
    // WinUI timers (Windows.System has a DispatcherQueueTimer too).
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _flushTimer;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _filterTimer;
    private readonly Microsoft.UI.Dispatching.DispatcherQueueTimer _treeTimer;
    /// <summary>
    /// Unlike the three timers above, this one is not created in the constructor, so it can be
    /// null.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _memoryTimer;

    /// <summary>Most bytes of a found file the preview reads.</summary>
    private const int PreviewBytes = PreviewService.DefaultMaxBytes;

    /// <summary>Extensions FileTagReader reads a tag from (camera maker, document author).</summary>
    private static readonly HashSet<string> TaggedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpe", "jpeg", "jfif", "heic", "tif", "tiff", "dng", "cr2", "nef", "arw", "orf", "rw2",
        "raf", "pef", "srw", "docx", "docm", "xlsx", "xlsm", "pptx", "pptm", "pdf",
    };

    /// <summary>Column header text blocks, their string keys and the sort option each one picks.</summary>
    private static readonly (string TextName, string Key, int OptionIndex)[] HeaderSorts =
    {
        ("ColName", "scan.col.name", 1),
        ("ColFolder", "scan.col.folder", 2),
        ("ColSize", "scan.col.size", 3),
        ("ColModified", "scan.col.modified", 4),
        ("ColChance", "scan.col.chance", 5),
    };

    public ScanPage()
    {
        InitializeComponent();
        // Set only after `InitializeComponent` returns, so a handler that checks it can tell
        // whether the named controls have been assigned yet.
        _componentsReady = true;
        // Suggestions are pulled from `_all` each time the box asks, so names found after this
        // call still appear. A change in the box ticks the file types that match the typed text.
        NameContainsAutoComplete.Attach(KeywordBox, () => _all.Select(file => file.Name), () =>
        {
            TickTypesFor(KeywordBox.Text);
        });
        // Tiles, list or details layout is reapplied on every resize, so the chosen view mode
        // follows the page width.
        Root.SizeChanged += (_, _) => ApplyViewMode();
        ResultsListView.ItemsSource = _view;
        // Repeating timer that moves batched incoming results into the display every 150 ms. It is
        // only created here, not started.
        _flushTimer = DispatcherQueue.CreateTimer();
        _flushTimer.Interval = TimeSpan.FromMilliseconds(150);
        _flushTimer.Tick += (_, _) => FlushIncoming();
        // One-shot debounce: each restart pushes the tick 250 ms later, so quick filter edits
        // cause one scope update and one view rebuild.
        _filterTimer = DispatcherQueue.CreateTimer();
        _filterTimer.Interval = TimeSpan.FromMilliseconds(250);
        _filterTimer.IsRepeating = false;
        _filterTimer.Tick += (_, _) => { UpdateScopeLabel(); RebuildView(); };
        // Rebuilds the result tree every two seconds while it runs, instead of once per found
        // file.
        _treeTimer = DispatcherQueue.CreateTimer();
        _treeTimer.Interval = TimeSpan.FromSeconds(2);
        _treeTimer.Tick += (_, _) => RebuildTree();
        // Both handlers queue their work on the page's dispatcher, so the UI updates run on the UI
        // thread whichever thread raises the event.
        _license.Changed += () => DispatcherQueue.TryEnqueue(RefreshLicenseStatus);
        _s.LanguageChanged += () => DispatcherQueue.TryEnqueue(() =>
        {
            ApplyStrings();
            UpdateFileTypesLabel();
            RefreshLicenseStatus();
        });
        // Fill in the strings, license state, file-type label and summary once at start, before
        // any change event has fired.
        ApplyStrings();
        RefreshLicenseStatus();
        UpdateFileTypesLabel();
        UpdateResultsSummary();
        // Deliberately not awaited: the drive list fills in after the page appears, and the method
        // catches its own failures.
        LoadDrivesAsync();
    }

    private async Task LoadDrivesAsync()
    {
        // Example: a manual refresh takes generation 1 and an automatic one takes 2. If 1 finishes
        // last, it sees 1 != 2, leaves the list alone, and its finally block does not touch the
        // button.
        int generation = ++_driveLoad;
        RefreshDrivesButton.IsEnabled = false;
        // Never blank what scanning is using: a manual refresh, an automatic one and the end of a
        // scan can all overlap, and clearing the status of a scan in progress left the results page
        // saying "no filesystem" while it was still finding files.
        if (!_scanning)
        {
            SourceDetailText.Text = "Looking for drives…";
        }
        try
        {
            // While scanning, the scanned target is the one to keep. Otherwise keep the combo
            // box's selection, falling back to `_currentTarget` when nothing usable is selected.
            ScanTarget? keep = _scanning ? _currentTarget : DriveComboBox.SelectedItem as ScanTarget ?? _currentTarget;
            // Enumeration runs on a worker thread so the page stays responsive while volumes are
            // probed.
            IReadOnlyList<ScanTarget> volumes = await Task.Run(VolumeEnumerator.EnumerateVolumes);
            if (generation != _driveLoad || _scanning)
            {
                return; // a newer refresh finished first, or a scan took over the list
            }
            var all = volumes.ToList();
            // Keep anything opened manually that the enumerator did not report this time.
            foreach (ScanTarget extra in DriveComboBox.Items.OfType<ScanTarget>())
            {
                // A source is identified by device path plus start offset, so two partitions on
                // one disk stay distinct. Only images and partitions opened by hand are carried
                // over.
                if (!all.Any(t => t.DevicePath == extra.DevicePath && t.StartOffset == extra.StartOffset)
                    && (extra.IsImage || extra.Kind == TargetKind.Partition))
                {
                    all.Add(extra);
                }
            }
            DriveComboBox.ItemsSource = all;
            // The list holds fresh objects, so the kept source is found again by the same
            // path-and-offset identity rather than by reference.
            ScanTarget? selected = keep == null ? null : all.FirstOrDefault(t => t.DevicePath == keep.DevicePath && t.StartOffset == keep.StartOffset);
            // If the kept source is gone, prefer a fixed disk, USB drive or SD card, then anything
            // at all. With an empty list the selection becomes null.
            DriveComboBox.SelectedItem = selected ?? all.FirstOrDefault(t => t.Kind is TargetKind.FixedDisk or TargetKind.RemovableUsb or TargetKind.SdCard) ?? all.FirstOrDefault();
            if (all.Count == 0)
            {
                SourceDetailText.Text = "No drives found.";
            }
        }
        catch (Exception ex)
        {
            // The error is logged and shown; the finally block still re-enables the button if this
            // refresh is the latest.
            _log.Error("Drive enumeration failed", ex);
            ShowInfo(InfoBarSeverity.Error, "Could not list drives", ex.Message);
        }
        finally
        {
            // Only the latest refresh turns the button back on; otherwise an overlapping older
            // one would finish first and let a second refresh start while it still runs.
            if (generation == _driveLoad)
            {
                RefreshDrivesButton.IsEnabled = true;
            }
        }
    }

    private void OnRefreshDrivesClick(object sender, RoutedEventArgs e) => _ = LoadDrivesAsync();

    private void OnOpenImageClick(object sender, RoutedEventArgs e)
    {
        string? path = FolderDialogInterop.PickFile(OwnerHandle, "Open a disk image",
            ("Disk images (*.img;*.dd;*.raw;*.bin;*.iso;*.001)", "*.img;*.dd;*.raw;*.bin;*.iso;*.001"), ("All files", "*.*"));
        if (path != null)
        {
            OpenImage(path);
        }
    }

    public void OpenImage(string path)
    {
        try
        {
            var target = ScanTarget.FromImageFile(path);
            // Earlier images are dropped before the new one is added, so the list holds at most
            // one image next to the enumerated sources.
            var list = DriveComboBox.Items.OfType<ScanTarget>().Where(t => !t.IsImage).ToList();
            list.Add(target);
            DriveComboBox.ItemsSource = list;
            DriveComboBox.SelectedItem = target;
            _log.Info("Opened disk image " + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowInfo(InfoBarSeverity.Error, "Could not open image", ex.Message);
        }
    }

    private void OnDriveSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // With nothing selected, the detail text is cleared instead of describing a stale source.
        if (DriveComboBox.SelectedItem is not ScanTarget target)
        {
            SourceDetailText.Text = "";
            return;
        }
        string safety = target.Kind switch
        {
            TargetKind.DiskImage => "Disk image: safe to scan as often as you like.",
            TargetKind.PhysicalDisk => "Whole disk: use Deep scan to carve files regardless of partitions.",
            TargetKind.Partition => "Unmounted partition: Windows shows no drive letter, but its filesystem can still be scanned.",
            _ => "Stop saving anything to this drive until recovery is done; new writes overwrite deleted data."
        };
        SourceDetailText.Text = $"{target.FileSystemName} · {AppServices.FormatBytes(target.Length)}\n{safety}";
        // Unknown filesystem on a drive or partition switches the mode to deep scan. Images and
        // whole disks are left as the user set them.
        if (target.FileSystem == FileSystemKind.Unknown && !target.IsImage && target.Kind != TargetKind.PhysicalDisk)
        {
            ScanModeRadios.SelectedIndex = 1; // no filesystem to read, so deep scan is the only option that means anything
        }
    }

    private void OnScanModeChanged(object sender, SelectionChangedEventArgs e)
    {
        bool deep = ScanModeRadios.SelectedIndex == 1;
        ScanModeHint.Text = deep
            ? "Also reads every free sector and recognises files by their structure. Finds files after formatting or damage; takes longer and names are lost."
            : "Lists files the filesystem still remembers as deleted, with their names and folders.";
        // The unallocated-only option is shown only in deep mode, the mode that reads free
        // sectors.
        UnallocatedOnlyCheckBox.Visibility = deep ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSetupToggleClick(object sender, RoutedEventArgs e) => SetupSplit.IsPaneOpen = !SetupSplit.IsPaneOpen;

    private async Task RunRecoveryAsync(List<RecoveredFile> files, string destination)
    {
        // Disposed when the method returns, after the dialog has closed and the report has been
        // written.
        using var cts = new CancellationTokenSource();
        var statusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var progressBar = new ProgressBar { Minimum = 0, Maximum = 1, Margin = new Thickness(0, 12, 0, 8) };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Recovering {files.Count:N0} file(s)…",
            Content = new StackPanel { Children = { statusText, progressBar } },
            CloseButtonText = "Cancel"
        };
        dialog.PrimaryButtonStyle = (Style)Application.Current.Resources["ModernistPrimaryButton"];
        // While the work runs, every close attempt, whether the Cancel button or the X, is refused
        // and turned into a cancel request. Once `_recoveryFinished` is true, `Hide` is allowed
        // through.
        dialog.Closing += (_, args) =>
        {
            // Stay open so the result can be read, but stop the work if the user closes with the X.
            if (!_recoveryFinished)
            {
                args.Cancel = true;
                cts.Cancel();
            }
        };
        // Reset before showing, because the flag is a field and a previous recovery left it true.
        _recoveryFinished = false;
        // Not awaited here, so the copy runs while the dialog is on screen.
        Task dialogTask = DialogTheme.ShowThemedAsync(dialog);

        var progress = new Progress<RecoveryProgress>(report =>
        {
            // `Progress<T>` was created on the UI thread, so reports arrive there. Example: 3 of
            // 12 files gives 0.25; a total of 0 shows 0 instead of dividing by zero.
            progressBar.Value = report.FilesTotal == 0 ? 0 : (double)report.FilesDone / report.FilesTotal;
            statusText.Text = $"{report.FilesDone:N0} of {report.FilesTotal:N0} files · {AppServices.FormatBytes(report.BytesDone)} of {AppServices.FormatBytes(report.BytesTotal)}\n{FolderPath.ShortFromMiddle(report.CurrentFile, 110)}";
        });

        IReadOnlyList<FileRecoveryOutcome>? outcomes = null;
        Exception? failure = null;
        try
        {
            ClosePreviewDevice(); // the writer reopens the same source; let it have exclusive access
            outcomes = await FileRecoveryWriter.RecoverAsync(
                files,
                _currentTarget!,
                destination,
                new RecoveryOptions(PreserveFoldersCheckBox.IsChecked == true, VerifyWritesCheckBox.IsChecked == true),
                progress,
                cts.Token);
        }
        catch (RecoveryCanceledException canceled)
        {
            // A cancel that carries outcomes still yields counts, usage and a report for the files
            // already written.
            outcomes = canceled.Outcomes; // keep what was written before the cancel
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failure is held until the dialog has closed, then shown on its own; no usage or
            // report follows it.
            failure = ex;
            _log.Error("Recovery failed", ex);
        }
        finally
        {
            // Set before `Hide` so the Closing handler lets the dialog close.
            _recoveryFinished = true;
            dialog.Hide();
            // Waiting for the dialog to finish closing before showing the result avoids
            // overlapping it; errors from the dialog task are ignored.
            try { await dialogTask; } catch (Exception) { }
        }

        if (failure != null)
        {
            ShowInfo(InfoBarSeverity.Error, "Recovery failed", failure.Message);
            return;
        }

        int recovered = outcomes?.Count(o => o.Kind == RecoveryOutcomeKind.Complete) ?? 0;
        int partial = outcomes?.Count(o => o.Kind == RecoveryOutcomeKind.Partial) ?? 0;
        int unverified = outcomes?.Count(o => o.Kind == RecoveryOutcomeKind.VerificationFailed) ?? 0;
        // Only succeeded outcomes add their bytes, so usage reflects what reached the destination.
        long bytes = outcomes?.Where(o => o.Succeeded).Sum(o => o.BytesWritten) ?? 0; // usage counts what is on disk, not recovery count
        string? accountingError = null;
        // Nothing is recorded when no bytes were written, for example when every file failed.
        if (bytes > 0)
        {
            try
            {
                _license.RecordRecovery(bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A usage-file failure must not masquerade as an unsupported file after files were saved.
                accountingError = "Files were saved, but license usage could not be persisted: " + ex.Message;
                _log.Error("Could not record recovery usage", ex);
            }
        }
        List<FileRecoveryOutcome> failed = outcomes?.Where(o => !o.Succeeded).ToList() ?? new();
        _log.Info($"Recovery: {recovered}/{files.Count} files, {bytes} bytes to {destination}; failures: {failed.Count}");
        // Example: 10 files with 7 complete, 1 partial, 1 unverified and 1 failed gives "Saved 7
        // complete and 2 incomplete of 10 file(s)".
        string title = cts.IsCancellationRequested
            ? $"Recovery cancelled — {recovered:N0} complete, {partial:N0} partial"
            : $"Saved {recovered:N0} complete and {partial + unverified:N0} incomplete of {files.Count:N0} file(s) ({AppServices.FormatBytes(bytes)})";
        // At most five failures are named. Example: 8 failures names 5 and adds "and 3 more".
        string message = failed.Count == 0
            ? "Saved to " + destination
            : "Saved to " + destination + "\nCould not recover: " + string.Join("; ", failed.Take(5).Select(f => f.File.Name + " (" + f.Error + ")")) + (failed.Count > 5 ? $" and {failed.Count - 5} more" : "");
        // The report needs outcomes, so it is skipped after a plain cancellation. A report that
        // cannot be written is noted in the message instead.
        if (outcomes != null)
        {
            try
            {
                string report = await RecoveryReports.SaveRecoveryAsync(destination, _currentTarget!, outcomes, files.Count, cts.IsCancellationRequested);
                int verified = outcomes.Count(o => o.WriteVerified);
                message += $"\n{verified:N0} file(s) passed write verification. Report: {Path.GetFileName(report)}";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                message += "\nRecovery report could not be saved: " + ex.Message;
            }
        }
        if (accountingError != null)
        {
            message += "\n" + accountingError;
        }
        if (partial > 0)
        {
            message += $"\n{partial:N0} saved file(s) are partial: some source bytes could not be recovered. See the report for details.";
        }
        if (unverified > 0)
        {
            message += $"\n{unverified:N0} saved file(s) failed write verification and were kept. They are not confirmed complete.";
        }
        Button open = new() { Content = "Open folder" };
        open.Click += async (_, _) => await AppActions.OpenOrRevealAsync(destination);
        // Success only when nothing failed, nothing is partial, the run was not cancelled and
        // usage was saved; any of these turns the bar into a warning.
        ShowInfo(failed.Count == 0 && partial == 0 && !cts.IsCancellationRequested && accountingError == null ? InfoBarSeverity.Success : InfoBarSeverity.Warning, title, message, open);
        NotifyIfBackground(title, "Saved to " + destination);
    }

    private async void OnExportResultsClick(object sender, RoutedEventArgs e)
    {
        // Opening the owned folder dialog does not dismiss the Filters flyout by itself; close it first
        // so it does not linger behind the export work.
        FilterButton.Flyout?.Hide();
        // A snapshot of the visible results, taken before the folder dialog opens.
        RecoveredFile[] files = _view.Select(v => v.Model).ToArray();
        if (files.Length == 0)
        {
            ShowInfo(InfoBarSeverity.Informational, "No results to export", "Change the filters or run a scan first.");
            return;
        }
        string? folder = FolderDialogInterop.PickFolder(OwnerHandle, "Save the visible results list");
        if (folder == null)
        {
            return;
        }
        try
        {
            // The destination check runs only when a source is known. An error it throws is caught
            // below, together with write failures, and shown as "Export failed".
            if (_currentTarget != null)
            {
                SourceDriveGuard.EnsureSafeDestination(_currentTarget, folder);
            }
            // The timestamp plus a GUID gives every export its own file name, even for two exports
            // in the same second.
            string path = Path.Combine(folder, $"Scan-results-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.csv");
            await RecoveryReports.ExportResultsAsync(path, files);
            ShowInfo(InfoBarSeverity.Success, "Results exported", $"{files.Length:N0} visible results saved to {path}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowInfo(InfoBarSeverity.Error, "Export failed", ex.Message);
        }
    }

    private async void OnBackClick(object sender, RoutedEventArgs e)
    {
        // Goes home only after the user confirms leaving. If the main window is not a
        // `MainWindow`, nothing happens.
        if (await ConfirmLeaveScanAsync())
        {
            (App.MainAppWindow as MainWindow)?.GoHome();
        }
    }
}
