/*
 * Drives the game through its screens to check that a picked language reaches every screen,
 * survives a restart and falls back to English for an unknown saved id. It also checks statically
 * that every localization key the game source reads has text in all six columns, with the right
 * placeholders. The UI tests go through the shared tap, show and wait helpers and read displayed
 * text from the scene dump lines. Expected strings always come from the same localization resource
 * the game loads, via T.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class LanguageTests : GameTest
{
    /// <summary>
    /// Each entry holds the language card object to tap in the picker, the LocaleRow field that
    /// holds that language's text, and the id the locale service and save file use.
    /// </summary>
    private static readonly (string card, string column, string id)[] Languages =
    {
        ("GRP_US", "en", "en"), ("GRP_ES", "es", "es"), ("GRP_BR", "pt_BR", "pt-BR"),
        ("GRP_DE", "de", "de"), ("GRP_FR", "fr", "fr"), ("GRP_IT", "it", "it"),
    };

    [Fact]
    public void PickedLanguageShowsOnOpenAndLaterScreensAndAfterRestart()
    {
        ToLobby();
        Tap("BTN_Settings");
        PickLanguage("GRP_IT");
        List<string> lines = Show();
        Assert.Equal(T("settings.title", "it"), Text(lines, "11_setting/IMG_BG/IMG_Title/TMP_Title"));
        Assert.Equal(T("settings.language.name.it", "it"), Text(lines, "IMG_SwitchLanuage/TMP_RowDescription"));
        string selected = string.Format(T("lobby.mode_level_selected", "it"), T("defs.mode.classic.name", "it"), 1);
        Assert.Equal(selected, Text(lines, "TMP_SelectedModeInfo"));
        // The pick must be written to the save file immediately, before any restart, because the
        // next block relaunches and expects Italian again.
        Assert.Matches("\"localeId\":\\s*\"it\"", File.ReadAllText(Path.Combine(DataDir, "crazy_fruit_master_save.json")));

        Tap("11_setting/IMG_BG/BTN_ClosePause");
        Tap("IMG_ShopIcon");
        Assert.Equal(T("defs.item.hammer.name", "it"), Text(Show(), "ITEM_Hammer/TMP_ItemName"));
        Tap("05_shop/IMG_BG/BTN_ClosePause");
        Tap("BTN_Play");
        Wait(2f);
        Assert.Equal(T("defs.mode.classic.name", "it"), Text(Show(), "02_game/IMG_LevelHeaderBG/TMP_ModeName"));

        // Relaunching reads the language back from the save, so the start screen and the lobby
        // must come up in Italian without a new pick.
        LaunchToStart();
        Assert.Equal(T("common.retro_fruit_tagline", "it"), Text(Show(), "TMP_FeatureInfo"));
        Tap("BTN_GameStart");
        Wait(1f);
        Assert.Equal(selected, Text(Show(), "TMP_SelectedModeInfo"));
    }

    [Fact]
    public void CancelKeepsLanguageAndUnknownSavedIdStartsInEnglish()
    {
        ToLobby();
        Tap("BTN_Settings");
        Tap("IMG_SwitchLanuage/Button");
        Tap("GRP_FR");
        // Cancel must close the picker and leave English in place even though French was tapped.
        Tap("GRP_SelectLanuage/IMG_BG/BTN_Cancel");
        List<string> lines = Show();
        Assert.False(Shown(lines, "GRP_SelectLanuage/IMG_BG"));
        Assert.Equal(T("settings.title", "en"), Text(lines, "11_setting/IMG_BG/IMG_Title/TMP_Title"));

        PickLanguage("GRP_DE");
        string save = Path.Combine(DataDir, "crazy_fruit_master_save.json");
        // Replaces the saved German id with an id no language has, so the next launch has to fall
        // back to English.
        File.WriteAllText(save, Regex.Replace(File.ReadAllText(save), "(\"localeId\":\\s*)\"de\"", "$1\"xx\""));
        LaunchToStart();
        Tap("BTN_GameStart");
        Wait(1f);
        Assert.Equal(T("defs.tag.no_timer", "en"), Text(Show(), "BTN_ClassicStand/TMP_ModeTag"));
    }

    [Fact]
    public void LobbyModeTagsFollowEachLanguage()
    {
        ToLobby();
        Tap("BTN_Settings");
        // Starts at Spanish and ends at English, so every pick is a real change from the language
        // shown before it.
        foreach (var (card, column, _) in Languages.Skip(1).Append(Languages[0]))
        {
            PickLanguage(card);
            List<string> lines = Show();
            Assert.Equal(T("defs.tag.no_timer", column), Text(lines, "BTN_ClassicStand/TMP_ModeTag"));
            Assert.Equal(T("defs.tag.timed", column), Text(lines, "BTN_RushStand/TMP_ModeTag"));
            Assert.Equal(T("defs.tag.chained", column), Text(lines, "BTN_SealedStand/TMP_ModeTag"));
        }
    }

    [Fact]
    public void EveryKeyTheCodeReadsHasSixColumnsWithItsPlaceholders()
    {
        Dictionary<string, int> keys = KeysTheCodeReads();
        Dictionary<string, LocaleRow> rows = Table();
        Regex placeholder = new Regex(@"\{(\d+)[^}]*\}");
        var problems = new List<string>();
        foreach (var (_, column, id) in Languages)
        {
            LocaleService.SyncFromSave(id);
            foreach (KeyValuePair<string, int> key in keys)
            {
                // L.Get returning the key itself means the active language has no text for it.
                if (L.Get(key.Key) == key.Key) { problems.Add(id + " shows raw " + key.Key); continue; }
                // Reads the column field by reflection, because LocaleRow stores each language in
                // its own field.
                string text = rows[key.Key].GetType().GetField(column).GetValue(rows[key.Key]) as string;
                var found = placeholder.Matches(text ?? "").Select(m => int.Parse(m.Groups[1].Value)).Distinct().OrderBy(n => n);
                // Placeholder indexes must be exactly 0 to n-1 for a key formatted with n
                // arguments. For example, a key formatted with two arguments needs both {0} and
                // {1}, and text that uses only {1} fails.
                if (string.IsNullOrWhiteSpace(text) || !found.SequenceEqual(Enumerable.Range(0, key.Value)))
                    problems.Add(key.Key + "/" + column + ": \"" + text + "\" for " + key.Value + " args");
            }
        }
        // Puts the shared locale state back to English so later tests don't start in the last
        // language checked.
        LocaleService.SyncFromSave("en");
        Assert.Empty(problems);
        // Every row in the table must also be read somewhere, so the table holds no unused keys.
        Assert.Empty(rows.Keys.Except(keys.Keys));
    }

    private void ToLobby()
    {
        LaunchToStart();
        Tap("BTN_GameStart");
        Wait(1f);
        // Five Next taps page through the intro story that the first start shows, which leaves the
        // lobby open.
        for (int i = 0; i < 5; i++) Tap("BTN_Next");
        Wait(1f);
    }

    private void PickLanguage(string card)
    {
        Tap("IMG_SwitchLanuage/Button");
        Tap(card);
        Tap("GRP_SelectLanuage/IMG_BG/BTN_Confirm");
    }

    private static string Text(List<string> lines, string path)
    {
        // A dump line holds an object path followed by its quoted text. Splitting on quotes
        // returns only the text before any inner quote, and returns null when no object matches.
        string line = lines.FirstOrDefault(l => l.Contains("/" + path + " \""));
        return line?.Split('"')[1];
    }

    /// <summary>
    /// Parses the resource again on every call. ToDictionary throws if two rows share a key.
    /// </summary>
    private static Dictionary<string, LocaleRow> Table() =>
        JsonUtility.FromJson<LocaleTable>(Resources.Load<TextAsset>("Localization/strings").text).entries.ToDictionary(r => r.key);

    private static string T(string key, string column) => (string)typeof(LocaleRow).GetField(column).GetValue(Table()[key]);

    /// <summary>Key to argument count: literal keys in src/*.cs and the composed families.</summary>
    private static Dictionary<string, int> KeysTheCodeReads([CallerFilePath] string self = "")
    {
        // CallerFilePath gives the path of this test file, so the source folder is found next to
        // the tests folder wherever the repository is checked out.
        string src = Path.Combine(Path.GetDirectoryName(self), "..", "src");
        string code = string.Join("\n", Directory.GetFiles(src, "*.cs").Select(File.ReadAllText));
        var keys = new Dictionary<string, int>();
        // Collects quoted lowercase dotted names as keys with no arguments. The negative lookahead
        // skips prefixes that are joined with + to build a key, and names ending in .json are file
        // names, not keys.
        foreach (Match m in Regex.Matches(code, "\"([a-z][a-z0-9_]*(?:\\.[a-z0-9_]+)+)\"(?!\\s*\\+)"))
            if (!m.Groups[1].Value.EndsWith(".json")) keys[m.Groups[1].Value] = 0;
        // Matches format calls that have up to two leading arguments before the key string,
        // capturing the rest of the argument list with up to two levels of nested parentheses. It
        // overwrites the zero from the first pass with the counted arguments.
        foreach (Match m in Regex.Matches(code, @"(?:L\.F|LocaleService\.Format|LocaleUI\.SetFormat)\((?:[^,()]+,){0,2}\s*""([^""]+)""((?:[^()]|\((?:[^()]|\([^()]*\))*\))*)\)"))
            keys[m.Groups[1].Value] = TopLevelCommas(m.Groups[2].Value);
        foreach (ModeDefinition mode in GameDefinitions.Modes) { keys["defs.mode." + mode.key + ".name"] = 0; keys["defs.mode." + mode.key + ".desc"] = 0; }
        foreach (PowerUpDefinition item in GameDefinitions.PowerUps) { keys["defs.item." + item.key + ".name"] = 0; keys["defs.item." + item.key + ".desc"] = 0; }
        foreach (string id in LocaleService.SupportedLocales) keys["settings.language.name." + id] = 0;
        BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
        // Help pages and story pages are numbered from 1, so the counts are read from private
        // static members. PageCount is a constant, which is why its raw constant value is read
        // instead of a field value.
        int basics = ((System.Array)typeof(HelpScreenView).GetField("Basics", hidden).GetValue(null)).Length;
        int faqs = ((System.Array)typeof(HelpScreenView).GetField("Faqs", hidden).GetValue(null)).Length;
        int pages = (int)typeof(StoryDialogView).GetField("PageCount", hidden).GetRawConstantValue();
        foreach (var (family, count) in new[] { ("help.basic", basics), ("help.faq", faqs), ("story.page", pages) })
            for (int i = 1; i <= count; i++) { keys[family + i + ".title"] = 0; keys[family + i + ".body"] = 0; }
        return keys;
    }

    /// <summary>
    /// The captured rest starts with the comma before the first argument, so the number of
    /// top-level commas equals the number of arguments. For example, ", Name(a, b), c" counts 2,
    /// because the comma inside the parentheses is skipped.
    /// </summary>
    private static int TopLevelCommas(string args)
    {
        int depth = 0, count = 0;
        bool quoted = false;
        foreach (char c in args)
        {
            if (c == '"') quoted = !quoted;
            else if (!quoted && (c == '(' || c == '[')) depth++;
            else if (!quoted && (c == ')' || c == ']')) depth--;
            else if (!quoted && depth == 0 && c == ',') count++;
        }
        return count;
    }
}
