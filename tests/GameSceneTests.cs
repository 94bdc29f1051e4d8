/*
 * Plays levels through the UI and checks the HUD, moves, chains, rush clock, power-ups, pause,
 * results and revive against Show() output and the save file, then tests the GameLevelState rules
 * directly. The UI tests turn Show() lines into shelf-to-fruit-id lists with regexes (Board), and
 * a small solver (Options, After) picks moves on that model, so a test can serve one set (Serve)
 * or spend moves without forming one (Spend) on whatever layout the level produced. Play seeds the
 * save before launching, so each test starts from a chosen mode, clear count and inventory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GoogleMobileAds.Api;
using TMPro;
using UnityEngine;
using Xunit;

public class GameSceneTests : GameTest
{
    /// <summary>
    /// Group 1 is the shelf number and group 2 the fruit id taken from the sprite name; BackSlot
    /// reads the layer behind the same way.
    /// </summary>
    private static readonly Regex FrontSlot = new Regex(@"/Content/Shelf_(\d+)/NODE_Items/item\d \[sprite\] \(spr_item_(\d+)\)$");
    private static readonly Regex BackSlot = new Regex(@"/Content/BackShelf_(\d+)/NODE_Items/item\d \[sprite\] \(spr_item_(\d+)\)$");
    /// <summary>
    /// Matches the shelf's own line, so a shelf with no fruits still appears in Board as an empty
    /// list.
    /// </summary>
    private static readonly Regex ShelfRoot = new Regex(@"/Content/Shelf_(\d+) \[sprite\]$");
    /// <summary>
    /// A chain counter line with the chain count in group 2; any shelf that shows one counts as
    /// chained.
    /// </summary>
    private static readonly Regex Lock = new Regex(@"/Content/Shelf_(\d+)/IMG_Lock/TMP_Count ""(\d+)""$");

    /// <summary>Writes the save (story seen, plus EXTRA json members), starts, opens the lobby and taps PLAY.</summary>
    private void Play(string extra = "")
    {
        // An extra of "a":1 gives {"story":1,"a":1}. With the story marked as seen, BTN_GameStart
        // leads straight to the lobby, so no BTN_Next taps are needed as they are in
        // AdsTests.ToLobby.
        File.WriteAllText(Path.Combine(DataDir, "crazy_fruit_master_save.json"), "{\"story\":1" + (extra == "" ? "" : "," + extra) + "}");
        LaunchToStart();
        Tap("BTN_GameStart");
        Tap("BTN_Play");
        Wait(0.5f);
    }

    private GameSaveData Saved() => JsonUtility.FromJson<GameSaveData>(File.ReadAllText(Path.Combine(DataDir, "crazy_fruit_master_save.json")));

    /// <summary>
    /// Slots here are zero-based, but the nodes are named item1 to item3, so slot 0 maps to item1.
    /// </summary>
    private static string Item(int shelf, int slot) => "Content/Shelf_" + shelf + "/NODE_Items/item" + (slot + 1);

    /// <summary>
    /// The shelf's item container, which Serve taps to append a fruit when the target slot is past
    /// the end.
    /// </summary>
    private static string ShelfAt(int shelf) => "Content/Shelf_" + shelf + "/NODE_Items";

    /// <summary>
    /// The text between the first pair of double quotes in the matched line, or null when no line
    /// matches.
    /// </summary>
    private string Text(string path) => Line(path)?.Split('"')[1];

    /// <summary>
    /// The leading number of that text, so "24 MOVES" gives 24; it throws when the line is missing.
    /// </summary>
    private int Number(string path) => int.Parse(Text(path).Split(' ')[0]);

    private int Moves() => Number("IMG_MovesBadge/TMP_MovesRemaining");

    private int Left() => Number("TMP_FruitsLeft");

    private string Banner() => Text("Banner/BannerText");

    /// <summary>The fronts as show prints them, shelf by shelf (chained ones left out unless asked).</summary>
    private Dictionary<int, List<int>> Board(bool chained = false, Regex slots = null)
    {
        List<string> lines = Show();
        // Shelves showing a chain counter; unless chained is true, they are left out of the
        // result.
        HashSet<int> locked = new HashSet<int>(lines.Select(l => Lock.Match(l)).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)));
        Dictionary<int, List<int>> board = lines.Select(l => ShelfRoot.Match(l)).Where(m => m.Success)
            .Select(m => int.Parse(m.Groups[1].Value)).Where(s => chained || !locked.Contains(s)).ToDictionary(s => s, s => new List<int>());
        // Fruit ids are appended in the order Show() lists them; fruits on shelves left out above
        // are ignored.
        foreach (Match m in lines.Select(l => (slots ?? FrontSlot).Match(l)).Where(m => m.Success))
        {
            int shelf = int.Parse(m.Groups[1].Value);
            if (board.ContainsKey(shelf)) board[shelf].Add(int.Parse(m.Groups[2].Value));
        }
        return board;
    }

    private void Move(string from, string to, bool drag)
    {
        // A drag drops on the target; otherwise one tap selects the fruit and a second tap picks
        // the target.
        if (drag)
        {
            Drag(from, to);
            return;
        }
        Tap(from);
        Tap(to);
    }

    /// <summary>Every move on fronts F: fruit P of shelf A to slot Q of shelf B (Q past the end appends).</summary>
    private static IEnumerable<(int a, int p, int b, int q)> Options(Dictionary<int, List<int>> f) =>
        from a in f.Keys from p in Enumerable.Range(0, f[a].Count) from b in f.Keys where a != b
        from q in Enumerable.Range(0, Mathf.Min(3, f[b].Count + 1)) where q == f[b].Count || f[a][p] != f[b][q] select (a, p, b, q);

    /// <summary>The fronts after move M (nothing served yet) and the sets it serves.</summary>
    private static (Dictionary<int, List<int>> board, int served) After(Dictionary<int, List<int>> f, (int a, int p, int b, int q) m)
    {
        // Copies every list, so the simulated move never changes the caller's board.
        Dictionary<int, List<int>> g = f.ToDictionary(e => e.Key, e => e.Value.ToList());
        // A slot inside shelf b swaps the two fruits; Options only offers this when they differ.
        // Otherwise the fruit leaves shelf a and is appended to b, which Options only allows while
        // b holds fewer than three fruits. Example: {0:[1,2],1:[2,4,4]} with move (0,0,1,0)
        // becomes {0:[2,2],1:[1,4,4]}.
        if (m.q < g[m.b].Count) (g[m.a][m.p], g[m.b][m.q]) = (g[m.b][m.q], g[m.a][m.p]);
        else (g[m.a], g[m.b]) = (g[m.a].Where((_, i) => i != m.p).ToList(), g[m.b].Append(g[m.a][m.p]).ToList());
        // A served set is a shelf holding three equal ids, so [4,4,4] counts one and [4,4] none;
        // layers behind are not modelled.
        return (g, g.Values.Count(v => v.Count == 3 && v.Distinct().Count() == 1));
    }

    /// <summary>Serves exactly one set from the open shelves: a move serving one, else one serving none that leaves one.</summary>
    private void Serve(bool drag = false)
    {
        // Serving takes three fruits off, so the loop stops as soon as the count drops, after at
        // most three moves.
        int left = Left();
        for (int step = 0; step < 3 && Left() == left; step++)
        {
            Dictionary<int, List<int>> f = Board();
            (int a, int p, int b, int q) = Options(f).Where(m => After(f, m).served == 1).Concat(from m in Options(f) let g = After(f, m)
                where g.served == 0 && Options(g.board).Any(n => After(g.board, n).served == 1) select m).First();
            // A swap needs a slot as the target and a tapped append needs the shelf itself, while
            // a drag always aims at Item(b, q), even past the end.
            Move(Item(a, p), drag || q < f[b].Count ? Item(b, q) : ShelfAt(b), drag);
        }
        // Fails if the moves served nothing or more than one set.
        Assert.Equal(left - 3, Left());
    }

    /// <summary>Spends N moves swapping two fruits back and forth (no set forms).</summary>
    private void Spend(int n)
    {
        // Picks a swap that serves nothing; repeating the same swap restores the layout, so any n
        // keeps the board free of sets while each tap pair costs one move.
        Dictionary<int, List<int>> f = Board();
        (int a, int p, int b, int q) = Options(f).First(m => m.q < f[m.b].Count && After(f, m).served == 0);
        for (int i = 0; i < n; i++) Move(Item(a, p), Item(b, q), false);
    }

    // Job 13
    [Fact]
    public void PlayOpensTheNextLevelOfTheSelectedModeWithItsHud()
    {
        // Four sealed levels are cleared, so PLAY opens sealed level 5.
        Play("\"selectedMode\":\"sealed\",\"cleared\":{\"sealedLevels\":4}");
        List<string> lines = Show();
        Assert.Equal("LEVEL 5", Text("TMP_LevelTitle"));
        Assert.Equal("SEALED STAND", Text("TMP_ModeName"));
        Assert.Equal("24 MOVES", Text("IMG_MovesBadge/TMP_MovesRemaining"));
        Assert.Equal("30 LEFT", Text("TMP_FruitsLeft"));
        Assert.Equal("10 SHELVES", Text("TMP_ShelvesCount"));
        Assert.Equal("5 FRUIT TYPES", Text("TMP_FruitTypesCount"));
        Assert.Equal("BREAK THE CHAINS", Text("TMP_ObjectiveTitle"));
        Assert.Equal("6 chains left - serve sets to break them", Text("TMP_ObjectiveDescription"));
        // With nothing served yet, the progress bar has zero width.
        Assert.Equal(0f, ((RectTransform)PlayerCommands.Find("IMG_LevelProgressFill").transform).sizeDelta.x);
        // The rush clock text does not show outside rush mode.
        Assert.False(Shown(lines, "IMG_Time/TMP_MovesRemaining"));
        // Board(true) includes chained shelves, so all 10 are counted.
        Assert.Equal(10, Board(true).Count);
        // The per-type fruit counters on the HUD add up to the 30 fruits left.
        int counted = lines.Where(l => l.Contains("/FruitCount_") && l.Contains("TMP_Count")).Sum(l => int.Parse(l.Split('"')[1]));
        Assert.Equal(30, counted);
    }

    // Job 14
    [Fact]
    public void TapsMoveOrSwapFruitRevealTheLayerBehindAndServeThreeAlike()
    {
        // One classic clear, so this is level 2, which starts with 17 moves.
        Play("\"cleared\":{\"classic\":1}");
        Dictionary<int, List<int>> f = Board();
        (int a, _, int b, _) = Options(f).First(m => m.p == 1 && m.q == 0 && After(f, m).served == 0);
        // Tapping the same fruit twice selects it and then drops the selection, so no move is
        // spent.
        Tap(Item(a, 0));
        Tap(Item(a, 0));
        Assert.Equal(17, Moves());
        // Swaps slot 1 of shelf a with slot 0 of shelf b; the solver chose a swap that forms no
        // set.
        Tap(Item(a, 1));
        Tap(Item(b, 0));
        Assert.Equal(16, Moves());
        Dictionary<int, List<int>> g = Board(true);
        Assert.Equal(f[b][0], g[a][1]);
        Assert.Equal(f[a][1], g[b][0]);

        // Picks a shelf whose back layer holds three fruits, then empties its front one move at a
        // time, each move costing one.
        int shelf = Board(true, BackSlot).First(p => p.Value.Count == 3).Key;
        List<int> behind = Board(true, BackSlot)[shelf];
        while (Board(true, BackSlot)[shelf].Count > 0)
        {
            f = Board();
            int moves = Moves();
            Tap(Item(shelf, 0));
            // Sends the front fruit to any other open shelf with room, where it is appended.
            Tap(ShelfAt(f.Keys.First(k => k != shelf && f[k].Count < 3)));
            Assert.Equal(moves - 1, Moves());
        }
        // Once the front is empty, the back layer becomes the front in the same order.
        Assert.Equal(behind, Board()[shelf]);

        int printed = Printed.Count;
        Serve();
        Assert.Matches("^(NICE|SERVED|SWEET|CLEAN)!$", Banner());
        Assert.Contains("[sound] play SFX_Clear_0", Printed.Skip(printed));
        // The width is 200 times the share of fruits served: 27 fruits with 3 served gives 200 × 3
        // / 27 ≈ 22.22, compared to two decimals.
        Assert.Equal(200f * (27 - Left()) / 27, ((RectTransform)PlayerCommands.Find("IMG_LevelProgressFill").transform).sizeDelta.x, 2);
    }

    // Job 15
    [Fact]
    public void DragsMoveAndSwapByWhereTheFruitIsDropped()
    {
        // With no extras this is classic level 1, which has 15 moves.
        Play();
        Dictionary<int, List<int>> f = Board();
        (int from, _, int room, _) = Options(f).First(m => m.p == 0 && f[m.a].Count == 3 && m.q == f[m.b].Count && After(f, m).served == 0);
        // A drop on the pause button and a drop on the fruit's own shelf are both refused and cost
        // nothing, so moves stay at 15.
        Drag(Item(from, 0), "BTN_Pause");
        Drag(Item(from, 0), Item(from, 2));
        Assert.Equal(15, Moves());
        // A drop on shelf room's first free slot appends the fruit there, and the source shelf
        // closes up.
        Drag(Item(from, 0), Item(room, f[room].Count));
        Assert.Equal(14, Moves());
        Dictionary<int, List<int>> g = Board();
        Assert.Equal(f[room].Concat(new[] { f[from][0] }), g[room]);
        Assert.Equal(f[from].Skip(1), g[from]);

        (int a, _, int b, _) = Options(g).First(m => m.p == 0 && m.q == 1 && g[m.b].Count == 3 && After(g, m).served == 0);
        // Dropped on the container of the full shelf b, the fruit swaps with b's slot 1, as
        // asserted next.
        Drag(Item(a, 0), ShelfAt(b));
        Assert.Equal(13, Moves());
        Dictionary<int, List<int>> h = Board();
        Assert.Equal(g[b][1], h[a][0]);
        Assert.Equal(g[a][0], h[b][1]);
        // Serve(true) makes every move with a drag.
        Serve(true);
    }

    // Job 16
    [Fact]
    public void ChainedShelvesRefuseMovesUntilServedSetsBreakTheirChains()
    {
        // Sealed level 1; Board() leaves chained shelves out, so the key missing from open belongs
        // to a chained shelf.
        Play("\"selectedMode\":\"sealed\"");
        Dictionary<int, List<int>> all = Board(true);
        Dictionary<int, List<int>> open = Board();
        int chained = all.Keys.First(k => !open.ContainsKey(k));
        int free = open.Keys.First(k => open[k].Count > 0);
        // Each chained shelf starts with 2 chains.
        Assert.Equal("2", Text("Shelf_" + chained + "/IMG_Lock/TMP_Count"));
        // A tap onto the chained shelf, a drag onto it and a tap on its lock are all refused, so
        // moves stay at 17 and the board is unchanged.
        Tap(Item(free, 0));
        Tap(Item(chained, 0));
        Assert.Equal("That shelf is chained!", Banner());
        Assert.Contains("[sound] play SFX_Error_0", Printed);
        Drag(Item(free, 0), ShelfAt(chained));
        Tap("Shelf_" + chained + "/IMG_Lock");
        Assert.Equal(17, Moves());
        Assert.Equal(all, Board(true));

        // Each served set takes one chain off every chained shelf: three shelves at 2 chains give
        // 6, then 3, then 0.
        Serve();
        Assert.Equal("1", Text("Shelf_" + chained + "/IMG_Lock/TMP_Count"));
        Assert.Equal("3 chains left - serve sets to break them", Text("TMP_ObjectiveDescription"));
        Serve();
        Assert.False(Shown(Show(), "Shelf_" + chained + "/IMG_Lock"));
        Assert.Equal("0 chains left - serve sets to break them", Text("TMP_ObjectiveDescription"));
        int moves = Moves();
        // Once its chains are gone, a move from that shelf goes through and costs one.
        Move(Item(chained, 0), ShelfAt(free), false);
        Assert.Equal(moves - 1, Moves());
    }

    // Job 17
    [Fact]
    public void RushCountdownGainsTwoSecondsASetTurnsRedAndLosesAtZero()
    {
        // Rush level 1 starts at 52 seconds.
        Play("\"selectedMode\":\"rush\"");
        Assert.Equal("0:52", Text("IMG_Time/TMP_MovesRemaining"));
        Wait(10f);
        Assert.Equal("0:42", Text("IMG_Time/TMP_MovesRemaining"));
        // A served set adds two seconds, so 0:42 becomes 0:44.
        Serve();
        Assert.Equal("0:44", Text("IMG_Time/TMP_MovesRemaining"));
        TMP_Text time = PlayerCommands.Find("IMG_Time/TMP_MovesRemaining").GetComponent<TMP_Text>();
        Color normal = time.color;
        Wait(28f);
        Assert.Equal("0:16", Text("IMG_Time/TMP_MovesRemaining"));
        Assert.Equal(normal, time.color);
        // The text keeps its normal colour at 0:16 and turns red (1, 0.28, 0.28) from 0:15.
        Wait(1f);
        Assert.Equal("0:15", Text("IMG_Time/TMP_MovesRemaining"));
        Assert.Equal(new Color(1f, 0.28f, 0.28f), time.color);
        // Sixteen more seconds pass zero, which ends the round with the time's-up panel and no
        // revive offer.
        Wait(16f);
        List<string> lines = Show();
        Assert.Contains("Canvas/02_game/IMG_Time/TMP_MovesRemaining \"0:00\"", lines);
        Assert.Contains("Canvas/02_game/LosePanel/IMG_BG/GRP_TimeUp/IMG_Title/TMP_Title \"TIME'S UP!\"", lines);
        Assert.False(Shown(lines, "AdPopView/IMG_BG"));
        // This button restarts the rush level with full time and 24 fruits.
        Tap("LosePanel/IMG_BG/BTN_NextLevel");
        Assert.Equal("0:52", Text("IMG_Time/TMP_MovesRemaining"));
        Assert.Equal("24 LEFT", Text("TMP_FruitsLeft"));
    }

    // Job 18
    [Fact]
    public void PowerUpsUseOneOwnedItemAndAreRefusedWhenNoneOrTheyCannotAct()
    {
        // One of each power-up is owned, so each button works once and then reports that none are
        // left.
        Play("\"selectedMode\":\"sealed\",\"items\":{\"hammer\":1,\"moves\":1,\"shuffle\":1,\"key\":1}");
        Dictionary<int, List<int>> all = Board(true);
        int chained = all.Keys.First(k => !Board().ContainsKey(k));
        // A full open shelf, so the hammer has a front fruit to remove.
        int full = Board().Keys.First(k => all[k].Count == 3);
        Tap("BTN_Hammer");
        Assert.Equal("Tap a shelf to smash its front fruit", Banner());
        Tap("Shelf_" + chained + "/IMG_Lock");
        Assert.Equal("That shelf is chained!", Banner());
        // The hammer removes the fruit in slot 0 and the rest close up.
        Tap(ShelfAt(full));
        Assert.Equal(all[full].Skip(1), Board()[full]);
        Assert.Equal("20 LEFT", Text("TMP_FruitsLeft"));
        Tap("BTN_Hammer");
        Assert.Equal("No hammers - buy one in the shop", Banner());

        // Adds five moves: 17 becomes 22.
        Tap("BTN_AddMoves");
        Assert.Equal("22 MOVES", Text("IMG_MovesBadge/TMP_MovesRemaining"));
        Tap("BTN_AddMoves");
        Assert.Equal("No +5 Moves - buy one in the shop", Banner());

        // Shuffle keeps chained shelves as they are, keeps the multiset of ids and keeps every
        // shelf's fruit count.
        Dictionary<int, List<int>> before = Board(true);
        Tap("BTN_Shuffle");
        Dictionary<int, List<int>> after = Board(true);
        Assert.Equal(before[chained], after[chained]);
        Assert.Equal(before.Values.SelectMany(v => v).OrderBy(x => x), after.Values.SelectMany(v => v).OrderBy(x => x));
        Assert.Equal(before.Values.Select(v => v.Count), after.Values.Select(v => v.Count));
        Tap("BTN_Shuffle");
        Assert.Equal("No shuffles - buy one in the shop", Banner());

        // The key breaks every chain on one shelf; that shelf held two, so 6 chains become 4.
        Tap("BTN_Key");
        Assert.Equal("CHAINS BROKEN!", Banner());
        Assert.Equal("4 chains left - serve sets to break them", Text("TMP_ObjectiveDescription"));
        Tap("BTN_Key");
        Assert.Equal("No master keys - buy one in the shop", Banner());
        Assert.Equal("22 MOVES", Text("IMG_MovesBadge/TMP_MovesRemaining"));
        List<string> counts = Show().Where(l => l.Contains("TMP_PowerUpCount")).ToList();
        Assert.All(counts, l => Assert.EndsWith("\"0\"", l));
        // At zero, all four power-up counters turn grey and the save keeps none of each.
        Assert.Equal(4, Show().Count(l => l.Contains("IMG_PowerUpCountBG_Gray")));
        SaveItemCounts items = Saved().items;
        Assert.Equal(0, items.hammer + items.moves + items.shuffle + items.key);
    }

    // Job 19
    [Fact]
    public void PauseByButtonOrEscapeShowsStatsStopsTheClockAndResumesOrQuits()
    {
        Play("\"selectedMode\":\"rush\"");
        Tap("BTN_Pause");
        List<string> lines = Show();
        Assert.Contains("Canvas/02_game/PausePanel/IMG_BG/IMG_PauseModeBadge/TMP_PauseModeInfo \"RUSH HOUR · LEVEL 1\"", lines);
        Assert.Contains("Canvas/02_game/PausePanel/IMG_BG/IMG_PauseStatsBG/TMP_MovesCount \"15\"", lines);
        Assert.Contains("Canvas/02_game/PausePanel/IMG_BG/IMG_PauseStatsBG/TMP_FruitsLeftCount \"24\"", lines);
        Assert.Contains("Canvas/02_game/PausePanel/IMG_BG/IMG_PauseStatsBG/TMP_ServedCount \"0\"", lines);
        Dictionary<int, List<int>> board = Board();
        int shelf = board.Keys.First(k => board[k].Count > 0);
        // Taps are ignored while paused: five seconds later the clock still reads 0:52 and there
        // are still 15 moves.
        Tap(Item(shelf, 0));
        Tap(ShelfAt(board.Keys.First(k => k != shelf)));
        Wait(5f);
        Assert.Equal("0:52", Text("IMG_Time/TMP_MovesRemaining"));
        Assert.Equal(15, Moves());
        Tap("BTN_Resume");
        Assert.False(Shown(Show(), "PausePanel/IMG_BG"));
        // Escape toggles the pause panel; the three paused seconds do not count, only the two that
        // follow, so 0:52 becomes 0:50.
        Key("Escape");
        Assert.True(Shown(Show(), "PausePanel/IMG_BG/BTN_Resume"));
        Wait(3f);
        Key("Escape");
        Assert.False(Shown(Show(), "PausePanel/IMG_BG"));
        Wait(2f);
        Assert.Equal("0:50", Text("IMG_Time/TMP_MovesRemaining"));
        Tap("BTN_Pause");
        Tap("BTN_Quit");
        Wait(0.5f);
        Assert.True(Shown(Show(), "03_lobby/IMG_MainBoardFrame/IMG_NowServingBoard/BTN_Play"));
    }

    // Job 20
    [Fact]
    public void EmptyStandPaysCoinsAndFirstClearTicketSavesAndNextPlaysTheNextLevel()
    {
        // The loop serves until the stand is empty, using drags when the count left is even and
        // taps when it is odd (24 drags, 21 taps, and so on).
        Play();
        while (Left() > 0) Serve(Left() % 2 == 0);
        Wait(1.5f);
        int moves = Moves();
        // Example: 5 moves left gives 140 + 8 × 5 + 16 = 196.
        int total = 140 + 8 * moves + 16;
        List<string> lines = Show();
        Assert.Contains("Canvas/02_game/WinPanel/IMG_BG/IMG_Title/TMP_Title \"LEVEL CLEARED!\"", lines);
        Assert.Contains("Canvas/02_game/WinPanel/IMG_BG/IMG_StandEmptySummaryBG/TMP_StandEmptySummary \"8 sets served · " + moves + " moves left\"", lines);
        Assert.Equal("+140", Text("GRP_SetsServed/TMP_Value"));
        Assert.Equal("+" + 8 * moves, Text("GRP_FruitLeft/TMP_Value"));
        Assert.Equal("+" + total, Text("TMP_Reward_Coin"));
        Assert.Equal("+1 DRAW TICKET", Text("TMP_Reward_Ticket"));
        Assert.Contains("[sound] play SFX_Win_0", Printed);
        GameSaveData save = Saved();
        // The reward is added to the 1500 coins the save starts with.
        Assert.Equal(1500 + total, save.coins);
        Assert.Equal(1, save.tickets);
        Assert.Equal(1, save.cleared.classic);
        Assert.Equal(1, save.stats.clears);
        Assert.Equal(8, save.stats.served);
        Assert.Equal("ledger.game_clear|classic|1", save.ledger[0].note);
        Tap("WinPanel/IMG_BG/BTN_NextLevel");
        Assert.Equal("LEVEL 2", Text("TMP_LevelTitle"));
        Assert.Equal("17 MOVES", Text("IMG_MovesBadge/TMP_MovesRemaining"));
        Assert.False(Shown(Show(), "WinPanel/IMG_BG"));
    }

    [Fact]
    public void LevelTwentyReplaysAndAReplayPaysNoTicket()
    {
        // Twenty classic levels are cleared, so PLAY opens level 20 again. There are no chains in
        // classic, so each key empties a shelf, and up to 40 key taps clear the board.
        Play("\"cleared\":{\"classic\":20},\"items\":{\"key\":40}");
        Assert.Equal("LEVEL 20", Text("TMP_LevelTitle"));
        for (int i = 0; i < 40 && !Shown(Show(), "WinPanel/IMG_BG"); i++) Tap("BTN_Key");
        Wait(1.5f);
        Assert.Equal("REPLAY LEVEL 20", Text("WinPanel/IMG_BG/BTN_NextLevel/TMP_Label"));
        // A replay pays 520 plus 8 per move left, here 44 moves, for 872 in total, and gives no
        // ticket.
        Assert.Equal("+" + (520 + 8 * 44), Text("TMP_Reward_Coin"));
        Assert.False(Shown(Show(), "IMG_DrawTicketBadgeBG"));
        Assert.Equal(0, Saved().tickets);
        Assert.Equal(20, Saved().cleared.classic);
        Tap("WinPanel/IMG_BG/BTN_NextLevel");
        Assert.Equal("LEVEL 20", Text("TMP_LevelTitle"));
        Assert.Equal("57 LEFT", Text("TMP_FruitsLeft"));
    }

    // Job 21
    [Fact]
    public void OutOfMovesOffersOneAdReviveALevelThenLosesAndRetryReplays()
    {
        Play();
        // Fifteen moves that form no set use up classic level 1 and bring up the revive offer.
        Spend(15);
        Assert.Equal("OUT OF MOVES", Text("AdPopView/IMG_BG/GRP_Title/IMG_DailyCheckInTitle/TMP_Title"));
        Assert.Equal("+5 MOVES", Text("AdPopView/IMG_BG/GRP_Title/IMG_DailyCheckInTitle/IMG_PauseModeBadge/TMP_Des"));
        int ads = MobileAds.Lines.Count;
        // The rewarded ad gives back 5 moves and records one revive for today in the save.
        Tap("BTN_Confirm");
        Assert.Contains("[ads] rewarded reward paid", MobileAds.Lines.Skip(ads));
        Assert.Equal(5, Moves());
        Assert.False(Shown(Show(), "AdPopView/IMG_BG"));
        Assert.Equal(1, Saved().ads.reviveCount);
        // Only one revive per level: running out again goes straight to the lose panel.
        Spend(5);
        List<string> lines = Show();
        Assert.False(Shown(lines, "AdPopView/IMG_BG"));
        Assert.Contains("Canvas/02_game/LosePanel/IMG_BG/GRP_NoMoves/IMG_Title/TMP_Title \"OUT OF MOVES\"", lines);
        Assert.Contains("Canvas/02_game/LosePanel/IMG_BG/BTN_NextLevel/TMP_Label \"RETRY\"", lines);
        Assert.Equal("0", Text("GRP_MovesLeft/TMP_Value"));

        // RETRY restarts level 1 with 15 moves and 24 fruits.
        Tap("LosePanel/IMG_BG/BTN_NextLevel");
        Assert.Equal("15 MOVES", Text("IMG_MovesBadge/TMP_MovesRemaining"));
        Assert.Equal("24 LEFT", Text("TMP_FruitsLeft"));
        Spend(15);
        // Declining the revive shows the lose panel and leaves both the revive count and the
        // clears unchanged.
        Tap("BTN_Cancel");
        Assert.True(Shown(Show(), "LosePanel/IMG_BG/GRP_NoMoves/IMG_Title"));
        Assert.Equal(1, Saved().ads.reviveCount);
        Assert.Equal(0, Saved().cleared.classic);
    }

    [Fact]
    public void NoReviveIsOfferedAfterFiveToday()
    {
        // Five revives already recorded under today's key reach the daily limit, so no offer is
        // made.
        Play("\"ads\":{\"reviveDate\":\"" + SaveService.TodayKey() + "\",\"reviveCount\":5}");
        Spend(15);
        List<string> lines = Show();
        Assert.False(Shown(lines, "AdPopView/IMG_BG"));
        Assert.True(Shown(lines, "LosePanel/IMG_BG/GRP_NoMoves/IMG_Title"));
    }

    [Fact]
    public void AReviveAdThatCannotLoadKeepsTheOfferAndTheAllowance()
    {
        // FailLoads is static, so the finally block turns it off even if an assertion fails.
        MobileAds.FailLoads = true;
        try
        {
            Play();
            Spend(15);
            Tap("BTN_Confirm");
            // A failed load keeps the offer open, with moves still at 0 and no revive recorded;
            // Escape then declines and the lose panel shows.
            Assert.Equal("Ad not ready - try again", Banner());
            Assert.True(Shown(Show(), "AdPopView/IMG_BG/GRP_Btns/BTN_Confirm"));
            Assert.Equal(0, Moves());
            Assert.Equal(0, Saved().ads.reviveCount);
            Key("Escape");
            Assert.True(Shown(Show(), "LosePanel/IMG_BG/GRP_NoMoves/IMG_Title"));
        }
        finally
        {
            MobileAds.FailLoads = false;
        }
    }

    // Job 22
    [Fact]
    public void BackFromHudPauseAndResultsGoesThroughTheInterstitialToTheLobby()
    {
        Play();
        // With no rounds completed, backing out skips the interstitial and lands in the lobby
        // without passing through loading or the start screen.
        Tap("IMG_LevelHeaderBG/BTN_Back");
        Wait(0.5f);
        List<string> lines = Show();
        Assert.Contains("[AdMob] Interstitial skipped: locked.", Printed);
        Assert.True(Shown(lines, "03_lobby/IMG_MainBoardFrame/IMG_NowServingBoard/BTN_Play"));
        Assert.DoesNotContain(lines, l => l.Contains("00_loading") || l.Contains("01_start/BTN_GameStart"));

        // Three completed rounds unlock interstitials; Save writes them before the relaunch reads
        // them.
        PlayerPrefs.SetInt("admob_rounds_completed", 3);
        PlayerPrefs.Save();
        LaunchToStart();
        Tap("BTN_GameStart");
        Tap("BTN_Play");
        Wait(0.5f);
        // Runs out of moves and declines the revive, so the back tap from the lose panel is what
        // triggers the interstitial.
        Spend(15);
        Tap("BTN_Cancel");
        int ads = MobileAds.Lines.Count;
        Tap("LosePanel/IMG_BG/BTN_Back");
        Wait(0.5f);
        Assert.Contains("[ads] interstitial shown", MobileAds.Lines.Skip(ads));
        Assert.True(Shown(Show(), "03_lobby/IMG_MainBoardFrame/IMG_NowServingBoard/BTN_Play"));
    }

    // Rules the jobs rest on.
    private static GameLevelState State(string mode, params int[][] fronts)
    {
        // Builds level 1 of the mode, then gives every shelf a single front layer from fronts and
        // no chains; shelves past the given fronts are left empty.
        GameLevelState state = GameLevelState.Create(LevelDefinition.Create(mode, 1), 1);
        for (int i = 0; i < state.Shelves.Count; i++)
        {
            state.Shelves[i].Layers.Clear();
            state.Shelves[i].SealChains = 0;
            state.Shelves[i].Layers.Add(new List<int>(i < fronts.Length ? fronts[i] : new int[0]));
        }
        return state;
    }

    [Fact]
    public void MovesAppendOrSwapAndRefusedMovesCostNothing()
    {
        GameLevelState state = State("classic", new[] { 1, 2 }, new[] { 2, 4, 4 }, new[] { 6 });
        // Moved onto the full shelf 1 with no slot given, the fruit swaps with slot 0: [1,2] and
        // [2,4,4] become [2,2] and [1,4,4].
        Assert.True(state.TryMove(0, 0, 1).Success);
        Assert.Equal(new[] { 2, 2 }, state.Shelves[0].Front);
        Assert.Equal(new[] { 1, 4, 4 }, state.Shelves[1].Front);
        // Moved onto shelf 0, which has room, the fruit is appended, giving [2,2,6].
        Assert.True(state.TryMove(2, 0, 0).Success);
        Assert.Equal(new[] { 2, 2, 6 }, state.Shelves[0].Front);
        Assert.Empty(state.Shelves[2].Front);
        // With a slot given, the fruit swaps with that slot: 4 and 6 trade places.
        Assert.True(state.TryMove(1, 1, 0, 2).Success);
        Assert.Equal(new[] { 2, 2, 4 }, state.Shelves[0].Front);
        // A slot past the end of a full shelf falls back to slot 0: [2,2,4] and [1,6,4] become
        // [1,2,4] and [2,6,4].
        Assert.True(state.TryMove(1, 0, 0, 5).Success);
        Assert.Equal(new[] { 1, 2, 4 }, state.Shelves[0].Front);
        Assert.Equal(new[] { 2, 6, 4 }, state.Shelves[1].Front);
        // Four moves taken from the starting 15 leave 11.
        Assert.Equal(11, state.MovesLeft);
        Assert.Equal(8, state.Score);
        // Moves onto the same shelf, from the empty shelf 2, or to shelf 9 are all refused and
        // cost nothing.
        Assert.False(state.TryMove(0, 0, 0).Success);
        Assert.False(state.TryMove(2, 0, 1).Success);
        Assert.False(state.TryMove(0, 0, 9).Success);
        Assert.Equal(11, state.MovesLeft);
        // Taking 20 from the 11 moves left leaves none, so the state reports being out of moves.
        state.AddMoves(-20);
        Assert.True(state.IsOutOfMoves);
    }

    [Fact]
    public void AServedSetScoresRevealsTheLayerBehindAndARevealedSetIsServedToo()
    {
        // Shelf 0 has front [1,1] with [4,4,4] and then [2,6,6] behind. Adding the 1 serves
        // [1,1,1], which reveals [4,4,4]; that set is served too, and [2,6,6] is revealed.
        GameLevelState state = State("classic", new[] { 1, 1 }, new[] { 1, 2 });
        state.Shelves[0].Layers.Add(new List<int> { 4, 4, 4 });
        state.Shelves[0].Layers.Add(new List<int> { 2, 6, 6 });
        GameMoveOutcome outcome = state.TryMove(1, 0, 0);
        Assert.Equal(2, outcome.ClearedSets);
        Assert.Equal(2, outcome.RevealedLayers);
        Assert.Equal(new[] { 2, 6, 6 }, state.Shelves[0].Front);
        Assert.Equal(1, state.Shelves[0].LayerCount);
        Assert.Equal(2, state.Served);
        Assert.Equal(202, state.Score);
        // Four fruits remain: the 2 left on shelf 1 and the three of [2,6,6].
        Assert.Equal(4, state.RemainingFruits);
    }

    [Fact]
    public void EachServedSetTakesOneChainOffEveryChainedShelf()
    {
        // One served set takes a chain off each chained shelf: shelf 2 goes from 2 to 1, and shelf
        // 3 goes from 1 to 0, which unlocks it.
        GameLevelState state = State("sealed", new[] { 1, 1 }, new[] { 1, 2 }, new[] { 2, 4, 6 }, new[] { 4, 6, 2 });
        state.Shelves[2].SealChains = 2;
        state.Shelves[3].SealChains = 1;
        // Moves into or out of a chained shelf are refused with the chained message and cost
        // nothing, so 17 moves remain.
        Assert.Equal("game.banner.shelf_chained", state.TryMove(1, 1, 2).Message);
        Assert.Equal("game.banner.shelf_chained", state.TryMove(2, 0, 1).Message);
        Assert.Equal(17, state.MovesLeft);
        GameMoveOutcome outcome = state.TryMove(1, 0, 0);
        Assert.Equal(1, outcome.UnlockedShelves);
        Assert.Equal(1, state.Shelves[2].SealChains);
        Assert.False(state.Shelves[3].IsSealed);
        Assert.Equal(1, state.TotalChains);
        Assert.True(state.TryMove(3, 0, 1).Success);
    }

    [Fact]
    public void RushTimeRunsDownGainsTwoSecondsASetUpToTheLimitAndEndsAtZero()
    {
        // The clock starts at the 52-second limit, and a set served at full time stays capped at
        // 52. Ten seconds then leave 42, and the second set, [2,2,2] on shelf 1, adds 2 for 44.
        GameLevelState state = State("rush", new[] { 1, 1 }, new[] { 1, 2, 2 }, new[] { 2, 4 });
        Assert.Equal(52f, state.TimeLimit);
        state.TryMove(1, 0, 0);
        Assert.Equal(52f, state.TimeLeft);
        Assert.False(state.Tick(10f));
        state.TryMove(2, 0, 1);
        Assert.Equal(44f, state.TimeLeft);
        // Tick returns true only once time has run out, and never in classic mode.
        Assert.False(State("classic", new[] { 1 }).Tick(100f));
        Assert.True(state.Tick(100f));
        Assert.True(state.IsOutOfTime);
    }

    [Fact]
    public void PowerUpsRefuseWhatTheyCannotActOn()
    {
        // Fronts are [1,2,4], [], [6,4,1] with two chains, and [2,1].
        GameLevelState state = State("sealed", new[] { 1, 2, 4 }, new int[0], new[] { 6, 4, 1 }, new[] { 2, 1 });
        state.Shelves[2].SealChains = 2;
        Assert.Equal("game.banner.shelf_chained", state.UseHammer(2).Message);
        Assert.Equal("game.banner.shelf_empty", state.UseHammer(1).Message);
        // RemovedFruit is the id smashed, here 1, and the hammer costs no move.
        Assert.Equal(1, state.UseHammer(0).RemovedFruit);
        Assert.Equal(new[] { 2, 4 }, state.Shelves[0].Front);
        Assert.Equal(17, state.MovesLeft);

        // A shuffle with a fixed seed leaves the chained shelf and each shelf's fruit count
        // unchanged.
        Assert.True(state.ShuffleVisible(new System.Random(3)).Success);
        Assert.Equal(new[] { 6, 4, 1 }, state.Shelves[2].Front);
        Assert.Equal(new[] { 2, 0, 3, 2 }, state.Shelves.Take(4).Select(s => s.Front.Count));

        // The first key breaks all chains on the chained shelf; with no chains left, the next key
        // empties shelf 0.
        Assert.True(state.UseMasterKey(out string message));
        Assert.Equal("game.banner.chain_broken", message);
        Assert.False(state.Shelves[2].IsSealed);
        Assert.True(state.UseMasterKey(out message));
        Assert.Equal("game.banner.shelf_cleared", message);
        Assert.Empty(state.Shelves[0].Front);
        // An empty classic board gives the key nothing to act on, so it fails.
        GameLevelState empty = State("classic");
        Assert.False(empty.UseMasterKey(out message));
        Assert.Equal("game.banner.nothing_to_unlock", message);
    }

    [Fact]
    public void LevelRewardsAndReviveAllowance()
    {
        // Classic level 25 has the same 520 base as the level 20 replay above.
        Assert.Equal(new[] { 140, 162, 174, 520 }, new[] { LevelDefinition.Create("classic", 1), LevelDefinition.Create("rush", 1), LevelDefinition.Create("sealed", 1), LevelDefinition.Create("classic", 25) }.Select(d => d.BaseReward));
        Launch();
        // The limit is five revives a day: after five are recorded CanAdReviveToday turns false
        // and the save holds a count of 5.
        for (int i = 0; i < 5; i++)
        {
            Assert.True(SaveService.CanAdReviveToday());
            SaveService.RecordAdRevive();
        }
        Assert.False(SaveService.CanAdReviveToday());
        Assert.Equal(5, Saved().ads.reviveCount);
    }
}
