using System.Text.Json;

namespace DraraTo.App.Services;

/// <summary>
/// The saved scans: one .tpscan file per finished scan in %LOCALAPPDATA%\DraraTo\sessions, beside
/// the app's settings and logs. Use from the UI thread; <see cref="Changed"/> tells the Home page
/// to redraw its "Recent scans".
/// </summary>
public sealed class SessionStore
{
    private const string Extension = ".tpscan";

    /// <summary>
    /// How much of a file is read to list it: the summary and the target's name lie well within
    /// this, ahead of the file list.
    /// </summary>
    private const int HeadBytes = 16 * 1024;

    private readonly string _folder = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DraraTo", "sessions");

    private readonly AppLog _log;

    /// <summary>
    /// The list is read from disk once and kept until a session is saved or deleted, because the
    /// Home page asks for it on every redraw.
    /// </summary>
    private IReadOnlyList<SessionInfo>? _list;

    /// <summary>Raised after a session was saved or deleted.</summary>
    public event Action? Changed;

    public SessionStore(AppLog log)
    {
        _log = log;
    }

    /// <summary>The saved scans, newest first. Files that cannot be read are left out.</summary>
    public IReadOnlyList<SessionInfo> List()
    {
        if (_list is not null) return _list;
        List<SessionInfo> sessions = [];
        if (Directory.Exists(_folder))
        {
            foreach (string path in Directory.EnumerateFiles(_folder, "*" + Extension))
            {
                try
                {
                    if (ReadInfo(path) is { } info) sessions.Add(info);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                    or InvalidOperationException or FormatException)
                {
                    _log.Warn($"Saved scan {path} is unreadable: {ex.Message}");
                }
            }
        }
        _list = sessions.OrderByDescending(s => s.CreatedUtc).ToList();
        return _list;
    }

    /// <summary>
    /// Saves a finished scan and returns the path of its file, or null when it could not be
    /// written (the failure is logged). Serializing a large result list takes a while, so it runs
    /// on a worker thread.
    /// </summary>
    public async Task<string?> SaveAsync(ScanSession session)
    {
        string path = Path.Combine(_folder, FileName(session));
        try
        {
            Directory.CreateDirectory(_folder);
            await Task.Run(async () =>
            {
                await using FileStream stream = File.Create(path);
                await JsonSerializer.SerializeAsync(stream, session, ScanSession.Json);
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            _log.Error("Could not save the scan session", ex);
            // A half-written file would be listed as an unreadable session.
            try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return null;
        }
        _log.Info($"Scan session saved: {path}");
        Invalidate();
        return path;
    }

    /// <summary>Deletes one saved scan.</summary>
    public void Delete(SessionInfo info)
    {
        DeleteFile(info.SessionPath);
        Invalidate();
    }

    /// <summary>Deletes every saved scan.</summary>
    public void DeleteAll()
    {
        foreach (SessionInfo info in List()) DeleteFile(info.SessionPath);
        Invalidate();
    }

    private void DeleteFile(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"Could not delete saved scan {path}: {ex.Message}");
        }
    }

    private void Invalidate()
    {
        _list = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Time first, so the files sort by age in Explorer too; then the start of the target's name
    /// with characters Windows refuses in names (such as the ':' of "C:") replaced.
    /// </summary>
    private static string FileName(ScanSession session)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string name = new(session.Target.DisplayName.Take(40)
            .Select(c => Array.IndexOf(invalid, c) >= 0 ? '_' : c).ToArray());
        return $"{session.CreatedUtc:yyyyMMdd-HHmmss} {name.Trim()}{Extension}";
    }

    /// <summary>
    /// Reads the summary ScanSession writes ahead of the target and the file list, stopping at
    /// the first property that is not part of it. Null when the head holds no target name.
    /// </summary>
    private static SessionInfo? ReadInfo(string path)
    {
        byte[] head = new byte[HeadBytes];
        int length;
        using (FileStream stream = File.OpenRead(path))
            length = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);

        Utf8JsonReader reader = new(head.AsSpan(0, length), isFinalBlock: false, default);
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return null;
        string? name = null;
        DateTime created = default;
        bool deep = false;
        int count = 0;
        long bytes = 0;
        bool inSummary = true;
        while (inSummary && reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
        {
            string property = reader.GetString()!;
            if (!reader.Read()) break;
            switch (property)
            {
                case nameof(ScanSession.CreatedUtc): created = reader.GetDateTime(); break;
                case nameof(ScanSession.DeepScan): deep = reader.GetBoolean(); break;
                case nameof(ScanSession.TargetName): name = reader.GetString(); break;
                case nameof(ScanSession.FileCount): count = reader.GetInt32(); break;
                case nameof(ScanSession.TotalBytes): bytes = reader.GetInt64(); break;
                default: inSummary = false; break;
            }
        }
        return name is null ? null : new SessionInfo(name, created, deep, count, bytes, path);
    }
}
