/*
 * Appends timestamped, level-tagged lines to a per-day log file under local app data. Info, Warn
 * and Error all go through one locked Write, which swallows any failure.
 */
using System;
using System.IO;

namespace DraraTo.App.Services;

/// <summary>
/// Application-side diagnostic log (%LOCALAPPDATA%\DraraTo\logs), one file per day.
/// </summary>
public sealed class AppLog
{
    private readonly object _sync = new();
    private readonly string _directory = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DraraTo", "logs");

    /// <summary>
    /// The date is read on every access, so a session that runs past midnight starts writing to the
    /// next day's file.
    /// </summary>
    public string CurrentFile => Path.Combine(_directory, $"app-{DateTime.Now:yyyy-MM-dd}.log");

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    /// <summary>
    /// A null exception logs only the message; otherwise the exception's full ToString, including
    /// its stack trace, follows a colon.
    /// </summary>
    public void Error(string message, Exception ex) => Write("ERROR", ex == null ? message : $"{message}: {ex}");

    private void Write(string level, string message)
    {
        try
        {
            // The lock serializes directory creation and appends, so lines from concurrent threads
            // in this process are written whole.
            lock (_sync)
            {
                Directory.CreateDirectory(_directory);
                File.AppendAllLines(this.CurrentFile,
                    [$"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] {message}"]);
            }
        }
        catch (Exception)
        {
            // Logging must never break the application.
        }
    }
}
