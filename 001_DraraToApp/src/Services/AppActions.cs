using System.Diagnostics;
using Windows.System;

namespace DraraTo.App.Services;

/// <summary>Hands paths to the Windows shell.</summary>
public static class AppActions
{
    /// <summary>
    /// Opens a folder in File Explorer, or opens Explorer on the folder of a file with the file
    /// selected. A path that no longer exists is ignored.
    /// </summary>
    public static async Task OpenOrRevealAsync(string path)
    {
        if (Directory.Exists(path))
        {
            await Launcher.LaunchFolderPathAsync(path);
        }
        else if (File.Exists(path))
        {
            // The launcher has no "select this item" for plain paths; Explorer's /select does.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
        }
    }
}
