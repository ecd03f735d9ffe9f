/*
 * Holds the page's item templates as XAML text, parses each one on first use and caches it per
 * page instance. It also refreshes the low-memory dialog and reads file previews. Preview reads
 * run one at a time under _previewGate and share one volume handle, which the first read opens and
 * later reads reuse.
 */
using System.Threading;
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using DraraTo.Core.Preview;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;

namespace DraraTo.App.Views;

public sealed partial class ScanPage : Page
{
    // ---------------------------------------------------------------- templates

    // One row of the file list. Tooltip, check state and folder follow the item;
    // the rest is read once when the row is bound.
    private const string FileRowTemplateXaml = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
            <Grid ToolTipService.ToolTip="{Binding Tooltip}">
                <Grid.ColumnDefinitions>
                    <ColumnDefinition Width="Auto"/>
                    <ColumnDefinition Width="Auto"/>
                    <ColumnDefinition Width="*"/>
                    <ColumnDefinition Width="Auto"/>
                    <ColumnDefinition Width="Auto"/>
                    <ColumnDefinition Width="Auto"/>
                    <ColumnDefinition Width="Auto"/>
                    <ColumnDefinition Width="Auto"/>
                </Grid.ColumnDefinitions>
                <CheckBox Grid.Column="0" IsChecked="{Binding IsChecked, Mode=TwoWay}"/>
                <TextBlock Grid.Column="3" Text="{Binding Folder}"/>
                <TextBlock Grid.Column="4" Text="{Binding SizeDisplay, Mode=OneTime}"/>
                <TextBlock Grid.Column="5" Text="{Binding ModifiedDisplay, Mode=OneTime}"/>
                <TextBlock Grid.Column="6" Text="{Binding TypeDisplay, Mode=OneTime}"/>
                <TextBlock Grid.Column="7" Text="{Binding ConfidenceDisplay, Mode=OneTime}" Foreground="{Binding ConfidenceBrush, Mode=OneTime}"/>
                <Image Grid.Column="1" Source="{Binding SmallShellIcon, Mode=OneTime}"/>
                <TextBlock Grid.Column="2" Text="{Binding Name, Mode=OneTime}"/>
            </Grid>
        </DataTemplate>
        """;

    // One node of the folder tree.
    private const string TreeNodeTemplateXaml = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
            <TreeViewItem ItemsSource="{Binding Children, Mode=OneTime}" IsExpanded="{Binding IsExpanded}">
                <Grid>
                    <Grid.ColumnDefinitions>
                        <ColumnDefinition Width="Auto"/>
                        <ColumnDefinition Width="Auto"/>
                        <ColumnDefinition Width="*"/>
                    </Grid.ColumnDefinitions>
                    <CheckBox Grid.Column="0" IsChecked="{Binding IsChecked, Mode=TwoWay}"/>
                    <TextBlock Grid.Column="2" Text="{Binding Name, Mode=OneTime}"/>
                    <FontIcon Grid.Column="1" Glyph="{Binding Glyph, Mode=OneTime}" Foreground="{Binding IconBrush, Mode=OneTime}" Visibility="{Binding GlyphVisibility, Mode=OneTime}"/>
                    <Image Grid.Column="1" Source="{Binding ShellIcon, Mode=OneTime}"/>
                </Grid>
            </TreeViewItem>
        </DataTemplate>
        """;

    // A tree node shown as a tile: check state and its detail line follow the node.
    private const string TreeTileTemplateXaml = """
        <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
            <StackPanel>
                <CheckBox IsChecked="{Binding IsChecked, Mode=TwoWay}"/>
                <TextBlock Text="{Binding TileDetail}"/>
            </StackPanel>
        </DataTemplate>
        """;

    /// <summary>
    /// Each of these fields stays null until its property below is first read.
    /// </summary>
    private DataTemplate? _fileRowTemplate;
    private DataTemplate? _treeNodeTemplate;
    private DataTemplate? _treeTileTemplate;

    /// <summary>
    /// The ??= means XamlReader.Load parses the string only on the first access; after that, every
    /// row gets the same cached template object.
    /// </summary>
    private DataTemplate FileRowTemplate => _fileRowTemplate ??= (DataTemplate)XamlReader.Load(FileRowTemplateXaml);

    /// <summary>
    /// The tree node and tile templates are parsed and cached the same way, and the two caches are
    /// independent of each other.
    /// </summary>
    private DataTemplate TreeNodeTemplate => _treeNodeTemplate ??= (DataTemplate)XamlReader.Load(TreeNodeTemplateXaml);

    private DataTemplate TreeTileTemplate => _treeTileTemplate ??= (DataTemplate)XamlReader.Load(TreeTileTemplateXaml);

    // ---------------------------------------------------------------- low memory

    /// <summary>Refreshes the low-memory warning with the current reading and find count.</summary>
    private void RefreshLowMemoryDialog(LowMemoryDialog dialog)
    {
        // If the reading fails, the dialog is not updated and keeps whatever it showed last.
        if (SystemMemory.TryRead(out MemoryReading reading))
        {
            // The find count includes items still waiting in _incoming as well as those already in
            // _all: for example, 1200 listed plus 300 pending gives 1500.
            dialog.Update(reading, _all.Count + _incoming.Count);
        }
    }

    // ---------------------------------------------------------------- preview

    // Previews use their own handle onto the volume; the gate keeps two workers
    // from opening it at once.
    private PreviewResult ReadPreview(RecoveredFileViewModel vm, ScanTarget target, CancellationToken token)
    {
        // This check comes before the lock so that a cancelled caller does not queue behind
        // another worker's read.
        token.ThrowIfCancellationRequested();
        lock (_previewGate)
        {
            // The check runs again because the token may have been cancelled while this call was
            // waiting for the gate.
            token.ThrowIfCancellationRequested();
            // Only the first preview opens the handle. Later calls reuse it and ignore their own
            // target, so a call with a different target still reads through the handle that is
            // already open.
            if (_previewDevice is null)
            {
                _previewDevice = target.Open();
            }

            // The preview is built while the lock is still held, so reads through the shared
            // handle never overlap. PreviewBytes is passed as the read size.
            return PreviewService.GetPreview(vm.Model, _previewDevice, PreviewBytes);
        }
    }
}
