/*
 * Plays the start, lobby, check-in, lucky draw, shop, ledger, profile, settings, help and toast
 * flows through the UI and checks both the screen and the save file written to the data folder.
 * Most tests seed the save as JSON before launching, which puts the game in a known state. They
 * then read displayed text, sprites and printed sound and log lines from the dump. A default fresh
 * save has 1,500 coins, and the coin figures below build on that. The last tests cover unreadable,
 * locked and unwritable saves, daily resets and when music starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class MenuTests : GameTest
{
    private string SaveFile => Path.Combine(DataDir, "crazy_fruit_master_save.json");

    /// <summary>
    /// Reads the save as the game last wrote it, so it shows what a restart would load.
    /// </summary>
    private GameSaveData Save() => JsonUtility.FromJson<GameSaveData>(File.ReadAllText(SaveFile));

    /// <summary>
    /// Builds a local date as year-month-day with no zero padding, shifted by the given number of
    /// days, to seed and compare the save's day fields.
    /// </summary>
    private static string Day(int offset)
    {
        DateTime day = DateTime.Now.AddDays(offset);
        return day.Year + "-" + day.Month + "-" + day.Day;
    }

    /// <summary>Writes SEED (single quotes for double) as the save, unless null, then starts and taps START.</summary>
    private void Lobby(string seed = "{'story':1}")
    {
        // A null seed keeps whatever save already exists, which is how the tests simulate a
        // restart. The default seed marks the intro as seen so the lobby opens directly.
        if (seed != null) File.WriteAllText(SaveFile, seed.Replace('\'', '"'));
        LaunchToStart();
        Tap("BTN_GameStart");
    }

    private void FinishStory()
    {
        // Taps at most six times and stops as soon as the story popup's Next button is gone, so it
        // is harmless when no story is shown.
        for (int i = 0; i < 6 && PlayerCommands.Find("UI_StoryDialogPopup/IMG_BG/BTN_Next") != null; i++) Tap("BTN_Next");
    }

    /// <summary>
    /// A space is appended and required after the path, so a name at the end of a line matches
    /// while a longer name that only starts with it does not.
    /// </summary>
    private static bool Has(List<string> lines, string path) => lines.Any(l => (l + " ").Contains("/" + path + " "));

    private static string TextOf(List<string> lines, string path)
    {
        string line = lines.FirstOrDefault(l => l.Contains("/" + path + " \""));
        if (line == null) return null;
        // Skips the slash, the path, the space and the opening quote (path length plus 3), and
        // ends at the last quote, so text that contains quotes is kept whole.
        int start = line.IndexOf("/" + path + " \"", StringComparison.Ordinal) + path.Length + 3;
        return line.Substring(start, line.LastIndexOf('"') - start);
    }

    private static string SpriteOf(List<string> lines, string path)
    {
        string line = lines.FirstOrDefault(l => (l + " ").Contains("/" + path + " "));
        // Sprites appear as a parenthesized name at the end of the line. A line without one gives
        // null.
        return line != null && line.EndsWith(")", StringComparison.Ordinal) ? line.Substring(line.LastIndexOf('(') + 1).TrimEnd(')') : null;
    }

    private List<string> WaitForToast()
    {
        // Polls every 0.1 s for up to 80 tries, about 8 s, until a toast appears, then returns a
        // fresh dump either way.
        for (int i = 0; i < 80 && !Has(Show(), "10_toast/TMP_Message"); i++) Wait(0.1f);
        return Show();
    }

    [Fact]
    public void FirstStartPlaysTheFivePageIntroOnceThenOpensTheLobby()
    {
        LaunchToStart();
        Tap("BTN_GameStart");
        List<string> titles = new List<string>();
        // Each page is advanced by a different target (the Next button, the popup background and
        // the mask) to show that all of them turn the page. Null reads the first page without
        // tapping.
        foreach (string advance in new[] { null, "BTN_Next", "UI_StoryDialogPopup/IMG_BG", "IMG_Mask", "BTN_Next" })
        {
            if (advance != null) Tap(advance);
            List<string> page = Show();
            titles.Add(TextOf(page, "TMP_StoryTitle"));
            // The page dot whose number equals the pages seen so far must be active, with exactly
            // four inactive dots.
            Assert.Equal("spr_page_dot_active", SpriteOf(page, "IMG_PageDot" + titles.Count));
            Assert.Equal(4, page.Count(l => l.EndsWith("(spr_page_dot_inactive)", StringComparison.Ordinal)));
        }
        List<string> lines = Show();
        Assert.Equal("GOOD MORNING!", titles[0]);
        Assert.Equal(5, titles.Distinct().Count());
        Assert.Equal(5, lines.Count(l => l.Contains("/GRP_StoryPagination/IMG_PageDot")));
        Assert.Equal("START SHIFT", TextOf(lines, "BTN_Next/TMP_Label"));

        Tap("BTN_Next");
        lines = Show();
        Assert.False(Has(lines, "UI_StoryDialogPopup/IMG_BG"));
        Assert.True(Has(lines, "03_lobby/IMG_PlayerBarBG"));
        Assert.Equal(1, Save().story);

        // With the story flag now saved, a relaunch must go straight to the lobby without
        // replaying the intro.
        Lobby(null);
        Assert.Contains("[BootFlow] GAME START clicked. Opening the lobby.", Printed);
        Assert.False(Has(Show(), "UI_StoryDialogPopup/IMG_BG"));
    }

    [Fact]
    public void PrivacyLinkOpensTheConfiguredAddress()
    {
        LaunchToStart();
        Tap("BTN_Privacy");
        Assert.Contains("[open] https://example.com/privacy", Printed);
    }

    [Fact]
    public void LobbyShowsPlayerAndModesAndSavesTheTappedMode()
    {
        Lobby("{'story':1,'coins':2345,'player':{'name':'Rosa'},'stats':{'clears':7},'cleared':{'rush':5}}");
        List<string> lines = Show();
        Assert.Equal("Rosa", TextOf(lines, "IMG_PlayerBarBG/TMP_PlayerName"));
        Assert.Equal("LV 3", TextOf(lines, "IMG_PlayerBarBG/BTN_PlayerAvatar/IMG_PlayerLevelBG/TMP_PlayerLevel"));
        Assert.Equal("2,345", TextOf(lines, "IMG_PlayerBarBG/IMG_CoinBalanceBG/TMP_CoinBalance"));
        // The lobby shows 2,345 coins, and Rush Hour with 5 levels cleared is offered at level 6.
        Assert.Equal("TOP AWARD 2,300", TextOf(lines, "TMP_TopAwardLabel"));
        Assert.Equal("0/20", TextOf(lines, "BTN_ClassicStand/TMP_ModeProgress"));
        Assert.Equal("5/20", TextOf(lines, "BTN_RushStand/TMP_ModeProgress"));
        Assert.Equal("LV 6/20", TextOf(lines, "BTN_RushStand/TMP_ModeLevel"));
        Assert.Equal("CLASSIC STAND · LEVEL 1", TextOf(lines, "TMP_SelectedModeInfo"));
        Assert.Equal("17 MOVES", TextOf(lines, "IMG_MovesBadge/TMP_MovesCount"));
        Assert.Equal("4 FRUITS", TextOf(lines, "IMG_MovesBadge (1)/TMP_FruitsCount"));
        Assert.True(Has(lines, "IMG_CheckInIcon/IMG_CheckInNotification"));
        Assert.True(Has(lines, "IMG_DrawIcon/IMG_CheckInNotification"));

        Tap("BTN_RushStand");
        lines = Show();
        Assert.Equal("RUSH HOUR · LEVEL 6", TextOf(lines, "TMP_SelectedModeInfo"));
        Assert.Equal("5 FRUITS", TextOf(lines, "IMG_MovesBadge (1)/TMP_FruitsCount"));
        Assert.Equal("rush", Save().selectedMode);
    }

    [Fact]
    public void CheckInPaysTodaysPrizeOnceADay()
    {
        Lobby();
        Tap("IMG_CheckInIcon");
        List<string> lines = Show();
        Assert.Equal("Day 1 of 7", TextOf(lines, "04_checkin/IMG_BG/IMG_PauseModeBadge/TMP_PauseModeInfo"));
        Assert.Equal("CLAIM DAY 1", TextOf(lines, "BTN_Claim/TMP_ClaimLabel"));
        Assert.True(Has(lines, "GRP_Item_1/IMG_RewardCardActive"));
        Assert.Equal("1,000", TextOf(lines, "GRP_Item_7/Image/TMP_RewardLabel"));

        Tap("BTN_Claim");
        lines = Show();
        // Day 1 pays 200 coins, so 1,500 becomes 1,700.
        Assert.Equal("Day 1: +200 coins", TextOf(lines, "10_toast/TMP_Message"));
        Assert.Equal("CLAIMED TODAY", TextOf(lines, "BTN_Claim/TMP_ClaimLabel"));
        Assert.Contains(lines, l => l.Contains("/BTN_Claim [sprite] <button off>"));
        Assert.True(Has(lines, "GRP_Item_1/IMG_CheckInClaimedOverlay"));

        // A second claim on the same day must pay nothing: the balance stays at 1,700 and the
        // ledger keeps a single entry.
        Tap("BTN_Claim");
        Assert.Equal(1700, Save().coins);
        Assert.Single(Save().ledger);
        Tap("04_checkin/IMG_BG/BTN_ClosePause");
        lines = Show();
        Assert.Equal("1,700", TextOf(lines, "IMG_PlayerBarBG/IMG_CoinBalanceBG/TMP_CoinBalance"));
        Assert.False(Has(lines, "IMG_CheckInIcon/IMG_CheckInNotification"));
    }

    /// <summary>
    /// Each row expects the stored day moved on by one less than the days since the last claim,
    /// wrapping after 7. Day 3 claimed three days ago gives day 5, and day 7 claimed two days ago
    /// wraps to day 1.
    /// </summary>
    [Theory]
    [InlineData(2, 1, 2)]
    [InlineData(3, 3, 5)]
    [InlineData(7, 2, 1)]
    [InlineData(7, 1, 7)]
    public void CheckInDayMovesOnWithTheDaysSinceTheLastClaim(int storedDay, int daysAgo, int claimDay)
    {
        Lobby("{'story':1,'checkin':{'day':" + storedDay + ",'last':'" + Day(-daysAgo) + "'}}");
        Tap("IMG_CheckInIcon");
        List<string> lines = Show();
        Assert.Equal("CLAIM DAY " + claimDay, TextOf(lines, "BTN_Claim/TMP_ClaimLabel"));
        Assert.True(Has(lines, "GRP_Item_" + claimDay + "/IMG_RewardCardActive"));

        Tap("BTN_Claim");
        Assert.StartsWith("Day " + claimDay + ":", TextOf(Show(), "10_toast/TMP_Message"));
        // After a claim the next day is stored, so day 7 wraps back to 1.
        Assert.Equal(claimDay % 7 + 1, Save().checkin.day);
        Assert.Equal(Day(0), Save().checkin.last);
    }

    [Fact]
    public void LuckyDrawLandsOnThePrizeItPaysThenRefusesWithoutATurn()
    {
        Lobby();
        Tap("IMG_DrawIcon");
        Assert.Equal("FREE SPIN", TextOf(Show(), "BTN_Spin/TMP_SpinLabel"));
        Tap("BTN_Spin");
        List<string> lines = WaitForToast();
        // The fifth slash-separated part of the active card's path names the cell the draw stopped
        // on, and its label is the prize.
        string cell = lines.Single(l => l.Contains("07_draw/") && l.Contains("/IMG_RewardCardActive ")).Split('/')[4];
        string prize = TextOf(lines, cell + "/TMP_RewardLabel");
        Assert.Contains(prize, TextOf(lines, "10_toast/TMP_Message"));
        // Each step of the ring plays one spin sound, so the count shows the animation ran its
        // full length before stopping.
        Assert.True(Printed.Count(l => l == "[sound] play SFX_Spin_0") >= 17, "the ring ran fewer than 16 steps");

        GameSaveData save = Save();
        // A numeric prize is added to the 1,500 starting coins. Any other prize shows up in the
        // item counts instead.
        if (int.TryParse(prize.Replace(",", ""), out int coins)) Assert.Equal(1500 + coins, save.coins);
        else Assert.Equal(4, save.items.hammer + save.items.moves + save.items.shuffle + save.items.key);
        Assert.Equal(Day(0), save.lottery.last);

        // Waits for the spin to finish before the second tap. After the day's free spin, with no
        // tickets, the spin must refuse, show a toast and play the error sound.
        Wait(3f);
        Assert.Equal("NO TICKETS", TextOf(Show(), "BTN_Spin/TMP_SpinLabel"));
        Tap("BTN_Spin");
        Assert.Equal("No free spin or tickets left", TextOf(Show(), "10_toast/TMP_Message"));
        Assert.Contains("[sound] play SFX_Error_0", Printed);
    }

    /// <summary>
    /// With a draw already made today, two tickets show on the label and a spin uses one. With the
    /// last draw yesterday, the free spin is used first and the one ticket is kept.
    /// </summary>
    [Theory]
    [InlineData(2, 0, "SPIN (TICKETS: 2)", 1)]
    [InlineData(1, -1, "FREE SPIN", 1)]
    public void SpinTakesTheFreeTurnBeforeATicket(int tickets, int lastDraw, string label, int ticketsLeft)
    {
        Lobby("{'story':1,'tickets':" + tickets + ",'lottery':{'last':'" + Day(lastDraw) + "'}}");
        Tap("IMG_DrawIcon");
        Assert.Equal(label, TextOf(Show(), "BTN_Spin/TMP_SpinLabel"));
        Tap("BTN_Spin");
        WaitForToast();
        Assert.Equal(ticketsLeft, Save().tickets);
        Assert.Equal(Day(0), Save().lottery.last);
    }

    [Fact]
    public void ShopSellsForCoinsSaysWhatIsMissingAndLedgerListsIt()
    {
        Lobby();
        Tap("IMG_ShopIcon");
        Tap("ITEM_MasterKey/BTN_Buy");
        // A master key costs 700, so two purchases take 1,500 down to 100, and a third falls 600
        // short.
        Tap("ITEM_MasterKey/BTN_Buy");
        List<string> lines = Show();
        Assert.Equal("Bought MASTER KEY", TextOf(lines, "10_toast/TMP_Message"));
        Assert.Equal("100", TextOf(lines, "05_shop/IMG_BG/IMG_CoinPanel/TMP_CoinBalance"));
        Assert.Equal("OWNED: 2", TextOf(lines, "ITEM_MasterKey/TMP_ItemCount"));

        Tap("ITEM_MasterKey/BTN_Buy");
        Assert.Equal("You need 600 more coins", TextOf(Show(), "10_toast/TMP_Message"));
        Assert.Contains("[sound] play SFX_Error_0", Printed);
        Assert.Equal(100, Save().coins);
        Assert.Equal(2, Save().items.key);

        // The ledger tab replaces the item list and shows the newest entry first at row 1.
        Tap("BTN_LedgerTab");
        lines = Show();
        Assert.False(Has(lines, "GRP_Items/ITEM_Hammer"));
        Assert.Equal("-1,400", TextOf(lines, "TMP_SpentValue"));
        Assert.Equal("100", TextOf(lines, "TMP_BalanceValue"));
        Assert.Equal("SHOP - MASTER KEY", TextOf(lines, "LedgerRow_1/TMP_ActivityTitle"));
        Assert.Equal("-700", TextOf(lines, "LedgerRow_1/TMP_ActivityAmount"));
        Assert.False(Has(lines, "LedgerRow_2/TMP_ActivityTitle"));
    }

    [Fact]
    public void LedgerNamesEachEntryAndSumsEarnedAndSpent()
    {
        // Seeds one entry of each ledger kind plus a plain text note, so each is shown with its
        // own title format.
        Lobby("{'story':1,'coins':2345,'ledger':[{'note':'ledger.game_clear|rush|3','amount':120,'time':'Jan 2, 10:00 AM'},"
            + "{'note':'ledger.shop|hammer','amount':-400},{'note':'ledger.ad_revive|5','amount':0},"
            + "{'note':'ledger.checkin|7','amount':1000},{'note':'ledger.lucky_draw','amount':300},{'note':'old note','amount':-5}]}");
        Tap("IMG_ShopIcon");
        Tap("BTN_LedgerTab");
        List<string> lines = Show();
        string[] titles = { "GAME CLEAR - RUSH HOUR LV 3", "SHOP - HAMMER", "AD REVIVE +5 MOVES", "CHECK-IN - DAY 7", "LUCKY DRAW", "old note" };
        // A zero amount, like the ad revive, shows no amount text at all.
        string[] amounts = { "+120", "-400", null, "+1,000", "+300", "-5" };
        for (int i = 0; i < titles.Length; i++)
        {
            Assert.Equal(titles[i], TextOf(lines, "LedgerRow_" + i + "/TMP_ActivityTitle"));
            Assert.Equal(amounts[i], TextOf(lines, "LedgerRow_" + i + "/TMP_ActivityAmount"));
        }
        Assert.Equal("Jan 2, 10:00 AM", TextOf(lines, "LedgerRow_0/TMP_ActivityTime"));
        // Earned is 120 + 1,000 + 300 = 1,420 and spent is -400 - 5 = -405. The balance comes from
        // the saved coins, not from the ledger total.
        Assert.Equal("+1,420", TextOf(lines, "TMP_EarnedValue"));
        Assert.Equal("-405", TextOf(lines, "TMP_SpentValue"));
        Assert.Equal("2,345", TextOf(lines, "TMP_BalanceValue"));
    }

    [Fact]
    public void ProfileShowsStatsAndProgressAndSavesNameAndAvatar()
    {
        Lobby("{'story':1,'stats':{'clears':7,'served':40,'best':900,'earned':2500},'cleared':{'classic':4,'rush':2}}");
        Tap("IMG_ProfileIcon");
        List<string> lines = Show();
        Assert.Equal("LEVEL 3", TextOf(lines, "GRP_PlayerBar/IMG_PlayerLevelBG/TMP_PlayerLevel"));
        Assert.Matches("^ID: CFM-[A-Z0-9]{4}$", TextOf(lines, "GRP_PlayerBar/TMP_PlayerDescription"));
        Assert.Equal(new[] { "7", "40", "900", "2,500" },
            new[] { "GRP_LevelsCleared", "GRP_SetsServed", "GRP_BestScore", "GRP_CoinsEarned" }.Select(g => TextOf(lines, g + "/TMP_Count")));
        Assert.Equal(new[] { "4/20", "2/20", "0/20" },
            new[] { "GRP_ClassicStand", "GRP_RushHour", "GRP_SealedStand" }.Select(g => TextOf(lines, g + "/TMP_ProgressValue")));
        // Avatar 1 is selected by default, and picking avatar 5 saves sprite index 11.
        Assert.True(Has(lines, "IMG_Avatar1/IMG_Select"));

        Type("INP_PlayerName", "Rosa_42");
        Tap("BTN_Save");
        Assert.Equal("Name saved", TextOf(Show(), "10_toast/TMP_Message"));
        Tap("IMG_Avatar5");
        lines = Show();
        Assert.Equal("Avatar updated", TextOf(lines, "10_toast/TMP_Message"));
        Assert.True(Has(lines, "IMG_Avatar5/IMG_Select"));
        Assert.False(Has(lines, "IMG_Avatar1/IMG_Select"));
        Assert.Equal("spr_item_11", SpriteOf(lines, "GRP_PlayerBar/BTN_PlayerAvatar/IMG_PlayerAvatarIcon"));
        Assert.Equal(11, Save().player.avatar);

        Tap("08_profile/IMG_BG/BTN_ClosePause");
        lines = Show();
        Assert.Equal("Rosa_42", TextOf(lines, "IMG_PlayerBarBG/TMP_PlayerName"));
        Assert.Equal("spr_item_11", SpriteOf(lines, "IMG_PlayerBarBG/BTN_PlayerAvatar/IMG_PlayerAvatarIcon"));
    }

    [Theory]
    [InlineData("Al", null)]
    [InlineData("a!b", null)]
    [InlineData("  Bo b!! ", "Bob")]
    [InlineData("Player_One-2024_Extra", "Player_One-2024_")]
    public void NameKeepsLettersDigitsUnderscoreAndDashFromThreeToSixteen(string typed, string saved)
    {
        Lobby();
        Tap("IMG_ProfileIcon");
        Type("INP_PlayerName", typed);
        Tap("BTN_Save");
        string toast = saved == null ? "Name too short - use at least 3 letters, digits, _ or -" : "Name saved";
        Assert.Equal(toast, TextOf(Show(), "10_toast/TMP_Message"));
        Assert.Equal(saved ?? "LuckyPlayer", Save().player.name);
    }

    [Fact]
    public void SettingsSaveTheTogglesShowStatusAndVersionAndOpenTheLedger()
    {
        Lobby();
        Tap("BTN_Settings");
        List<string> lines = Show();
        Assert.Equal("Saved on this device", TextOf(lines, "GRP_About/IMG_SoundFxRow/TMP_RowValue"));
        Assert.Equal("1.0", TextOf(lines, "GRP_About/IMG_MusicRow/TMP_RowDescription"));

        Tap("GRP_Audio/IMG_MusicRow/TGL_Img");
        // The sound row is tapped on the row itself rather than on its toggle image, so the test
        // checks that the whole row toggles.
        Tap("GRP_Audio/IMG_SoundFxRow");
        Tap("GRP_Display/IMG_MusicRow/TGL_Img");
        lines = Show();
        Assert.Equal(new[] { "off", "off", "on" },
            new[] { "GRP_Audio/IMG_MusicRow", "GRP_Audio/IMG_SoundFxRow", "GRP_Display/IMG_MusicRow" }.Select(r => SpriteOf(lines, r + "/TGL_Img")));
        SaveSettings settings = Save().settings;
        Assert.False(settings.bgm);
        Assert.False(settings.sfx);
        Assert.True(settings.reduceMotion);

        // The data row button closes settings and opens the ledger, which for a fresh save shows
        // 1,500 coins and an empty message.
        Tap("GRP_Data/IMG_MusicRow/Button");
        lines = Show();
        Assert.False(Has(lines, "11_setting/IMG_BG"));
        Assert.Equal("1,500", TextOf(lines, "TMP_BalanceValue"));
        Assert.Equal("No coin activity yet", TextOf(lines, "LedgerRow_0/TMP_ActivityTitle"));
    }

    [Fact]
    public void ResetWaitsForTheConfirmAndKeepsTheLanguage()
    {
        Lobby("{'story':1,'coins':99,'settings':{'localeId':'fr'}}");
        Tap("BTN_Settings");
        Tap("GRP_Data/IMG_SoundFxRow/Button");
        Assert.True(Has(Show(), "GRP_ResetSave/IMG_BG/BTN_Confirm"));
        // Cancel must close the dialog without touching the save.
        Tap("GRP_ResetSave/IMG_BG/BTN_Cancel");
        Assert.False(Has(Show(), "GRP_ResetSave/IMG_BG/BTN_Confirm"));
        Assert.Equal(99, Save().coins);

        Tap("GRP_Data/IMG_SoundFxRow/Button");
        Tap("GRP_ResetSave/IMG_BG/BTN_Confirm");
        GameSaveData save = Save();
        // Reset brings back the fresh-save values, including an unseen intro, but keeps the saved
        // language.
        Assert.Equal(1500, save.coins);
        Assert.Equal(0, save.story);
        Assert.Equal("fr", save.settings.localeId);
        List<string> lines = Show();
        Assert.False(Has(lines, "11_setting/IMG_BG"));
        Assert.Equal("1,500", TextOf(lines, "IMG_PlayerBarBG/IMG_CoinBalanceBG/TMP_CoinBalance"));
    }

    [Fact]
    public void HelpFaqsOpenAndCloseAndReplayIntroPlaysTheStory()
    {
        Lobby();
        Tap("IMG_HelpIcon");
        Wait(0.1f);
        List<string> lines = Show();
        Assert.Equal("TAP A FRUIT", TextOf(lines, "ITEM_Basic_1/IMG_BG/TMP_Title"));
        Assert.True(Has(lines, "ITEM_Basic_6/IMG_BG/TMP_Content"));
        Assert.Equal("6", SpriteOf(lines, "ITEM_Basic_6/IMG_Num"));
        Assert.Equal("How do I clear a level?", TextOf(lines, "ITEM_Faq_1/IMG_BG/TMP_Title"));
        Assert.True(Has(lines, "ITEM_Faq_12/IMG_BG/TMP_Title"));
        // Dump order follows layout order, so the indexes must rise: the basics, then the replay
        // button, the FAQ heading and the FAQ items.
        int[] order = new[] { "ITEM_Basic_6/IMG_BG", "BTN_ReplayIntro", "TMP_SectionFaq/Image", "ITEM_Faq_1/IMG_BG" }
            .Select(p => lines.FindIndex(l => (l + " ").Contains("/" + p + " "))).ToArray();
        Assert.Equal(order.OrderBy(i => i), order);
        // FAQ 2 starts expanded and FAQ 3 collapsed. The toggles below flip each item on its own.
        Assert.True(Has(lines, "ITEM_Faq_2/IMG_BG/TMP_Content"));
        Assert.False(Has(lines, "ITEM_Faq_3/IMG_BG/TMP_Content"));

        Tap("ITEM_Faq_1/BTN_FAQToggle");
        Tap("ITEM_Faq_3/BTN_FAQToggle");
        lines = Show();
        Assert.False(Has(lines, "ITEM_Faq_1/IMG_BG/TMP_Content"));
        Assert.True(Has(lines, "ITEM_Faq_3/IMG_BG/TMP_Content"));

        Tap("BTN_ReplayIntro");
        lines = Show();
        Assert.False(Has(lines, "06_help/IMG_BG"));
        Assert.Equal("GOOD MORNING!", TextOf(lines, "TMP_StoryTitle"));
        FinishStory();
        Assert.True(Has(Show(), "03_lobby/IMG_PlayerBarBG"));
    }

    [Fact]
    public void ToastHoldsThenFadesAndANewMessageStartsAgain()
    {
        Lobby();
        Tap("IMG_ShopIcon");
        Tap("ITEM_Hammer/BTN_Buy");
        Assert.Equal("Bought HAMMER", TextOf(Show(), "10_toast/TMP_Message"));
        // The second purchase comes 1 s after the first. At 2.9 s after the first message the new
        // one must still show, and 0.5 s later it must be gone, so a new message restarts the hold
        // time.
        Wait(1f);
        Tap("ITEM_Shuffle/BTN_Buy");
        Wait(1.9f);
        Assert.Equal("Bought SHUFFLE", TextOf(Show(), "10_toast/TMP_Message"));
        Wait(0.5f);
        Assert.False(Has(Show(), "10_toast/TMP_Message"));
    }

    [Fact]
    public void ProgressPersistsAndAnUnreadableSaveGivesAFreshOne()
    {
        Lobby();
        Tap("BTN_SealedStand");
        Tap("IMG_ShopIcon");
        Tap("ITEM_Hammer/BTN_Buy");
        Lobby(null);
        List<string> lines = Show();
        Assert.Equal("SEALED STAND · LEVEL 1", TextOf(lines, "TMP_SelectedModeInfo"));
        // The sealed mode choice and the hammer purchase (1,500 - 400) survive the restart.
        Assert.Equal("1,100", TextOf(lines, "IMG_PlayerBarBG/IMG_CoinBalanceBG/TMP_CoinBalance"));

        // Broken JSON must log a warning and start a fresh save, with the intro again and the
        // classic mode.
        File.WriteAllText(SaveFile, "{\"coins\": 12, broken");
        Lobby(null);
        Assert.Contains(Printed, l => l.StartsWith("[warning] [SaveService] Could not read save file", StringComparison.Ordinal));
        Assert.Equal("GOOD MORNING!", TextOf(Show(), "TMP_StoryTitle"));
        FinishStory();
        Assert.Equal("1,500", TextOf(Show(), "IMG_PlayerBarBG/IMG_CoinBalanceBG/TMP_CoinBalance"));
        Assert.Equal("classic", Save().selectedMode);
    }

    [Fact]
    public void ASaveFileThatCannotBeReadIsNotOverwritten()
    {
        File.WriteAllText(SaveFile, "{\"story\":1,\"coins\":4321}");
        // An exclusive lock during launch makes the game's read fail. The lock is released before
        // play, so any write after that could replace the file.
        using (new FileStream(SaveFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            LaunchToStart();
        }
        Tap("BTN_GameStart");
        FinishStory();
        Assert.Contains(Printed, l => l.StartsWith("[warning] [SaveService] Could not read save file", StringComparison.Ordinal));
        // The coins must still be the seeded 4,321, because the game must not overwrite a save it
        // could not read.
        Assert.Equal(4321, Save().coins);
    }

    [Fact]
    public void SettingsSayTheSaveIsUnavailableWhenItCannotBeWritten()
    {
        // A folder at the save path makes every write fail.
        Directory.CreateDirectory(SaveFile);
        Lobby(null);
        FinishStory();
        Tap("BTN_Settings");
        Assert.Equal("Save unavailable - progress may be lost", TextOf(Show(), "GRP_About/IMG_SoundFxRow/TMP_RowValue"));
    }

    /// <summary>
    /// A revive date from yesterday resets the count to 0, while today's date keeps 5. Either way,
    /// the date becomes today.
    /// </summary>
    [Theory]
    [InlineData(-1, 0)]
    [InlineData(0, 5)]
    public void DailyReviveCountStartsAgainOnANewDay(int reviveDay, int count)
    {
        Lobby("{'story':1,'ads':{'reviveCount':5,'reviveDate':'" + Day(reviveDay) + "'}}");
        Tap("BTN_RushStand");
        Assert.Equal(count, Save().ads.reviveCount);
        Assert.Equal(Day(0), Save().ads.reviveDate);
    }

    [Fact]
    public void MusicStartsOnTheFirstTapAndSoundsFollowTheSettings()
    {
        File.WriteAllText(SaveFile, "{\"story\":1}");
        LaunchToStart();
        // No sound may play before the first tap. The start tap begins the music loop and also
        // plays a tap sound.
        Assert.DoesNotContain(Printed, l => l.StartsWith("[sound]", StringComparison.Ordinal));
        Tap("BTN_GameStart");
        Assert.Contains("[sound] loop BGM_RetroFruitStand", Printed);
        Assert.Contains("[sound] play SFX_Tap_0", Printed);

        Tap("BTN_Settings");
        // Sound effects are switched off first, so the music toggle and the close tap that follow
        // play no tap sound, and the only sound line must be the music stop.
        Tap("GRP_Audio/IMG_SoundFxRow/TGL_Img");
        Printed.Clear();
        Tap("GRP_Audio/IMG_MusicRow/TGL_Img");
        Tap("BTN_ClosePause");
        Assert.Equal(new[] { "[sound] stop BGM_RetroFruitStand" }, Printed.Where(l => l.StartsWith("[sound]", StringComparison.Ordinal)));

        Printed.Clear();
        Lobby(null);
        Tap("BTN_Settings");
        // With music saved as off, a relaunch and opening settings must stay silent until music is
        // switched back on.
        Assert.DoesNotContain(Printed, l => l.StartsWith("[sound]", StringComparison.Ordinal));
        Tap("GRP_Audio/IMG_MusicRow/TGL_Img");
        Assert.Contains("[sound] loop BGM_RetroFruitStand", Printed);
    }
}
