/// <summary>
/// Describes one level's layout and rules and derives its fruit count, mode flags, time limit and
/// reward. Create fills it from per-level tables; sealed mode uses its own tables and every other
/// mode uses the classic ones. GameLevelState.Build reads these fields to lay out shelves, so the
/// slot count (three per shelf plus three per extra layer, minus the empty front slots) must equal
/// sets * 3. Sealed level 1 shows this: 27 - 6 = 21 slots for 7 sets.
/// </summary>
public class LevelDefinition
{
    public string mode;
    public int level;
    public int totalShelves;
    public int leftShelves;
    public int rightShelves;
    public int doubleShelves;
    public int tripleShelves;
    public int sets;
    public int fruitTypes;
    public int moves;
    public int seals;
    public int sealChains;
    public int emptySlots;

    public int TotalFruits => sets * 3;
    public bool Timed => mode == "rush";
    public bool Chained => mode == "sealed";
    /// <summary>
    /// Seconds granted in timed levels, rounded to a whole number: 17 moves give 17 * 2.9 + 8 =
    /// 57.3, which rounds to 57.
    /// </summary>
    public float TimeLimit => UnityEngine.Mathf.Round(moves * 2.9f + 8f);

    /// <summary>
    /// Rises with the level number; level 1 pays 120 in classic, 140 in rush and 150 in sealed.
    /// </summary>
    public int BaseReward
    {
        get
        {
            if (mode == "rush") return 140 + 22 * level;
            if (mode == "sealed") return 150 + 24 * level;
            return 120 + 20 * level;
        }
    }

    /// <summary>
    /// These per-level tables are indexed by level number minus one and hold twenty entries each.
    /// </summary>
    private static readonly int[] ClassicDoubles = { 0, 1, 2, 1, 2, 3, 4, 0, 5, 1, 6, 2, 7, 3, 2, 4, 3, 5, 2, 4 };
    private static readonly int[] ClassicTriples = { 0, 0, 0, 0, 0, 0, 0, 2, 0, 2, 0, 2, 0, 2, 3, 2, 3, 2, 4, 3 };
    private static readonly int[] ClassicSets = { 8, 9, 10, 10, 11, 12, 13, 13, 14, 14, 15, 15, 16, 16, 17, 17, 18, 18, 19, 19 };
    private static readonly int[] ClassicMoves = { 15, 17, 19, 19, 21, 24, 26, 26, 28, 29, 31, 32, 34, 34, 37, 37, 40, 41, 43, 44 };
    private static readonly int[] SealedDoubles = { 0, 1, 2, 1, 2, 3, 4, 0, 5, 1, 6, 2, 7, 3, 2, 4, 3, 5, 2, 4 };
    private static readonly int[] SealedTriples = { 0, 0, 0, 0, 0, 0, 0, 2, 0, 2, 0, 2, 0, 2, 3, 2, 3, 2, 4, 3 };
    private static readonly int[] SealedSets = { 7, 8, 9, 9, 10, 11, 12, 12, 13, 13, 14, 14, 15, 15, 16, 16, 17, 17, 18, 18 };
    private static readonly int[] SealedMoves = { 17, 19, 21, 21, 24, 26, 28, 28, 30, 31, 33, 34, 36, 36, 39, 39, 42, 42, 45, 46 };

    public static LevelDefinition Create(string modeKey, int levelNumber)
    {
        // Level numbers outside 1..MaxLevel are clamped, and the stored level is the clamped
        // value.
        var index = UnityEngine.Mathf.Clamp(levelNumber, 1, GameDefinitions.MaxLevel) - 1;
        var isSealed = modeKey == "sealed";
        var doubles = isSealed ? SealedDoubles[index] : ClassicDoubles[index];
        var triples = isSealed ? SealedTriples[index] : ClassicTriples[index];
        var sets = isSealed ? SealedSets[index] : ClassicSets[index];
        var moves = isSealed ? SealedMoves[index] : ClassicMoves[index];
        // The first three levels have 9 shelves and later ones have 10, with five on the left.
        var total = index < 3 ? 9 : 10;
        // Fruit types grow by one every four levels up to 7; for level 9, 4 + 8 / 4 = 6. Sealed
        // levels from level 14 get four chained shelves with three chains each instead of three
        // with two. Sealed levels also have six empty front slots instead of three.
        return new LevelDefinition
        {
            mode = modeKey,
            level = index + 1,
            totalShelves = total,
            leftShelves = 5,
            rightShelves = total - 5,
            doubleShelves = doubles,
            tripleShelves = triples,
            sets = sets,
            fruitTypes = UnityEngine.Mathf.Min(7, 4 + index / 4),
            moves = moves,
            seals = isSealed ? (index >= 13 ? 4 : 3) : 0,
            sealChains = isSealed ? (index >= 13 ? 3 : 2) : 0,
            emptySlots = isSealed ? 6 : 3,
        };
    }
}
