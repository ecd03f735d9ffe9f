/*
 * Keeps four user preferences in one in-memory State loaded from a JSON file at construction, and
 * every property setter rewrites the whole file at once. A missing, malformed or unreadable file
 * yields defaults, and failed writes are ignored, so memory and disk can diverge.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DraraTo.App.Services;

/// <summary>
/// Local settings only, stored as JSON under %LOCALAPPDATA%.
/// </summary>
public sealed class AppSettings
{
    private readonly string _path = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "DraraTo", "settings.json");

    private State _state;

    public AppSettings()
    {
        _state = Load();
    }

    public bool OnboardingShown
    {
        get => _state.OnboardingShown;
        // Each set serializes the full state, so changing two settings means two file writes.
        set { _state.OnboardingShown = value; Save(); }
    }

    public bool DeepScanDefault
    {
        get => _state.DeepScanDefault;
        set { _state.DeepScanDefault = value; Save(); }
    }

    /// <summary>Light / Dark / System.</summary>
    public string Theme
    {
        get => _state.Theme;
        set { _state.Theme = value; Save(); }
    }

    public string Language
    {
        get => _state.Language;
        set { _state.Language = value; Save(); }
    }

    private State Load()
    {
        try
        {
            // A file holding the JSON literal null deserializes to null, which becomes a fresh
            // State.
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<State>(File.ReadAllText(_path)) ?? new State();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Unreadable settings fall back to defaults.
        }
        // Also reached when no file exists yet, as on first run.
        return new State();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_state));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A settings write failure must not interrupt the app.
        }
    }

    private sealed class State
    {
        public bool OnboardingShown { get; set; }
        /// <summary>
        /// Deep scan is on when the file or its key is absent, while Theme and Language stay null
        /// until set.
        /// </summary>
        public bool DeepScanDefault { get; set; } = true;
        public string? Theme { get; set; }
        public string? Language { get; set; }
    }
}
