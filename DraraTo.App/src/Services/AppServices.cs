using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using DraraTo.Core.Licensing;
using Microsoft.Win32.SafeHandles;

namespace DraraTo.App.Services;

/// <summary>
/// Composition root: the app services, created once and shared by the window and pages.
/// </summary>
public sealed class AppServices
{
    /// <summary>When true, key-based licence activation is paused.</summary>
    public const bool LicensingPaused = false;

    private const int TokenElevation = 20;

    public AppServices()
    {
        // Settings must already exist here; property initializers run before this constructor
        // body, so Settings and Log are set.
        this.Strings = new Localizer(this.Settings.Language);
        this.Sessions = new SessionStore(this.Log);
    }

    /// <summary>
    /// Constructed with null as its only argument, once per AppServices instance.
    /// </summary>
    public DraraTo.Core.Licensing.LicenseManager License { get; } = new(null);
    public Localizer Strings { get; }
    public AppLog Log { get; } = new();
    public AppSettings Settings { get; } = new();
    public SessionStore Sessions { get; }
    public TargetCatalog Catalog { get; } = new();

    /// <summary>
    /// Three-part version; "1.0.0" is used when the assembly has no version.
    /// </summary>
    public static string Version => typeof(AppServices).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// The Downloads folder, for its Save/Open pickers. The known-folder API is asked directly;
    /// the %USERPROFILE% concatenation is the fallback.
    /// </summary>
    public static string KnownDownloadsPath()
    {
        // Known-folder identifier for Downloads.
        Guid downloads = new("374DE290-123F-4565-9164-39C4925E467B");
        // Zero means success; only then is the returned buffer ours to free.
        if (SHGetKnownFolderPath(downloads, 0, IntPtr.Zero, out IntPtr path) == 0)
        {
            try
            {
                return Marshal.PtrToStringUni(path) ?? "";
            }
            finally
            {
                // The shell allocates the string with the COM allocator, so it is released here
                // even if conversion throws.
                Marshal.FreeCoTaskMem(path);
            }
        }
        // Reached when the shell call fails.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>Whether the TPDR_DIAG_SKIP environment variable names the given feature.</summary>
    public static bool DiagnosticSkip(string feature) =>
        (Environment.GetEnvironmentVariable("TPDR_DIAG_SKIP") ?? "")
        .Contains(feature, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The shared "Restart as Administrator" control (see <see cref="RestartElevated"/>).
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Button ElevateButton()
    {
        Microsoft.UI.Xaml.Controls.Button button = new()
        {
            Content = "Restart as Administrator",
        };
        // Each call builds a new button, so every page gets its own handler.
        button.Click += (_, _) => RestartElevated();
        return button;
    }

    /// <summary>
    /// Whether the current process runs elevated or as a member of the local Administrators group.
    /// </summary>
    public static bool IsElevated
    {
        get
        {
            try
            {
                using WindowsIdentity identity = WindowsIdentity.GetCurrent();
                using SafeAccessTokenHandle token = identity.AccessToken;
                // TokenElevation is class 20; a non-zero value means the token is elevated.
                if (GetTokenInformation(token, TokenElevation,
                        out int elevation, Marshal.SizeOf<int>(), out _) && elevation != 0)
                    return true;
                // Also counts membership in Administrators, so a non-elevated admin reports true.
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                // Any failure reading the token is treated as not elevated.
                return false;
            }
        }
    }

    /// <summary>
    /// Re-launches the app elevated, passing the original arguments through plus
    /// <c>--require-admin</c>, then exits. Returns false if this process already carries that
    /// flag or the launch failed (for example, the user declined the UAC prompt).
    /// </summary>
    public static bool RestartElevated()
    {
        // An instance started with --require-admin never relaunches itself, which prevents an
        // endless restart chain.
        if (Environment.GetCommandLineArgs().Any(a => a.Equals("--require-admin", StringComparison.OrdinalIgnoreCase)))
            return false;  // already the demanded elevated instance; refuse rather than loop
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return false;
        // Skip(1) drops the executable path; any existing flag is removed so it is appended
        // exactly once.
        IEnumerable<string> preserved = Environment.GetCommandLineArgs().Skip(1).Where(a =>
            !a.Equals("--require-admin", StringComparison.OrdinalIgnoreCase));
        IEnumerable<string> passthrough = preserved.Append("--require-admin");
        try
        {
            // runas needs UseShellExecute; declining the UAC prompt surfaces as Win32Exception.
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = string.Join(" ", passthrough.Select(QuoteArg)),
            });
        }
        catch (Win32Exception)
        {
            return false;
        }
        // Exits only after a successful launch, so the return value is seen just by the caller
        // when false.
        Environment.Exit(0);
        return true;
    }

    /// <summary>
    /// Only arguments with a space or quote are wrapped; embedded quotes become \".
    /// </summary>
    private static string QuoteArg(string arg) =>
        arg.IndexOfAny([' ', '"']) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Example: 1536 gives "1.5 KB"; 512 gives "512 B"; negative gives "?".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 0)
            return "?";
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int u = 0;
        // TB is the last unit, so larger sizes stay in TB, e.g. 2048 TB.
        while (value >= 1024 && u < units.Length - 1)
        {
            value /= 1024;
            u++;
        }
        // Bytes are printed as the exact integer, not rounded.
        return u == 0 ? $"{bytes} B" : $"{value:0.##} {units[u]}";
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(
        SafeAccessTokenHandle tokenHandle, int tokenInformationClass,
        out int tokenInformation, int tokenInformationLength, out int returnLength);
}
