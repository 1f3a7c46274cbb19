/*
 * Keeps the current interface language and looks up display strings for it. Initialize picks the
 * saved choice, else the OS UI language if supported, else English. SetLanguage switches the
 * language, saves it to a per-user text file and raises LanguageChanged so listeners can refresh.
 * Get tries the current language, then the default, then returns the key itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace nfo_viewer;

static class Localization
{
    private static string SettingsPath => AppData.PathFor("lang.txt");

    public static readonly string[] SupportedLanguages = { "en", "fr", "de", "es", "it" };
    public static string CurrentLanguage { get; private set; } = DefaultLanguage;
    public const string DefaultLanguage = "en";

    public static event Action? LanguageChanged;

    public static string Get(string key)
    {
        if (Strings.Data.TryGetValue(CurrentLanguage, out var dict) && dict.TryGetValue(key, out var val))
            return val;
        if (Strings.Data.TryGetValue(DefaultLanguage, out var def) && def.TryGetValue(key, out var fallback))
            return fallback;
        return key;
    }

    /// <summary>
    /// A missing key is formatted as the key text itself; a malformed format string makes
    /// string.Format throw.
    /// </summary>
    public static string Format(string key, params object[] args) => string.Format(Get(key), args);

    public static void Initialize()
    {
        var saved = LoadSavedLanguage();
        // The saved text is trimmed but compared case-sensitively, so a value that differs only in
        // case falls through to the OS culture.
        if (saved != null && SupportedLanguages.Contains(saved))
        {
            CurrentLanguage = saved;
            return;
        }
        var culture = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        CurrentLanguage = SupportedLanguages.Contains(culture) ? culture : DefaultLanguage;
    }

    public static void SetLanguage(string lang)
    {
        if (!SupportedLanguages.Contains(lang)) return;
        // Picking the current language again writes nothing and raises no event.
        if (CurrentLanguage == lang) return;
        CurrentLanguage = lang;
        SaveLanguage(lang);
        LanguageChanged?.Invoke();
    }

    private static string? LoadSavedLanguage()
    {
        try
        {
            // Any read failure counts as no saved language.
            return File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath).Trim() : null;
        }
        catch { return null; }
    }

    private static void SaveLanguage(string lang)
    {
        try
        {
            AppData.EnsureDirectory();
            // Write failures are ignored; the new language still applies for this session.
            File.WriteAllText(SettingsPath, lang);
        }
        catch { }
    }
}
