/*
 * Keeps one game save in memory and on disk as pretty-printed JSON under Unity's persistent data
 * path. The first access through Data or EnsureLoaded reads the file, creating and writing a
 * default one if none exists. It then repairs the object through Normalize and pushes its locale
 * to LocaleService. Each mutating helper edits the shared data, records coin movements in a
 * newest-first ledger, and calls SaveNow, which normalizes, writes through a temporary file and
 * raises Changed. When the file exists but cannot be read, SaveAvailable goes false and later
 * writes are refused until ResetToDefaults.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public static class SaveService
{
    private const string FileName = "crazy_fruit_master_save.json";
    /// <summary>
    /// The single in-memory save shared by every method; it stays null until EnsureLoaded runs.
    /// </summary>
    private static GameSaveData data;
    private static bool loaded;
    /// <summary>
    /// Set only when the read failed with an I/O or access error. While set, WriteToDisk refuses to
    /// write so the existing file is not replaced.
    /// </summary>
    private static bool readFailed;

    public static event Action Changed;

    public static string SavePath
    {
        get { return Path.Combine(Application.persistentDataPath, FileName); }
    }

    public static GameSaveData Data
    {
        get
        {
            EnsureLoaded();
            return data;
        }
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        data = null;
        loaded = false;
        readFailed = false;
        SaveAvailable = true;
        Changed = null;
    }

    public static void EnsureLoaded()
    {
        if (loaded) return;

        // Set before loading, so a call that re-enters EnsureLoaded during the load returns at
        // once instead of loading again.
        loaded = true;
        data = LoadFromDisk();
        // Also needed for files that did parse, since fields missing from the JSON can leave
        // sections null or values out of range.
        Normalize(data);

        LocaleService.EnsureInitialized();
        LocaleService.SyncFromSave(data.settings.localeId, false);
    }

    private static GameSaveData LoadFromDisk()
    {
        if (!File.Exists(SavePath))
        {
            GameSaveData created = CreateDefault();
            WriteToDisk(created);
            return created;
        }

        try
        {
            string json = File.ReadAllText(SavePath, Encoding.UTF8);
            GameSaveData stored = JsonUtility.FromJson<GameSaveData>(json);
            if (stored == null) throw new InvalidDataException("Save file did not contain a valid object.");
            SaveAvailable = true;
            return stored;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[SaveService] Could not read save file: " + exception.Message);
            // The unreadable file is left on disk here. The next SaveNow replaces invalid contents
            // with the defaults, but a file that could not be read at all (locked, no access) may
            // still hold the player's progress, so it is not overwritten in this session.
            readFailed = exception is IOException || exception is UnauthorizedAccessException;
            SaveAvailable = false;
            return CreateDefault();
        }
    }

    public static bool SaveAvailable { get; private set; } = true;

    private static GameSaveData CreateDefault()
    {
        // The player id is filled in at once so a fresh save already matches the CFM- id pattern
        // that Normalize checks.
        return new GameSaveData { player = { id = GeneratePlayerId() } };
    }

    /// <summary>
    /// Repairs a save in place so later code can rely on non-null sections, non-negative counters,
    /// clears clamped to 0..MaxLevel, a check-in day of at least 1, a valid id, avatar, mode and
    /// supported locale, and a ledger no longer than LedgerLimit. SaveNow runs it before every
    /// write.
    /// </summary>
    private static void Normalize(GameSaveData value)
    {
        if (value == null) return;

        if (value.items == null) value.items = new SaveItemCounts();
        if (value.cleared == null) value.cleared = new SaveModeClears();
        if (value.checkin == null) value.checkin = new SaveCheckInState();
        if (value.lottery == null) value.lottery = new SaveLotteryState();
        if (value.player == null) value.player = new SavePlayerState();
        if (value.stats == null) value.stats = new SavePlayerStats();
        if (value.settings == null) value.settings = new SaveSettings();
        if (value.ads == null) value.ads = new SaveAdState();
        if (value.ledger == null) value.ledger = new System.Collections.Generic.List<LedgerEntry>();

        string today = TodayKey();
        // Day keys are compared as strings, so any change of day, forward or back, resets the
        // daily revive count.
        if (value.ads.reviveDate != today)
        {
            value.ads.reviveDate = today;
            value.ads.reviveCount = 0;
        }

        value.coins = Mathf.Max(0, value.coins);
        value.tickets = Mathf.Max(0, value.tickets);

        value.items.hammer = Mathf.Max(0, value.items.hammer);
        value.items.moves = Mathf.Max(0, value.items.moves);
        value.items.shuffle = Mathf.Max(0, value.items.shuffle);
        value.items.key = Mathf.Max(0, value.items.key);

        value.cleared.classic = Mathf.Clamp(value.cleared.classic, 0, GameDefinitions.MaxLevel);
        value.cleared.rush = Mathf.Clamp(value.cleared.rush, 0, GameDefinitions.MaxLevel);
        value.cleared.sealedLevels = Mathf.Clamp(value.cleared.sealedLevels, 0, GameDefinitions.MaxLevel);

        value.checkin.day = Mathf.Clamp(value.checkin.day, 1, GameDefinitions.MaxCheckInDay);
        value.checkin.last = value.checkin.last ?? "";

        value.lottery.last = value.lottery.last ?? "";

        value.stats.clears = Mathf.Max(0, value.stats.clears);
        value.stats.served = Mathf.Max(0, value.stats.served);
        value.stats.best = Mathf.Max(0, value.stats.best);
        value.stats.earned = Mathf.Max(0, value.stats.earned);
        value.tut = Mathf.Max(0, value.tut);
        value.story = Mathf.Max(0, value.story);

        if (string.IsNullOrWhiteSpace(value.player.name)) value.player.name = "LuckyPlayer";
        if (!Regex.IsMatch(value.player.id ?? "", "^CFM-[A-Z0-9]{4}$"))
        {
            value.player.id = GeneratePlayerId();
        }

        if (!GameDefinitions.IsSelectableAvatar(value.player.avatar)) value.player.avatar = 1;

        bool modeFound = false;
        for (int index = 0; index < GameDefinitions.Modes.Length; index++)
        {
            if (GameDefinitions.Modes[index].key == value.selectedMode)
            {
                modeFound = true;
                break;
            }
        }
        if (!modeFound) value.selectedMode = "classic";

        // Entries are inserted at index 0, so cutting the tail drops the oldest ones and keeps the
        // newest LedgerLimit.
        if (value.ledger.Count > GameDefinitions.LedgerLimit)
        {
            value.ledger.RemoveRange(GameDefinitions.LedgerLimit, value.ledger.Count - GameDefinitions.LedgerLimit);
        }

        if (string.IsNullOrEmpty(value.settings.localeId) || !LocaleService.IsSupported(value.settings.localeId)) value.settings.localeId = "en";
    }

    private static string GeneratePlayerId()
    {
        // The alphabet leaves out I, O, 0 and 1. Every character it holds fits the [A-Z0-9] class
        // of the id pattern in Normalize.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // The generator is seeded from a fresh GUID's hash rather than the clock.
        System.Random random = new System.Random(Guid.NewGuid().GetHashCode());
        StringBuilder builder = new StringBuilder("CFM-");
        for (int index = 0; index < 4; index++) builder.Append(alphabet[random.Next(alphabet.Length)]);
        return builder.ToString();
    }

    public static string TodayKey()
    {
        return GetDayKey(DateTime.Now);
    }

    /// <summary>
    /// Uses local time and leaves month and day without leading zeros. Saved day keys are compared
    /// as strings, and CheckInDay parses them with the same pattern, so the format must stay
    /// identical everywhere.
    /// </summary>
    public static string GetDayKey(DateTime now)
    {
        return now.ToString("yyyy-M-d", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Changed is raised even when the write fails, because WriteToDisk catches its own errors.
    /// Listeners should check SaveAvailable rather than assume the file was written.
    /// </summary>
    public static void SaveNow()
    {
        EnsureLoaded();
        Normalize(data);
        WriteToDisk(data);
        Changed?.Invoke();
    }

    /// <summary>
    /// Tells listeners about an in-memory change without writing it to disk.
    /// </summary>
    public static void Notify()
    {
        EnsureLoaded();
        Changed?.Invoke();
    }

    private static void WriteToDisk(GameSaveData value)
    {
        try
        {
            if (readFailed) throw new IOException("The save file could not be read, so it is kept as it is.");
            string folder = Path.GetDirectoryName(SavePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);

            string json = JsonUtility.ToJson(value, true);
            string temporaryPath = SavePath + ".tmp";
            // Writing the whole file to a .tmp sibling first means a failure part way leaves the
            // existing save file whole.
            File.WriteAllText(temporaryPath, json, new UTF8Encoding(false));

            if (File.Exists(SavePath)) File.Copy(temporaryPath, SavePath, true);
            else File.Move(temporaryPath, SavePath);

            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            SaveAvailable = true;
        }
        catch (Exception exception)
        {
            SaveAvailable = false;
            Debug.LogWarning("[SaveService] Could not write save file: " + exception.Message);
        }
    }

    public static int PlayerLevel()
    {
        // Each three general clears add one level, starting at 1. For example, 7 clears give 7 / 3
        // + 1 = 3.
        return Mathf.Max(1, Data.stats.clears / 3 + 1);
    }

    public static int TotalClears()
    {
        return Data.cleared.Total();
    }

    public static int TopAward()
    {
        // For example, 5 total clears give 1200 + 5 * 220 = 2300.
        return 1200 + TotalClears() * 220;
    }

    public static bool CanCheckInToday()
    {
        return Data.checkin.last != TodayKey();
    }

    /// <summary>
    /// Returns the 1-based reward day the next claim would receive. The stored day is kept after a
    /// gap of at most one day. A longer gap advances it by the number of missed days and wraps at
    /// MaxCheckInDay.
    /// </summary>
    public static int CheckInDay()
    {
        GameSaveData value = Data;
        int stored = Mathf.Clamp(value.checkin.day, 1, GameDefinitions.MaxCheckInDay);
        if (string.IsNullOrEmpty(value.checkin.last)) return stored;

        DateTime last;
        if (!DateTime.TryParseExact(value.checkin.last, "yyyy-M-d", CultureInfo.InvariantCulture, DateTimeStyles.None, out last))
        {
            return stored;
        }

        int dayDistance = (DateTime.Now.Date - last.Date).Days;
        if (dayDistance <= 1) return stored;
        // Example: stored day 3, last claim 4 days ago (three missed days): (3 + 4 - 2) %
        // MaxCheckInDay + 1 = 6 when MaxCheckInDay is above 5.
        return (stored + dayDistance - 1 - 1) % GameDefinitions.MaxCheckInDay + 1;
    }

    public static bool FreeDrawAvailable()
    {
        return Data.lottery.last != TodayKey();
    }

    public static bool CanDraw()
    {
        return FreeDrawAvailable() || Data.tickets > 0;
    }

    /// <summary>
    /// Zero or negative amounts are ignored. Otherwise the coins count toward lifetime earnings and
    /// get a ledger line before the save is written.
    /// </summary>
    public static void AddCoins(int amount, string note)
    {
        if (amount <= 0) return;

        GameSaveData value = Data;
        value.coins += amount;
        value.stats.earned += amount;
        AddLedger(value, amount, note, true);
        SaveNow();
    }

    public static bool TrySpendCoins(int amount, string note)
    {
        // A non-positive cost counts as paid but changes nothing and writes no ledger line.
        if (amount <= 0) return true;

        GameSaveData value = Data;
        if (value.coins < amount) return false;

        value.coins -= amount;
        AddLedger(value, -amount, note, true);
        SaveNow();
        return true;
    }

    public static void AddItem(string itemKey, int amount)
    {
        if (string.IsNullOrEmpty(itemKey) || amount == 0) return;
        // Unlike the coin helpers, item grants write no ledger entry.
        Data.items.Add(itemKey, amount);
        SaveNow();
    }

    /// <summary>
    /// Charges the price from GameDefinitions and grants exactly one of the item. It returns false
    /// with nothing changed when the key is unknown or coins fall short.
    /// </summary>
    public static bool TryPurchasePowerUp(string itemKey)
    {
        PowerUpDefinition item = GameDefinitions.GetPowerUp(itemKey);
        if (item == null) return false;

        GameSaveData value = Data;
        if (value.coins < item.price) return false;

        value.coins -= item.price;
        value.items.Add(itemKey, 1);
        AddLedger(value, -item.price, "ledger.shop|" + itemKey, true);
        SaveNow();
        return true;
    }

    public static bool CanAdReviveToday()
    {
        EnsureLoaded();
        // A count stored on an earlier day no longer applies, even before the next save resets it.
        return Data.ads.reviveDate != TodayKey() || Data.ads.reviveCount < GameDefinitions.MaxAdRevivesPerDay;
    }

    public static void RecordAdRevive()
    {
        GameSaveData value = Data;
        string today = TodayKey();
        // Repeats the reset that Normalize does, so the first revive on a new day counts from zero
        // even if no save has run since midnight.
        if (value.ads.reviveDate != today)
        {
            value.ads.reviveDate = today;
            value.ads.reviveCount = 0;
        }
        value.ads.reviveCount++;
        if (value.ledger == null) value.ledger = new System.Collections.Generic.List<LedgerEntry>();
        // Built here rather than through AddLedger because AddLedger skips zero amounts. The note
        // carries the moves the revive grants.
        value.ledger.Insert(0, new LedgerEntry
        {
            type = "in",
            note = "ledger.ad_revive|" + GameDefinitions.AdReviveMoveBonus,
            amount = 0,
            time = DateTime.Now.ToString("MMM d, hh:mm tt", CultureInfo.InvariantCulture)
        });
        if (value.ledger.Count > GameDefinitions.LedgerLimit)
        {
            value.ledger.RemoveRange(GameDefinitions.LedgerLimit, value.ledger.Count - GameDefinitions.LedgerLimit);
        }
        SaveNow();
    }

    /// <summary>
    /// Fails with claimedDay 0 and a null reward when today was already claimed. The reward is
    /// picked by the 1-based day from CheckInDay, so CheckInRewards needs at least MaxCheckInDay
    /// entries.
    /// </summary>
    public static bool ClaimCheckIn(out int claimedDay, out CheckInReward reward)
    {
        claimedDay = 0;
        reward = null;
        if (!CanCheckInToday()) return false;

        GameSaveData value = Data;
        claimedDay = CheckInDay();
        reward = GameDefinitions.CheckInRewards[claimedDay - 1];

        if (reward.coins)
        {
            value.coins += reward.amount;
            value.stats.earned += reward.amount;
            AddLedger(value, reward.amount, "ledger.checkin|" + claimedDay, true);
        }
        else
        {
            // Only coin rewards are written to the ledger; item rewards leave no entry.
            value.items.Add(reward.itemKey, reward.amount);
        }

        value.checkin.last = TodayKey();
        // The day after the final reward day wraps back to 1.
        value.checkin.day = claimedDay >= GameDefinitions.MaxCheckInDay ? 1 : claimedDay + 1;
        SaveNow();
        return true;
    }

    /// <summary>
    /// The caller picks the prize index; this method only checks the range and pays. The daily free
    /// draw is used before any ticket, and only coin prizes are written to the ledger.
    /// </summary>
    public static bool ApplyDrawPrize(int prizeIndex, out DrawPrize prize)
    {
        prize = null;
        if (prizeIndex < 0 || prizeIndex >= GameDefinitions.DrawPrizes.Length) return false;
        if (!CanDraw()) return false;

        GameSaveData value = Data;
        prize = GameDefinitions.DrawPrizes[prizeIndex];

        if (FreeDrawAvailable()) value.lottery.last = TodayKey();
        else value.tickets = Mathf.Max(0, value.tickets - 1);

        if (prize.coins)
        {
            value.coins += prize.amount;
            value.stats.earned += prize.amount;
            AddLedger(value, prize.amount, "ledger.lucky_draw", true);
        }
        else
        {
            value.items.Add(prize.itemKey, prize.amount);
        }

        SaveNow();
        return true;
    }

    public static void SetSelectedMode(string modeKey)
    {
        bool found = false;
        for (int index = 0; index < GameDefinitions.Modes.Length; index++)
        {
            if (GameDefinitions.Modes[index].key == modeKey) found = true;
        }
        // Unknown keys and a mode that is already selected leave the save untouched and skip the
        // write.
        if (!found || Data.selectedMode == modeKey) return;
        Data.selectedMode = modeKey;
        SaveNow();
    }

    public static bool SetPlayerName(string rawName, out string sanitized)
    {
        // Keeps only ASCII letters, digits, underscore and hyphen. For example, "  Ann Lee! "
        // becomes "AnnLee". The cleaned text is returned through sanitized even when it is
        // rejected as shorter than 3.
        sanitized = Regex.Replace((rawName ?? "").Trim(), "[^A-Za-z0-9_-]", "");
        if (sanitized.Length < 3) return false;
        if (sanitized.Length > 16) sanitized = sanitized.Substring(0, 16);
        Data.player.name = sanitized;
        SaveNow();
        return true;
    }

    public static void SetAvatar(int playerAvatar)
    {
        if (!GameDefinitions.IsSelectableAvatar(playerAvatar)) return;
        Data.player.avatar = playerAvatar;
        SaveNow();
    }

    public static void ResetToDefaults()
    {
        EnsureLoaded();
        // The current language survives the reset; every other field goes back to defaults,
        // including a new player id.
        string locale = string.IsNullOrEmpty(data.settings.localeId) ? "en" : data.settings.localeId;
        data = CreateDefault();
        data.settings.localeId = locale;
        // Marks the data as loaded so the SaveNow below does not reload the old file over the
        // fresh defaults.
        loaded = true;
        // A reset asked for by the player replaces even a file that could not be read.
        readFailed = false;
        SaveNow();
        LocaleService.SyncFromSave(locale, true);
    }

    /// <summary>
    /// Puts a timed entry at the head of the ledger, typed "in" or "out" by sign. A zero amount
    /// adds nothing but can still trim the list when trim is set.
    /// </summary>
    private static void AddLedger(GameSaveData save, int amount, string note, bool trim)
    {
        if (save.ledger == null) save.ledger = new System.Collections.Generic.List<LedgerEntry>();
        if (amount != 0)
        {
            save.ledger.Insert(0, new LedgerEntry
            {
                type = amount > 0 ? "in" : "out",
                note = note,
                amount = amount,
                time = DateTime.Now.ToString("MMM d, hh:mm tt", CultureInfo.InvariantCulture)
            });
        }
        if (trim && save.ledger.Count > GameDefinitions.LedgerLimit)
        {
            save.ledger.RemoveRange(GameDefinitions.LedgerLimit, save.ledger.Count - GameDefinitions.LedgerLimit);
        }
    }
}
