using System;

/// <summary>
/// One play mode as shown in the lobby and the gameplay HUD.
/// </summary>
[Serializable]
public class ModeDefinition
{
    /// <summary>"classic" | "rush" | "sealed" - GameDefinitions mode key values.</summary>
    public string key;
    /// <summary>Display name.</summary>
    public string name;
    public string tag;
    public string description;
    /// <summary>
    /// Preview values are ready-made display strings such as "17 MOVES".
    /// </summary>
    public string previewMoves;
    public string previewFruits;
}

/// <summary>
/// One HUD power-up with its coin price.
/// </summary>
[Serializable]
public class PowerUpDefinition
{
    public string key;
    public string name;
    /// <summary>Short HUD button label.</summary>
    public string shortName;
    /// <summary>Coin price.</summary>
    public int price;
    public string description;
    /// <summary>Resources path for the item sprite.</summary>
    public string spriteResource;
}

/// <summary>
/// One day's check-in prize.
/// coins=true is +amount coins, else amount of the item named by itemKey.
/// </summary>
[Serializable]
public class CheckInReward
{
    /// <summary>true = amount is coins, false = amount of inventory item.</summary>
    public bool coins;
    /// <summary>
    /// Coins when coins is true, otherwise an item count. CheckInRewards has 7 entries, one per day
    /// up to MaxCheckInDay.
    /// </summary>
    public int amount;
    /// <summary>Item key, used when coins == false.</summary>
    public string itemKey;
    /// <summary>Cell caption and popup line.</summary>
    public string label;
}

/// <summary>One gift-grid weighted prize; same rules as CheckInReward.</summary>
[Serializable]
public class DrawPrize
{
    /// <summary>
    /// DrawGridPrizeMap maps 9 cells to 8 prizes with cell 4 as the blank centre, and
    /// DrawRingGridOrder visits only the other eight cells, so prize indices run 0 to 7.
    /// </summary>
    public bool coins;
    public int amount;
    public string itemKey;
    /// <summary>Relative odds.</summary>
    public int weight;
    /// <summary>
    /// In DrawPrizes the weights total 100, so each reads as odds in 100: the 200-coin prize is 24
    /// in 100 and the +5 MOVES prize is 6 in 100.
    /// </summary>
    public string label;
}

/// <summary>
/// Static defaults and fixed tables.
/// </summary>
public static class GameDefinitions
{
    /// <summary>Campaign length.</summary>
    public const int MaxLevel = 20;
    /// <summary>Length of the check-in streak.</summary>
    public const int MaxCheckInDay = 7;
    /// <summary>Cap for ledger entries.</summary>
    public const int LedgerLimit = 200;
    /// <summary>Starting coins for a first-launch profile.</summary>
    public const int DefaultCoins = 1500;
    /// <summary>Daily rewarded-ad revive limit per player.</summary>
    public const int MaxAdRevivesPerDay = 5;
    /// <summary>Moves granted by a revive.</summary>
    public const int AdReviveMoveBonus = 5;

    /// <summary>
    /// Mode keys must equal a ModeDefinition.key for GetMode to find the entry;
    /// GameFlowState.ModeKey carries these strings.
    /// </summary>
    public const string ClassicMode = "classic";
    public const string RushMode = "rush";
    public const string SealedMode = "sealed";

    /// <summary>HUD power-up keys.</summary>
    public const string HammerItem = "hammer";
    /// <summary>
    /// Power-up keys also serve as CheckInReward and DrawPrize itemKey values, and GetPowerUp
    /// matches on them.
    /// </summary>
    public const string MovesItem = "moves";
    public const string ShuffleItem = "shuffle";
    public const string KeyItem = "key";

    /// <summary>
    /// The first entry is GetMode's fallback, so reordering changes which mode unknown keys get.
    /// </summary>
    public static readonly ModeDefinition[] Modes =
    {
        new ModeDefinition
        {
            key = ClassicMode,
            name = "CLASSIC STAND",
            tag = "NO TIMER",
            description = "Tap a fruit, then tap a shelf. Empty the stand.",
            previewMoves = "17 MOVES",
            previewFruits = "4 FRUITS"
        },
        new ModeDefinition
        {
            key = RushMode,
            name = "RUSH HOUR",
            tag = "TIMED",
            description = "A countdown runs - every set you serve adds 2 seconds.",
            previewMoves = "17 MOVES",
            previewFruits = "5 FRUITS"
        },
        new ModeDefinition
        {
            key = SealedMode,
            name = "SEALED STAND",
            tag = "CHAINED",
            description = "Chained shelves stay shut until you serve enough sets.",
            previewMoves = "18 MOVES",
            previewFruits = "6 FRUITS"
        }
    };

    public static readonly PowerUpDefinition[] PowerUps =
    {
        new PowerUpDefinition
        {
            key = HammerItem,
            name = "HAMMER",
            shortName = "HAMMER",
            price = 400,
            description = "Smash any single fruit off a shelf. Free - does not cost a move.",
            spriteResource = "UI/02_game/powerup/spr_powerup_hammer"
        },
        new PowerUpDefinition
        {
            key = MovesItem,
            name = "+5 MOVES",
            shortName = "+5 MOVES",
            price = 500,
            description = "Instantly add 5 moves to the current level.",
            spriteResource = "UI/02_game/powerup/spr_powerup_add_moves"
        },
        new PowerUpDefinition
        {
            key = ShuffleItem,
            name = "SHUFFLE",
            shortName = "SHUFFLE",
            price = 450,
            description = "Re-deal every visible fruit across the open shelves. Free - does not cost a move.",
            spriteResource = "UI/02_game/powerup/spr_powerup_shuffle"
        },
        new PowerUpDefinition
        {
            key = KeyItem,
            name = "MASTER KEY",
            shortName = "KEY",
            price = 700,
            description = "Snap the chains off one sealed shelf. With no chains left it empties a shelf instead.",
            spriteResource = "UI/02_game/powerup/spr_powerup_key"
        }
    };

    /// <summary>Prize per consecutive day.</summary>
    public static readonly CheckInReward[] CheckInRewards =
    {
        new CheckInReward { coins = true, amount = 200, label = "200" },
        new CheckInReward { coins = false, amount = 1, itemKey = HammerItem, label = "HAMMER" },
        new CheckInReward { coins = true, amount = 300, label = "300" },
        new CheckInReward { coins = false, amount = 1, itemKey = ShuffleItem, label = "SHUFFLE" },
        new CheckInReward { coins = true, amount = 500, label = "500" },
        new CheckInReward { coins = false, amount = 1, itemKey = MovesItem, label = "+5 MOVES" },
        new CheckInReward { coins = true, amount = 1000, label = "1000" }
    };

    /// <summary>The gift grid prizes, picked by weight. Count here equals
    /// DrawGridPrizeMap count-1 (one blank centre).</summary>
    public static readonly DrawPrize[] DrawPrizes =
    {
        new DrawPrize { coins = true, amount = 200, weight = 24, label = "200" },
        new DrawPrize { coins = false, amount = 1, itemKey = HammerItem, weight = 10, label = "HAMMER" },
        new DrawPrize { coins = true, amount = 500, weight = 16, label = "500" },
        new DrawPrize { coins = false, amount = 1, itemKey = ShuffleItem, weight = 10, label = "SHUFFLE" },
        new DrawPrize { coins = true, amount = 1000, weight = 7, label = "1000" },
        new DrawPrize { coins = false, amount = 1, itemKey = MovesItem, weight = 6, label = "+5 MOVES" },
        new DrawPrize { coins = true, amount = 300, weight = 18, label = "300" },
        new DrawPrize { coins = false, amount = 1, itemKey = KeyItem, weight = 9, label = "KEY" }
    };

    /// <summary>Gift grid cell -> prize index, -1 for the centre.</summary>
    public static readonly int[] DrawGridPrizeMap =
    {
        0, 1, 2,
        3, -1, 4,
        5, 6, 7
    };

    /// <summary>Clockwise ring from the top-left cell.</summary>
    public static readonly int[] DrawRingGridOrder = { 0, 1, 2, 5, 8, 7, 6, 3 };

    /// <summary>Avatar sprite frames the player may select.</summary>
    public static readonly int[] AvatarSpriteIndices = { 1, 2, 4, 6, 11, 5, 8, 10, 7, 9, 12, 13 };

    /// <summary>True when the frame may become the player's avatar.</summary>
    public static bool IsSelectableAvatar(int spriteIndex)
    {
        // Linear search over a non-contiguous set, so 3 is not selectable while 13 is.
        for (int i = 0; i < AvatarSpriteIndices.Length; i++)
        {
            if (AvatarSpriteIndices[i] == spriteIndex) return true;
        }
        return false;
    }

    /// <summary>
    /// Unknown, null or empty keys fall back to the first mode, classic, instead of failing.
    /// </summary>
    public static ModeDefinition GetMode(string key)
    {
        for (int i = 0; i < Modes.Length; i++)
        {
            if (Modes[i].key == key) return Modes[i];
        }
        return Modes[0];
    }

    /// <summary>
    /// Returns null for an unknown key, unlike GetMode, so callers must check the result.
    /// </summary>
    public static PowerUpDefinition GetPowerUp(string key)
    {
        for (int i = 0; i < PowerUps.Length; i++)
        {
            if (PowerUps[i].key == key) return PowerUps[i];
        }
        return null;
    }
}
