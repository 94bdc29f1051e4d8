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
    private static readonly Regex FrontSlot = new Regex(@"/Content/Shelf_(\d+)/NODE_Items/item\d \[sprite\] \(spr_item_(\d+)\)$");
    private static readonly Regex BackSlot = new Regex(@"/Content/BackShelf_(\d+)/NODE_Items/item\d \[sprite\] \(spr_item_(\d+)\)$");
    private static readonly Regex ShelfRoot = new Regex(@"/Content/Shelf_(\d+) \[sprite\]$");
    private static readonly Regex Lock = new Regex(@"/Content/Shelf_(\d+)/IMG_Lock/TMP_Count ""(\d+)""$");

    /// <summary>Writes the save (story seen, plus EXTRA json members), starts, opens the lobby and taps PLAY.</summary>
    private void Play(string extra = "")
    {
        File.WriteAllText(Path.Combine(DataDir, "crazy_fruit_master_save.json"), "{\"story\":1" + (extra == "" ? "" : "," + extra) + "}");
        LaunchToStart();
        Tap("BTN_GameStart");
        Tap("BTN_Play");
        Wait(0.5f);
    }

    private GameSaveData Saved() => JsonUtility.FromJson<GameSaveData>(File.ReadAllText(Path.Combine(DataDir, "crazy_fruit_master_save.json")));

    private static string Item(int shelf, int slot) => "Content/Shelf_" + shelf + "/NODE_Items/item" + (slot + 1);

    private static string ShelfAt(int shelf) => "Content/Shelf_" + shelf + "/NODE_Items";

    private string Text(string path) => Line(path)?.Split('"')[1];

    private int Number(string path) => int.Parse(Text(path).Split(' ')[0]);

    private int Moves() => Number("IMG_MovesBadge/TMP_MovesRemaining");

    private int Left() => Number("TMP_FruitsLeft");

    private string Banner() => Text("Banner/BannerText");

    /// <summary>The fronts as show prints them, shelf by shelf (chained ones left out unless asked).</summary>
    private Dictionary<int, List<int>> Board(bool chained = false, Regex slots = null)
    {
        List<string> lines = Show();
        HashSet<int> locked = new HashSet<int>(lines.Select(l => Lock.Match(l)).Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value)));
        Dictionary<int, List<int>> board = lines.Select(l => ShelfRoot.Match(l)).Where(m => m.Success)
            .Select(m => int.Parse(m.Groups[1].Value)).Where(s => chained || !locked.Contains(s)).ToDictionary(s => s, s => new List<int>());
        foreach (Match m in lines.Select(l => (slots ?? FrontSlot).Match(l)).Where(m => m.Success))
        {
            int shelf = int.Parse(m.Groups[1].Value);
            if (board.ContainsKey(shelf)) board[shelf].Add(int.Parse(m.Groups[2].Value));
        }
        return board;
    }

    private void Move(string from, string to, bool drag)
    {
        if (drag)
        {
            Drag(from, to);
            return;
        }
        Tap(from);
        Tap(to);
    }

    /// <summary>Serves one set from the open shelves: the shelf holding most of a fruit gets the rest, by moves or swaps.</summary>
    private void Serve(bool drag = false)
    {
        int left = Left();
        for (int step = 0; step < 3 && Left() == left; step++)
        {
            Dictionary<int, List<int>> f = Board();
            (int s, int x) = (from t in f.Keys
                              from k in f.Values.SelectMany(v => v).Distinct()
                              where f.Values.Sum(v => v.Count(y => y == k)) >= 3
                              orderby f[t].Count(y => y == k) descending, f[t].Count
                              select (t, k)).First();
            int from = f.Keys.First(k => k != s && f[k].Contains(x));
            string fruit = Item(from, f[from].IndexOf(x));
            if (f[s].Count < 3) Move(fruit, drag ? Item(s, f[s].Count) : ShelfAt(s), drag);
            else Move(Item(s, f[s].FindIndex(y => y != x)), fruit, drag);
        }
        Assert.True(Left() <= left - 3, "no set served");
    }

    /// <summary>Spends N moves swapping the first fruits of two full shelves back and forth (no set forms).</summary>
    private void Spend(int n)
    {
        Dictionary<int, List<int>> f = Board();
        (int a, int b) = (from i in f.Keys
                          from j in f.Keys
                          where i < j && f[i].Count == 3 && f[j].Count == 3 && f[i][0] != f[j][0]
                          where !(f[j][0] == f[i][1] && f[i][1] == f[i][2]) && !(f[i][0] == f[j][1] && f[j][1] == f[j][2])
                          select (i, j)).First();
        for (int i = 0; i < n; i++) Move(Item(a, 0), Item(b, 0), false);
    }

    // Job 13
    [Fact]
    public void PlayOpensTheNextLevelOfTheSelectedModeWithItsHud()
    {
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
        Assert.Equal(0f, ((RectTransform)PlayerCommands.Find("IMG_LevelProgressFill").transform).sizeDelta.x);
        Assert.False(Shown(lines, "IMG_Time/TMP_MovesRemaining"));
        Assert.Equal(10, Board(true).Count);
        int counted = lines.Where(l => l.Contains("/FruitCount_") && l.Contains("TMP_Count")).Sum(l => int.Parse(l.Split('"')[1]));
        Assert.Equal(30, counted);
    }

    // Job 14
    [Fact]
    public void TapsMoveOrSwapFruitRevealTheLayerBehindAndServeThreeAlike()
    {
        Play("\"cleared\":{\"classic\":1}");
        Dictionary<int, List<int>> f = Board();
        (int a, int b) = (from i in f.Keys from j in f.Keys where i != j && f[i].Count == 3 && f[j].Count == 3 && f[i][1] != f[j][0]
                          && !(f[i][0] == f[j][0] && f[i][2] == f[j][0]) && !(f[i][1] == f[j][1] && f[j][1] == f[j][2]) select (i, j)).First();
        Tap(Item(a, 0));
        Tap(Item(a, 0));
        Assert.Equal(17, Moves());
        Tap(Item(a, 1));
        Tap(Item(b, 0));
        Assert.Equal(16, Moves());
        Dictionary<int, List<int>> g = Board(true);
        Assert.Equal(f[b][0], g[a][1]);
        Assert.Equal(f[a][1], g[b][0]);

        int shelf = Board(true, BackSlot).First(p => p.Value.Count == 3).Key;
        List<int> behind = Board(true, BackSlot)[shelf];
        while (Board(true, BackSlot)[shelf].Count > 0)
        {
            f = Board();
            int moves = Moves();
            Tap(Item(shelf, 0));
            Tap(ShelfAt(f.Keys.First(k => k != shelf && f[k].Count < 3)));
            Assert.Equal(moves - 1, Moves());
        }
        Assert.Equal(behind, Board()[shelf]);

        Serve();
        Assert.Matches("^(NICE|SERVED|SWEET|CLEAN|\\d SETS)!$", Banner());
        Assert.Contains("[sound] play SFX_Clear_0", Printed);
        Assert.Equal(200f * (27 - Left()) / 27, ((RectTransform)PlayerCommands.Find("IMG_LevelProgressFill").transform).sizeDelta.x, 2);
    }
}
