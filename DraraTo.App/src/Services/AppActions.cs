using System.ComponentModel;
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
            Reveal(path);
        }
    }

    /// <summary>Opens Explorer on the folder of <paramref name="file"/> with the file selected.</summary>
    public static void Reveal(string file)
    {
        // The "/select," switch opens Explorer with the file highlighted; the path is quoted so
        // spaces in it survive. A failure to start Explorer is ignored, because the work that
        // made the file has already succeeded.
        try { Process.Start("explorer.exe", "/select,\"" + file + "\""); }
        catch (Win32Exception) { }
    }
}
