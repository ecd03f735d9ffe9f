/*
 * Builds and shows a dialog that searches a chosen drive's raw contents for a typed phrase, lists
 * each hit, previews the text around the selected hit and saves the selected hits to a folder. The
 * handlers share three captured locals: the hits list, the drive last searched and the current
 * cancellation source. Searching fills the hits and the visible list in the same order, so preview
 * and saving can find a hit by its list position. Each drive read opens the device on a background
 * task and disposes of it there, and closing the dialog cancels any search still running.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DraraTo.App;
using DraraTo.App.Services;
using DraraTo.Core.Data;
using DraraTo.Core.Disk;
using DraraTo.Core.Licensing;
using DraraTo.Core.Recovery;

namespace DraraTo.App.Views;

/// <summary>
/// Finds text that lost its filename, by looking through the raw drive (see RawTextSearch).
///
/// Two phases so the user can reject a bad hit before spending half an hour recovering the
/// wrong file: find the phrase, preview each candidate, then save only what they want.
/// </summary>
public static class TextSearchDialog
{
    /// <summary>
    /// Completes only when the dialog closes; owner is handed to the folder picker when saving.
    /// </summary>
    public static async Task ShowAsync(XamlRoot root, IntPtr owner)
    {
        var res = Application.Current.Resources;
        var license = App.Services.License;

        // Drives only; disk images aren't offered here.
        var drives = await Task.Run(() =>
            VolumeEnumerator.EnumerateVolumes().Where(v => !v.IsImage).ToList());

        var drive = new ComboBox
        {
            Header = "Drive to search",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = drives.Select(d => d.DisplayName).ToList(),
            SelectedIndex = drives.Count > 0 ? 0 : -1,
        };
        var phrase = new TextBox
        {
            Header = "A word or sentence you remember from the lost text",
            PlaceholderText = "e.g. Maple Street Supplies invoice",
        };

        var search = new Button { Content = "Search", Style = (Style)res["ModernistPrimaryButton"] };
        var stop = new Button { Content = "Stop", Visibility = Visibility.Collapsed };
        // A maximum of 1000 makes the value per-mille: 250 MB scanned of 1000 MB gives 250.
        var bar = new ProgressBar { Maximum = 1000, Visibility = Visibility.Collapsed };
        var status = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = (Brush)res["ModernistMutedBrush"],
            Text = "Finds deleted notes, letters, code, CSV and other text files even when their " +
                   "names are gone. Works best soon after deletion, before the space is reused.",
        };

        var results = new ListView
        {
            SelectionMode = ListViewSelectionMode.Multiple,
            MaxHeight = 260,
        };

        // The candidate's own surroundings, not a whole file: the phrase is what was found and
        // what the recovered file will contain around it.
        var preview = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            Height = 160,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
        };

        var content = new StackPanel
        {
            Spacing = 10,
            Width = Math.Max(300, Math.Min(680, root.Size.Width - 100)),
            Children = { drive, phrase,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                 Children = { search, stop } },
                bar, status, results, preview },
        };

        var scroller = new ScrollViewer
        {
            Content = content,
            MaxHeight = Math.Max(240, Math.Min(640, root.Size.Height - 200)),
            Padding = new Thickness(0, 0, 12, 0),
        };

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = "Find lost text",
            Content = scroller,
            PrimaryButtonText = "Save selected…",
            IsPrimaryButtonEnabled = false,
            CloseButtonText = "Close",
        };
        // Raises the dialog's width cap so content up to 680 wide plus the scroller padding is not
        // squeezed.
        dialog.Resources["ContentDialogMaxWidth"] = 780;

        // Kept so preview and saving can map each listed line back to its hit on the drive.
        List<TextHit> hits = new();
        // Set by each search and reused by preview and saving, so both read the drive last
        // searched even if the combo box changes afterwards.
        ScanTarget? target = null;
        // Replaced on every search; Stop and closing the dialog cancel only the latest one.
        CancellationTokenSource? cts = null;

        results.SelectionChanged += async (_, _) =>
        {
            // Saving is enabled as soon as any line is selected, whether or not its preview has
            // loaded.
            dialog.IsPrimaryButtonEnabled = results.SelectedItems.Count > 0;
            // Skips the preview when nothing has been searched yet or the selection was cleared,
            // as after the list is emptied by a new search.
            if (target == null || results.SelectedIndex < 0 || results.SelectedIndex >= hits.Count)
                return;

            // Reads the text around the hit from the drive, up to 64 KB.
            var hit = hits[results.SelectedIndex];
            // Copied so the background read uses the drive current at this moment even if a later
            // search reassigns target.
            var t = target;
            string text;
            try
            {
                text = await Task.Run(() =>
                {
                    using var device = t.Open();
                    return RawTextSearch.Extract(device, hit, maxBytes: 64 * 1024);
                });
            }
            catch (Exception ex)
            {
                status.Text = "Preview failed: " + ex.Message;
                return;
            }
            // Up to 64 KB is read, but only the first 20,000 characters are shown, followed by an
            // ellipsis.
            preview.Text = text.Length > 20_000 ? text[..20_000] + "\n…" : text;
        };

        stop.Click += (_, _) => cts?.Cancel();

        search.Click += async (_, _) =>
        {
            // The trim applies only to this length check, so "  ab  " is rejected; the query
            // itself keeps any spaces.
            if (drive.SelectedIndex < 0 || phrase.Text.Trim().Length < 3)
            {
                status.Text = "Pick a drive and type at least 3 characters.";
                return;
            }

            target = drives[drive.SelectedIndex];
            string query = phrase.Text;

            // Both are cleared together so that hits and list lines stay index-aligned for the new
            // search.
            hits.Clear();
            results.Items.Clear();
            preview.Text = "";
            cts = new CancellationTokenSource();
            search.IsEnabled = false;
            stop.Visibility = Visibility.Visible;
            bar.Visibility = Visibility.Visible;
            bar.Value = 0;

            // Captured on the UI thread so the background loop can post each hit back to it.
            var queue = root.Content.DispatcherQueue;
            // Created on the UI thread, so Progress<T> runs this callback there and it may touch
            // the bar and status directly.
            var progress = new Progress<TextSearchProgress>(p =>
            {
                // A zero total leaves the bar at 0 rather than dividing by zero.
                bar.Value = p.TotalBytes > 0 ? 1000.0 * p.ScannedBytes / p.TotalBytes : 0;
                status.Text = $"Searched {AppServices.FormatBytes(p.ScannedBytes)} of " +
                              $"{AppServices.FormatBytes(p.TotalBytes)} · {p.Hits:N0} found";
            });
            var t = target;
            var token = cts.Token;

            try
            {
                // Passing the token here also cancels the task if Stop is pressed before it starts
                // running.
                await Task.Run(() =>
                {
                    using var device = t.Open();

                    // Shown as they're found.
                    foreach (var hit in RawTextSearch.Search(device, query, progress, token))
                        queue.TryEnqueue(() =>
                        {
                            // Each hit and its list line are added in the same queued action,
                            // which keeps their positions matched.
                            hits.Add(hit);
                            // Longer previews are cut to 140 characters plus an ellipsis.
                            results.Items.Add(hit.Preview.Length > 140
                                ? hit.Preview[..140] + "…" : hit.Preview);
                        });
                }, token);

                status.Text = hits.Count == 0
                    ? "Not found. The text may be overwritten, compressed (DOCX, PDF and ZIP " +
                      "aren't plain text: use the normal scan for those), or spelled differently."
                    : $"{hits.Count:N0} place(s) found. Select one to preview it, then save " +
                      "the ones you want.";
            }
            catch (OperationCanceledException)
            {
                // Hits found before cancelling stay listed and can still be previewed and saved.
                status.Text = $"Stopped. {hits.Count:N0} found so far.";
            }
            catch (UnauthorizedAccessException)
            {
                // Opening the raw drive can be refused without elevated rights.
                status.Text = "Windows refused access to the drive. Run CalviRa Data " +
                              "Recovery as Administrator and try again.";
            }
            catch (Exception ex)
            {
                status.Text = "Search failed: " + ex.Message;
            }
            finally
            {
                // Runs on every outcome, so the Search button is always re-enabled.
                search.IsEnabled = true;
                stop.Visibility = Visibility.Collapsed;
                bar.Visibility = Visibility.Collapsed;
            }
        };

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Keeps the dialog open while saving.
            args.Cancel = true;
            // Nothing to save before the first search.
            if (target == null) return;

            // Maps each selected line back to its hit by position, which relies on list and hits
            // being in the same order. The positions come from the selected ranges: the items are
            // preview strings, and looking one up would find the first of two equal previews.
            var chosen = results.SelectedRanges
                .SelectMany(r => Enumerable.Range(r.FirstIndex, (int)r.Length)).Select(i => hits[i]).ToList();

            // Only saving is gated by the license; searching and previewing never check it.
            if (!license.CanRecover(1))
            {
                status.Text = "Saving needs PRO. You can search and preview for free; activate " +
                              "PRO on the License page or buy it at calvira.example.";
                return;
            }

            string? folder = FolderDialogInterop.PickFolder(owner,
                "Choose where to save the text (not the drive you are searching)");
            // Null means the folder picker was dismissed, so nothing is saved.
            if (folder == null) return;

            // A rejected destination shows the guard's message and stops before anything is
            // written.
            try { SourceDriveGuard.EnsureSafeDestination(target, folder); }
            catch (InvalidOperationException ex) { status.Text = ex.Message; return; }

            var t = target;
            IReadOnlyList<string> paths;
            try
            {
                paths = await Task.Run(() =>
                {
                    using var device = t.Open();
                    // SaveAll returns the paths it wrote, which are used below to total the saved
                    // size.
                    return RawTextSearch.SaveAll(device, chosen, folder);
                });
            }
            catch (Exception ex)
            {
                status.Text = "Saving failed: " + ex.Message;
                return;
            }

            // Usage is recorded as the combined size of the written files, read back from disk
            // after saving.
            license.RecordRecovery(paths.Sum(p => new System.IO.FileInfo(p).Length));
            status.Text = $"Saved {paths.Count:N0} text file(s) to {folder}.";
        };

        // Cancels a running search however the dialog closes, even if showing it throws.
        try { await DialogTheme.ShowThemedAsync(dialog); }
        finally { cts?.Cancel(); }
    }
}
