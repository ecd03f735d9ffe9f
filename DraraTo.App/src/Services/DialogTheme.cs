using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DraraTo.App.Services;

/// <summary>
/// Shows a ContentDialog with the theme of the window it will appear in, rather than
/// leaving it to follow the system theme.
/// </summary>
public static class DialogTheme
{
    // One dialog at a time: a request while another is showing resolves to None.
    private static int _showing;

    public static async Task<ContentDialogResult> ShowThemedAsync(this ContentDialog dialog)
    {
        // Atomically takes the single slot; a second caller gets None instead of the exception
        // WinUI raises for overlapping dialogs.
        if (System.Threading.Interlocked.CompareExchange(ref _showing, 1, 0) != 0)
            return ContentDialogResult.None;
        try
        {
            // Without a XamlRoot the dialog keeps its own theme.
            if (dialog.XamlRoot?.Content is FrameworkElement host)
                dialog.RequestedTheme = host.ActualTheme;
            return await dialog.ShowAsync();
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x80000019))
        {
            // A refused show resolves to None.
            return ContentDialogResult.None;
        }
        finally
        {
            // Always released, even when ShowAsync throws, so later dialogs are not blocked.
            System.Threading.Interlocked.Exchange(ref _showing, 0);
        }
    }
}
