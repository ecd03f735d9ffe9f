using System.Runtime.InteropServices;

namespace DraraTo.App.Services;

/// <summary>
/// The app's icon in the notification area (Shell_NotifyIcon): a click brings the window back, the
/// right-click menu offers Open, Scan and Exit, and balloons tell about a scan that finished while
/// the window was in the background. Its messages arrive through a subclass of the main window,
/// so every event is raised on the UI thread.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private const uint NIM_ADD = 0x0;
    private const uint NIM_MODIFY = 0x1;
    private const uint NIM_DELETE = 0x2;
    private const uint NIF_MESSAGE = 0x1;
    private const uint NIF_ICON = 0x2;
    private const uint NIF_TIP = 0x4;
    private const uint NIF_INFO = 0x10;
    private const uint NIIF_INFO = 0x1;

    /// <summary>The message the shell posts to the window for mouse actions on the icon.</summary>
    private const uint CallbackMessage = 0x8000 + 0x54; // WM_APP + 'T'
    private const uint WM_LBUTTONUP = 0x202;
    private const uint WM_LBUTTONDBLCLK = 0x203;
    private const uint WM_RBUTTONUP = 0x205;

    private const uint MF_STRING = 0x0;
    private const uint MF_SEPARATOR = 0x800;
    private const uint TPM_RIGHTBUTTON = 0x2;
    private const uint TPM_RETURNCMD = 0x100;
    private const int CmdOpen = 1;
    private const int CmdScan = 2;
    private const int CmdExit = 3;

    private const int SW_RESTORE = 9;
    private const int SW_SHOW = 5;

    /// <summary>This icon's id among the window's tray icons (it has only one).</summary>
    private const uint IconId = 1;
    private static readonly nuint SubclassId = 0x54524159; // "TRAY"

    private readonly nint _hwnd;
    private readonly nint _icon;

    /// <summary>Held in a field so the delegate Windows calls back is not collected.</summary>
    private readonly SubclassProc _proc;
    private bool _disposed;

    /// <summary>Raised when the icon is clicked or Open is chosen.</summary>
    public event Action? OpenRequested;

    /// <summary>Raised when Scan is chosen from the menu.</summary>
    public event Action? ScanRequested;

    /// <summary>Raised when Exit is chosen from the menu.</summary>
    public event Action? ExitRequested;

    /// <summary>
    /// Adds the icon for <paramref name="hwnd"/>, loading its image from the .ico at
    /// <paramref name="iconPath"/> at the small-icon size. A failure to add is logged; the app runs
    /// on without a tray icon.
    /// </summary>
    public TrayIcon(nint hwnd, string tooltip, string iconPath, AppLog log)
    {
        _hwnd = hwnd;
        int size = GetSystemMetrics(49); // SM_CXSMICON
        _icon = LoadImageW(0, iconPath, 1 /*IMAGE_ICON*/, size, size, 0x10 /*LR_LOADFROMFILE*/);

        _proc = WindowProc;
        SetWindowSubclass(_hwnd, _proc, SubclassId, 0);

        NOTIFYICONDATAW data = NewData(NIF_MESSAGE | NIF_ICON | NIF_TIP);
        data.uCallbackMessage = CallbackMessage;
        data.hIcon = _icon;
        data.szTip = tooltip;
        if (!Shell_NotifyIconW(NIM_ADD, ref data))
            log.Warn("Tray icon could not be added.");
    }

    /// <summary>Restores the window if minimized or hidden and brings it to the front.</summary>
    public void ShowMainWindow()
    {
        ShowWindow(_hwnd, IsIconic(_hwnd) ? SW_RESTORE : SW_SHOW);
        SetForegroundWindow(_hwnd);
    }

    /// <summary>Shows a notification balloon (a toast on Windows 10 and 11) from the icon.</summary>
    public void ShowBalloon(string title, string text)
    {
        NOTIFYICONDATAW data = NewData(NIF_INFO);
        // Longer texts are cut to the fixed buffers (63 and 255 characters) by the marshaller.
        data.szInfoTitle = title;
        data.szInfo = text;
        data.dwInfoFlags = NIIF_INFO;
        Shell_NotifyIconW(NIM_MODIFY, ref data);
    }

    /// <summary>Removes the icon and the window subclass.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        NOTIFYICONDATAW data = NewData(0);
        Shell_NotifyIconW(NIM_DELETE, ref data);
        RemoveWindowSubclass(_hwnd, _proc, SubclassId);
        if (_icon != 0) DestroyIcon(_icon);
    }

    private NOTIFYICONDATAW NewData(uint flags) => new()
    {
        cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATAW>(),
        hWnd = _hwnd,
        uID = IconId,
        uFlags = flags,
        szTip = "",
        szInfo = "",
        szInfoTitle = "",
    };

    private nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint refData)
    {
        if (msg == CallbackMessage)
        {
            // Without NOTIFYICON_VERSION_4 the mouse message comes whole in lParam.
            switch ((uint)lParam)
            {
                case WM_LBUTTONUP:
                case WM_LBUTTONDBLCLK:
                    OpenRequested?.Invoke();
                    break;
                case WM_RBUTTONUP:
                    ShowMenu();
                    break;
            }
            return 0;
        }
        return DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    private void ShowMenu()
    {
        nint menu = CreatePopupMenu();
        try
        {
            AppendMenuW(menu, MF_STRING, CmdOpen, "Open CalviRa Data Recovery");
            AppendMenuW(menu, MF_STRING, CmdScan, "Scan a drive");
            AppendMenuW(menu, MF_SEPARATOR, 0, null);
            AppendMenuW(menu, MF_STRING, CmdExit, "Exit");
            GetCursorPos(out POINT at);
            // The window must be in front, or the menu does not close when the user clicks
            // elsewhere.
            SetForegroundWindow(_hwnd);
            int command = TrackPopupMenu(menu, TPM_RIGHTBUTTON | TPM_RETURNCMD, at.X, at.Y, 0, _hwnd, 0);
            switch (command)
            {
                case CmdOpen: OpenRequested?.Invoke(); break;
                case CmdScan: ScanRequested?.Invoke(); break;
                case CmdExit: ExitRequested?.Invoke(); break;
            }
        }
        finally
        {
            DestroyMenu(menu);
        }
    }

    private delegate nint SubclassProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint refData);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public uint cbSize;
        public nint hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public nint hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public nint hBalloonIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool Shell_NotifyIconW(uint message, ref NOTIFYICONDATAW data);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint refData);

    [DllImport("comctl32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImageW(nint instance, string name, uint type, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool AppendMenuW(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint hwnd);
}
