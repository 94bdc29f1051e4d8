// Shared start for the tests: each test gets a fresh data folder and starts the game through the
// player's own calls (PlayerCommands), as stubs/Player does. Tests share the game's static state,
// so they run one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class GameTest : IDisposable
{
    protected readonly List<string> Printed = new List<string>();
    protected readonly string DataDir;

    protected GameTest()
    {
        DataDir = Path.Combine(Path.GetTempPath(), "gametest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("GAME_DATA_DIR", DataDir);
        Debug.Printed += Printed.Add;
    }

    public void Dispose()
    {
        Debug.Printed -= Printed.Add;
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }

    /// <summary>Starts the game at MainScene, as the player does (again for a restart).</summary>
    protected void Launch() => PlayerCommands.Start();

    /// <summary>Starts the game and waits for the loading screen to hand over to the start screen.</summary>
    protected void LaunchToStart()
    {
        Launch();
        Wait(4f);
    }

    protected List<string> Show() => PlayerCommands.Show();
    protected void Tap(string path) => Assert.True(PlayerCommands.Tap(path), "no active node " + path);
    protected void Drag(string from, string to) => Assert.True(PlayerCommands.Drag(from, to), "no active node " + from + " or " + to);
    protected void Type(string path, string text) => Assert.True(PlayerCommands.Type(path, text), "no input field " + path);
    protected void Wait(float seconds) => PlayerCommands.Wait(seconds);
    protected void Key(string name) => PlayerCommands.Key(name);

    /// <summary>The line `show` prints for the first shown node whose path ends with PATH, or null.</summary>
    protected string Line(string path) => Show().FirstOrDefault(l => l.Split(' ')[0].EndsWith(path, StringComparison.Ordinal));

    protected static bool Shown(List<string> lines, string path) => lines.Any(l => l.Split(' ')[0].EndsWith(path, StringComparison.Ordinal));
}
