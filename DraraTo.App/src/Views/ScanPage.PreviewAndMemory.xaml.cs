/*
 * Loads a selected result's bytes on a worker thread and shows them in the preview pane as a
 * decoded image, text or hex. Each request gets its own cancellation source, so a newer selection
 * supersedes an older one. The leave-scan and low-memory dialogs are each refreshed by a
 * one-second dispatcher timer that stops when the dialog closes. While a scan runs, the memory
 * watchdog pauses it once the policy flags low memory, then prompts the user to dismiss, stop and
 * go home, or stop and recover everything found.
 */
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using DraraTo.Core.Preview;
using DraraTo.Core.Recovery;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;

namespace DraraTo.App.Views;

/// <summary>
/// Runs the scan and shows its results, with the preview pane and recovery actions.
/// </summary>
public sealed partial class ScanPage : Page
{
    private async Task ShowPreviewAsync(RecoveredFileViewModel vm)
    {
        // Cancelling the previous request makes a preview that is still running return at its
        // cancellation checks instead of overwriting this one.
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
            ScanTarget? target = _currentTarget;
            if (target is null)
            {
                return;
            }
            // The bytes are read off the UI thread; the bitmap source is created on the UI thread
            // (it belongs to it).
            PreviewResult result = await Task.Run(() => ReadPreview(vm, target, cts.Token), cts.Token);
            // Checked after the await because a newer selection may have cancelled this request
            // while the read was running.
            if (cts.Token.IsCancellationRequested)
            {
                return;
            }
            switch (result.Kind)
            {
                case PreviewKind.Image:
                    // Decoding at a width of 640 pixels keeps memory use bounded for large
                    // recovered images.
                    BitmapImage bitmap = new() { DecodePixelWidth = 640 };
                    using (IRandomAccessStream imageStream = new MemoryStream(result.Bytes!).AsRandomAccessStream())
                    {
                        try
                        {
                            await bitmap.SetSourceAsync(imageStream);
                        }
                        catch (Exception)
                        {
                            // After cancellation a decode failure is dropped silently, because a
                            // newer preview now owns the pane.
                            if (cts.IsCancellationRequested)
                            {
                                return;
                            }
                            // Falls back to an explanation plus a hex dump, so the user can still
                            // inspect raw data that did not decode.
                            ShowPreviewText("Image data is present but could not be decoded; it may be truncated or overwritten.\n\n"
                                + PreviewService.HexDump(result.Bytes!, 512));
                            return;
                        }
                    }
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
                    // Text and hex results both arrive preformatted in result.Text, and a null
                    // becomes an empty string.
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
            // Only the request that is still current stops the spinner and clears the field, so a
            // superseded request cannot stop a spinner that a newer one started. Each call
            // disposes its own source either way.
            if (_previewCts == cts)
            {
                PreviewSpinner.IsActive = false;
                _previewCts = null;
            }
            cts.Dispose();
        }
    }

    private async Task<ContentDialogResult> ShowLeaveScanDialogAsync(LeaveScanDialog dialog)
    {
        void Update()
        {
            // Progress is 1 once scanning has stopped, the bar's value while it is determinate,
            // and null (indeterminate) otherwise.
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
        // Refreshes the dialog every second while it is open, and the finally block stops the
        // timer whatever the dialog returns or throws.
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

    /// <summary>The memory watchdog: the scan's memory timer checks once a second.</summary>
    private void OnMemoryTick(DispatcherQueueTimer sender, object args) => CheckMemory();

    private async void CheckMemory()
    {
        // Does nothing unless a scan is running and not finishing, and memory can be read.
        if (!_scanning || _finishing || !SystemMemory.TryRead(out MemoryReading reading))
        {
            return;
        }
        // The _memoryPaused flag means the policy is no longer consulted once it has triggered a
        // pause, so the pause and warning happen only once.
        if (!_memoryPaused && _memoryPolicy.Observe(reading.Total, reading.Available, reading.CommitAvailable))
        {
            _memoryPaused = _memoryPromptPending = true;
            // The pause handler is called only when the scan is not already paused, so an existing
            // pause is left as it is.
            if (!_paused)
            {
                OnPauseClick(this, new RoutedEventArgs());
            }
            _treeTimer.Stop();
            _tagCts?.Cancel();
            ShowInfo(InfoBarSeverity.Warning, "Scan paused: low memory", "Free memory before resuming, or stop the scan to recover the files already found.");
        }
        // The prompt waits until no other scan dialog is open and this page is the frame's
        // content; _memoryPromptPending keeps it due for a later tick.
        if (!_memoryPromptPending || _scanDialogOpen || Frame?.Content != this)
        {
            return;
        }
        _scanDialogOpen = true;
        LowMemoryDialog dialog = new(XamlRoot);
        dialog.Update(reading, _all.Count + _incoming.Count);
        DispatcherQueueTimer timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (_, _) => RefreshLowMemoryDialog(dialog);
        try
        {
            timer.Start();
            ContentDialogResult result = await DialogTheme.ShowThemedAsync(dialog);
            _memoryPromptPending = false;
            // None means the dialog was dismissed: the scan stays paused, and clearing the pending
            // flag keeps the prompt from reappearing.
            if (result == ContentDialogResult.None) return;
            await StopScanSafelyAsync();
            if (result == ContentDialogResult.Secondary)
            {
                Main?.GoHome();
                return;
            }
            // The primary choice checks every found file, so the recover action that follows
            // covers all of them.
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
