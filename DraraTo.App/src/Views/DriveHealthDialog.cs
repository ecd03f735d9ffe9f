/*
 * Builds and shows a modal dialog that summarises the health readings of every drive returned by
 * DriveHealthReader.ReadAll. ShowAsync reads the drives off the UI thread and adds one card per
 * drive from DriveCard. It then adds notes about missing counters and the read time, and wraps
 * everything in a scrollable ContentDialog sized from the window. Each card has a status badge and
 * a temperature badge on the left and a facts grid on the right, where the local Fact helper
 * appends a row only for readings that have text. The Modernist brushes are looked up by key in
 * the application resources.
 */
using DraraTo.App.Services;
using DraraTo.Core.Disk;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DraraTo.App.Views
{
    /// <summary>
    /// Shows each physical drive's reported health: status, wear, temperature, power-on time
    /// and error counters. Health status does not guarantee that every sector is readable.
    /// Readings that are missing are left out.
    /// </summary>
    public static class DriveHealthDialog
    {
        public static async Task ShowAsync(XamlRoot root)
        {
            // Task.Run moves the drive reading off the calling thread, so the dialog's caller is
            // not blocked while the readings are collected.
            var drives = await Task.Run(DriveHealthReader.ReadAll);
            var res = Application.Current.Resources;

            // Content width is the window width minus 100, clamped to 280–640; a 1000-wide window
            // gives 640, a 500-wide one gives 400 and a 300-wide one gives 280.
            var content = new StackPanel { Spacing = 12, Width = Math.Max(280, Math.Min(640, root.Size.Width - 100)) };
            // With no drives there are no cards, but the footer note below is still added, so the
            // dialog never opens empty.
            if (drives.Count == 0)
            {
                content.Children.Add(new TextBlock
                {
                    Text = "Windows did not report any drives.",
                    TextWrapping = TextWrapping.Wrap
                });
            }
            foreach (var drive in drives)
                content.Children.Add(DriveCard(drive, res));

            // One shared note is added if any drive lacks counters. When elevated, the gap is put
            // down to the device itself; otherwise the note asks the user to run as Administrator.
            if (drives.Any(d => !d.CountersAvailable))
            {
                content.Children.Add(new TextBlock
                {
                    Text = AppServices.IsElevated
                        ? "Some drives (often USB sticks and card readers) do not report detailed counters; only Windows' overall status is shown for them."
                        : "Temperature, wear, power-on time and error counters need the app to run as Administrator.",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12,
                    Foreground = (Brush)res["ModernistMutedBrush"]
                });
            }
            content.Children.Add(new TextBlock
            {
                Text = $"Read at {DateTime.Now:G}. Source: the drive's NVMe health log, with Windows Storage Management for the rest. Missing readings are unavailable; health status is not a guarantee that every sector is readable.",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12
            });

            // MaxHeight is the window height minus 220, clamped to 180–560; a height of 900 gives
            // 560 and 500 gives 280. The right padding keeps the text clear of the scroll bar.
            var dialog = new ContentDialog
            {
                XamlRoot = root,
                Title = "Drive health",
                Content = new ScrollViewer
                {
                    Content = content,
                    MaxHeight = Math.Max(180, Math.Min(560, root.Size.Height - 220)),
                    Padding = new Thickness(0, 0, 12, 0)
                },
                CloseButtonText = "Close"
            };
            // Overriding this resource on the dialog lets it grow to 760 wide; without it the
            // theme's narrower limit would clip the content, which can be up to 640 wide.
            dialog.Resources["ContentDialogMaxWidth"] = 760d;
            await DialogTheme.ShowThemedAsync(dialog);
        }

        private static FrameworkElement DriveCard(DriveHealth d, ResourceDictionary res)
        {
            // Each known level maps to a badge label and a top/bottom gradient pair. Any other
            // value falls to the grey "Unknown" case.
            var (badge, topColor, bottomColor) = d.Level switch
            {
                HealthLevel.Good => ("Good", Rgb(59, 155, 255), Rgb(20, 98, 224)),
                HealthLevel.Caution => ("Caution", Rgb(245, 179, 24), Rgb(194, 124, 14)),
                HealthLevel.Bad => ("Bad", Rgb(239, 68, 68), Rgb(185, 28, 28)),
                _ => ("Unknown", Rgb(100, 116, 139), Rgb(71, 85, 105))
            };

            var left = new StackPanel { Spacing = 10, Width = 130 };
            left.Children.Add(Caption("Health status", res));
            // The health percentage becomes the badge's second line only when it is reported; a
            // null second line gives the shorter badge.
            left.Children.Add(Badge(badge, d.HealthPercent is int hp ? $"{hp} %" : null, topColor, bottomColor));
            left.Children.Add(Caption("Temperature", res));
            // A null temperature shows a dash, and the pattern `is >= 70` is false for null, so
            // that badge stays blue. Only 70 °C or more turns it red.
            left.Children.Add(Badge(d.TemperatureC is int t ? $"{t} °C" : "—", null,
                d.TemperatureC is >= 70 ? Rgb(239, 68, 68) : Rgb(59, 155, 255),
                d.TemperatureC is >= 70 ? Rgb(185, 28, 28) : Rgb(20, 98, 224)));

            // Fact appends rows in call order, so the order of the Fact calls below is the display
            // order.
            var facts = new Grid { ColumnSpacing = 12, RowSpacing = 6 };
            facts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // This text is never empty, even when Bus and Media are both null, so Interface always
            // gets a row.
            Fact("Interface", $"{d.Bus} · {d.Media}");
            Fact("Firmware", d.Firmware);
            Fact("Serial number", d.Serial);
            Fact("Windows status", d.WindowsStatus);
            Fact("Percentage used", d.WearPercent is int w ? $"{w} %" : null);
            Fact("Power-on hours", d.PowerOnHours is long h ? h.ToString("N0") : null);
            Fact("Start/stop cycles", d.StartStopCycles is long c ? c.ToString("N0") : null);
            // A maximum of 0 or below is treated as not reported, so it gets no row.
            Fact("Maximum operating temperature", d.TemperatureMaxC is int m && m > 0 ? $"{m} °C" : null);
            Fact("Read errors (uncorrected)", Errors(d.ReadErrorsTotal, d.ReadErrorsUncorrected));
            Fact("Write errors (uncorrected)", Errors(d.WriteErrorsTotal, d.WriteErrorsUncorrected));

            var body = new Grid { ColumnSpacing = 22 };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The left panel keeps the default column 0.
            Grid.SetColumn(facts, 1);
            body.Children.Add(left);
            body.Children.Add(facts);

            var stack = new StackPanel { Spacing = 12 };
            stack.Children.Add(new TextBlock
            {
                Text = $"Disk {d.DiskNumber}: {d.Model} · {FormatDriveCapacity(d.SizeBytes)}",
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(body);
            // Only Caution and Bad get an advice bar; Bad uses Error severity and Caution uses
            // Warning.
            string? advice = d.Level switch
            {
                HealthLevel.Caution => "This drive needs attention. Recover important files soon, and back it up to an image before long scans.",
                HealthLevel.Bad => "This drive reports errors it could not correct. Back it up to an image first (More tools › Back up a failing drive) and recover from the image.",
                _ => null
            };
            if (advice is not null)
            {
                stack.Children.Add(new InfoBar
                {
                    IsOpen = true,
                    IsClosable = false,
                    Message = advice,
                    Severity = d.Level == HealthLevel.Bad ? InfoBarSeverity.Error : InfoBarSeverity.Warning
                });
            }

            return new Border
            {
                Child = stack,
                Padding = new Thickness(18, 16, 18, 16),
                CornerRadius = new CornerRadius(10),
                Background = (Brush)res["ModernistSurfaceBrush"],
                BorderBrush = (Brush)res["ModernistBorderBrush"],
                BorderThickness = new Thickness(1)
            };

            // Fact is a local function over the facts grid and res. It skips null or empty values,
            // so missing readings leave no gaps. The new row index is the current row count, so
            // the third visible fact lands in row 2.
            void Fact(string name, string? value)
            {
                if (string.IsNullOrEmpty(value)) return;
                int row = facts.RowDefinitions.Count;
                facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var label = new TextBlock { Text = name, FontSize = 13, Foreground = (Brush)res["ModernistMutedBrush"] };
                var val = new TextBlock { Text = value, FontSize = 13, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap };
                Grid.SetRow(label, row);
                Grid.SetRow(val, row);
                Grid.SetColumn(val, 1);
                facts.Children.Add(label);
                facts.Children.Add(val);
            }
        }

        /// <summary>
        /// Sizes below 10^9 bytes use the app's byte formatter. Larger ones use decimal gigabytes
        /// with one decimal, so 500,107,862,016 becomes "500.1 GB" with the current culture's
        /// separator.
        /// </summary>
        private static string FormatDriveCapacity(long bytes) => bytes < 1_000_000_000L
            ? AppServices.FormatBytes(bytes)
            : $"{bytes / 1e9:0.0} GB";

        /// <summary>
        /// Returns null only when both counts are missing, which hides the row. When one count is
        /// missing, e.g. total 1234 and no uncorrected count, the result is "1,234 (Unavailable)"
        /// in an en-US style culture.
        /// </summary>
        private static string? Errors(long? total, long? uncorrected)
            => total is null && uncorrected is null ? null : $"{total?.ToString("N0") ?? "Unavailable"} ({uncorrected?.ToString("N0") ?? "Unavailable"})";

        private static TextBlock Caption(string text, ResourceDictionary res) => new()
        {
            Text = text,
            FontSize = 12,
            Foreground = (Brush)res["ModernistMutedBrush"],
            HorizontalAlignment = HorizontalAlignment.Center
        };

        /// <summary>
        /// The badge is a white label with an optional second line on a vertical gradient from top
        /// to bottom. Its minimum height is 48 with one line and 70 with two.
        /// </summary>
        private static Border Badge(string main, string? sub, Windows.UI.Color top, Windows.UI.Color bottom)
        {
            var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            inner.Children.Add(new TextBlock
            {
                Text = main,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            if (sub is not null)
            {
                inner.Children.Add(new TextBlock
                {
                    Text = sub,
                    FontSize = 18,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }
            return new Border
            {
                Child = inner,
                MinHeight = sub is null ? 48 : 70,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 6, 10, 6),
                Background = new LinearGradientBrush
                {
                    StartPoint = new Windows.Foundation.Point(0, 0),
                    EndPoint = new Windows.Foundation.Point(0, 1),
                    GradientStops =
                    {
                        new GradientStop { Color = top, Offset = 0 },
                        new GradientStop { Color = bottom, Offset = 1 }
                    }
                }
            };
        }

        /// <summary>
        /// Alpha is fixed at 255, so every badge colour is fully opaque.
        /// </summary>
        private static Windows.UI.Color Rgb(byte r, byte g, byte b) => ColorHelper.FromArgb(255, r, g, b);
    }
}
