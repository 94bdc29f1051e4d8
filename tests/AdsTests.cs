/*
 * Checks the ad flow end to end: each test launches the game, taps through screens, then compares
 * MobileAds.Lines and the printed log with the expected banner, interstitial, app-open and
 * rewarded events. The completed-round count that unlocks full-screen ads is seeded by writing
 * playerprefs.json into DataDir before a launch, and is raised during play by losing rush rounds.
 * MobileAds.FailLoads and MobileAds.Lines are static, so the constructor resets both and Dispose
 * turns failing loads off again, keeping one test's setting out of the next.
 */
using System;
using System.IO;
using System.Linq;
using GoogleMobileAds.Api;
using UnityEngine;
using Xunit;

public class AdsTests : GameTest, IDisposable
{
    /// <summary>
    /// A Show() line for the start button; tests match it with EndsWith because a shown line can
    /// carry a longer path in front.
    /// </summary>
    private const string Start = "01_start/BTN_GameStart [sprite] <button>";

    public AdsTests()
    {
        MobileAds.FailLoads = false;
        MobileAds.Lines.Clear();
    }

    /// <summary>
    /// Because the class lists IDisposable again, this new Dispose is the one the interface calls;
    /// it clears FailLoads before the base cleanup.
    /// </summary>
    public new void Dispose()
    {
        MobileAds.FailLoads = false;
        base.Dispose();
    }

    [Fact]
    public void BannerFollowsLobbyAndOverlaysAndInterstitialShowsOnlyAfterUnlock()
    {
        // Two rounds are below the unlock: one lost rush round later makes three, which unlocks,
        // while the restart test's 1 + 1 = 2 does not.
        PresetRounds(2);
        ToLobby();
        Assert.Equal("[ads] banner shown", MobileAds.Lines.Last());
        Tap("BTN_Settings");
        Assert.Equal("[ads] banner hidden", MobileAds.Lines.Last());
        Tap("11_setting/IMG_BG/BTN_ClosePause");
        Assert.Equal("[ads] banner shown", MobileAds.Lines.Last());

        Tap("BTN_Play");
        Wait(0.5f);
        // Entering a level hides the banner, preloads both full-screen ads, then shows the banner
        // again; the last four log lines must be exactly these, in this order.
        Assert.Equal(new[] { "[ads] banner hidden", "[ads] interstitial loaded", "[ads] rewarded loaded", "[ads] banner shown" }, MobileAds.Lines.Skip(MobileAds.Lines.Count - 4));
        Tap("IMG_LevelHeaderBG/BTN_Back");
        Wait(0.5f);
        // Still locked at two rounds, so backing out shows neither an interstitial nor an app-open
        // ad.
        Assert.DoesNotContain(MobileAds.Lines, l => l.Contains("interstitial shown") || l.Contains("app-open"));
        Assert.True(Shown(Show(), "BTN_Play"), "back did not reach the lobby");
        Assert.Equal("[ads] banner shown", MobileAds.Lines.Last());

        LoseRushRound();
        Assert.Contains("[AdMob] Non-rewarded full-screen ads unlocked.", Printed);
        // Cleared so that Take(2) below sees only what the back tap logs.
        MobileAds.Lines.Clear();
        Tap("IMG_LevelHeaderBG/BTN_Back");
        Wait(0.5f);
        Assert.Equal(new[] { "[ads] interstitial shown", "[ads] interstitial closed" }, MobileAds.Lines.Take(2));
        Assert.True(Shown(Show(), "BTN_Play"), "back did not reach the lobby");
    }

    [Fact]
    public void AppOpenGateAnswersWhenLockedAndWhenTheLoadFails()
    {
        LaunchToStart();
        Assert.Contains(Show(), l => l.EndsWith(Start));
        Assert.Contains("[AdMob] App-open skipped: locked.", Printed);
        Assert.DoesNotContain(MobileAds.Lines, l => l.Contains("app-open"));

        PresetRounds(3);
        // With three rounds the app-open gate is open, so only the failed load makes it skip;
        // FailLoads is turned off right after launch so later steps load normally.
        MobileAds.FailLoads = true;
        LaunchToStart();
        MobileAds.FailLoads = false;
        Assert.Contains("[ads] app-open load failed", MobileAds.Lines);
        Assert.Contains("[AdMob] App-open skipped: none loaded.", Printed);
        Assert.Contains(Show(), l => l.EndsWith(Start));
    }

    [Fact]
    public void RoundCountAndUnlockSurviveRestartsAndAppOpenShows()
    {
        PresetRounds(1);
        ToLobby();
        LoseRushRound();
        Assert.DoesNotContain("[AdMob] Non-rewarded full-screen ads unlocked.", Printed);

        ToLobby();
        LoseRushRound();
        Assert.Contains("[AdMob] Non-rewarded full-screen ads unlocked.", Printed);

        MobileAds.Lines.Clear();
        LaunchToStart();
        Assert.Equal(new[] { "[ads] sdk initialized", "[ads] app-open loaded", "[ads] app-open shown", "[ads] app-open closed" }, MobileAds.Lines);
        Assert.Contains(Show(), l => l.EndsWith(Start));
    }

    [Fact]
    public void RewardedThatFailsToLoadOffersTheReviveAgainThenPays()
    {
        ToLobby();
        MobileAds.FailLoads = true;
        Tap("BTN_Play");
        Wait(0.5f);
        SpendAllMoves();
        Tap("AdPopView/IMG_BG/GRP_Btns/BTN_Confirm");
        Assert.Equal("[ads] rewarded load failed", MobileAds.Lines.Last());
        Assert.Contains(Printed, l => l.StartsWith("[warning] [GameScreen] Ad revive failed: rewarded ad failed to load"));
        Assert.True(Shown(Show(), "AdPopView/IMG_BG/GRP_Btns/BTN_Confirm"), "revive not offered again");

        MobileAds.FailLoads = false;
        Tap("AdPopView/IMG_BG/GRP_Btns/BTN_Confirm");
        Assert.Contains("[ads] rewarded reward paid", MobileAds.Lines);
        Wait(0.5f);
        Assert.False(Shown(Show(), "AdPopView/IMG_BG/GRP_Btns/BTN_Confirm"), "revive offered after paying");
        Assert.Contains("\"5 MOVES\"", Line("TMP_MovesRemaining"));
    }

    private void PresetRounds(int rounds)
    {
        File.WriteAllText(Path.Combine(DataDir, "playerprefs.json"), "{\"admob_rounds_completed\":" + rounds + "}");
    }

    private void ToLobby()
    {
        LaunchToStart();
        Tap("BTN_GameStart");
        // Skips up to five story pages, stopping as soon as BTN_Next is gone, so a save that has
        // already seen the story goes straight through.
        for (int i = 0; i < 5 && Shown(Show(), "BTN_Next"); i++)
        {
            Tap("BTN_Next");
        }
        Wait(0.5f);
    }

    private void LoseRushRound()
    {
        Tap("BTN_RushStand");
        Tap("BTN_Play");
        // Ninety seconds of game time with no moves is longer than the rush clock, which starts at
        // 0:52, so the round must end.
        Wait(90f);
        Assert.True(Shown(Show(), "LosePanel/IMG_BG/BTN_Back"), "the rush round did not end");
    }

    private void SpendAllMoves()
    {
        // Moves the first fruit of shelf i % 8 onto shelf i % 8 + 1 until the revive offer
        // appears, giving up after 60 tries.
        for (int i = 0; i < 60 && !Shown(Show(), "AdPopView/IMG_BG/GRP_Btns/BTN_Confirm"); i++)
        {
            PlayerCommands.Tap("Shelf_" + (i % 8) + "/NODE_Items/item1");
            PlayerCommands.Tap("Shelf_" + (i % 8 + 1) + "/NODE_Items/item1");
            Wait(0.5f);
        }
        Assert.True(Shown(Show(), "AdPopView/IMG_BG/GRP_Btns/BTN_Confirm"), "no revive offer");
    }
}
