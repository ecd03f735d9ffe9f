namespace DraraTo.App.Services;

/// <summary>Shows notifications as balloons of the tray icon, if there is one.</summary>
public sealed class Notifier
{
    private readonly Func<TrayIcon> _tray;

    public Notifier(Func<TrayIcon> tray)
    {
        _tray = tray;
    }

    public void Show(string title, string text)
    {
        // The tray factory may return null, in which case the notification is silently dropped.
        _tray()?.ShowBalloon(title, text);
    }
}
