/*
 * Builds the home page's device view for the active sidebar category. RenderGroups sorts the
 * catalog's targets into titled groups, rebuilds the panels with one GridView per non-empty group,
 * and also rebuilds the recent-scan cards and the quick-location cards. Only one drive card is
 * selected across all group grids at a time: OnCardSelectionChanged clears the other grids, drops
 * any folder scope, and passes the picked target to SetSelection. Drive and location containers
 * share one look through StyleLocationContainer. GridView recycles containers, so the
 * ContainerContentChanging handlers repaint each container from the current selection and from
 * _activeLocationKey.
 */
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;

namespace DraraTo.App.Views;

public sealed partial class HomePage : Page
{
    /// <summary>Explains any attached phone/camera. They share files over USB
    /// (MTP), which exposes no raw storage, so they cannot be scanned.</summary>
    private async Task ExplainConnectedPhonesAsync()
    {
        // Detection runs through Task.Run so the lookup does not run on the UI thread.
        var phones = await Task.Run(PortableDeviceDetector.ConnectedPhones);
        // With no phones attached nothing is shown. Several phones are joined with ", " into the
        // title, for example two names give "A, B".
        if (phones.Count == 0) return;

        ShowInfo(InfoBarSeverity.Informational,
            $"{string.Join(", ", phones)} is connected as a phone, not a drive",
            "Phones share files over USB (MTP), which never exposes their storage for scanning, so no PC recovery tool can read deleted data that way. To recover phone files: take out the memory card (if it has one) and connect it with a card reader; it will then appear here as a drive. For internal storage, restore from the phone's cloud backup (Google Photos / Google Drive, iCloud) or its Recently Deleted album, which keeps photos for 30 days.");
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) => LoadAsync();

    /// <summary>Builds one section per non-empty group for the active
    /// category.</summary>
    private void RenderGroups()
    {
        var devices = _catalog.Devices;
        // Groups appear on screen in the order they are added below, and each group keeps its own
        // title.
        var groups = new List<(string Title, List<ScanTarget> Items)>();

        switch (_category)
        {
            // Hard drives lists fixed volumes first and whole physical disks second. Each group
            // filters the same device list by Kind.
            case HomeCategory.HardDrives:
                groups.Add((_s["home.group.internal"],
                    devices.Where(t => t.Kind == TargetKind.FixedDisk).ToList()));
                groups.Add((_s["home.group.whole"],
                    devices.Where(t => t.Kind == TargetKind.PhysicalDisk).ToList()));
                break;
            case HomeCategory.Removable:
                groups.Add((_s["home.group.usb"],
                    devices.Where(t => t.Kind == TargetKind.RemovableUsb).ToList()));
                groups.Add((_s["home.group.cards"],
                    devices.Where(t => t.Kind == TargetKind.SdCard).ToList()));
                break;
            case HomeCategory.Images:
                // Images come straight from the catalog's image list, with no filter on Kind.
                groups.Add((_s["home.group.images"], _catalog.Images.ToList()));
                break;
            case HomeCategory.LostPartitions:
                // Found partitions come first, then devices of kind Partition. This is the only
                // category whose group headers get the count pill.
                groups.Add((_s["home.group.found"], _catalog.Found.ToList()));
                groups.Add((_s["home.group.lost"],
                    devices.Where(t => t.Kind == TargetKind.Partition).ToList()));
                break;
        }

        // Every render starts from empty panels. _groupGrids is cleared so that cross-grid
        // selection and the reselect lookup below see only the new grids.
        GroupsPanel.Children.Clear();
        RecentPanel.Children.Clear();
        _groupGrids.Clear();
        // The partition search panel is added before any group, so it sits at the top of this
        // category.
        if (_category == HomeCategory.LostPartitions)
            GroupsPanel.Children.Add(BuildPartitionSearchPanel());

        // The camera-card note likewise sits above the USB and card groups.
        if (_category == HomeCategory.Removable)
            GroupsPanel.Children.Add(BuildCameraCardPanel());

        // Sidebar state (_category, _activeLocationKey) survives the rebuild.
        var total = 0;
        foreach (var (title, items) in groups)
        {
            // An empty group gets no header and no grid, and does not count toward the empty-state
            // total.
            if (items.Count == 0) continue;
            total += items.Count;

            // The hint depends only on the first item's Kind. In Hard drives that is the
            // whole-disk group, which then shows the hint instead of its count.
            var hint = items[0].Kind == TargetKind.PhysicalDisk
                ? _s["home.group.whole.hint"] : null;
            // The pill is requested only for Lost partitions. GroupHeader still falls back to dim
            // text whenever a hint is present.
            GroupsPanel.Children.Add(GroupHeader(title, items.Count, hint,
                pill: _category == HomeCategory.LostPartitions));

            // Each group has its own single-selection grid, so selection is exclusive only within
            // one grid. OnCardSelectionChanged makes it exclusive across grids. The items panel is
            // parsed from XAML on every render and wraps cards 320 wide.
            var grid = new GridView
            {
                SelectionMode = ListViewSelectionMode.Single,
                ItemTemplate = (DataTemplate)Resources["DriveCardTemplate"],
                ItemContainerStyle = (Style)Resources["FlatContainerStyle"],
                ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(
                    "<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                    "<ItemsWrapGrid Orientation='Horizontal' ItemWidth='320'/>" +
                    "</ItemsPanelTemplate>"),
                ItemsSource = items.Select(t => new DriveCardViewModel(t)).ToList(),
            };
            grid.SelectionChanged += OnCardSelectionChanged;
            // Containers are recycled between cards, so each one is repainted here. It is selected
            // when its item is that grid's SelectedItem, compared by reference.
            grid.ContainerContentChanging += (g, args) =>
            {
                if (args.ItemContainer is GridViewItem gc)
                    StyleDriveContainer(gc, ReferenceEquals(args.Item, g.SelectedItem));
            };
            // _groupGrids keeps the same order as the grids in GroupsPanel.
            _groupGrids.Add(grid);
            GroupsPanel.Children.Add(grid);
        }

        // Recent scans fill RecentPanel, which was cleared above.
        RenderRecentScans();

        // Re-select the open drive card so returning keeps it highlighted.
        // Falls back to the last picked drive.
        var wanted = _selected ?? _lastSelected;
        // A drive is reselected only when no quick location is the scope, because a location scope
        // and a drive card are never both highlighted.
        if (wanted is not null && _activeLocationKey is null)
        {
            // View models are created anew on each render, so the card is found by DevicePath plus
            // StartOffset rather than by reference. Two partitions on one device differ only in
            // offset.
            var card = _groupGrids.SelectMany(g => g.Items.Cast<DriveCardViewModel>())
                .FirstOrDefault(c => c.Target.DevicePath == wanted.DevicePath
                                  && c.Target.StartOffset == wanted.StartOffset);
            // If the drive is not in this category it is kept in _lastSelected, so rendering its
            // category later can pick it again.
            if (card is null)
            {
                // Drive not in this category: remember it and clear the selection.
                _lastSelected = wanted;
                SetSelection(null);
            }
            else
                foreach (var g in _groupGrids)
                    if (g.Items.Contains(card)) g.SelectedItem = card;
        }

        // Empty state is per category, not for the whole app.
        var empty = total == 0 && _catalog.HasLoaded && _category
            is not (HomeCategory.Images or HomeCategory.LostPartitions);
        // The empty state shows only when no card was added, the catalog has finished loading, and
        // the category is Hard drives or Removable. Before the first load nothing is shown.
        EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;

        // The glyph, title and text are picked per category, and the default arm covers Hard
        // drives.
        if (empty)
        {
            (EmptyIcon.Glyph, EmptyTitle.Text, EmptyText.Text) = _category switch
            {
                HomeCategory.Removable => ("\uE88E",
                    "No USB drive or memory card detected", "Plug the drive in, or insert the card into a reader, then press Refresh. If Windows asks to format it, choose No and scan it here instead."),
                HomeCategory.Images => ("\uE8B7",
                    "No disk image opened yet", "Use \"Open disk image\" below to load a raw image file. Images are scanned read-only."),
                HomeCategory.LostPartitions => ("\uE7BA",
                    "No hidden or RAW partitions found", "Every partition on this PC has a drive letter. If a disk shows as unallocated, run a Deep scan on the whole disk under Hard drives."),
                _ => ("\uEDA2",
                    "No drives found", "Press Refresh, or run the app as Administrator to see physical disks."),
            };
        }

        // Quick scan locations - the folders people lose things in.
        ActionsGrid.ItemsSource = new List<ActionCard>
        {
            new("\uE74D", _s["home.card.recycle"], _s["home.card.recycle.sub"], "recycle", Tile(0x60, 0xA5, 0xFA)),
            new("\uE7F4", _s["home.card.desktop"], Environment.GetFolderPath(
                Environment.SpecialFolder.DesktopDirectory), "desktop", Tile(0x25, 0x63, 0xEB)),
            new("\uE896", _s["home.card.downloads"], AppServices.KnownDownloadsPath(),
                "downloads", Tile(0x05, 0x96, 0x69)),
            new("\uE8D5", _s["home.card.folder"], _s["home.card.folder.sub"], "folder", Tile(0xD9, 0x9A, 0x06)),
            new("\uE8B7", _s["home.card.image"], _s["home.card.image.sub"], "image", Tile(0x7C, 0x3A, 0xED)),
            new("\uE8F1", _s["home.card.backup"], _s["home.card.backup.sub"], "backup", Tile(0xDC, 0x26, 0x26)),
        };
        // The action template is built on the first render and reused afterwards.
        ActionsGrid.ItemTemplate ??= BuildActionTemplate();
        // RenderGroups runs again on each refresh or category change. Without this guard each run
        // would add another ContainerContentChanging handler to the same grid.
        if (!_actionsStyled)
        {
            _actionsStyled = true;
            ActionsGrid.ContainerContentChanging += (_, args) =>
            {
                if (args.ItemContainer is GridViewItem ac
                    && args.Item is ActionCard card)
                {
                    // ListView recycles containers; repaint each one.
                    StyleLocationContainer(ac, card.Key == _activeLocationKey);
                    // Tag marks a container that already has hover handlers, so recycled
                    // containers are not subscribed twice. The handlers read ac.Content when they
                    // fire, so they follow whichever card the container shows at that moment.
                    if (ac.Tag is not "hover") // subscribe once per container
                    {
                        ac.Tag = "hover";
                        // Passing true for handledEventsToo makes pointer events arrive even after
                        // the item itself has handled them.
                        ac.AddHandler(UIElement.PointerEnteredEvent, new PointerEventHandler((_, _) =>
                        {
                            // The active location keeps its selected look while hovered.
                            if (ac.Content is ActionCard hovered && hovered.Key == _activeLocationKey) return;
                            ac.BorderBrush = (Brush)Application.Current.Resources["ModernistInfoBrush"];
                            ac.Background = (Brush)Application.Current.Resources["ModernistSurfaceHoverBrush"];
                        }), true);
                        // On exit the container is repainted for the card it shows now, against
                        // the current active key.
                        ac.AddHandler(UIElement.PointerExitedEvent, new PointerEventHandler((_, _) =>
                            StyleLocationContainer(ac, ac.Content is ActionCard left && left.Key == _activeLocationKey)), true);
                    }
                }
            };
        }
    }

    private void RenderRecentScans()
    {
        // With no saved sessions, no header or grid is added and RecentPanel stays empty.
        var sessions = App.Services.Sessions.List();
        if (sessions.Count == 0) return;

        // Header row with a Clear-all link, then a wrap grid of result
        // cards - same visual language as the drive and places cards.
        var header = new Grid { Margin = new Thickness(0, 8, 0, 0), ColumnSpacing = 12 };
        // The title takes the star column and the Clear all link sits in the auto column on the
        // right.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(new TextBlock
        {
            Text = $"Recent scans ({sessions.Count})",
            Style = (Style)Application.Current.Resources["ModernistLabel"],
            VerticalAlignment = VerticalAlignment.Center,
        });
        var clear = new HyperlinkButton { Content = "Clear all", Padding = new Thickness(4, 0, 4, 0), FontSize = 12 };
        // Removes every stored session through the session service.
        clear.Click += (_, _) => { App.Services.Sessions.DeleteAll(); };
        Grid.SetColumn(clear, 1);
        header.Children.Add(clear);
        RecentPanel.Children.Add(header);

        // With SelectionMode None and item clicks enabled, cards act as buttons. The first line
        // shows the local time in short "g" format and the scan kind. The second shows the file
        // count with group separators, such as 12345 as "12,345" in en-US, then the formatted
        // size.
        var grid = new GridView
        {
            SelectionMode = ListViewSelectionMode.None,
            IsItemClickEnabled = true,
            ItemContainerStyle = (Style)Resources["CardContainerStyle"],
            ItemTemplate = SessionTemplate ??= BuildSessionTemplate(),
            ItemsPanel = (ItemsPanelTemplate)XamlReader.Load(
                "<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
                "<ItemsWrapGrid Orientation='Horizontal' ItemWidth='320'/>" +
                "</ItemsPanelTemplate>"),
            ItemsSource = sessions.Select(i => new SessionCard(
                "\uE81C",
                i.TargetName,
                $"{i.CreatedUtc.ToLocalTime():g} · {(i.DeepScan ? "Deep scan" : "Quick scan")}",
                $"{i.FileCount:N0} files · {AppServices.FormatBytes(i.TotalBytes)}",
                Tile(0x0E, 0xA5, 0xE9), i)).ToList(),
        };
        grid.ItemClick += async (_, e) =>
        {
            // A session opens only when the app's main window is a MainWindow.
            if (e.ClickedItem is SessionCard card && App.MainAppWindow is MainWindow main)
                await main.OpenSessionAsync(card.Info.SessionPath);
        };
        grid.RightTapped += (_, e) =>
        {
            // A right-click opens the menu only when it lands on a card. Handled stops the event
            // from bubbling further.
            if (!GetItemHit(grid, e.OriginalSource, out var card)) return;
            ShowSessionMenu(grid, card, e.GetPosition(grid));
            e.Handled = true;
        };
        RecentPanel.Children.Add(grid);
    }

    /// <summary>
    /// Binds Tile, Glyph, Title, Line1 and Line2 from each SessionCard. The template is built once
    /// and kept in SessionTemplate.
    /// </summary>
    private static DataTemplate BuildSessionTemplate() => (DataTemplate)XamlReader.Load(
        "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
        "<Grid Padding='14' ColumnSpacing='12' MinHeight='84'>" +
        "<Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/></Grid.ColumnDefinitions>" +
        "<Border Width='44' Height='44' CornerRadius='10' Background='{Binding Tile}' VerticalAlignment='Top'>" +
        "<FontIcon Glyph='{Binding Glyph}' FontSize='20' Foreground='White'/></Border>" +
        "<StackPanel Grid.Column='1' VerticalAlignment='Center' Spacing='2'>" +
        "<TextBlock Text='{Binding Title}' FontWeight='SemiBold' TextTrimming='CharacterEllipsis' Foreground='{StaticResource ModernistTextBrush}'/>" +
        "<TextBlock Text='{Binding Line1}' FontSize='12' TextTrimming='CharacterEllipsis' Foreground='{StaticResource ModernistMutedBrush}'/>" +
        "<TextBlock Text='{Binding Line2}' FontSize='12' TextTrimming='CharacterEllipsis' Foreground='{StaticResource ModernistMutedBrush}'/>" +
        "</StackPanel></Grid></DataTemplate>");

    /// <summary>
    /// Binds Glyph, Tile, Title and Subtitle from each ActionCard. Subtitle is also the tooltip
    /// because the visible line can be trimmed, and a chevron sits in the right column.
    /// </summary>
    private static DataTemplate BuildActionTemplate() => (DataTemplate)XamlReader.Load(
        "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
        "<Grid Padding='12,7' ColumnSpacing='14' Background='Transparent' ToolTipService.ToolTip='{Binding Subtitle}'>" +
        "<Grid.ColumnDefinitions><ColumnDefinition Width='Auto'/><ColumnDefinition Width='*'/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>" +
        "<Border Width='38' Height='38' CornerRadius='8' Background='{Binding Tile}'>" +
        "<FontIcon Glyph='{Binding Glyph}' FontSize='18' Foreground='White'/></Border>" +
        "<StackPanel Grid.Column='1' VerticalAlignment='Center' Spacing='1'>" +
        "<TextBlock Text='{Binding Title}' FontSize='14' FontWeight='SemiBold' TextTrimming='CharacterEllipsis' Foreground='{StaticResource ModernistTextBrush}'/>" +
        "<TextBlock Text='{Binding Subtitle}' FontSize='12' TextTrimming='CharacterEllipsis' Foreground='{StaticResource ModernistMutedBrush}'/>" +
        "</StackPanel>" +
        "<FontIcon Grid.Column='2' Glyph='&#xE76C;' FontSize='12' Foreground='{StaticResource ModernistMutedBrush}' VerticalAlignment='Center'/>" +
        "</Grid></DataTemplate>");

    /// <summary>
    /// The second element has three outcomes. With pill set and no hint, the count goes in a tinted
    /// pill. With a hint, the hint replaces the count. Otherwise the count is shown as dim text.
    /// For example, three found partitions show a "3" pill, while two whole disks show the hint and
    /// not "2".
    /// </summary>
    private static FrameworkElement GroupHeader(string title, int count, string? hint, bool pill = false)
    {
        var res = Microsoft.UI.Xaml.Application.Current.Resources;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(2, 2, 0, 0) };
        row.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)res["ModernistTextBrush"],
        });

        // Drive counts read better as a tinted pill than inline dim text -
        // it separates the group's label from the cards under it.
        if (pill && hint is null)
        {
            row.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(9, 1, 9, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Background = (Brush)res["ModernistSurfaceHoverBrush"],
                Child = new TextBlock
                {
                    Text = count.ToString(),
                    FontSize = 12,
                    Foreground = (Brush)res["ModernistTextBrush"],
                },
            });
        }
        else
        {
            row.Children.Add(new TextBlock
            {
                Text = hint ?? count.ToString(),
                FontSize = 13,
                Foreground = (Brush)res["ModernistMutedBrush"],
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        return row;
    }

    /// <summary>
    /// Memory cards from cameras and phones: a note that a deep scan finds their photos and
    /// videos by content, with the formats as chips. The chip row's direction follows the page
    /// width (see OnPageSizeChangedCompact), so it is kept in _cameraFormats.
    /// </summary>
    private FrameworkElement BuildCameraCardPanel()
    {
        var res = Application.Current.Resources;
        // _cameraFormats is kept in a field so a page resize can flip its direction. It starts
        // vertical only when width is above 0 and below 900. Before the first layout ActualWidth
        // is 0, so it starts horizontal.
        _cameraFormats = new StackPanel
        {
            Orientation = ActualWidth > 0 && ActualWidth < 900 ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = 8,
        };
        foreach (var format in new[] { "JPEG / HEIC", "RAW (CR2, CR3, NEF, ARW, DNG)", "MP4 / MOV" })
        {
            _cameraFormats.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(10, 4, 10, 4),
                Background = (Brush)res["ModernistSurfaceHoverBrush"],
                Child = new TextBlock { Text = format, FontSize = 13, Foreground = (Brush)res["ModernistMutedBrush"] },
            });
        }

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Memory card from a camera or phone?",
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)res["ModernistTextBrush"],
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Put the card in a card reader (the camera's own cable does not show the card as a drive), then run a Deep scan: it finds photos and videos by their content, even after the card was formatted.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)res["ModernistMutedBrush"],
        });
        panel.Children.Add(_cameraFormats);
        // The note and the chips are framed as one bordered surface above the groups.
        return new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 12, 16, 12),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)res["ModernistBorderBrush"],
            Background = (Brush)res["ModernistSurfaceBrush"],
            Child = panel,
        };
    }

    /// <summary>
    /// A drive card was picked in one of the group grids: only one card is selected across all
    /// groups, it becomes the scan source, and a quick location stops being the scope.
    /// </summary>
    private void OnCardSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a GridView raises this event.
        if (sender is not GridView grid) return;
        foreach (var removed in e.RemovedItems)
        {
            // A removed card with a realised container is repainted. Otherwise only its view-model
            // flag is cleared, and it is painted when a container shows it.
            if (grid.ContainerFromItem(removed) is GridViewItem old) StyleDriveContainer(old, false);
            else if (removed is DriveCardViewModel card) card.IsSelected = false;
        }
        // Deselection ends here. Clearing the other grids below raises this handler again with no
        // SelectedItem, so those calls stop here and do not call SetSelection.
        if (grid.SelectedItem is not DriveCardViewModel picked) return;

        // Clearing the other grids keeps a single selection across all groups.
        foreach (var other in _groupGrids)
            if (!ReferenceEquals(other, grid)) other.SelectedItem = null;
        if (grid.ContainerFromItem(picked) is GridViewItem container) StyleDriveContainer(container, true);
        else picked.IsSelected = true;

        // A picked card means the whole drive, so any folder scope from a location card goes.
        if (_folderFilter is not null || _activeLocationKey is not null)
        {
            // The filter, its label and the location highlight are dropped together, so no quick
            // location remains as scope.
            _folderFilter = null;
            _folderFilterLabel = null;
            HighlightLocation(null);
        }
        // SetSelection runs last, after any folder scope has been cleared.
        SetSelection(picked.Target);
    }

    /// <summary>
    /// Paints a drive card's container like a location card, and ties the template's selection
    /// mark and lock badge to the card shown in it (containers are recycled between cards).
    /// </summary>
    private static void StyleDriveContainer(GridViewItem container, bool selected)
    {
        // A drive card is painted exactly like a location card, then its view model is told its
        // state.
        StyleLocationContainer(container, selected);
        // A container that does not hold a drive card gets only the paint.
        if (container.Content is not DriveCardViewModel card) return;
        card.IsSelected = selected;
        // The badges are bound only when the template root has both named elements.
        if (container.ContentTemplateRoot is FrameworkElement root
            && root.FindName("SelectionMark") is FrameworkElement mark
            && root.FindName("LockBadge") is FontIcon lockBadge)
            BindDriveCardBadges(card, mark, lockBadge);
    }

    /// <summary>Unselects every drive card, for when a quick location becomes the scope.</summary>
    private void ClearDriveCardSelection()
    {
        // Each null assignment raises OnCardSelectionChanged, which unpaints the removed card and
        // returns without calling SetSelection.
        foreach (var grid in _groupGrids)
            grid.SelectedItem = null;
    }

    /// <summary>Marks the quick-location card with <paramref name="key"/> as active; null marks none.</summary>
    private void HighlightLocation(string? key)
    {
        // The key is stored first because the recycling and hover handlers compare against
        // _activeLocationKey later.
        _activeLocationKey = key;
        // Only realised containers are repainted here; the rest are painted as they appear
        // (ContainerContentChanging in RenderGroups).
        foreach (var item in ActionsGrid.Items)
            if (item is ActionCard card && ActionsGrid.ContainerFromItem(item) is GridViewItem container)
                StyleLocationContainer(container, card.Key == key);
    }

    /// <summary>
    /// Selected means info border and hover background. Any other state means the plain border and
    /// surface brushes.
    /// </summary>
    private static void StyleLocationContainer(GridViewItem container, bool selected)
    {
        var res = Microsoft.UI.Xaml.Application.Current.Resources;
        container.BorderBrush = selected
            ? (Brush)res["ModernistInfoBrush"]
            : (Brush)res["ModernistBorderBrush"];
        container.Background = selected
            ? (Brush)res["ModernistSurfaceHoverBrush"]
            : (Brush)res["ModernistSurfaceBrush"];
    }
}
