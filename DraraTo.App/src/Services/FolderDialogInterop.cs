using System.Runtime.InteropServices;

namespace DraraTo.App.Services;

/// <summary>
/// The Windows folder and file pickers (IFileOpenDialog), modal on the owner window. Used instead
/// of the WinRT pickers, which need extra window plumbing in an unpackaged app and refuse to run
/// elevated, as this app always does. Failures other than Cancel surface as COMException.
/// </summary>
public static class FolderDialogInterop
{
    private const uint FOS_PICKFOLDERS = 0x20;
    private const uint FOS_FORCEFILESYSTEM = 0x40;
    private const uint FOS_PATHMUSTEXIST = 0x800;
    private const uint FOS_FILEMUSTEXIST = 0x1000;
    private const uint SIGDN_FILESYSPATH = 0x80058000;

    /// <summary>HRESULT_FROM_WIN32(ERROR_CANCELLED): the user closed the dialog.</summary>
    private const int Cancelled = unchecked((int)0x800704C7);

    /// <summary>Asks for a folder; null when the user cancels.</summary>
    public static string? PickFolder(nint owner, string title) =>
        Show(owner, title, FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST, []);

    /// <summary>
    /// Asks for an existing file; null when the user cancels. Each filter is a caption and its
    /// patterns separated by ';' (for example "*.img;*.dd"); the first one is preselected.
    /// </summary>
    public static string? PickFile(nint owner, string title, params (string Name, string Patterns)[] filters) =>
        Show(owner, title, FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST | FOS_FILEMUSTEXIST, filters);

    private static string? Show(nint owner, string title, uint options, (string Name, string Patterns)[] filters)
    {
        IFileOpenDialog dialog = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            // Keeps the dialog's own defaults (such as no shortcuts resolved as folders) and adds
            // ours.
            dialog.GetOptions(out uint current);
            dialog.SetOptions(current | options);
            dialog.SetTitle(title);
            if (filters.Length > 0)
            {
                COMDLG_FILTERSPEC[] specs = filters
                    .Select(f => new COMDLG_FILTERSPEC { pszName = f.Name, pszSpec = f.Patterns })
                    .ToArray();
                dialog.SetFileTypes((uint)specs.Length, specs);
            }

            int hr = dialog.Show(owner);
            if (hr == Cancelled) return null;
            Marshal.ThrowExceptionForHR(hr);

            dialog.GetResult(out IShellItem item);
            try
            {
                item.GetDisplayName(SIGDN_FILESYSPATH, out nint path);
                try
                {
                    return Marshal.PtrToStringUni(path);
                }
                finally
                {
                    // The shell allocates the name with the COM allocator.
                    Marshal.FreeCoTaskMem(path);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(item);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    [ComImport]
    [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    private class FileOpenDialog
    {
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct COMDLG_FILTERSPEC
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string pszName;
        [MarshalAs(UnmanagedType.LPWStr)] public string pszSpec;
    }

    /// <summary>
    /// IFileOpenDialog up to GetResult: IModalWindow, then IFileDialog in vtable order. The
    /// methods after GetResult are never called, so they are left out.
    /// </summary>
    [ComImport]
    [Guid("D57C7288-D4AD-4768-BE02-9D969532D960")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog
    {
        [PreserveSig] int Show(nint parent);
        void SetFileTypes(uint count, [In, MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem item);
        void SetFolder(IShellItem item);
        void GetFolder(out IShellItem item);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
    }

    [ComImport]
    [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint context, ref Guid handler, ref Guid riid, out nint result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint form, out nint name);
    }
}
