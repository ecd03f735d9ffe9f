using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using DraraTo.Core.Recovery;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace DraraTo.App.Views;

public sealed partial class HomePage : Page
{
    /// <summary>Line shown under a drive's name: title, filesystem and size; disk images show no filesystem.</summary>
    private static string TargetLine(ScanTarget t)
    {
        var viewModel = new DriveCardViewModel(t);
        var size = t.Length > 0 ? " · " + AppServices.FormatBytes(t.Length) : "";
        return t.Kind == TargetKind.DiskImage
            ? viewModel.Title + size
            : viewModel.Title + " · " + t.FileSystemName + size;
    }

    /// <summary>Title of the warning <see cref="SetSelection"/> shows for a disk with BitLocker on it.</summary>
    private const string BitLockerWarningTitle = "This disk holds a BitLocker drive";

    /// <summary>
    /// Makes <paramref name="target"/> the source the scan buttons start (null: none) and shows
    /// it, with the quick location it is scoped to, in the scan bar.
    /// </summary>
    private void SetSelection(ScanTarget? target)
    {
        _selected = target;
        SelectionText.Text = target is null ? _s["home.noselection"]
            : _folderFilterLabel is null ? TargetLine(target)
            : _folderFilterLabel + " · " + TargetLine(target);
        // Whether Quick is possible depends on the source, so the mode buttons are repainted.
        UpdateOptionsSummary();

        // Read without a drive letter, a BitLocker volume is only ciphertext; through its letter
        // Windows decrypts it, so only whole disks and unlettered partitions are warned about.
        if (target is { DriveLetter: null, Kind: TargetKind.PhysicalDisk or TargetKind.Partition }
            && IsBitLockerDisk(target))
            ShowWarning(BitLockerWarningTitle,
                "Files on its BitLocker drive are encrypted on the disk itself and cannot be found this way. Unlock that drive and scan it through its drive letter instead.",
                true);
        else if (WarningBar.Title == BitLockerWarningTitle)
            ShowWarning("", "", false);
    }

    private bool IsBitLockerDisk(ScanTarget disk) =>
        _catalog.Devices.Any(t => t.PhysicalDiskNumber == disk.PhysicalDiskNumber
                               && t.Kind != TargetKind.DiskImage
                               && (t.FileSystem == FileSystemKind.BitLocker || IsBitLockerVolume(t)));

    /// <summary>True when the volume is currently BitLocker-protected. <c>Win32_EncryptableVolume</c> needs admin; on any failure we report false.</summary>
    private static bool IsBitLockerVolume(ScanTarget volume)
    {
        if (volume.DriveLetter is not { } letter)
            return false;
        lock (BitLockerCache)
        {
            if (BitLockerCache.TryGetValue(letter, out var cached))
                return cached;
            var locked = false;
            try
            {
                using var searcher = new ManagementObjectSearcher(
                    @"root\CIMV2\Security\MicrosoftVolumeEncryption",
                    $"SELECT ProtectionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '{letter.TrimEnd('\\', ':').Replace("\\", "\\\\").Replace("'", "\\'")}:'");
                foreach (ManagementObject protection in searcher.Get())
                    using (protection)
                        locked |= Convert.ToUInt32(protection["ProtectionStatus"]) == 1;
            }
            catch (Exception ex) when (ex is ManagementException or TypeInitializationException or
                DllNotFoundException or PlatformNotSupportedException or COMException or UnauthorizedAccessException)
            {
            }
            return BitLockerCache[letter] = locked;
        }
    }

    private async void OnActionClick(object sender, ItemClickEventArgs e)
    {
        if (e.ClickedItem is not ActionCard card)
            return;
        switch (card.Key)
        {
            case "image":
                var path = FolderDialogInterop.PickFile(OwnerHandle, "Open a disk image", new[]
                {
                    ("Disk images (*.img;*.dd;*.raw;*.bin;*.iso;*.001)", "*.img;*.dd;*.raw;*.bin;*.iso;*.001"),
                    ("All files", "*.*"),
                });
                if (path is not null)
                    OpenImage(path);
                break;
            case "backup":
                _ = BackUpSelectedDriveAsync();
                break;
            case "repair":
                if (App.MainAppWindow is MainWindow mainWindow)
                    mainWindow.OpenTools("repair");
                break;
            case "desktop":
                OpenLocation(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Desktop", card.Key);
                break;
            case "downloads":
                OpenLocation(AppServices.KnownDownloadsPath(), "Downloads", card.Key);
                break;
            case "recycle":
                await ChooseRecycleBinSourceAsync();
                break;
            case "folder":
                try
                {
                    // Second press of the card that is already active re-scans the same folder.
                    if (_activeLocationKey == card.Key && _selected is not null && _folderFilter is not null)
                    {
                        OnSearchClick(this, new RoutedEventArgs());
                        break;
                    }
                    var folder = FolderDialogInterop.PickFolder(OwnerHandle, "Choose the folder the files were lost from");
                    if (folder is not null)
                        ScopeToFolder(folder, folder, card.Key);
                }
                catch (Exception exception) when (exception is COMException or IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                    ShowInfo(InfoBarSeverity.Error, "Could not open that folder", exception.Message);
                }
                break;
        }
    }

    /// <summary>
    /// Asks which drive's Recycle Bin to recover from and how far to search.
    /// </summary>
    private async Task ChooseRecycleBinSourceAsync()
    {
        var sources = _catalog.Devices.Where(t => t.DriveLetter is not null && t.Length > 0).ToList();
        if (sources.Count == 0)
        {
            ShowInfo(InfoBarSeverity.Warning, "No source volumes", "Connect the original drive, then refresh the drive list.");
            return;
        }

        var picker = new ComboBox { ItemsSource = sources, DisplayMemberPath = nameof(ScanTarget.DisplayName), HorizontalAlignment = HorizontalAlignment.Stretch };
        picker.SelectedItem = sources.FirstOrDefault(v => v == _selected)
                              ?? sources.FirstOrDefault(v => v.DriveLetter == Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\'))
                              ?? sources[0];
        var deep = new CheckBox { Content = "Deep scan the entire selected drive", IsChecked = false };

        var panel = new StackPanel { Spacing = 12, MaxWidth = 460 };
        panel.Children.Add(new TextBlock { Text = "Choose the drive where the files were stored before deletion. Each drive has its own Recycle Bin records.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(picker);
        panel.Children.Add(deep);
        panel.Children.Add(new TextBlock { Text = "Quick scan uses surviving Recycle Bin records to recover original names. If those records are gone, a deep scan searches the whole drive and also shows files whose original location is unknown.", TextWrapping = TextWrapping.Wrap, Style = (Style)Application.Current.Resources["ModernistCaption"] });
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Recover from an emptied Recycle Bin",
            Content = panel,
            PrimaryButtonText = "Use this drive",
            CloseButtonText = "Cancel",
            PrimaryButtonStyle = (Style)Application.Current.Resources["ModernistPrimaryButton"],
        };
        if (await DialogTheme.ShowThemedAsync(dialog) != ContentDialogResult.Primary
            || picker.SelectedItem is not ScanTarget chosen)
            return;

        ScopeToFolder(chosen.DriveLetter + @"\$Recycle.Bin", "Recycle Bin on " + chosen.DriveLetter, "recycle");
        ScanModeCombo.SelectedIndex = deep.IsChecked == true ? 1 : 0;
        if (deep.IsChecked == true)
        {
            // A deep search covers the drive the same way a whole-drive scan does.
            _folderFilter = null;
            _folderFilterLabel = null;
            HighlightLocation(null);
            SelectDriveCard(chosen);
            SetSelection(chosen);
        }
        OnSearchClick(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Points this scanner page at a known location (the key only highlights the matching
    /// card) without leaving the page.
    /// </summary>
    private void OpenLocation(string folderPath, string label, string locationKey)
    {
        if (_activeLocationKey == locationKey && _selected is not null && _folderFilter is not null)
        {
            // Second press on the card that is already active scans the same folder again.
            OnSearchClick(this, new RoutedEventArgs());
            return;
        }
        ScopeToFolder(folderPath, label, locationKey);
    }

    /// <summary>
    /// Selects the drive that holds <paramref name="folderPath"/> and restricts the scan to
    /// just that folder, ready for the user to press Scan.
    /// </summary>
    private void ScopeToFolder(string folderPath, string label, string locationKey)
    {
        var letter = SourceDriveGuard.VolumeLetterOf(folderPath);
        var drive = _catalog.Devices.FirstOrDefault(t =>
            t.DriveLetter is not null && letter is not null && t.DriveLetter.Equals(letter, StringComparison.OrdinalIgnoreCase));
        if (drive is null)
        {
            ShowInfo(InfoBarSeverity.Warning, "Drive not available", "The drive holding " + folderPath + " is not in the list. Press Refresh or run as Administrator.");
            return;
        }

        _selected = drive;
        _folderFilter = FolderScope(folderPath);
        _folderFilterLabel = label;
        HighlightLocation(locationKey);
        if (_category != HomeCategory.HardDrives && drive.Kind == TargetKind.FixedDisk
            && App.MainAppWindow is MainWindow win)
            win.SelectCategory(HomeCategory.HardDrives);
        ClearDriveCardSelection();
        SetSelection(drive);
    }

    /// <summary>
    /// Highlights the target's own drive card in whichever grid it is rendered in.
    /// </summary>
    private void SelectDriveCard(ScanTarget target)
    {
        var card = _groupGrids.SelectMany(g => g.Items.Cast<DriveCardViewModel>())
            .FirstOrDefault(c => c.Target.DevicePath == target.DevicePath);
        if (card is null)
            return;
        foreach (var grid in _groupGrids)
            if (grid.Items.Contains(card))
                grid.SelectedItem = card;
    }

    /// <summary>
    /// Copies the selected drive to an image on another drive, so that recovery can work
    /// from the copy instead of the failing original.
    /// </summary>
    private async Task BackUpSelectedDriveAsync()
    {
        if (_selected is not { IsImage: false } source)
        {
            ShowInfo(InfoBarSeverity.Informational, "Select a drive first", "Pick the failing drive above, then choose Back up failing drive.");
            return;
        }
        var destinationFolder = FolderDialogInterop.PickFolder(OwnerHandle, "Choose where to save the drive image (another drive)");
        if (destinationFolder is null)
            return;

        // The image must not be written to the drive being backed up.
        try { SourceDriveGuard.EnsureSafeDestination(source, destinationFolder); }
        catch (InvalidOperationException exception)
        {
            ShowInfo(InfoBarSeverity.Error, "Choose another drive", exception.Message);
            return;
        }

        var safeLabel = string.Concat((source.Label ?? "").Where(char.IsLetterOrDigit));
        var safeLetter = string.Concat((source.DriveLetter ?? "").Where(char.IsLetterOrDigit));
        var diskPart = source.PhysicalDiskNumber < 0 ? "" : "disk" + source.PhysicalDiskNumber;
        var tag = string.Join("_", new[] { safeLabel, safeLetter, diskPart }.Where(part => part.Length > 0));
        // No date in the name: a paused backup resumes from the image and map of the same name,
        // even when the user continues on a later day.
        var imagePath = Path.Combine(destinationFolder, (tag.Length > 0 ? tag : "drive") + ".img");

        // DriveInfo takes only drive roots and throws on a network share's "\\server\share", whose
        // free space is then not known here, so the space check is skipped for it.
        var root = Path.GetPathRoot(Path.GetFullPath(destinationFolder))!;
        long? freeSpace = root.StartsWith(@"\\", StringComparison.Ordinal) ? null : new DriveInfo(root).AvailableFreeSpace;
        var existing = File.Exists(imagePath) ? new FileInfo(imagePath).Length : 0;
        if (source.Length > 0 && freeSpace is long free && free + existing < source.Length)
        {
            ShowInfo(InfoBarSeverity.Error, "Not enough space",
                $"The image needs {VolumeEnumerator.FormatSize(source.Length)}; {VolumeEnumerator.FormatSize(free)} is free on that drive.");
            return;
        }

        var bar = new ProgressBar { Maximum = 1, MinWidth = 360 };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = "Starting…" };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Backing up " + source.DisplayName,
            Content = new StackPanel { Spacing = 12, Children = { status, bar } },
            CloseButtonText = "Stop (resume later)",
        };
        using var cts = new CancellationTokenSource();
        dialog.CloseButtonClick += (_, _) => cts.Cancel();
        var progress = new Progress<ImagingProgress>(p =>
        {
            bar.Value = p.Fraction;
            var phase = p.Phase switch
            {
                ImagingPhase.Copying => "Copying readable areas",
                ImagingPhase.RetryingSkipped => "Going back for skipped areas",
                ImagingPhase.ScrapingBadAreas => "Reading damaged areas sector by sector",
                _ => "Finished",
            };
            status.Text = $"{phase}\n{VolumeEnumerator.FormatSize(p.RescuedBytes)} of {VolumeEnumerator.FormatSize(p.Total)} saved{(p.BadBytes > 0 ? ", " + VolumeEnumerator.FormatSize(p.BadBytes) + " unreadable" : "")}";
        });
        _ = DialogTheme.ShowThemedAsync(dialog);
        try
        {
            ImagingResult result;
            using (var device = source.Open())
                result = await new DiskImager().ImageAsync(device, imagePath, progress, cts.Token);
            dialog.Hide();
            ShowInfo(result.BadBytes > 0 ? InfoBarSeverity.Warning : InfoBarSeverity.Success,
                "Drive backed up",
                "Saved to " + imagePath + "."
                + (result.BadBytes > 0 ? " " + VolumeEnumerator.FormatSize(result.BadBytes) + " could not be read and is blank in the image." : "")
                + " Scan the image below instead of the drive.");
            OpenImage(imagePath);
        }
        catch (OperationCanceledException)
        {
            dialog.Hide();
            ShowInfo(InfoBarSeverity.Informational, "Backup paused", "Choose Back up failing drive again with the same folder to continue where it stopped.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            dialog.Hide();
            ShowInfo(InfoBarSeverity.Error, "Backup stopped", exception.Message + " Progress is saved; run it again to continue.");
        }
    }

    private void OnBrowseImageClick(object sender, RoutedEventArgs e)
    {
        var path = FolderDialogInterop.PickFile(OwnerHandle, "Open a disk image", new[]
        {
            ("Disk images (*.img;*.dd;*.raw;*.bin;*.iso;*.001)", "*.img;*.dd;*.raw;*.bin;*.iso;*.001"),
            ("All files", "*.*"),
        });
        if (path is not null)
            OpenImage(path);
    }

    // ---------------------------------------------------------- Open an image

    private void OnDropZoneSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // From 980 px wide the text column sits beside the big button; below that it moves
        // under the button so neither is crammed into the other.
        var stacked = e.NewSize.Width < 980;
        Grid.SetRow(DropSide, stacked ? 1 : 0);
        Grid.SetColumn(DropSide, stacked ? 0 : 1);
        Grid.SetColumnSpan(DropSide, stacked ? 2 : 1);
        DropSide.HorizontalAlignment = stacked ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        OpenImageButton.Margin = new Thickness(0, stacked ? 0 : 46, 0, 0);
        OpenImageButton.HorizontalAlignment = stacked ? HorizontalAlignment.Center : HorizontalAlignment.Right;
        DropExtensions.Margin = new Thickness(0, stacked ? 0 : 24, 0, 0);
        DropExtensions.HorizontalAlignment = stacked ? HorizontalAlignment.Center : HorizontalAlignment.Right;
    }

    private void OnImageDragOver(object sender, DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            return;
        e.AcceptedOperation = DataPackageOperation.Link;
        e.DragUIOverride.Caption = _s["home.openimage"];
        DropOutline.Stroke = (Brush)Application.Current.Resources["ModernistInfoBrush"];
    }

    private void OnImageDragLeave(object sender, DragEventArgs e) =>
        DropOutline.Stroke = new SolidColorBrush(ColorHelper.FromArgb(0x88, 0x60, 0xA5, 0xFA));

    /// <summary>
    /// Adds a disk image to the catalog, shows the Images view and selects the image's card.
    /// </summary>
    public void OpenImage(string path)
    {
        try
        {
            var target = _catalog.AddImage(path);
            if (_category != HomeCategory.Images && App.MainAppWindow is MainWindow mainWindow)
                mainWindow.SelectCategory(HomeCategory.Images);
            else
                RenderGroups();

            // Select the freshly added card.
            var newCard = _groupGrids.SelectMany(g => g.Items.Cast<DriveCardViewModel>())
                .FirstOrDefault(c => c.Target.DevicePath == target.DevicePath);
            if (newCard is not null)
                foreach (var grid in _groupGrids)
                    if (grid.Items.Contains(newCard))
                        grid.SelectedItem = newCard;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowInfo(InfoBarSeverity.Error, "Could not open image", exception.Message);
        }
    }
}
