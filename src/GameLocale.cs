/*
 * Loads a table of localized strings from a JSON resource and looks up text for the current
 * language, falling back to English and then to the key itself. LocaleService holds the static
 * state: rows keyed by string key, the current locale, and a Changed event raised when the
 * language switches. L and GameLocale are thin helpers that build keys and forward to
 * LocaleService.Get and Format. SyncFromSave applies a saved locale without saving, while
 * SetLocale writes the choice into the save data and saves at once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One JSON row holds a key plus one translation per language, and pt_BR holds the text for the
/// pt-BR locale.
/// </summary>
[Serializable]
public class LocaleRow
{
    public string key;
    public string en;
    public string es;
    public string pt_BR;
    public string de;
    public string fr;
    public string it;
}

[Serializable]
public class LocaleTable
{
    public LocaleRow[] entries;
}

/// <summary>Runtime string lookup backed by a localization resource.</summary>
public static class LocaleService
{
    /// <summary>
    /// These are the locale ids accepted by SetLocale and SyncFromSave, matched by exact,
    /// case-sensitive comparison.
    /// </summary>
    public static readonly string[] SupportedLocales = { "en", "es", "pt-BR", "de", "fr", "it" };

    private static readonly Dictionary<string, LocaleRow> rows = new Dictionary<string, LocaleRow>();
    private static bool initialized;
    private static string currentLocale = "en";

    public static event Action Changed;

    public static string CurrentLocale => currentLocale;

    /// <summary>
    /// Runs when Unity registers subsystems at play start. It clears cached rows, the locale and
    /// Changed listeners so a new play session reloads rather than reusing static state.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        rows.Clear();
        currentLocale = "en";
        initialized = false;
        Changed = null;
    }

    /// <summary>
    /// Loads at most once: the flag is set before loading, so a missing or malformed asset leaves
    /// the table empty and is not retried. Rows with a null or empty key are skipped, and a
    /// repeated key keeps its last row.
    /// </summary>
    public static void EnsureInitialized()
    {
        if (initialized) return;
        initialized = true;
        rows.Clear();
        var asset = Resources.Load<TextAsset>("Localization/strings");
        if (asset == null)
        {
            Debug.LogError("[Locale] Missing Resources/Localization/strings.json");
            return;
        }
        var table = JsonUtility.FromJson<LocaleTable>(asset.text);
        if (table == null || table.entries == null) return;
        for (var i = 0; i < table.entries.Length; i++)
        {
            var row = table.entries[i];
            if (row != null && !string.IsNullOrEmpty(row.key)) rows[row.key] = row;
        }
    }

    /// <summary>
    /// An unsupported id falls back to en. Nothing is saved, and listeners are told only when
    /// notify is true.
    /// </summary>
    public static void SyncFromSave(string localeId, bool notify = false)
    {
        EnsureInitialized();
        if (!IsSupported(localeId)) localeId = "en";
        currentLocale = localeId;
        if (notify) Changed?.Invoke();
    }

    /// <summary>
    /// Returns false for an unsupported id and true otherwise. Choosing the current locale does
    /// nothing; any other choice is saved immediately before Changed fires.
    /// </summary>
    public static bool SetLocale(string localeId)
    {
        EnsureInitialized();
        if (!IsSupported(localeId)) return false;
        if (currentLocale == localeId) return true;
        currentLocale = localeId;
        SaveService.Data.settings.localeId = localeId;
        SaveService.SaveNow();
        Changed?.Invoke();
        return true;
    }

    public static bool IsSupported(string localeId)
    {
        for (var i = 0; i < SupportedLocales.Length; i++)
            if (SupportedLocales[i] == localeId) return true;
        return false;
    }

    /// <summary>
    /// An empty key gives an empty string and an unknown key comes back unchanged, which
    /// DisplayLanguageName relies on to detect a missing entry.
    /// </summary>
    public static string Get(string key)
    {
        EnsureInitialized();
        if (string.IsNullOrEmpty(key)) return "";
        if (!rows.TryGetValue(key, out var row)) return key;
        return Pick(row) ?? row.en ?? key;
    }

    /// <summary>
    /// A template whose placeholders do not fit the arguments is returned unformatted rather than
    /// throwing.
    /// </summary>
    public static string Format(string key, params object[] args)
    {
        var template = Get(key);
        if (args == null || args.Length == 0) return template;
        try { return string.Format(template, args); }
        catch (FormatException) { return template; }
    }

    /// <summary>
    /// Unknown locale ids read the English column, and an empty translation also falls back to
    /// English.
    /// </summary>
    private static string Pick(LocaleRow row)
    {
        string value;
        switch (currentLocale)
        {
            case "es": value = row.es; break;
            case "pt-BR": value = row.pt_BR; break;
            case "de": value = row.de; break;
            case "fr": value = row.fr; break;
            case "it": value = row.it; break;
            default: value = row.en; break;
        }
        return string.IsNullOrEmpty(value) ? row.en : value;
    }

    /// <summary>
    /// Returns the localized name when an entry exists, otherwise the raw locale id.
    /// </summary>
    public static string DisplayLanguageName(string localeId)
    {
        var key = "settings.language.name." + localeId;
        var name = Get(key);
        return !string.IsNullOrEmpty(name) && name != key ? name : localeId;
    }
}

/// <summary>Short static accessor for localized strings.</summary>
public static class L
{
    public static string Get(string key) { return LocaleService.Get(key); }
    public static string F(string key, params object[] args) { return LocaleService.Format(key, args); }
}

/// <summary>
/// Builds lookup keys from mode and item keys; for example, ModeName("rush") reads
/// defs.mode.rush.name.
/// </summary>
public static class GameLocale
{
    public static string ModeName(string modeKey) { return L.Get("defs.mode." + modeKey + ".name"); }
    public static string ModeDescription(string modeKey) { return L.Get("defs.mode." + modeKey + ".desc"); }
    /// <summary>
    /// Only the classic, rush and sealed modes have a tag, and any other key gives an empty string.
    /// </summary>
    public static string ModeTag(string modeKey)
    {
        switch (modeKey)
        {
            case "classic": return L.Get("defs.tag.no_timer");
            case "rush": return L.Get("defs.tag.timed");
            case "sealed": return L.Get("defs.tag.chained");
            default: return "";
        }
    }
    public static string PreviewMoves(int moves) { return L.F("defs.preview.moves", moves); }
    public static string PreviewFruits(int count) { return L.F("defs.preview.fruits", count); }
    public static string PowerUpName(string itemKey) { return L.Get("defs.item." + itemKey + ".name"); }
    /// <summary>
    /// Only the key item has its own short-name entry, and every other item reuses its full name.
    /// </summary>
    public static string PowerUpShortName(string itemKey) { return itemKey == "key" ? L.Get("defs.item.key.short") : PowerUpName(itemKey); }
    public static string PowerUpDescription(string itemKey) { return L.Get("defs.item." + itemKey + ".desc"); }
    public static string ModeLevelLine(string modeKey, int level) { return L.F("game.mode_level", ModeName(modeKey), level); }
}
