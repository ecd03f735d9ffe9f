/*
 * Runs the "recover selected" action for the checked scan results. The click handler first asks,
 * through a dialog, which file types and filters to keep, then asks for a destination folder and
 * rejects it if the source-drive guard throws. It then offers to recover or skip probably
 * overwritten files and checks the license against the total size. Only after all of these steps
 * does it hand the list to the recovery run. Nothing happens until `_currentTarget` holds the
 * scanned target.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using DraraTo.Core.Licensing;
using DraraTo.Core.Recovery;
using WinRT.Interop;

namespace DraraTo.App.Views;

public sealed partial class ScanPage : Page
{
    /// <summary>
    /// While this is null the recover click returns at once. It is also the source that the
    /// destination guard compares the chosen folder against.
    /// </summary>
    private ScanTarget? _currentTarget;

    /// <summary>
    /// Each early return drops the action without a message, except for a rejected destination or a
    /// failed license check, which are reported in the info bar.
    /// </summary>
    private async void OnRecoverSelectedClick(object sender, RoutedEventArgs e)
    {
        // Reads the model behind each checked row. With nothing checked the handler stops before
        // any dialog opens.
        var selected = _checked.Select(v => v.Model).ToList();
        if (selected.Count == 0 || _currentTarget == null) return;

        // Which file types to recover (broad rescue instead of name-by-name).
        var refined = await ChooseWhatToRecoverAsync(selected);
        // Null means the type dialog was closed without Continue.
        if (refined is null || refined.Count == 0) return;          // cancelled, or nothing chosen
        selected = refined;

        var destination = FolderDialogInterop.PickFolder(
            OwnerHandle, "Choose where to save the recovered files (not the drive you are recovering from)");
        if (destination == null) return;

        // The guard reports a bad destination by throwing. Only InvalidOperationException is
        // caught here, and its message becomes the error text.
        try { SourceDriveGuard.EnsureSafeDestination(_currentTarget, destination); }
        catch (InvalidOperationException ex)
        {
            ShowInfo(InfoBarSeverity.Error, "Unsafe destination", ex.Message);
            return;
        }

        // The count is taken after the type dialog. If "Only files likely to be intact" was ticked
        // there, it is zero and this warning is skipped.
        var overwritten = selected.Count(f => f.Confidence == RecoveryConfidence.Poor);
        if (overwritten > 0)
        {
            var choice = await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = "Some files are probably overwritten",
                Content = $"{overwritten:N0} of the selected files have clusters that other files now use, so their contents will likely be damaged. Recover them anyway?",
                PrimaryButtonText = _s["scan.recoverall"].TrimEnd('…', '.'),
                SecondaryButtonText = "Skip damaged ones",
                CloseButtonText = "Cancel",
                PrimaryButtonStyle = (Style)Application.Current.Resources["ModernistPrimaryButton"]
            }.ShowThemedAsync();

            // None is the Close (Cancel) button. Primary keeps every selected file, including the
            // Poor ones.
            if (choice == ContentDialogResult.None) return;         // cancelled
            if (choice == ContentDialogResult.Secondary)
                selected = selected.Where(f => f.Confidence != RecoveryConfidence.Poor).ToList();
            // Skipping the damaged ones can empty the selection when every chosen file was Poor
            // confidence.
            if (selected.Count == 0) return;
        }

        // Negative sizes count as zero, so they cannot shrink the total. For example, sizes 100,
        // -1 and 50 give 150.
        var bytes = selected.Sum(f => Math.Max(0L, f.SizeBytes));
        // The license is checked against the byte total of the final list, after any damaged files
        // were skipped.
        if (!_license.CanRecover(bytes))
        {
            ShowInfo(InfoBarSeverity.Warning, "Recovery needs PRO",
                $"Your scan found these files ({AppServices.FormatBytes(bytes)}) and you can preview them for free. " +
                "To save them, activate a PRO license on the License page or buy one at calvira.com.");
            return;
        }

        await RunRecoveryAsync(selected, destination);
    }

    /// <summary>
    /// Broad rescue: choose file types (groups of extensions) instead of one name at a time, and see how
    /// many are probably overwritten.
    /// </summary>
    private async Task<List<RecoveredFile>?> ChooseWhatToRecoverAsync(List<RecoveredFile> files)
    {
        // Categories are sorted by file count, largest first, so the biggest group gets the top
        // checkbox.
        var groups = files.GroupBy(f => f.Category).OrderByDescending(g => g.Count()).ToList();
        var boxes = new List<(CheckBox box, FileCategory cat)>();

        var panel = new StackPanel { Spacing = 6, MinWidth = 380 };
        panel.Children.Add(new TextBlock
        {
            Text = "File types",
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"]
        });

        foreach (var g in groups)
        {
            // Shows at most the four most frequent extensions in the category. An empty extension
            // is listed as "no extension".
            var exts = string.Join(", ", g.GroupBy(f => f.Extension).OrderByDescending(e => e.Count())
                .Take(4).Select(e => e.Key.Length == 0 ? "no extension" : e.Key));
            // Every type starts ticked, so pressing Continue without changes keeps all the
            // passed-in files.
            var box = new CheckBox { IsChecked = true, Content = $"{FileCategories.DisplayName(g.Key)} — {g.Count():N0} files, {AppServices.FormatBytes(g.Sum(f => Math.Max(0L, f.SizeBytes)))} ({exts})" };
            boxes.Add((box, g.Key));
            panel.Children.Add(box);
        }

        // Both counts cover all passed-in files, not the current ticked selection.
        var overwrittenCount = files.Count(f => f.Confidence == RecoveryConfidence.Poor);
        var unnamedCount = files.Count(f => f.Source == RecoverySource.SignatureCarving);
        var intactOnly = new CheckBox { IsChecked = false, Content = $"Only files likely to be intact (skips {overwrittenCount:N0} probably overwritten)" };
        var namedOnly = new CheckBox { IsChecked = false, Content = $"Skip unnamed deep-scan files ({unnamedCount:N0} files like TXT_000123.txt)" };
        if (overwrittenCount > 0 || unnamedCount > 0) panel.Children.Add(new TextBlock
        {
            Text = "Filters",
            Margin = new Thickness(0, 10, 0, 0),
            Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"]
        });
        // A filter that is not added stays unticked. In IsChecked an unticked filter removes
        // nothing.
        if (overwrittenCount > 0) panel.Children.Add(intactOnly);
        // The named-only filter is shown only when some files are named and some are not. If it
        // were checked while every file was unnamed, the selection would be empty.
        if (unnamedCount > 0 && unnamedCount < files.Count) panel.Children.Add(namedOnly);

        var summary = new TextBlock { Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
        panel.Children.Add(summary);

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "What do you want to recover?",
            Content = new ScrollViewer { Content = panel, MaxHeight = 460 },
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonStyle = (Style)Application.Current.Resources["ModernistPrimaryButton"];

        // Rebuilds the list from the live checkbox states on every call. It feeds both the summary
        // text and the returned result.
        List<RecoveredFile> Selection() =>
            files.Where(f => IsChecked(f, boxes, intactOnly, namedOnly)).ToList();
        void Refresh()
        {
            var selected = Selection();
            long bytes = selected.Sum(f => Math.Max(0L, f.SizeBytes));
            summary.Text = selected.Count == 0
                ? "Nothing matches — choose at least one file type."
                : $"{selected.Count:N0} files ({AppServices.FormatBytes(bytes)}). Next you choose where to save them — a different drive than this one.";
            // Continue is disabled while no file matches, so a Primary result always comes with a
            // non-empty selection.
            dialog.IsPrimaryButtonEnabled = selected.Count > 0;
        }
        // Handlers are attached after the boxes were created ticked. Because of that, the initial
        // state raises no event and needs the explicit Refresh call below.
        foreach (var (box, _) in boxes)
        {
            box.Checked += delegate { Refresh(); };
            box.Unchecked += delegate { Refresh(); };
        }
        foreach (var filter in new[] { intactOnly, namedOnly })
        {
            filter.Checked += delegate { Refresh(); };
            filter.Unchecked += delegate { Refresh(); };
        }
        Refresh();

        var result = await dialog.ShowThemedAsync();
        // Cancel, or any other close, returns null, which the caller treats as cancelled.
        if (result != ContentDialogResult.Primary) return null;

        // Recomputed after the dialog closes, so it reflects the final ticks.
        return Selection();
    }

    /// <summary>
    /// Whether the recover dialog keeps <paramref name="file"/>: its file type is ticked, and the
    /// two filters, when ticked, drop probably overwritten and unnamed deep-scan files.
    /// </summary>
    private static bool IsChecked(RecoveredFile file, List<(CheckBox box, FileCategory cat)> boxes,
        CheckBox intactOnly, CheckBox namedOnly) =>
        boxes.Any(b => b.cat == file.Category && b.box.IsChecked == true)
        && (intactOnly.IsChecked != true || file.Confidence != RecoveryConfidence.Poor)
        && (namedOnly.IsChecked != true || file.Source != RecoverySource.SignatureCarving);
}
