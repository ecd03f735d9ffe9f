/*
 * Loads per-language string tables from a JSON file beside the app when the object is built, then
 * picks one language, either the one asked for or one derived from the UI culture. Lookups try the
 * current table, then the English table, then return the key itself. The JSON root maps each
 * language code to an object of key and string pairs. SetLanguage swaps the current table and
 * raises the change event, and Load must run before any language is chosen.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json;

namespace DraraTo.App.Services;

/// <summary>
/// Runtime localization. Any string that does not have a translation falls back to
/// English, and missing English falls back to the key itself, so a partial translation
/// never breaks the UI. Switching language at runtime raises <see cref="LanguageChanged"/>.
/// </summary>
public sealed class Localizer
{
    /// <summary>
    /// Language codes match case-insensitively, but keys inside each table are ordinal, so "de" and
    /// "DE" find the same table while "Title" and "title" are different keys.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _current = new();
    private Dictionary<string, string> _english = new();

    public string CurrentCode { get; private set; } = "en";

    /// <summary>Matched on the language part only, because the resource set is per-language, not per-region.</summary>
    public bool IsRightToLeft =>
        CurrentCode.StartsWith("ar", StringComparison.OrdinalIgnoreCase) ||
        CurrentCode.StartsWith("he", StringComparison.OrdinalIgnoreCase);

    public event Action? LanguageChanged;

    public Localizer(string? preferredCode)
    {
        Load();
        // Load comes first because both SetLanguage and MatchSystemLanguage consult the loaded
        // tables.
        SetLanguage(preferredCode ?? MatchSystemLanguage());
    }

    public string this[string key] => T(key);

    /// <summary>
    /// For example, a key absent from "de" but present in "en" yields the English text, and a key
    /// absent from both comes back unchanged.
    /// </summary>
    public string T(string key) =>
        _current.TryGetValue(key, out string? s) ? s :
        _english.TryGetValue(key, out s) ? s : key;

    /// <summary>
    /// Translated templates use {0} placeholders, not interpolated strings, so that
    /// translations can rearrange them without this code changing.
    /// </summary>
    public string T(string key, params object[] args)
    {
        // A template with a bad placeholder, such as "{1}" with only one argument, throws
        // FormatException, and the unformatted template is returned instead.
        try { return string.Format(CultureInfo.CurrentCulture, T(key), args); }
        catch (FormatException) { return T(key); }
    }

    public void SetLanguage(string code)
    {
        // Only exact table codes are accepted, so "fr-CA" with only an "fr" table falls back to
        // "en".
        string effective = _tables.ContainsKey(code) ? code : "en";
        // An empty current table also counts as a change, so when nothing was loaded every call
        // raises LanguageChanged.
        var changed = !string.Equals(effective, CurrentCode, StringComparison.OrdinalIgnoreCase)
            || _current.Count == 0;
        CurrentCode = effective;
        // If no "en" table exists, this uses the empty English fallback, and lookups then return
        // their keys.
        _current = _tables.TryGetValue(CurrentCode, out Dictionary<string, string>? t) ? t : _english;
        if (changed) LanguageChanged?.Invoke();
    }

    private void Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "Strings", "strings.json");
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
            foreach (JsonProperty lang in doc.RootElement.EnumerateObject())
            {
                var table = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (JsonProperty kv in lang.Value.EnumerateObject())
                    table[kv.Name] = kv.Value.GetString() ?? "";
                _tables[lang.Name] = table;
            }
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // A missing or broken translation file leaves every T() call to fall back to its key.
        }
        // This runs even when loading failed, leaving an empty English table rather than a missing
        // one.
        _english = _tables.TryGetValue("en", out Dictionary<string, string>? en) ? en : new();
    }

    private string MatchSystemLanguage()
    {
        CultureInfo ci = CultureInfo.CurrentUICulture;
        if (_tables.ContainsKey(ci.Name)) return ci.Name;
        // For example, "zh-TW" maps to "zh-Hant" and "zh-CN" maps to "zh-Hans"; these codes are
        // returned without checking the tables, and SetLanguage drops to "en" if they are absent.
        if (ci.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return ci.Name.Contains("Hant", StringComparison.Ordinal) || ci.Name.EndsWith("TW", StringComparison.Ordinal) || ci.Name.EndsWith("HK", StringComparison.Ordinal) ? "zh-Hant" : "zh-Hans";
        if (ci.Name.Equals("pt-PT", StringComparison.OrdinalIgnoreCase)) return "pt-PT";
        if (ci.Name.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) return "pt-BR";
        // Both Norwegian variants, for example "nn-NO", map to the single "nb" table.
        if (ci.Name.StartsWith("no", StringComparison.OrdinalIgnoreCase) || ci.Name.StartsWith("nn", StringComparison.OrdinalIgnoreCase)) return "nb";
        // For example, "de-AT" has no table of its own, so it becomes "de" if that table exists.
        string iso = ci.TwoLetterISOLanguageName;
        return _tables.ContainsKey(iso) ? iso : "en";
    }

    /// <summary>Offered in the picker.</summary>
    public sealed record Language(string Code, string Name, string NativeName);

    /// <summary>
    /// This picker list is fixed and does not depend on which tables the JSON file actually
    /// contains.
    /// </summary>
    public static readonly IReadOnlyList<Language> Languages = new[]
    {
        new Language("en", "English", "English"),
        new Language("de", "German", "Deutsch"),
        new Language("ja", "Japanese", "日本語"),
        new Language("fr", "French", "Français"),
        new Language("pt-BR", "Brazilian Portuguese", "Português (Brasil)"),
        new Language("es", "Spanish", "Español"),
        new Language("it", "Italian", "Italiano"),
        new Language("nl", "Dutch", "Nederlands"),
        new Language("zh-Hant", "Chinese (Traditional)", "繁體中文"),
        new Language("zh-Hans", "Chinese (Simplified)", "简体中文"),
        new Language("sv", "Swedish", "Svenska"),
        new Language("da", "Danish", "Dansk"),
        new Language("ko", "Korean", "한국어"),
        new Language("ru", "Russian", "Русский"),
        new Language("nb", "Norwegian", "Norsk"),
        new Language("pl", "Polish", "Polski"),
        new Language("hu", "Hungarian", "Magyar"),
        new Language("ar", "Arabic", "العربية"),
        new Language("tr", "Turkish", "Türkçe"),
        new Language("id", "Indonesian", "Bahasa Indonesia"),
        new Language("hi", "Hindi", "हिन्दी"),
        new Language("th", "Thai", "ไทย"),
        new Language("pt-PT", "Portuguese (Portugal)", "Português (Portugal)"),
        new Language("vi", "Vietnamese", "Tiếng Việt"),
        new Language("uk", "Ukrainian", "Українська"),
        new Language("cs", "Czech", "Čeština"),
        new Language("el", "Greek", "Ελληνικά"),
        new Language("he", "Hebrew", "עברית"),
        new Language("ro", "Romanian", "Română")
    };
}
