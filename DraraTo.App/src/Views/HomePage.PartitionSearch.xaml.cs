/*
 * Runs several HomePage interactions: binding badges on drive cards, the right-click menu on
 * recent scans, the Lost partitions search and opening a dropped disk image. The partition search
 * keeps its state in two fields that outlive any single render. _partitionSearch is non-null
 * exactly while a search runs, and the start/stop button cancels it. _partitionStatus holds the
 * last outcome text, so BuildPartitionSearchPanel can rebuild the panel and show it again. The
 * search walks the physical disks in turn on a worker thread and hands what it finds to _catalog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraraTo.Core.Disk;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace DraraTo.App.Views;

public sealed partial class HomePage : Page
{
    /// <summary>Drive card badges: the selection mark follows the card, the lock badge is set once.</summary>
    static void BindDriveCardBadges(DriveCardViewModel card, FrameworkElement selectionMark, FontIcon lockBadge)
    {
        // OneWay keeps the mark's visibility tied to SelectedVisibility, so it can follow the card
        // as selection changes.
        selectionMark.SetBinding(UIElement.VisibilityProperty, new Binding
        {
            Source = card,
            Path = new PropertyPath(nameof(DriveCardViewModel.SelectedVisibility)),
            Mode = BindingMode.OneWay
        });
        // OneTime reads LockBadgeVisibility once when the binding is set and never updates it
        // afterwards.
        lockBadge.SetBinding(UIElement.VisibilityProperty, new Binding
        {
            Source = card,
            Path = new PropertyPath(nameof(DriveCardViewModel.LockBadgeVisibility)),
            Mode = BindingMode.OneTime
        });
    }

    /// <summary>The recent-scan card under a right-tap, if the tap was on one.</summary>
    static bool GetItemHit(GridView grid, object originalSource, [NotNullWhen(true)] out SessionCard? card)
    {
        // This only succeeds when the element that was tapped has a SessionCard as its
        // DataContext; otherwise card is null and the method returns false.
        card = (originalSource as FrameworkElement)?.DataContext as SessionCard;
        return card is not null;
    }

    /// <summary>Right-click menu on a recent scan: open it or delete it.</summary>
    void ShowSessionMenu(GridView grid, SessionCard card, Windows.Foundation.Point position)
    {
        var menu = new MenuFlyout();
        var open = new MenuFlyoutItem { Text = "Open", Icon = new FontIcon { Glyph = "\uE8E5" } };
        open.Click += async (_, _) =>
        {
            if (App.MainAppWindow is MainWindow window)
                await window.OpenSessionAsync(card.Info.SessionPath);
        };
        // Deleting raises Sessions.Changed, which redraws the list without this card.
        var delete = new MenuFlyoutItem { Text = "Delete this scan", Icon = new FontIcon { Glyph = "\uE74D" } };
        delete.Click += (_, _) => App.Services.Sessions.Delete(card.Info);
        menu.Items.Add(open);
        menu.Items.Add(delete);
        // The menu opens at the pointer position, relative to the grid.
        menu.ShowAt(grid, position);
    }

    /// <summary>
    /// The Lost partitions view's search bar: the start/stop button, the last outcome and a
    /// progress bar. It is rebuilt on every render, so the outcome comes back from
    /// _partitionStatus and the button and bar from whether a search is still running.
    /// </summary>
    FrameworkElement BuildPartitionSearchPanel()
    {
        // The label and bar are derived from _partitionStatus and _partitionSearch, so a panel
        // rebuilt during a search still shows Stop and a visible bar.
        var running = _partitionSearch is not null;
        var label = new TextBlock { Text = running ? _s["parts.stop"] : _s["parts.start"] };
        var button = new Button { Content = label, Style = (Style)Application.Current.Resources["ModernistPrimaryButton"] };
        var status = new TextBlock
        {
            Text = _partitionStatus,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.Resources["ModernistCaption"],
        };
        var bar = new ProgressBar { Maximum = 1, Visibility = running ? Visibility.Visible : Visibility.Collapsed };
        AttachPartitionSearch(button, status, label, bar);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        row.Children.Add(button);
        row.Children.Add(status);
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(row);
        panel.Children.Add(bar);
        return panel;
    }

    /// <summary>Starts or stops the search for deleted partitions on all physical disks.</summary>
    void AttachPartitionSearch(ButtonBase button, TextBlock status, TextBlock label, ProgressBar bar)
    {
        button.Click += async (_, _) =>
        {
            // A click while a search runs only requests cancellation. The click that started the
            // search handles the outcome and resets the controls in its finally block.
            if (_partitionSearch is { } running)
            {
                running.Cancel();
                return;
            }

            // When no physical disks are listed, the parts.needadmin text is shown and no search
            // starts.
            var disks = _catalog.Devices.Where(t => t.Kind == TargetKind.PhysicalDisk).ToList();
            if (disks.Count == 0)
            {
                status.Text = _partitionStatus = _s["parts.needadmin"];
                return;
            }

            // The field is set before the first await, so a second click during the search reaches
            // the cancel branch.
            _partitionSearch = new CancellationTokenSource();
            var ct = _partitionSearch.Token;
            label.Text = _s["parts.stop"];
            bar.Visibility = Visibility.Visible;
            var found = new List<ScanTarget>();
            try
            {
                for (int i = 0; i < disks.Count; i++)
                {
                    var disk = disks[i];
                    status.Text = _partitionStatus = string.Format(_s["parts.searching"], disk.DisplayName);
                    // This copies i so each progress callback keeps the disk index it was created
                    // for, instead of reading the shared loop variable later.
                    int index = i;
                    // Progress<T> created here reports on the UI thread. The bar maps overall
                    // progress into 0..1; with 4 disks, the second disk (index 1) at f=0.5 gives
                    // (1+0.5)/4 = 0.375.
                    var progress = new Progress<double>(f => bar.Value = (index + f) / disks.Count);
                    var partitions = await Task.Run(() =>
                    {
                        using var device = disk.Open();
                        var table = PartitionTable.Read(device);
                        var deleted = PartitionFinder.FindDeleted(device, table, progress, ct, false);
                        // A second FindDeleted pass, with its last argument true, runs only when
                        // the first pass returns no partitions.
                        return deleted.Count > 0 ? deleted : PartitionFinder.FindDeleted(device, table, progress, ct, true);
                    }, ct);

                    foreach (var partition in partitions)
                    {
                        // The display name is the file system's name, with the volume label in
                        // quotes appended when one exists.
                        string name = FileSystemDetector.DisplayName(partition.FileSystem)
                            + (partition.Label == null ? "" : " \"" + partition.Label + "\"");
                        found.Add(new ScanTarget(disk.DevicePath, partition.StartOffset, partition.Length, partition.FileSystem,
                            $"Disk {disk.PhysicalDiskNumber}: {_s["parts.deleted"]} · {name} · {VolumeEnumerator.FormatSize(partition.Length)} at {VolumeEnumerator.FormatSize(partition.StartOffset)}",
                            TargetKind.Partition, null, disk.PhysicalDiskNumber, -1L, partition.Label));
                    }
                }

                // The outcome is stored in _partitionStatus as well, so a later rebuild of the
                // panel shows it again.
                status.Text = _partitionStatus = found.Count == 0
                    ? _s["parts.none"]
                    : string.Format(_s["parts.result"], found.Count);
                // Only a search that runs to completion publishes its results. After a cancel or
                // an I/O error, the partial list is dropped.
                _catalog.SetFound(found);
            }
            catch (OperationCanceledException)
            {
                status.Text = _partitionStatus = _s["parts.stopped"];
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only I/O and access errors are reported here, as the admin hint plus the
                // exception message. Other exceptions are not caught by this handler.
                status.Text = _partitionStatus = _s["parts.needadmin"] + " " + ex.Message;
            }
            finally
            {
                // Clearing the field lets the next click start a new search.
                _partitionSearch = null;
                label.Text = _s["parts.start"];
                bar.Visibility = Visibility.Collapsed;
            }
        };
    }

    /// <summary>Opens the first dropped file (by path) as a disk image.</summary>
    async void OnImageDrop(object sender, DragEventArgs e)
    {
        // A drop ends the drag, so the drag-leave handling runs first, even when the data holds no
        // files.
        OnImageDragLeave(sender, e);
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            return;

        var items = await e.DataView.GetStorageItemsAsync();
        // Folders and items without a path are skipped. The remaining paths are sorted
        // case-insensitively, so the path opened is the alphabetically first, not the first one
        // dropped; for b.img and A.vhd, A.vhd is opened.
        var paths = items.OfType<StorageFile>()
            .Select(f => f.Path)
            .Where(p => !string.IsNullOrEmpty(p))
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (paths.Count > 0)
            OpenImage(paths[0]);
    }
}
