using DraraTo.Core.Licensing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Linq;
using DraraTo.App.Services;
using System;

namespace DraraTo.App.Views;

/// <summary>
/// License / comparison page. Shows the current tier, lets the user buy a
/// license and activate it with a key.
/// </summary>
public sealed partial class LicensePage : Page
{
    private readonly LicenseManager _license = App.Services.License;
    private readonly Localizer _s = App.Services.Strings;
    private bool _stacked;

    public LicensePage()
    {
        InitializeComponent();
        ApplyStrings();
        Refresh();

        // Rewrite the static XAML text and the status line in the newly
        // selected language. The localizer outlives the page, so the page
        // holds its event only while loaded.
        Action applyLanguage = () => DispatcherQueue.TryEnqueue(() => { ApplyStrings(); Refresh(); });
        Loaded += (_, _) => _s.LanguageChanged += applyLanguage;
        Unloaded += (_, _) => _s.LanguageChanged -= applyLanguage;
    }

    // ── Responsive tier layout ────────────────────────────────────────────
    // Swap the three tier cards between a 3-column grid and a stacked list
    // whenever the window crosses the breakpoint, and tighten the page's
    // horizontal padding on narrow windows so the cards get the width.
    private void OnPageSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Below 720 px the sides shrink from 28 to 20 and the top grows from 24 to 44, e.g. width
        // 600 gives Thickness(20, 44, 20, 24).
        ContentStack.Padding = new Thickness(
            e.NewSize.Width < 720 ? 20 : 28,
            e.NewSize.Width < 720 ? 44 : 24,
            e.NewSize.Width < 720 ? 20 : 28,
            24);

        var stacked = e.NewSize.Width < 900;
        // Cards move only when the 900 breakpoint is crossed. _stacked starts false, so the cards
        // are assumed to start in TierGrid.
        if (stacked == _stacked) return;
        _stacked = stacked;

        var from = stacked ? (Panel)TierGrid : TierStack;
        var to = stacked ? (Panel)TierStack : TierGrid;

        // Snapshot and clear first. A XAML element can have only one parent, so adding it to the
        // target while it is still in the source would throw.
        var children = from.Children.ToList();
        from.Children.Clear();
        foreach (var child in children) to.Children.Add(child);
        TierGrid.Visibility = stacked ? Visibility.Collapsed : Visibility.Visible;
        TierStack.Visibility = stacked ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyStrings()
    {
        TitleText.Text = _s["license.title"];
        FreeTitle.Text = _s["license.free"];
        FreeLimit.Text = _s["license.limit"];
        ProTitle.Text = _s["license.pro"];
        ProUnlimited.Text = _s["license.unlimited"];
        ProPc.Text = _s["license.onepc"];
        TechTitle.Text = _s["license.technician"];
        TechUnlimited.Text = _s["license.unlimited"];
        TechPcs.Text = _s["license.manypcs"];
        ActivateText.Text = _s["license.activate"];
        DeactivateText.Text = _s["license.deactivate"];
    }

    private void Refresh()
    {
        var paid = _license.IsPaid;
        // Paid example: "Pro · unlimited · ABCD-**** · 2024-05-01". The key and date parts are
        // dropped when absent.
        StatusText.Text = paid
            ? $"{_license.TierName} · {_s["license.unlimited"]}" +
              (string.IsNullOrEmpty(_license.MaskedKey) ? "" : $" · {_license.MaskedKey}") +
              (_license.ActivatedUtc is { } d ? $" · {d.ToLocalTime():yyyy-MM-dd}" : "")
            : $"{_s["license.free"]} · {_s["license.limit"]}";

        // A paid license must be deactivated before another key can be entered.
        KeyBox.IsEnabled = !paid;
        ActivateButton.IsEnabled = !paid;
        DeactivateButton.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Buy ────────────────────────────────────────────────────────────
    // Every tier's Buy now opens the same single product page.
    private async void OnBuyClick(object sender, RoutedEventArgs e)
    {
        // Carry the installed version into the URL.
        await Windows.System.Launcher.LaunchUriAsync(
            new Uri("https://store.example/product/data-recovery-pro/?version=" + AppServices.Version));
    }

    // ── Activate / deactivate ────────────────────────────────────────────

    private void OnActivateClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var tier = _license.ActivatePro(KeyBox.Text);
            App.Services.Log.Info($"License activated: {tier}");
            Show(InfoBarSeverity.Success, _license.TierName, _s["license.unlimited"]);
            // The key box is cleared only on success, so a rejected key stays editable.
            KeyBox.Text = "";
        }
        catch (ArgumentException ex)
        {
            Show(InfoBarSeverity.Error, "Key not accepted", ex.Message);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Show(InfoBarSeverity.Error, "Could not save the license", ex.Message);
        }
        // Runs on success and on handled failures, so the status and buttons always show the
        // manager's actual state. Other exception types are not caught here.
        Refresh();
    }

    private void OnDeactivateClick(object sender, RoutedEventArgs e)
    {
        _license.Deactivate();
        Show(InfoBarSeverity.Informational, _s["license.free"], _s["license.limit"]);
        Refresh();
    }

    private void Show(InfoBarSeverity severity, string title, string message)
    {
        LicenseInfoBar.Severity = severity;
        LicenseInfoBar.Title = title;
        LicenseInfoBar.Message = message;
        LicenseInfoBar.IsOpen = true;
    }
}
