using System.Runtime.InteropServices;

namespace DraraTo.App.Services;

/// <summary>
/// Shows scan progress on the window's taskbar button (ITaskbarList3), so a scan running in the
/// background can be followed without switching to it. Use from the UI thread.
/// </summary>
public sealed class TaskbarProgress
{
    /// <summary>
    /// The explicit AppUserModelID. Set before the first window, so the taskbar button, its
    /// progress and the tray balloons belong to this app and not to a generic host.
    /// </summary>
    private const string AppId = "CalviRa.DataRecovery";

    /// <summary>The scale progress is reported in: 0..1 becomes 0..Scale.</summary>
    private const ulong Scale = 1000;

    private const int TBPF_NOPROGRESS = 0x0;
    private const int TBPF_INDETERMINATE = 0x1;
    private const int TBPF_NORMAL = 0x2;
    private const int TBPF_PAUSED = 0x8;

    private readonly nint _hwnd;
    private readonly AppLog _log;
    private readonly ITaskbarList3? _taskbar;

    /// <summary>
    /// Connects to the taskbar for <paramref name="hwnd"/>. Without a taskbar (Explorer not
    /// running) the failure is logged and every call does nothing.
    /// </summary>
    public TaskbarProgress(nint hwnd, AppLog log)
    {
        _hwnd = hwnd;
        _log = log;
        try
        {
            ITaskbarList3 taskbar = (ITaskbarList3)new TaskbarList();
            taskbar.HrInit();
            _taskbar = taskbar;
        }
        catch (COMException ex)
        {
            _log.Warn("Taskbar progress unavailable: " + ex.Message);
        }
    }

    /// <summary>Sets the process's AppUserModelID; call once, before the main window exists.</summary>
    public static void RegisterAppId() => SetCurrentProcessExplicitAppUserModelID(AppId);

    /// <summary>Shows a normal (green) bar filled to <paramref name="fraction"/>, from 0 to 1.</summary>
    public void SetValue(double fraction)
    {
        // The state is set as well, because a value alone does not leave the paused state.
        Call(t => t.SetProgressState(_hwnd, TBPF_NORMAL));
        ulong done = (ulong)(Math.Clamp(fraction, 0, 1) * Scale);
        Call(t => t.SetProgressValue(_hwnd, done, Scale));
    }

    /// <summary>Shows the moving bar used while the total is not known yet.</summary>
    public void SetIndeterminate() => Call(t => t.SetProgressState(_hwnd, TBPF_INDETERMINATE));

    /// <summary>Turns the bar yellow while the scan is paused, keeping its value.</summary>
    public void SetPaused() => Call(t => t.SetProgressState(_hwnd, TBPF_PAUSED));

    /// <summary>Removes the bar from the taskbar button.</summary>
    public void Clear() => Call(t => t.SetProgressState(_hwnd, TBPF_NOPROGRESS));

    private void Call(Action<ITaskbarList3> call)
    {
        if (_taskbar is null) return;
        try
        {
            call(_taskbar);
        }
        catch (COMException ex)
        {
            // Progress on the taskbar is a convenience; a failure must not stop the scan.
            _log.Warn("Taskbar progress failed: " + ex.Message);
        }
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SetCurrentProcessExplicitAppUserModelID(string appId);

    [ComImport]
    [Guid("56FDF344-FD6D-11D0-958A-006097C9A090")]
    private class TaskbarList
    {
    }

    /// <summary>
    /// ITaskbarList3 up to SetProgressState: ITaskbarList, ITaskbarList2, then ITaskbarList3 in
    /// vtable order. The later methods are never called, so they are left out.
    /// </summary>
    [ComImport]
    [Guid("EA1AFB91-9E28-4B86-90E9-9E9F8A5EEFAF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        void HrInit();
        void AddTab(nint hwnd);
        void DeleteTab(nint hwnd);
        void ActivateTab(nint hwnd);
        void SetActiveAlt(nint hwnd);
        void MarkFullscreenWindow(nint hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
        void SetProgressValue(nint hwnd, ulong completed, ulong total);
        void SetProgressState(nint hwnd, int flags);
    }
}
