/*
 * Polls the loading screen up to 240 times after launch, checks that its percent never goes back
 * and ends at 100, and then checks that the start screen replaces it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class BootTests : GameTest
{
    [Fact]
    public void LoadingRunsToFullThenStartScreenTurnsOn()
    {
        Launch();
        List<string> first = Show();
        Assert.Contains(first, l => l.Contains("00_loading/TMP_LoadingPercent"));
        Assert.DoesNotContain(first, l => l.Contains("01_start/BTN_GameStart"));

        int last = -1;
        for (int i = 0; i < 240 && !Shown(Show(), "01_start/BTN_GameStart"); i++)
        {
            string percent = Line("TMP_LoadingPercent");
            if (percent == null) continue;
            // Keeps only the digits of the quoted text, so a quoted "57%" gives 57.
            int value = int.Parse(new string(percent.Split('"')[1].Where(char.IsDigit).ToArray()));
            Assert.True(value >= last, "progress went back");
            last = value;
        }
        Assert.Equal(100, last);

        Wait(1f);
        List<string> lines = Show();
        Assert.DoesNotContain(lines, l => l.Contains("00_loading"));
        Assert.Contains("01_start/BTN_GameStart [sprite] <button>", string.Join("\n", lines));
    }
}
