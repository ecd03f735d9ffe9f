/*
 * Shows a scan's progress in a dialog and lets the user stop the scan and leave. The layout
 * follows the window size through the root's Changed event, which is hooked only while the dialog
 * is open. Callers push progress through Update. OnBackClick runs the supplied stop delegate under
 * a deferral, and the _stopping flag blocks updates, repeat clicks and closing until the stop
 * ends, after which StopConfirmed reports whether it succeeded.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DraraTo.App.Views;

public sealed partial class LeaveScanDialog : ContentDialog
{
    private readonly Func<Task> _stop;
    private bool _stopping;

    public LeaveScanDialog(XamlRoot root, Func<Task> stop)
    {
        InitializeComponent();
        XamlRoot = root;
        _stop = stop;
        Resize();
        // Unhooking on Closed stops the root's event from keeping a reference to the closed
        // dialog.
        Opened += (_, _) => root.Changed += OnRootChanged;
        Closed += (_, _) => root.Changed -= OnRootChanged;
    }

    /// <summary>True once the user chose to stop the scan and leave, and the stop went through.</summary>
    public bool StopConfirmed { get; private set; }

    private void OnRootChanged(XamlRoot sender, XamlRootChangedEventArgs args) => Resize();

    private void Resize()
    {
        // A 1200-wide root gives 1088, while a 300-wide root gives 188, which is raised to 260.
        var width = Math.Clamp(XamlRoot.Size.Width - 112, 260, 1000);
        Body.Width = width;
        BodyScroll.MaxHeight = Math.Max(160, XamlRoot.Size.Height - 210);
        var narrow = width < 720;
        Grid.SetColumn(StatsCard, narrow ? 0 : 1);
        Grid.SetRow(StatsCard, narrow ? 2 : 1);
        // A third auto-height row is added only once, giving the stats card row 2 to move into in
        // the narrow layout.
        if (Body.RowDefinitions.Count == 2)
            Body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        StatsColumn.Width = narrow ? new GridLength(0) : new GridLength(320);
        Body.ColumnSpacing = narrow ? 0 : 28;
        FolderArt.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
    }

    public void Update(double? fraction, string files, string size, string phase,
        string detail, bool scanning)
    {
        if (_stopping) return;
        // A running scan with no fraction shows an indeterminate bar and a dash, and a finished
        // scan with no fraction shows 100%.
        Progress.IsIndeterminate = scanning && fraction is null;
        // A fraction of 0.426 becomes 42.6, which the percent text shows as "43%".
        Progress.Value = Math.Clamp((fraction ?? (scanning ? 0 : 1)) * 100, 0, 100);
        Percent.Text = fraction is null && scanning ? "—" : $"{Progress.Value:0}%";
        FilesFound.Text = files;
        TotalSize.Text = size;
        Phase.Text = phase;
        Detail.Text = detail;

        if (scanning) return;
        WarningText.Text = "The scan has finished. You can return home or stay here to review and recover the results.";
        CloseButtonText = "Stay on Results";
    }

    private async void OnBackClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        if (_stopping)
        {
            args.Cancel = true;
            return;
        }

        // The deferral holds the dialog open until the stop ends, and setting Cancel on failure
        // keeps it open with the error shown.
        var deferral = args.GetDeferral();
        _stopping = true;
        IsPrimaryButtonEnabled = false;
        DismissButton.IsEnabled = false;
        Phase.Text = "Stopping safely…";
        Detail.Text = "Keeping the results found so far. Waiting for the source to close.";
        try { await _stop(); StopConfirmed = true; }
        catch (Exception error)
        {
            args.Cancel = true;
            Phase.Text = "Could not finish stopping";
            Detail.Text = error.Message;
        }
        finally
        {
            // The flags are reset in finally, so after a failure the user can try again or
            // dismiss.
            _stopping = false;
            IsPrimaryButtonEnabled = true;
            DismissButton.IsEnabled = true;
            deferral.Complete();
        }
    }

    private void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
    {
        // This rejects any close while a stop is still running.
        if (_stopping) args.Cancel = true;
    }

    private void OnDismissClick(object sender, RoutedEventArgs args) => Hide();
}
