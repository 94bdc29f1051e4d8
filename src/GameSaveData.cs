/*
 * Plain serializable classes make up the saved game: coins, item counts, per-mode progress,
 * check-in and lottery state, player profile, stats, settings, ad revive tracking and a ledger of
 * entries. Field initializers supply the values a fresh save starts with. SaveModeClears and
 * SaveItemCounts map string mode and item keys to fields so callers can address them by name.
 */
using System.Collections.Generic;

[System.Serializable]
public class SaveModeClears
{
    public int classic;
    public int rush;
    /// <summary>
    /// The sealed mode is stored in sealedLevels because sealed is a C# keyword.
    /// </summary>
    public int sealedLevels;

    /// <summary>
    /// An unknown mode key reads as 0 cleared levels.
    /// </summary>
    public int Get(string modeKey)
    {
        switch (modeKey)
        {
            case "classic": return classic;
            case "rush": return rush;
            case "sealed": return sealedLevels;
            default: return 0;
        }
    }
    /// <summary>
    /// Clamps the value to 0..MaxLevel before storing it, so -3 stores 0. Unknown mode keys are
    /// ignored.
    /// </summary>
    public void Set(string modeKey, int value)
    {
        value = System.Math.Max(0, System.Math.Min(GameDefinitions.MaxLevel, value));
        switch (modeKey)
        {
            case "classic": classic = value; break;
            case "rush": rush = value; break;
            case "sealed": sealedLevels = value; break;
        }
    }
    public int Total() { return classic + rush + sealedLevels; }
}

[System.Serializable]
public class SaveItemCounts
{
    /// <summary>
    /// A new save starts with one hammer, one moves item, one shuffle and no keys.
    /// </summary>
    public int hammer = 1;
    public int moves = 1;
    public int shuffle = 1;
    public int key = 0;

    public int Get(string itemKey)
    {
        switch (itemKey)
        {
            case "hammer": return hammer;
            case "moves": return moves;
            case "shuffle": return shuffle;
            case "key": return key;
            default: return 0;
        }
    }
    /// <summary>
    /// Adds with no clamp, so a negative amount lowers the count. Unknown item keys are ignored.
    /// </summary>
    public void Add(string itemKey, int amount)
    {
        switch (itemKey)
        {
            case "hammer": hammer += amount; break;
            case "moves": moves += amount; break;
            case "shuffle": shuffle += amount; break;
            case "key": key += amount; break;
        }
    }
}

[System.Serializable]
public class SaveCheckInState { public int day = 1; public string last = ""; }

[System.Serializable]
public class SaveLotteryState { public string last = ""; }

[System.Serializable]
public class SavePlayerState { public string name = "LuckyPlayer"; public string id = ""; public int avatar = 1; }

[System.Serializable]
public class SavePlayerStats { public int clears; public int served; public int best; public int earned; }

[System.Serializable]
public class SaveSettings { public bool reduceMotion = false; public bool bgm = true; public bool sfx = true; public string localeId = "en"; }

[System.Serializable]
public class SaveAdState { public int reviveCount; public string reviveDate = ""; }

[System.Serializable]
public class LedgerEntry
{
    public string type;
    public string note;
    public int amount;
    public string time;
}

/// <summary>Plain JSON-serializable save data.</summary>
[System.Serializable]
public class GameSaveData
{
    /// <summary>
    /// Nested sections are created by their initializers, so a newly constructed save has no null
    /// sections, and coins start at GameDefinitions.DefaultCoins.
    /// </summary>
    public int version = 1;
    public int coins = GameDefinitions.DefaultCoins;
    public SaveItemCounts items = new SaveItemCounts();
    public SaveModeClears cleared = new SaveModeClears();
    public SaveCheckInState checkin = new SaveCheckInState();
    public SaveLotteryState lottery = new SaveLotteryState();
    public int tickets = 0;
    public int tut = 0;
    public string selectedMode = "classic";
    public int story = 0;
    public SavePlayerState player = new SavePlayerState();
    public SavePlayerStats stats = new SavePlayerStats();
    public SaveSettings settings = new SaveSettings();
    public SaveAdState ads = new SaveAdState();
    public List<LedgerEntry> ledger = new List<LedgerEntry>();
}
