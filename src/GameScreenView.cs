/*
 * Runs one level of the fruit-shelf puzzle on a prefab UI: finds HUD, shelf and fruit-bar nodes,
 * clones shelf templates per LevelDefinition, and mirrors a GameLevelState onto them after every
 * action. Initialize builds the static UI once through EnsureStaticUi, then StartLevel rebuilds
 * the board; later calls only rebuild the level. Taps and drags from FruitSlotView and
 * ShelfHitView reach GameLevelState, and AfterBoardAction refreshes views and checks for a win or
 * a loss. The paused, ended and adPlaying flags gate input and the timer, and a no-moves loss can
 * pass through a rewarded-ad offer first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

[DisallowMultipleComponent]
public class GameScreenView : MonoBehaviour
{
    // --- Ad-revival prompt (when the player runs out of moves) ---
    private PopViewScreenView popView;
    /// <summary>
    /// Set while a rewarded ad plays; Update stops ticking the level timer while it is true, and
    /// IsAdPlaying exposes it.
    /// </summary>
    private bool adPlaying;
    /// <summary>
    /// Limits the ad revive to one per level; CompleteAdRevive sets it and StartLevel resets it.
    /// </summary>
    private bool revivedThisLevel;
    private string pendingFailReason;
    private string pendingFailSubtitle;

    /// <summary>
    /// Only this reason switches the lose panel to its time-up group; any other reason, including
    /// FailReasonNoMoves, shows the no-moves group.
    /// </summary>
    private const string FailReasonTimeUp = "time_up";
    /// <summary>
    /// Only this reason can lead to the ad revive offer in FailLevel.
    /// </summary>
    private const string FailReasonNoMoves = "no_moves";
    private const int ReviveMoves = GameDefinitions.AdReviveMoveBonus;
    /// <summary>
    /// Moves added by the moves power-up, separate from the revive bonus.
    /// </summary>
    private const int MovesPowerUpMoves = 5;

    private TMP_Text pauseModeInfo;
    private TMP_Text pauseMovesCount;
    private TMP_Text pauseFruitsLeftCount;
    private TMP_Text pauseServedCount;
    private GameObject winPanel;
    private GameObject losePanel;
    private TMP_Text winModeInfo;
    private TMP_Text winSummary;
    private TMP_Text winLevelBonusValue;
    private TMP_Text winMovesBonusValue;
    private TMP_Text winServedValue;
    private TMP_Text winTotalReward;
    private GameObject winTicketBadge;
    private TMP_Text winTicketText;
    private TMP_Text winNextLabel;
    private TMP_Text loseTimeUpModeInfo;
    private TMP_Text loseNoMovesModeInfo;
    private TMP_Text loseMessage;
    private GameObject loseTimeUpGroup;
    private GameObject loseNoMovesGroup;
    private TMP_Text loseServedLabel;
    private TMP_Text loseServedValue;
    private TMP_Text loseFruitLeftLabel;
    private TMP_Text loseFruitLeftValue;
    private TMP_Text loseMovesLeftLabel;
    private TMP_Text loseMovesLeftValue;
    private TMP_Text loseNextLabel;
    /// <summary>
    /// Decides between next level and retry in HandleResultAction, and which panel
    /// HandleLocaleChanged refreshes.
    /// </summary>
    private bool resultIsWin;
    private LevelDefinition definition;
    private GameLevelState state;
    /// <summary>
    /// Set by Initialize; Update and HandleLocaleChanged do nothing before it.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Makes EnsureStaticUi run once, so HUD references, the banner and the panels are not rebuilt
    /// for each level.
    /// </summary>
    private bool staticReady;
    /// <summary>
    /// Checked by every input handler together with paused and ended; cleared when a level starts,
    /// ends or is revived.
    /// </summary>
    private bool busy;
    private bool paused;
    /// <summary>
    /// Set by WinLevel or FailLevel so a level ends only once; it blocks input and the timer until
    /// StartLevel or CompleteAdRevive clears it.
    /// </summary>
    private bool ended;
    private RectTransform rootRect;
    private Canvas canvas;
    private TMP_Text levelTitle;
    private TMP_Text modeName;
    private TMP_Text movesText;
    private TMP_Text leftText;
    private TMP_Text shelvesText;
    private TMP_Text fruitTypesText;
    private TMP_Text objectiveTitle;
    private TMP_Text objectiveDescription;
    private TMP_Text timeText;
    private RectTransform progressFill;
    private Transform leftFrontContent;
    private Transform rightFrontContent;
    private Transform leftBackContent;
    private Transform rightBackContent;
    private GameObject leftFrontShelfTemplate;
    private GameObject rightFrontShelfTemplate;
    private GameObject leftBackShelfTemplate;
    private GameObject rightBackShelfTemplate;
    private GameObject shelfLockTemplate;
    private Transform fruitContent;
    private GameObject fruitItemTemplate;
    private Material selectedFruitGlowMaterial;
    /// <summary>
    /// Glow material created here when none was supplied; this view owns it and destroys it in
    /// OnDestroy.
    /// </summary>
    private Material runtimeSelectedGlowMaterial;
    private GameObject timeBadgeRoot;
    private TMP_Text bannerText;
    private CanvasGroup bannerGroup;
    private Button backButton;
    private Button pauseButton;
    private Button hammerButton;
    private Button movesButton;
    private Button shuffleButton;
    private Button keyButton;
    private TMP_Text hammerCount;
    private TMP_Text movesCount;
    private TMP_Text shuffleCount;
    private TMP_Text keyCount;
    private TMP_Text textTemplate;
    private TMP_Text bodyTemplate;
    private TMP_Text buttonTemplate;
    private GameObject dragGhost;
    private GameObject pausePanel;
    /// <summary>
    /// Running banner animation, kept so a new banner can stop it first.
    /// </summary>
    private Coroutine bannerRoutine;
    /// <summary>
    /// Filled by ApplyWinRewards and read by ShowResult and UpdateWinPanel; reset to 0 in
    /// StartLevel.
    /// </summary>
    private int lastRewardCoins;
    private int lastServedCoins;
    private int lastTicket;

    public bool IsAdPlaying { get { return adPlaying; } }

    /// <summary>Instantiates and hides the PopViewScreen prefab.</summary>
    private void BuildPopView()
    {
        GameObject popObject = InstantiatePanel("Prefab/12_popview", "AdPopView");
        if (popObject == null)
        {
            return;
        }
        // If the prefab fails to load, popView stays null and OfferAdRevive goes straight to the
        // lose panel.
        popView = popObject.GetComponent<PopViewScreenView>();
        if (popView == null)
        {
            popView = popObject.AddComponent<PopViewScreenView>();
        }
    }

    private bool IsPopViewVisible()
    {
        // Uses activeSelf, so Escape cancels the prompt only while it is shown.
        return popView != null && popView.gameObject.activeSelf;
    }

    private bool CanOfferAdRevive()
    {
        // Two caps apply: the per-level flag and the daily check in SaveService.
        if (revivedThisLevel)
        {
            return false;
        }
        return SaveService.CanAdReviveToday();
    }

    /// <summary>Shows the "Watch an ad for 5 moves?" prompt instead of the lose panel.</summary>
    private void OfferAdRevive(string reason, string subtitle)
    {
        if (popView == null)
        {
            // Without the prompt prefab the failure still ends in the lose panel.
            ShowResult(false, reason, subtitle);
            return;
        }
        // The fail reason and subtitle are kept so a declined or retried offer can still build the
        // lose panel.
        pendingFailReason = reason;
        pendingFailSubtitle = subtitle;
        PopViewContent content = new PopViewContent
        {
            Title = L.Get("pop.out_of_moves"),
            Badge = L.F("pop.ad_moves_badge", ReviveMoves),
            Body = L.Get("pop.ad_body"),
            ConfirmText = L.Get("pop.watch_ad"),
            CancelText = L.Get("pop.end_run")
        };
        // Confirm starts the rewarded ad; cancel builds the lose panel.
        popView.Show(content, OnAdReviveConfirmed, OnAdReviveDeclined);
    }

    private void OnAdReviveDeclined()
    {
        ShowResult(false, pendingFailReason, pendingFailSubtitle);
    }

    private void OnAdReviveConfirmed()
    {
        // Set before the ad starts so the timer stays frozen while it plays.
        adPlaying = true;
        // Success calls CompleteAdRevive; failure calls HandleAdReviveFailed with a reason string.
        AdMobService.ShowRewarded(AdPlacement.Revive, CompleteAdRevive, HandleAdReviveFailed);
    }

    private void HandleAdReviveFailed(string reason)
    {
        // The offer is shown again with the same reason and subtitle, so the player can retry the
        // ad or end the run; revivedThisLevel stays false here.
        adPlaying = false;
        Debug.LogWarning("[GameScreen] Ad revive failed: " + reason);
        ShowBanner(L.Get("pop.ad_not_ready"), 1.2f, 22f);
        OfferAdRevive(pendingFailReason, pendingFailSubtitle);
    }

    private void CompleteAdRevive()
    {
        // Clearing ended and busy reopens the input that FailLevel closed; the revive is recorded,
        // then the moves are added and the HUD is refreshed.
        adPlaying = false;
        revivedThisLevel = true;
        ended = false;
        busy = false;
        SaveService.RecordAdRevive();
        state.AddMoves(ReviveMoves);
        RefreshHud();
        GameAudio.PlaySfx(GameSfx.Buy, 0);
        ShowBanner(L.F("pop.ad_moves_badge", ReviveMoves), 1.2f, 30f);
    }

    // --- Celebration banner ---
    private void BuildBanner()
    {
        GameObject bannerObject = new GameObject("Banner", typeof(RectTransform), typeof(CanvasGroup));
        // Parented to the screen root, centred 95 units above the middle, 640 by 110 units.
        bannerObject.transform.SetParent(transform, false);

        RectTransform rect = (RectTransform)bannerObject.transform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = new Vector2(0, 95);
        rect.sizeDelta = new Vector2(640, 110);

        bannerGroup = bannerObject.GetComponent<CanvasGroup>();
        // An invisible banner must never take taps, so alpha starts at 0 with raycasts and
        // interaction off.
        bannerGroup.alpha = 0f;
        bannerGroup.blocksRaycasts = false;
        bannerGroup.interactable = false;

        // Cloned from textTemplate; if that template is missing, bannerText stays null and
        // ShowBanner does nothing. The initial text is replaced by every ShowBanner call.
        bannerText = CreateText(bannerObject.transform, "BannerText", textTemplate, "NICE!", 44f,
            new Color(1f, 0.85f, 0.32f), TextAlignmentOptions.Center, Vector2.zero, new Vector2(640, 110));
        if (bannerText != null)
        {
            // The outline gives the banner text a dark edge, offset 3 units right and 3 units
            // down.
            Outline outline = bannerText.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.28f, 0.07f, 0.01f);
            outline.effectDistance = new Vector2(3, -3);
        }
    }

    // --- Pause / win / lose overlays ---
    private void BuildPanels()
    {
        // Each panel is instantiated inactive under the screen root; ShowOverlay later moves the
        // shown one to the front.
        BuildPausePanel();
        BuildWinPanel();
        BuildLosePanel();
        BuildPopView();
    }

    private GameObject InstantiatePanel(string resourcePath, string panelName)
    {
        // A missing prefab returns null, and each caller then skips all lookups and bindings for
        // that panel.
        GameObject prefab = Resources.Load<GameObject>(resourcePath);
        if (prefab == null)
        {
            Debug.LogError("[GameScreen] Missing panel prefab: " + resourcePath);
            return null;
        }
        // Stays inactive until ShowOverlay or popView shows it.
        GameObject instance = Object.Instantiate(prefab, transform, false);
        instance.name = panelName;
        instance.SetActive(false);
        return instance;
    }

    /// <summary>Finds a named child of a panel prefab instance, or null.</summary>
    private static Transform PanelChild(GameObject panel, string path)
    {
        if (panel == null)
        {
            return null;
        }
        Transform child = panel.transform.Find(path);
        if (child == null)
        {
            // A missing node only logs a warning; every caller handles the null result.
            Debug.LogWarning("[GameScreen] Missing panel node: " + path);
        }
        return child;
    }

    /// <summary>Finds a TMP text inside a panel prefab instance, or null.</summary>
    private static TMP_Text PanelText(GameObject panel, string path)
    {
        Transform child = PanelChild(panel, path);
        TMP_Text text = child != null ? child.GetComponent<TMP_Text>() : null;
        if (child != null && text == null)
        {
            Debug.LogWarning("[GameScreen] Panel node is not TMP text: " + path);
        }
        return text;
    }

    /// <summary>Finds (or adds) a Button on a panel prefab node, or null.</summary>
    private static Button PanelButton(GameObject panel, string path)
    {
        Transform child = PanelChild(panel, path);
        return child != null ? UIViewUtility.EnsureButton(child) : null;
    }

    private void BuildPausePanel()
    {
        pausePanel = InstantiatePanel("Prefab/08_pause", "PausePanel");
        if (pausePanel == null)
        {
            return;
        }

        pauseModeInfo = PanelText(pausePanel, "IMG_BG/IMG_PauseModeBadge/TMP_PauseModeInfo");
        pauseMovesCount = PanelText(pausePanel, "IMG_BG/IMG_PauseStatsBG/TMP_MovesCount");
        pauseFruitsLeftCount = PanelText(pausePanel, "IMG_BG/IMG_PauseStatsBG/TMP_FruitsLeftCount");
        pauseServedCount = PanelText(pausePanel, "IMG_BG/IMG_PauseStatsBG/TMP_ServedCount");

        // Close and Resume both call ResumeGame; Quit raises ExitRequested through HandleBack, the
        // same path as the header back button.
        UIViewUtility.Bind(PanelButton(pausePanel, "IMG_BG/BTN_ClosePause"), ResumeGame);
        UIViewUtility.Bind(PanelButton(pausePanel, "IMG_BG/BTN_Resume"), ResumeGame);
        UIViewUtility.Bind(PanelButton(pausePanel, "IMG_BG/BTN_Quit"), HandleBack);
        UILocaleScreens.ApplyPausePanel(pausePanel != null ? pausePanel.transform : null);
    }

    private void BuildWinPanel()
    {
        winPanel = InstantiatePanel("Prefab/09_win", "WinPanel");
        if (winPanel == null)
        {
            return;
        }

        // UpdateWinPanel writes the three TMP_Value fields as level bonus, moves bonus and served
        // count, in the order they are looked up here.
        winModeInfo = PanelText(winPanel, "IMG_BG/IMG_PauseModeBadge/TMP_PauseModeInfo");
        winSummary = PanelText(winPanel, "IMG_BG/IMG_StandEmptySummaryBG/TMP_StandEmptySummary");
        winLevelBonusValue = PanelText(winPanel, "IMG_BG/IMG_ClearedScoreBG/GRP_SetsServed/TMP_Value");
        winMovesBonusValue = PanelText(winPanel, "IMG_BG/IMG_ClearedScoreBG/GRP_FruitLeft/TMP_Value");
        winServedValue = PanelText(winPanel, "IMG_BG/IMG_ClearedScoreBG/GRP_MovesLeft/TMP_Value");
        winTotalReward = PanelText(winPanel, "IMG_BG/IMG_TotalRewardBG/OBJ_Content/TMP_Reward_Coin");
        winTicketBadge = PanelChild(winPanel, "IMG_BG/IMG_DrawTicketBadgeBG") == null
            ? null
            : PanelChild(winPanel, "IMG_BG/IMG_DrawTicketBadgeBG").gameObject;
        // The ticket badge is shown by UpdateWinPanel only when a ticket was awarded.
        winTicketText = PanelText(winPanel, "IMG_BG/IMG_DrawTicketBadgeBG/OBJ_Content/TMP_Reward_Ticket");
        winNextLabel = PanelText(winPanel, "IMG_BG/BTN_NextLevel/TMP_Label");

        UIViewUtility.Bind(PanelButton(winPanel, "IMG_BG/BTN_ClosePause"), HandleBack);
        UIViewUtility.Bind(PanelButton(winPanel, "IMG_BG/BTN_Back"), HandleBack);
        // On the win panel this button moves to the next level; on the lose panel the same handler
        // retries.
        UIViewUtility.Bind(PanelButton(winPanel, "IMG_BG/BTN_NextLevel"), HandleResultAction);
        UILocaleScreens.ApplyWinPanel(winPanel != null ? winPanel.transform : null);
    }

    private void BuildLosePanel()
    {
        losePanel = InstantiatePanel("Prefab/10_lose", "LosePanel");
        if (losePanel == null)
        {
            return;
        }

        // Two themed groups; the active one mirrors the failure reason.
        loseTimeUpGroup = PanelChild(losePanel, "IMG_BG/GRP_TimeUp") == null
            ? null
            : PanelChild(losePanel, "IMG_BG/GRP_TimeUp").gameObject;
        loseNoMovesGroup = PanelChild(losePanel, "IMG_BG/GRP_NoMoves") == null
            ? null
            : PanelChild(losePanel, "IMG_BG/GRP_NoMoves").gameObject;
        loseTimeUpModeInfo = PanelText(losePanel, "IMG_BG/GRP_TimeUp/IMG_PauseModeBadge/TMP_PauseModeInfo");
        loseNoMovesModeInfo = PanelText(losePanel, "IMG_BG/GRP_NoMoves/IMG_PauseModeBadge/TMP_PauseModeInfo");
        // A single message node outside both groups holds the failure text for either reason.
        loseMessage = PanelText(losePanel, "IMG_BG/TMP_Message");

        loseServedLabel = PanelText(losePanel, "IMG_BG/IMG_ClearedScoreBG/GRP_SetsServed/TMP_Label");
        loseServedValue = PanelText(losePanel, "IMG_BG/IMG_ClearedScoreBG/GRP_SetsServed/TMP_Value");
        loseFruitLeftLabel = PanelText(losePanel, "IMG_BG/IMG_ClearedScoreBG/GRP_FruitLeft/TMP_Label");
        loseFruitLeftValue = PanelText(losePanel, "IMG_BG/IMG_ClearedScoreBG/GRP_FruitLeft/TMP_Value");
        loseMovesLeftLabel = PanelText(losePanel, "IMG_BG/IMG_ClearedScoreBG/GRP_MovesLeft/TMP_Label");
        loseMovesLeftValue = PanelText(losePanel, "IMG_BG/IMG_ClearedScoreBG/GRP_MovesLeft/TMP_Value");
        loseNextLabel = PanelText(losePanel, "IMG_BG/BTN_NextLevel/TMP_Label");

        UIViewUtility.Bind(PanelButton(losePanel, "IMG_BG/BTN_ClosePause"), HandleBack);
        UIViewUtility.Bind(PanelButton(losePanel, "IMG_BG/BTN_Back"), HandleBack);
        // Because resultIsWin is false after a loss, HandleResultAction replays levelNumber.
        UIViewUtility.Bind(PanelButton(losePanel, "IMG_BG/BTN_NextLevel"), HandleResultAction);
    }

    private void HandleResultAction()
    {
        // Example: winning level 7 requests 8, winning MaxLevel requests MaxLevel again, and
        // losing level 7 requests 7.
        int next = resultIsWin ? (levelNumber >= GameDefinitions.MaxLevel ? GameDefinitions.MaxLevel : levelNumber + 1) : levelNumber;
        // Panels close before the event fires, so the listener's Initialize starts from a clean
        // screen; with no listener the panels still close.
        HidePanels();
        if (NextLevelRequested != null)
        {
            NextLevelRequested(next);
        }
    }

    private bool IsResultVisible()
    {
        return (winPanel != null && winPanel.activeSelf) || (losePanel != null && losePanel.activeSelf);
    }

    private void PauseGame()
    {
        // Blocked while already paused, after the level ended or with a result shown, so Escape
        // and the pause button cannot stack overlays.
        if (paused || ended || IsResultVisible())
        {
            return;
        }
        paused = true;
        // Pausing drops hammer mode and any selected fruit.
        toolMode = "";
        ClearSelection();
        // Stats are written before the panel appears, so it never shows stale numbers.
        RefreshPausePanel();
        ShowOverlay(pausePanel);
    }

    private void RefreshPausePanel()
    {
        // Localization is reapplied on every refresh, which also serves HandleLocaleChanged.
        UILocaleScreens.ApplyPausePanel(pausePanel != null ? pausePanel.transform : null);
        if (pauseModeInfo != null)
        {
            pauseModeInfo.text = GameLocale.ModeLevelLine(modeKey, levelNumber);
        }
        if (pauseMovesCount != null)
        {
            pauseMovesCount.text = state.MovesLeft.ToString();
        }
        if (pauseFruitsLeftCount != null)
        {
            pauseFruitsLeftCount.text = state.RemainingFruits.ToString();
        }
        if (pauseServedCount != null)
        {
            pauseServedCount.text = state.Served.ToString();
        }
    }

    private void ResumeGame()
    {
        // Clearing paused lets Update resume the timer on the next frame.
        paused = false;
        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }
    }

    private void HidePanels()
    {
        // Hides every overlay including the ad prompt; used when a level starts and before a
        // result action.
        paused = false;
        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }
        if (winPanel != null)
        {
            winPanel.SetActive(false);
        }
        if (losePanel != null)
        {
            losePanel.SetActive(false);
        }
        if (popView != null)
        {
            popView.Hide();
        }
    }

    private void ShowOverlay(GameObject overlay)
    {
        if (overlay == null)
        {
            return;
        }
        overlay.SetActive(true);
        // Last sibling draws the overlay above the board, the banner and the other panels.
        overlay.transform.SetAsLastSibling();
        CanvasGroup group = overlay.GetComponent<CanvasGroup>();
        if (group == null)
        {
            return;
        }
        // Coroutines do not advance outside play mode, so the overlay appears at full alpha at
        // once.
        if (!Application.isPlaying)
        {
            group.alpha = 1f;
            return;
        }
        StartCoroutine(FadeOverlay(group));
    }

    private IEnumerator FadeOverlay(CanvasGroup group)
    {
        // Linear fade over 0.18 s on unscaled time, so it still runs when Time.timeScale is 0.
        group.alpha = 0f;
        float elapsed = 0f;
        while (elapsed < 0.18f)
        {
            elapsed += Time.unscaledDeltaTime;
            group.alpha = Mathf.Clamp01(elapsed / 0.18f);
            yield return null;
        }
        group.alpha = 1f;
    }

    // --- Timed banner ---
    private void ShowBanner(string message, float hold, float size)
    {
        if (bannerText == null || bannerGroup == null)
        {
            return;
        }
        // Text and size change at once; only the animation restarts.
        bannerText.text = message;
        bannerText.fontSize = size;
        if (!Application.isPlaying)
        {
            bannerGroup.alpha = 0f;
            return;
        }
        // Stopping the previous routine restarts the fade from zero instead of leaving two
        // routines writing alpha.
        if (bannerRoutine != null)
        {
            StopCoroutine(bannerRoutine);
        }
        bannerRoutine = StartCoroutine(BannerRoutine(hold));
    }

    private IEnumerator BannerRoutine(float hold)
    {
        bannerGroup.alpha = 0f;
        RectTransform rect = bannerText.rectTransform;
        // Pops in over 0.14 s, growing from 0.82 to 1.04 while fading in, then snaps to normal
        // size. Example: hold 1.2 keeps it on screen for about 0.14 + 1.2 + 0.22 = 1.56 s.
        rect.localScale = Vector3.one * 0.82f;

        float elapsed = 0f;
        while (elapsed < 0.14f)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / 0.14f);
            bannerGroup.alpha = t;
            rect.localScale = Vector3.one * Mathf.Lerp(0.82f, 1.04f, t);
            yield return null;
        }
        rect.localScale = Vector3.one;

        // Holds at least 0.05 s, even for a zero or negative hold.
        yield return new WaitForSecondsRealtime(Mathf.Max(0.05f, hold));

        elapsed = 0f;
        while (elapsed < 0.22f)
        {
            elapsed += Time.unscaledDeltaTime;
            bannerGroup.alpha = 1f - Mathf.Clamp01(elapsed / 0.22f);
            yield return null;
        }
        bannerGroup.alpha = 0f;
        // Cleared at the end so ShowBanner stops only routines that are still running.
        bannerRoutine = null;
    }

    // --- Win / lose ---
    private void WinLevel()
    {
        // The ended guard makes sure rewards are paid only once per level.
        if (ended)
        {
            return;
        }
        ended = true;
        busy = false;
        toolMode = "";
        ClearSelection();
        // Rewards are stored before the result is shown, because UpdateWinPanel reads
        // lastRewardCoins, lastServedCoins and lastTicket.
        ApplyWinRewards();
        GameAudio.PlaySfx(GameSfx.Win, 0);

        if (Application.isPlaying)
        {
            StartCoroutine(WinSequence());
        }
        else
        {
            // Outside play mode the result is shown directly, since coroutines do not run.
            ShowResult(true, "", "");
        }
    }

    private IEnumerator WinSequence()
    {
        ShowBanner(L.Get("game.banner.stand_empty"), 1.1f, 54f);
        // With reduce motion on, the result follows the banner without the 0.95 s pause.
        if (!SaveService.Data.settings.reduceMotion)
        {
            yield return new WaitForSecondsRealtime(0.95f);
        }
        ShowResult(true, "", "");
    }

    private void FailLevel(string reason, string subtitle)
    {
        if (ended)
        {
            return;
        }
        // Same one-time guard as WinLevel; selection and hammer mode are dropped before the fail
        // sound.
        ended = true;
        busy = false;
        toolMode = "";
        ClearSelection();
        GameAudio.PlaySfx(GameSfx.Fail, 0);

        // Re-checked at fire time so the once-per-level / daily caps hold
        // even if the gate state changed since this run started.
        if (reason == FailReasonNoMoves && CanOfferAdRevive())
        {
            OfferAdRevive(reason, subtitle);
            return;
        }
        // Time-up losses, and no-moves losses without an available revive, go straight to the lose
        // panel.
        ShowResult(false, reason, subtitle);
    }

    private void ApplyWinRewards()
    {
        GameSaveData data = SaveService.Data;
        int previousBest = data.cleared.Get(modeKey);
        // A first clear means the level is above the best level recorded as cleared for this mode.
        bool firstClear = levelNumber > previousBest;

        // Example: BaseReward 100, 3 moves left and 6 served give 100 + 3×8 = 124 plus 6×2 = 12,
        // so 136 coins are added.
        lastRewardCoins = definition.BaseReward + state.MovesLeft * 8;
        lastServedCoins = state.Served * 2;
        lastTicket = 0;
        // A first clear of level 1 always gives one ticket; other first clears give one with
        // probability 0.35; replays give none.
        if (firstClear && levelNumber == 1)
        {
            lastTicket = 1;
        }
        else if (firstClear && UnityEngine.Random.value < 0.35f)
        {
            lastTicket = 1;
        }

        SaveService.AddCoins(lastRewardCoins + lastServedCoins,
            "ledger.game_clear|" + modeKey + "|" + levelNumber);
        // Max keeps a replay of a lower level from lowering stored progress.
        data.cleared.Set(modeKey, Mathf.Max(previousBest, levelNumber));
        data.stats.clears++;
        data.stats.served += state.Served;
        data.stats.best = Mathf.Max(data.stats.best, state.Score);
        data.tickets += lastTicket;
        // All save changes above are written by this single SaveNow.
        SaveService.SaveNow();
    }

    private void ShowResult(bool win, string reason, string subtitle)
    {
        // Engagement counter: round finished (W/L).
        if (AdMobEngagement.RecordRoundCompleted())
        {
            AdMobService.NotifyNonRewardedAdsUnlocked();
        }

        // resultIsWin and resultFailReason let HandleResultAction and HandleLocaleChanged act on
        // the shown result later.
        resultIsWin = win;
        // The fail reason is stored so a locale change can rebuild the lose panel.
        resultFailReason = reason;
        // A result replaces the pause panel, and showing one result hides the other, so only one
        // overlay stays active.
        if (pausePanel != null)
        {
            pausePanel.SetActive(false);
        }
        if (win)
        {
            // The coin sound plays only when the total payout is above zero.
            if (lastRewardCoins + lastServedCoins > 0)
            {
                GameAudio.PlaySfx(GameSfx.Coin, 0);
            }
            UpdateWinPanel();
            ShowOverlay(winPanel);
            if (losePanel != null)
            {
                losePanel.SetActive(false);
            }
            // Confetti is spawned after the win panel is shown and is parented to it.
            PlayConfetti();
        }
        else
        {
            UpdateLosePanel(reason, subtitle);
            ShowOverlay(losePanel);
            if (winPanel != null)
            {
                winPanel.SetActive(false);
            }
        }
    }

    private void UpdateWinPanel()
    {
        // Localization is reapplied first; the dynamic values below then overwrite the localized
        // texts.
        UILocaleScreens.ApplyWinPanel(winPanel != null ? winPanel.transform : null);
        if (winModeInfo != null)
        {
            winModeInfo.text = GameLocale.ModeLevelLine(modeKey, levelNumber);
        }
        if (winSummary != null)
        {
            winSummary.text = L.F("result.win_summary", state.Served, state.MovesLeft);
        }
        if (winLevelBonusValue != null)
        {
            winLevelBonusValue.text = "+" + definition.BaseReward;
        }
        if (winMovesBonusValue != null)
        {
            // Same formula as ApplyWinRewards, so the shown moves bonus matches what was paid.
            winMovesBonusValue.text = "+" + (state.MovesLeft * 8);
        }
        if (winServedValue != null)
        {
            winServedValue.text = state.Served.ToString();
        }
        if (winTotalReward != null)
        {
            winTotalReward.text = "+" + (lastRewardCoins + lastServedCoins);
        }
        if (winTicketBadge != null)
        {
            winTicketBadge.SetActive(lastTicket > 0);
        }
        if (winTicketText != null)
        {
            winTicketText.text = L.F("result.draw_ticket", lastTicket);
        }
        if (winNextLabel != null)
        {
            // At MaxLevel the button says replay, matching HandleResultAction requesting the same
            // level.
            winNextLabel.text = levelNumber >= GameDefinitions.MaxLevel ? L.F("result.replay_max", GameDefinitions.MaxLevel) : L.Get("result.next_level");
        }
    }

    private void UpdateLosePanel(string reason, string subtitle)
    {
        UILocaleScreens.ApplyLosePanel(losePanel != null ? losePanel.transform : null);
        // Any reason other than time_up shows as out of moves, including an empty reason.
        bool timeUp = reason == FailReasonTimeUp;
        string modeLevel = GameLocale.ModeLevelLine(modeKey, levelNumber);
        if (loseTimeUpModeInfo != null)
        {
            loseTimeUpModeInfo.text = modeLevel;
        }
        if (loseNoMovesModeInfo != null)
        {
            loseNoMovesModeInfo.text = modeLevel;
        }
        if (loseTimeUpGroup != null)
        {
            loseTimeUpGroup.SetActive(timeUp);
        }
        if (loseNoMovesGroup != null)
        {
            loseNoMovesGroup.SetActive(!timeUp);
        }
        // The active group's headline carries the failure reason.
        if (loseMessage != null)
        {
            loseMessage.text = timeUp ? L.Get("result.lose_time_msg") : L.Get("result.lose_moves_msg");
        }
        if (loseServedLabel != null)
        {
            loseServedLabel.text = L.Get("result.sets_served");
        }
        if (loseServedValue != null)
        {
            loseServedValue.text = state.Served.ToString();
        }
        if (loseFruitLeftLabel != null)
        {
            loseFruitLeftLabel.text = L.Get("result.fruit_left");
        }
        if (loseFruitLeftValue != null)
        {
            loseFruitLeftValue.text = state.RemainingFruits.ToString();
        }
        if (loseMovesLeftLabel != null)
        {
            loseMovesLeftLabel.text = L.Get("result.moves_left");
        }
        if (loseMovesLeftValue != null)
        {
            loseMovesLeftValue.text = state.MovesLeft.ToString();
        }
        if (loseNextLabel != null)
        {
            // The lose panel's next button always retries.
            loseNextLabel.text = L.Get("common.retry");
        }
    }

    // --- Confetti ---
    private void PlayConfetti()
    {
        if (winPanel == null)
        {
            return;
        }
        // Skipped entirely with reduce motion on, and when the win panel is missing.
        if (SaveService.Data.settings.reduceMotion)
        {
            return;
        }

        // Removes pieces left from an earlier win before spawning new ones.
        ClearConfetti();

        Color[] colors = new[]
        {
            new Color(1f, 0.78f, 0.2f), new Color(1f, 0.25f, 0.56f), new Color(0.36f, 0.9f, 0.52f),
            new Color(0.33f, 0.91f, 0.89f), new Color(1f, 0.95f, 0.72f)
        };
        List<ConfettiData> pieces = new List<ConfettiData>();
        // 54 pieces spawn in a band 700 units wide and 420 to 760 units above the panel centre.
        // Each gets a random size, a palette colour, a downward velocity and a spin, and ignores
        // raycasts so panel buttons stay clickable.
        for (int i = 0; i < 54; i++)
        {
            GameObject piece = new GameObject("Confetti", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            piece.transform.SetParent(winPanel.transform, false);
            RectTransform rect = (RectTransform)piece.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(UnityEngine.Random.Range(-350f, 350f), UnityEngine.Random.Range(420f, 760f));
            rect.sizeDelta = new Vector2(UnityEngine.Random.Range(7f, 13f), UnityEngine.Random.Range(12f, 22f));
            Image image = piece.GetComponent<Image>();
            image.color = colors[UnityEngine.Random.Range(0, colors.Length)];
            image.raycastTarget = false;
            pieces.Add(new ConfettiData
            {
                rect = rect,
                image = image,
                velocity = new Vector2(UnityEngine.Random.Range(-90f, 90f), UnityEngine.Random.Range(-220f, -520f)),
                spin = UnityEngine.Random.Range(-220f, 220f)
            });
        }
        StartCoroutine(ConfettiRoutine(pieces));
    }

    private IEnumerator ConfettiRoutine(List<ConfettiData> pieces)
    {
        const float duration = 2.1f;
        const float fadeStart = 1.4f;
        float elapsed = 0f;
        // Gravity of 780 units/s² pulls each piece down every frame. Alpha stays 1 until 1.4 s,
        // then falls linearly over 0.7 s: at 1.75 s it is 1 - 0.35/0.7 = 0.5, and it reaches 0 at
        // 2.1 s, when the loop ends.
        while (elapsed < duration)
        {
            float dt = Time.unscaledDeltaTime;
            elapsed += dt;
            for (int i = 0; i < pieces.Count; i++)
            {
                ConfettiData piece = pieces[i];
                // Pieces removed early by ClearConfetti are skipped, since a destroyed
                // RectTransform compares equal to null.
                if (piece.rect == null)
                {
                    continue;
                }
                piece.velocity.y -= 780f * dt;
                piece.rect.anchoredPosition += piece.velocity * dt;
                piece.rect.Rotate(0f, 0f, piece.spin * dt);
                if (piece.image != null)
                {
                    Color c = piece.image.color;
                    c.a = Mathf.Clamp01(1f - (elapsed - fadeStart) / 0.7f);
                    piece.image.color = c;
                }
            }
            yield return null;
        }
        // Every remaining piece is destroyed when the animation ends.
        for (int i = 0; i < pieces.Count; i++)
        {
            if (pieces[i].rect != null)
            {
                Destroy(pieces[i].rect.gameObject);
            }
        }
    }

    private void ClearConfetti()
    {
        if (confetti.Count > 0)
        {
            for (int i = 0; i < confetti.Count; i++)
            {
                if (confetti[i] != null)
                {
                    DestroyObject(confetti[i]);
                }
            }
            confetti.Clear();
        }
        if (winPanel == null)
        {
            return;
        }
        // Walks children backwards so that an immediate destroy in edit mode does not shift the
        // indices still to visit; it matches the name PlayConfetti gives every piece.
        for (int i = winPanel.transform.childCount - 1; i >= 0; i--)
        {
            Transform child = winPanel.transform.GetChild(i);
            if (child.name == "Confetti")
            {
                DestroyObject(child.gameObject);
            }
        }
    }

    /// <summary>
    /// ExitRequested is raised by HandleBack; NextLevelRequested carries the level chosen by
    /// HandleResultAction.
    /// </summary>
    public event Action ExitRequested;
    public event Action<int> NextLevelRequested;

    public bool IsEnded { get { return ended; } }

    public bool IsPaused { get { return paused; } }

    public LevelDefinition Definition { get { return definition; } }

    public GameLevelState State { get { return state; } }

    /// <summary>
    /// A class rather than a struct, so the velocity changes made in ConfettiRoutine persist
    /// between frames.
    /// </summary>
    private class ConfettiData
    {
        public RectTransform rect;
        public Vector2 velocity;
        public float spin;
        public Image image;
    }

    /// <summary>
    /// Views for one shelf; index is the shelf's index in state.Shelves, which can differ from its
    /// position in shelfVisuals when a shelf clone lacks NODE_Items.
    /// </summary>
    private class ShelfVisual
    {
        public int index;
        public RectTransform root;
        public RectTransform hitRect;
        public FruitSlotView[] frontSlots;
        /// <summary>
        /// Images for the second layer, shown dimmed behind the front row.
        /// </summary>
        public Image[] backSlots;
        public CanvasGroup backGroup;
        /// <summary>
        /// Lock overlay shown while the shelf is sealed; sealText shows its chain count.
        /// </summary>
        public GameObject sealRoot;
        public GameObject sealImage;
        public TMP_Text sealText;
    }

    /// <summary>
    /// One fruit-bar entry: fruit is the fruit id, and its count and icon are recoloured by the
    /// visible count.
    /// </summary>
    private class FruitBarItem
    {
        public int fruit;
        public Image icon;
        public TMP_Text count;
        public Transform line;
    }

    /// <summary>
    /// Last fail reason, kept so a locale change can rebuild the lose panel.
    /// </summary>
    private string resultFailReason = "";
    private string modeKey = "classic";
    private int levelNumber = 1;

    /// <summary>
    /// Selected fruit, or -1 for none; selectedShelf alone decides whether a selection exists.
    /// </summary>
    private int selectedShelf = -1;
    private int selectedSlot = -1;
    /// <summary>
    /// Empty in normal play, "hammer" while the next shelf or fruit tap uses a hammer.
    /// </summary>
    private string toolMode = "";
    /// <summary>
    /// Time text colour from the prefab, restored whenever more than 15 seconds remain.
    /// </summary>
    private Color timeTextColor = Color.white;
    private readonly List<ShelfVisual> shelfVisuals = new List<ShelfVisual>();
    private readonly List<FruitBarItem> fruitBarItems = new List<FruitBarItem>();
    /// <summary>
    /// Per-fruit sprite cache; failed loads are stored too, so a missing sprite is looked up only
    /// once.
    /// </summary>
    private readonly Dictionary<int, Sprite> fruitSprites = new Dictionary<int, Sprite>();

    /// <summary>
    /// Source of the current drag, or -1 when no drag is active.
    /// </summary>
    private int dragFromShelf = -1;
    private int dragFromSlot = -1;
    /// <summary>
    /// Slot currently glowing as the drop target, or -1 when none.
    /// </summary>
    private int dragHoverShelf = -1;
    private int dragHoverSlot = -1;
    private readonly List<GameObject> confetti = new List<GameObject>();
    /// <summary>
    /// Shelves with a running shake, so a second shake on the same shelf ends at once.
    /// </summary>
    private readonly HashSet<RectTransform> shakingShelves = new HashSet<RectTransform>();

    /// <summary>
    /// Slots read this when the board is built, so it takes effect from the next board build.
    /// </summary>
    public void SetSelectedGlowMaterial(Material material)
    {
        selectedFruitGlowMaterial = material;
    }

    private void Awake()
    {
        // Cached early so drag positioning has a root even before EnsureStaticUi repeats the same
        // lookups.
        rootRect = transform as RectTransform;
        canvas = GetComponentInParent<Canvas>();
    }

    private void OnEnable()
    {
        // Subscribed only while enabled, so a disabled screen is not relocalized.
        LocaleService.Changed += HandleLocaleChanged;
    }

    private void OnDisable()
    {
        LocaleService.Changed -= HandleLocaleChanged;
    }

    private void OnDestroy()
    {
        // Only the material created at runtime is destroyed; a material passed in through
        // SetSelectedGlowMaterial is not owned here.
        if (runtimeSelectedGlowMaterial != null)
        {
            Destroy(runtimeSelectedGlowMaterial);
        }
    }

    /// <summary>
    /// Only one overlay is re-localised, in the order pause, then win, then lose. UpdateLosePanel
    /// needs only the stored fail reason.
    /// </summary>
    private void HandleLocaleChanged()
    {
        if (!initialized || definition == null || state == null)
        {
            return;
        }
        // The HUD and power-up counts are relocalized in every case, before any overlay.
        RefreshHud();
        UpdatePowerUpCounts();

        if (paused)
        {
            RefreshPausePanel();
            return;
        }
        if (resultIsWin && winPanel != null && winPanel.activeSelf)
        {
            UpdateWinPanel();
            return;
        }
        if (!resultIsWin && losePanel != null && losePanel.activeSelf)
        {
            UpdateLosePanel(resultFailReason, "");
        }
    }

    private void Update()
    {
        if (!initialized)
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            // Escape goes to the topmost layer first: an open pause panel resumes, a shown ad
            // prompt is cancelled, and only otherwise does the game pause. A shown result ignores
            // it.
            if (pausePanel != null && pausePanel.activeSelf)
            {
                ResumeGame();
            }
            else if (IsPopViewVisible())
            {
                popView.Cancel();
            }
            else if (!IsResultVisible() && !paused && !ended)
            {
                PauseGame();
            }
            // Returning here skips the timer for the frame in which Escape was handled.
            return;
        }

        // The timer runs only in timed levels, and not while paused, after the end, during an ad
        // or before a definition exists.
        if (paused || ended || adPlaying || definition == null || !definition.Timed)
        {
            return;
        }

        // Uses scaled deltaTime, unlike the UI animations, so the timer follows Time.timeScale;
        // Tick reports when time has run out.
        bool timeUp = state.Tick(Time.deltaTime);
        RefreshTimer();
        if (timeUp)
        {
            FailLevel(FailReasonTimeUp, L.Get("result.time_up"));
        }
    }

    public void Initialize(string mode, int level)
    {
        // An empty mode falls back to classic, and the level is clamped to 1..MaxLevel, so 0
        // becomes 1.
        modeKey = string.IsNullOrEmpty(mode) ? "classic" : mode;
        levelNumber = Mathf.Clamp(level, 1, GameDefinitions.MaxLevel);

        // Save data is loaded before StartLevel reads items and progress.
        SaveService.EnsureLoaded();
        initialized = true;
        EnsureStaticUi();
        StartLevel();
    }

    private void StartLevel()
    {
        // A new definition and state on every call, so retry and next level both start clean.
        definition = LevelDefinition.Create(modeKey, levelNumber);
        state = GameLevelState.Create(definition, 0);
        selectedShelf = -1;
        selectedSlot = -1;
        dragHoverShelf = -1;
        dragHoverSlot = -1;
        toolMode = "";
        busy = false;
        paused = false;
        ended = false;
        revivedThisLevel = false;
        lastRewardCoins = 0;
        lastServedCoins = 0;
        lastTicket = 0;
        // Overlays and confetti left from the previous result are removed before the new board is
        // built.
        HidePanels();
        ClearConfetti();

        // Board and fruit bar are built before the refreshes that fill them; the tap hint banner
        // comes last.
        BuildBoard();
        BuildFruitBar();
        RefreshBoard();
        RefreshHud();
        UpdatePowerUpCounts();
        ShowBanner(L.Get("game.banner.tap_fruit"), 1.5f, 28f);
    }

    // --- UI construction ---
    private void EnsureStaticUi()
    {
        if (staticReady)
        {
            return;
        }
        staticReady = true;
        rootRect = transform as RectTransform;
        canvas = GetComponentInParent<Canvas>();

        levelTitle = UIViewUtility.Text(transform, "IMG_LevelHeaderBG/TMP_LevelTitle");
        modeName = UIViewUtility.Text(transform, "IMG_LevelHeaderBG/TMP_ModeName");
        movesText = UIViewUtility.Text(transform, "IMG_LevelHeaderBG/IMG_MovesBadge/TMP_MovesRemaining");
        leftText = UIViewUtility.Text(transform, "IMG_LevelHeaderBG/TMP_FruitsLeft");
        shelvesText = UIViewUtility.Text(transform, "IMG_ObjectiveBoard/IMG_ShelvesBadge/TMP_ShelvesCount");
        fruitTypesText = UIViewUtility.Text(transform, "IMG_ObjectiveBoard/IMG_FruitTypesBadge/TMP_FruitTypesCount");
        objectiveTitle = UIViewUtility.Text(transform, "IMG_ObjectiveBoard/TMP_ObjectiveTitle");
        objectiveDescription = UIViewUtility.Text(transform, "IMG_ObjectiveBoard/TMP_ObjectiveDescription");
        progressFill = UIViewUtility.Find(transform, "IMG_LevelHeaderBG/IMG_LevelProgressBG/IMG_LevelProgressFill") as RectTransform;
        leftFrontContent = UIViewUtility.Find(transform, "IMG_GameBoardFrame/IMG_LeftShelfBG/Content");
        rightFrontContent = UIViewUtility.Find(transform, "IMG_GameBoardFrame/IMG_RightShelfBG/Content");
        leftBackContent = UIViewUtility.Find(transform, "IMG_GameBoardFrame/IMG_LeftShelfBG/IMG_LeftShelfBGBack/Content");
        rightBackContent = UIViewUtility.Find(transform, "IMG_GameBoardFrame/IMG_RightShelfBG/IMG_RightShelfBGBack/Content");
        // Each template is found and deactivated; BuildColumn clones it per shelf, so the template
        // itself never shows.
        leftFrontShelfTemplate = FindShelfTemplate(leftFrontContent);
        rightFrontShelfTemplate = FindShelfTemplate(rightFrontContent);
        leftBackShelfTemplate = FindShelfTemplate(leftBackContent);
        rightBackShelfTemplate = FindShelfTemplate(rightBackContent);
        // The lock overlay template comes from the left front shelf template, or from the right
        // one when the left has none.
        shelfLockTemplate = FindShelfLockTemplate(leftFrontShelfTemplate);
        if (shelfLockTemplate == null)
        {
            shelfLockTemplate = FindShelfLockTemplate(rightFrontShelfTemplate);
        }

        Transform fruitScroll = UIViewUtility.Find(transform, "IMG_GameBoardFrame/IMG_FruitCounterBG/Scroll View");
        if (fruitScroll != null)
        {
            fruitContent = fruitScroll.Find("Viewport/Content");
            if (fruitContent != null)
            {
                Transform template = fruitContent.Find("GRP_itemTemp");
                if (template != null)
                {
                    fruitItemTemplate = template.gameObject;
                    fruitItemTemplate.SetActive(false);
                }
            }
            ScrollRect scrollRect = fruitScroll.GetComponent<ScrollRect>();
            if (scrollRect != null)
            {
                // The fruit bar scrolls only horizontally and stops at its edges.
                scrollRect.horizontal = true;
                scrollRect.vertical = false;
                scrollRect.movementType = ScrollRect.MovementType.Clamped;
            }
        }

        // Text templates for runtime text; textTemplate is the one BuildBanner clones.
        textTemplate = UIViewUtility.Text(transform, "IMG_LevelHeaderBG/TMP_MovesRemaining");
        bodyTemplate = UIViewUtility.Text(transform, "IMG_ObjectiveBoard/TMP_ObjectiveDescription");
        buttonTemplate = UIViewUtility.Text(transform, "IMG_LevelHeaderBG/TMP_ModeName");

        Transform sideChain = UIViewUtility.Find(transform, "Image");
        if (sideChain != null)
        {
            // The node named Image is hidden during setup.
            sideChain.gameObject.SetActive(false);
        }

        backButton = UIViewUtility.Button(transform, "IMG_LevelHeaderBG/BTN_Back", true);
        pauseButton = UIViewUtility.Button(transform, "IMG_LevelHeaderBG/BTN_Pause", true);
        hammerButton = UIViewUtility.Button(transform, "PowerUpsGroup/BTN_Hammer", true);
        movesButton = UIViewUtility.Button(transform, "PowerUpsGroup/BTN_AddMoves", true);
        shuffleButton = UIViewUtility.Button(transform, "PowerUpsGroup/BTN_Shuffle", true);
        keyButton = UIViewUtility.Button(transform, "PowerUpsGroup/BTN_Key", true);
        hammerCount = UIViewUtility.Text(transform, "PowerUpsGroup/BTN_Hammer/NODE_PowerUpCount/TMP_PowerUpCount");
        movesCount = UIViewUtility.Text(transform, "PowerUpsGroup/BTN_AddMoves/NODE_PowerUpCount/TMP_PowerUpCount");
        shuffleCount = UIViewUtility.Text(transform, "PowerUpsGroup/BTN_Shuffle/NODE_PowerUpCount/TMP_PowerUpCount");
        keyCount = UIViewUtility.Text(transform, "PowerUpsGroup/BTN_Key/NODE_PowerUpCount/TMP_PowerUpCount");

        UIViewUtility.Bind(backButton, HandleBack);
        UIViewUtility.Bind(pauseButton, PauseGame);
        UIViewUtility.Bind(hammerButton, SelectHammer);
        UIViewUtility.Bind(movesButton, UseMovesPowerUp);
        UIViewUtility.Bind(shuffleButton, UseShufflePowerUp);
        UIViewUtility.Bind(keyButton, UseKeyPowerUp);

        Transform timeNode = UIViewUtility.Find(transform, "IMG_Time");
        timeBadgeRoot = timeNode != null ? timeNode.gameObject : null;
        timeText = UIViewUtility.Text(transform, "IMG_Time/TMP_MovesRemaining");
        if (timeText != null)
        {
            timeTextColor = timeText.color;
        }
        if (timeBadgeRoot != null)
        {
            // Hidden here; RefreshHud shows it only for timed levels.
            timeBadgeRoot.SetActive(false);
        }

        // BuildBanner relies on textTemplate cached above.
        BuildBanner();
        BuildPanels();
    }

    private static GameObject FindShelfTemplate(Transform content)
    {
        if (content == null)
        {
            return null;
        }
        Transform template = content.Find("Shelf_temp");
        if (template == null)
        {
            return null;
        }
        template.gameObject.SetActive(false);
        return template.gameObject;
    }

    private static GameObject FindShelfLockTemplate(GameObject shelfTemplate)
    {
        if (shelfTemplate == null)
        {
            return null;
        }
        Transform lockTemplate = shelfTemplate.transform.Find("IMG_Lock");
        return lockTemplate != null ? lockTemplate.gameObject : null;
    }

    private void BuildBoard()
    {
        // Needs both front columns; without them no shelf visuals exist and RefreshBoard does
        // nothing.
        if (leftFrontContent == null || rightFrontContent == null)
        {
            return;
        }
        ClearRuntimeChildren(leftFrontContent, leftFrontShelfTemplate);
        ClearRuntimeChildren(rightFrontContent, rightFrontShelfTemplate);
        ClearRuntimeChildren(leftBackContent, leftBackShelfTemplate);
        ClearRuntimeChildren(rightBackContent, rightBackShelfTemplate);
        shelfVisuals.Clear();
        // Shelf indices run across both columns: the left holds 0..leftShelves-1 and the right
        // continues from leftShelves. Example: 3 left and 4 right give 0–2 on the left and 3–6 on
        // the right.
        BuildColumn(leftFrontContent, leftBackContent, leftFrontShelfTemplate, leftBackShelfTemplate, 0, definition.leftShelves);
        BuildColumn(rightFrontContent, rightBackContent, rightFrontShelfTemplate, rightBackShelfTemplate, definition.leftShelves, definition.rightShelves);
    }

    private void ClearRuntimeChildren(Transform parent, GameObject template)
    {
        if (parent == null)
        {
            return;
        }
        // Backwards loop because children may be destroyed immediately in edit mode.
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Transform child = parent.GetChild(i);
            if (template != null && child.gameObject == template)
            {
                continue;
            }
            // Deactivated first because Destroy in play mode only takes effect later in the frame,
            // so old clones vanish at once.
            child.gameObject.SetActive(false);
            DestroyObject(child.gameObject);
        }
    }

    private void BuildColumn(Transform frontContent, Transform backContent, GameObject frontTemplate, GameObject backTemplate, int startShelf, int shelfCount)
    {
        if (frontContent != null)
        {
            // A column with no shelves hides both its front and back content.
            frontContent.gameObject.SetActive(shelfCount > 0);
        }
        if (backContent != null)
        {
            backContent.gameObject.SetActive(shelfCount > 0);
        }
        if (frontContent == null || frontTemplate == null)
        {
            return;
        }

        for (int local = 0; local < shelfCount; local++)
        {
            int shelfIndex = startShelf + local;
            ShelfVisual visual = new ShelfVisual { index = shelfIndex };

            GameObject shelfObject = Object.Instantiate(frontTemplate, frontContent, false);
            shelfObject.name = "Shelf_" + shelfIndex;
            shelfObject.SetActive(true);
            visual.root = (RectTransform)shelfObject.transform;

            Transform items = shelfObject.transform.Find("NODE_Items");
            // A clone without NODE_Items is discarded and gets no ShelfVisual, so that shelf index
            // has no view.
            if (items == null)
            {
                DestroyObject(shelfObject);
                continue;
            }
            visual.hitRect = items as RectTransform;
            EnsureShelfHit(items, shelfIndex);

            // Always three front slots, from nodes item1 to item3; a missing node or one without
            // an Image leaves a null entry.
            visual.frontSlots = new FruitSlotView[3];
            for (int slot = 0; slot < 3; slot++)
            {
                Transform item = items.Find("item" + (slot + 1));
                if (item == null)
                {
                    continue;
                }
                visual.frontSlots[slot] = CreateFruitSlot(item, shelfIndex, slot);
            }

            BuildSeal(visual);

            if (backContent != null && backTemplate != null)
            {
                GameObject backObject = Object.Instantiate(backTemplate, backContent, false);
                backObject.name = "BackShelf_" + shelfIndex;
                backObject.SetActive(true);
                CanvasGroup group = backObject.GetComponent<CanvasGroup>();
                if (group == null)
                {
                    group = backObject.AddComponent<CanvasGroup>();
                }
                // Back shelves start hidden and never take input; RefreshShelf raises alpha when
                // the second layer holds fruit.
                group.alpha = 0f;
                group.interactable = false;
                group.blocksRaycasts = false;
                visual.backGroup = group;

                Transform backItems = backObject.transform.Find("NODE_Items");
                visual.backSlots = new Image[3];
                if (backItems != null)
                {
                    for (int slot = 0; slot < 3; slot++)
                    {
                        Transform item = backItems.Find("item" + (slot + 1));
                        if (item == null)
                        {
                            continue;
                        }
                        Image image = item.GetComponent<Image>();
                        if (image == null)
                        {
                            continue;
                        }
                        image.raycastTarget = false;
                        visual.backSlots[slot] = image;
                    }
                }
            }

            shelfVisuals.Add(visual);
        }
    }

    private void EnsureShelfHit(Transform items, int shelfIndex)
    {
        Image hit = items.GetComponent<Image>();
        if (hit == null)
        {
            hit = items.gameObject.AddComponent<Image>();
        }
        // Fully transparent yet raycast-enabled, so taps between fruits still hit the shelf.
        hit.color = new Color(0f, 0f, 0f, 0f);
        hit.raycastTarget = true;

        ShelfHitView shelfHit = items.GetComponent<ShelfHitView>();
        if (shelfHit == null)
        {
            shelfHit = items.gameObject.AddComponent<ShelfHitView>();
        }
        shelfHit.screen = this;
        shelfHit.shelfIndex = shelfIndex;
    }

    private FruitSlotView CreateFruitSlot(Transform item, int shelfIndex, int slotIndex)
    {
        Image image = item.GetComponent<Image>();
        if (image == null)
        {
            // No Image means no slot view; callers skip null entries.
            return null;
        }
        image.preserveAspect = true;
        image.raycastTarget = true;

        Outline legacyOutline = item.GetComponent<Outline>();
        if (legacyOutline != null)
        {
            // The outline is switched off; selection feedback comes from the glow material.
            legacyOutline.enabled = false;
        }

        FruitSlotView fruitSlot = item.GetComponent<FruitSlotView>();
        if (fruitSlot == null)
        {
            fruitSlot = item.gameObject.AddComponent<FruitSlotView>();
        }
        fruitSlot.screen = this;
        fruitSlot.shelfIndex = shelfIndex;
        fruitSlot.slotIndex = slotIndex;
        fruitSlot.image = image;
        // The prefab's material is kept so FruitSlotView can switch back from the glow material.
        fruitSlot.baseMaterial = image.material;
        fruitSlot.glowMaterial = ResolveSelectedGlowMaterial();
        return fruitSlot;
    }

    private void BuildSeal(ShelfVisual shelf)
    {
        // A shelf clone may already carry an IMG_Lock copied from the template; otherwise one is
        // cloned from shelfLockTemplate. Without either, the shelf has no seal visuals.
        Transform existing = shelf.root.Find("IMG_Lock");
        GameObject lockObject = existing != null ? existing.gameObject : null;
        if (lockObject == null && shelfLockTemplate != null)
        {
            lockObject = Object.Instantiate(shelfLockTemplate, shelf.root, false);
            lockObject.name = "IMG_Lock";
        }
        if (lockObject == null)
        {
            return;
        }

        // Taps on the lock reach HandleShelfClicked, which shakes a sealed shelf or applies the
        // hammer.
        ShelfHitView hit = lockObject.GetComponent<ShelfHitView>();
        if (hit == null)
        {
            hit = lockObject.AddComponent<ShelfHitView>();
        }
        hit.screen = this;
        hit.shelfIndex = shelf.index;
        lockObject.SetActive(false);

        shelf.sealRoot = lockObject;
        Transform image = lockObject.transform.Find("Image");
        shelf.sealImage = image != null ? image.gameObject : null;
        shelf.sealText = UIViewUtility.Text(lockObject.transform, "TMP_Count");
        if (shelf.sealText == null)
        {
            // Falls back to the first TMP text under the lock, including inactive ones.
            shelf.sealText = lockObject.GetComponentInChildren<TMP_Text>(true);
        }
        if (shelf.sealText != null)
        {
            shelf.sealText.raycastTarget = false;
        }
    }

    private void BuildFruitBar()
    {
        if (fruitContent == null || fruitItemTemplate == null)
        {
            return;
        }
        ClearRuntimeChildren(fruitContent, fruitItemTemplate);
        fruitBarItems.Clear();

        // Example: fruitTypes 0 shows one entry, and a count above FruitOrder's length is cut to
        // that length.
        int fruitTypes = Mathf.Clamp(definition.fruitTypes, 1, GameLevelState.FruitOrder.Length);
        for (int i = 0; i < fruitTypes; i++)
        {
            int fruit = GameLevelState.FruitOrder[i];
            GameObject item = Object.Instantiate(fruitItemTemplate, fruitContent, false);
            item.name = "FruitCount_" + fruit;
            item.SetActive(true);

            Image icon = UIViewUtility.Image(item.transform, "ITEM/IMG_Image");
            TMP_Text count = UIViewUtility.Text(item.transform, "ITEM/TMP_Count");
            Transform line = item.transform.Find("line");

            if (icon != null)
            {
                icon.sprite = LoadFruitSprite(fruit);
                icon.preserveAspect = true;
                icon.raycastTarget = false;
            }
            if (count != null)
            {
                // Starts at 0; RefreshFruitBar, called from RefreshHud, writes the real counts
                // right after.
                count.text = "0";
                count.raycastTarget = false;
            }
            if (line != null)
            {
                // Separator lines sit between entries, so the last entry has none.
                line.gameObject.SetActive(i < fruitTypes - 1);
            }
            fruitBarItems.Add(new FruitBarItem { fruit = fruit, icon = icon, count = count, line = line });
        }
        fruitContent.gameObject.SetActive(fruitTypes > 0);
    }

    private void RefreshBoard()
    {
        for (int i = 0; i < shelfVisuals.Count; i++)
        {
            RefreshShelf(shelfVisuals[i]);
        }
    }

    private void RefreshShelf(ShelfVisual shelf)
    {
        if (shelf == null)
        {
            return;
        }

        ShelfState shelfState = state.Shelves[shelf.index];
        bool isSealed = shelfState.IsSealed;
        List<int> front = shelfState.Front;

        for (int slot = 0; slot < shelf.frontSlots.Length; slot++)
        {
            FruitSlotView slotView = shelf.frontSlots[slot];
            if (slotView == null || slotView.image == null)
            {
                continue;
            }
            // Front fruits fill slots from 0: with two fruits, slots 0 and 1 show them and slot 2
            // is transparent and not clickable.
            bool filled = slot < front.Count;
            // Highlighted only when the shelf is unsealed, this is the selected slot and it holds
            // a fruit.
            bool picked = !isSealed && selectedShelf == shelf.index && selectedSlot == slot && filled;

            if (filled)
            {
                slotView.image.sprite = LoadFruitSprite(front[slot]);
                // Sealed shelves show their fruits tinted gray and refuse raycasts, so taps fall
                // through to the shelf or lock hit area.
                slotView.image.color = isSealed ? new Color(0.55f, 0.53f, 0.58f) : Color.white;
                slotView.image.raycastTarget = !isSealed;
                slotView.SetAvailable(!isSealed);
            }
            else
            {
                slotView.image.color = new Color(1f, 1f, 1f, 0f);
                slotView.image.raycastTarget = false;
                slotView.SetAvailable(false);
            }
            slotView.SetSelected(picked);
        }

        bool hasBack = false;
        // Layers[1] is the layer right behind the front row; the back group fades in to 0.45 only
        // when that layer holds a fruit.
        List<int> back = shelfState.Layers.Count > 1 ? shelfState.Layers[1] : null;
        if (shelf.backSlots != null)
        {
            for (int slot = 0; slot < shelf.backSlots.Length; slot++)
            {
                Image image = shelf.backSlots[slot];
                if (image == null)
                {
                    continue;
                }
                if (back != null && slot < back.Count)
                {
                    image.sprite = LoadFruitSprite(back[slot]);
                    image.color = new Color(0.4433962f, 0.4433962f, 0.4433962f, 1f);
                    hasBack = true;
                }
                else
                {
                    image.color = new Color(1f, 1f, 1f, 0f);
                }
                image.raycastTarget = false;
            }
        }
        if (shelf.backGroup != null)
        {
            shelf.backGroup.alpha = hasBack ? 0.45f : 0f;
            shelf.backGroup.interactable = false;
            shelf.backGroup.blocksRaycasts = false;
        }

        if (shelf.sealRoot != null)
        {
            shelf.sealRoot.SetActive(isSealed);
            if (isSealed && shelf.sealImage != null)
            {
                shelf.sealImage.SetActive(true);
            }
            if (isSealed && shelf.sealText != null)
            {
                shelf.sealText.gameObject.SetActive(true);
            }
        }
        if (shelf.sealText != null)
        {
            // The chain count is clamped at zero for display.
            shelf.sealText.text = Mathf.Max(0, shelfState.SealChains).ToString();
        }
    }

    private void RefreshHud()
    {
        if (definition == null || state == null)
        {
            return;
        }
        ModeDefinition mode = GameDefinitions.GetMode(definition.mode);

        UILocaleScreens.ApplyGameHud(transform);
        if (levelTitle != null)
        {
            levelTitle.text = L.F("game.level_title", definition.level);
        }
        if (modeName != null)
        {
            // An unknown mode shows the classic mode name.
            modeName.text = mode != null ? GameLocale.ModeName(mode.key) : GameLocale.ModeName("classic");
        }
        if (movesText != null)
        {
            movesText.text = L.F("game.moves", state.MovesLeft);
        }
        if (leftText != null)
        {
            leftText.text = L.F("game.left_fruits", state.RemainingFruits);
        }
        if (shelvesText != null)
        {
            shelvesText.text = L.F("game.shelves", definition.totalShelves);
        }
        if (fruitTypesText != null)
        {
            fruitTypesText.text = L.F("game.fruit_types", definition.fruitTypes);
        }
        if (objectiveTitle != null)
        {
            // Chained levels show the chain objective with the remaining chain count; other levels
            // show the empty-shelves objective.
            objectiveTitle.text = definition.Chained ? L.Get("game.objective.chains") : L.Get("game.objective.empty");
        }
        if (objectiveDescription != null)
        {
            objectiveDescription.text = definition.Chained
                ? L.F("game.chains_left", state.TotalChains)
                : L.Get("game.objective.empty_desc");
        }
        if (progressFill != null)
        {
            // Example: 30 total fruits with 12 left give 1 - 12/30 = 0.6; a level with no fruits
            // shows a full bar.
            float progress = definition.TotalFruits > 0
                ? 1f - state.RemainingFruits / (float)definition.TotalFruits
                : 1f;
            UIViewUtility.SetProgress(progressFill, progress);
        }
        if (timeBadgeRoot != null)
        {
            timeBadgeRoot.SetActive(definition.Timed);
        }
        RefreshTimer();
        RefreshFruitBar();
    }

    private void RefreshTimer()
    {
        if (timeText == null || state == null)
        {
            return;
        }
        // Rounds up, so 75.2 s shows 1:16 and 0.3 s shows 0:01, while negative time shows 0:00; at
        // 15 s or less the text turns red.
        int total = Mathf.Max(0, Mathf.CeilToInt(state.TimeLeft));
        timeText.text = (total / 60) + ":" + (total % 60).ToString("00");
        timeText.color = total <= 15 ? new Color(1f, 0.28f, 0.28f) : timeTextColor;
    }

    private void RefreshFruitBar()
    {
        if (state == null)
        {
            return;
        }
        Dictionary<int, int> visible = state.CountVisibleTypes(true);
        for (int i = 0; i < fruitBarItems.Count; i++)
        {
            FruitBarItem item = fruitBarItems[i];
            // Fruit types missing from the visible counts show 0 and are grayed out.
            int count = visible.ContainsKey(item.fruit) ? visible[item.fruit] : 0;
            if (item.count != null)
            {
                item.count.text = count.ToString();
                item.count.color = count > 0 ? new Color(0.36f, 0.16f, 0.46f) : new Color(0.52f, 0.5f, 0.55f);
            }
            if (item.icon != null)
            {
                item.icon.color = count > 0 ? Color.white : new Color(0.55f, 0.55f, 0.55f, 0.55f);
            }
        }
    }

    private void UpdatePowerUpCounts()
    {
        GameSaveData data = SaveService.Data;
        SetPowerUpCount(hammerCount, data.items.hammer);
        SetPowerUpCount(movesCount, data.items.moves);
        SetPowerUpCount(shuffleCount, data.items.shuffle);
        SetPowerUpCount(keyCount, data.items.key);
    }

    private void SetPowerUpCount(TMP_Text label, int value)
    {
        if (label == null)
        {
            return;
        }
        label.text = value.ToString();
        // Counts of zero or below switch to the gray badge and dimmed text; positive counts show
        // the red badge.
        label.color = value > 0 ? Color.white : new Color(0.82f, 0.82f, 0.82f);

        Transform parent = label.transform.parent;
        if (parent == null)
        {
            return;
        }
        Transform grayBackground = parent.Find("IMG_PowerUpCountBG_Gray");
        Transform redBackground = parent.Find("IMG_PowerUpCountBG_Red");
        if (grayBackground != null)
        {
            grayBackground.gameObject.SetActive(value <= 0);
        }
        if (redBackground != null)
        {
            redBackground.gameObject.SetActive(value > 0);
        }
    }

    // --- Interaction ---
    public void HandleFruitClicked(int shelfIndex, int slotIndex)
    {
        if (busy || paused || ended)
        {
            return;
        }

        // In hammer mode any fruit tap is taken as a hammer hit on its shelf.
        if (toolMode == "hammer")
        {
            TryUseHammer(shelfIndex);
            return;
        }

        if (state.Shelves[shelfIndex].IsSealed)
        {
            GameAudio.PlaySfx(GameSfx.Error, 0);
            ShakeShelf(shelfIndex);
            ShowBanner(L.Get("game.banner.shelf_chained"), 1.2f, 24f);
            return;
        }

        // Decision order: the first tap selects; tapping the selected slot again deselects;
        // another slot on the same shelf moves the selection; a slot on another shelf tries the
        // move with that slot as target.
        if (selectedShelf < 0)
        {
            SelectFruit(shelfIndex, slotIndex);
            return;
        }
        if (selectedShelf == shelfIndex)
        {
            if (selectedSlot == slotIndex)
            {
                GameAudio.PlaySfx(GameSfx.Tap, 0);
                ClearSelection();
            }
            else
            {
                SelectFruit(shelfIndex, slotIndex);
            }
            return;
        }
        TryPlace(selectedShelf, selectedSlot, shelfIndex, slotIndex);
    }

    public void HandleShelfClicked(int shelfIndex)
    {
        if (busy || paused || ended)
        {
            return;
        }

        if (toolMode == "hammer")
        {
            TryUseHammer(shelfIndex);
            return;
        }

        if (state.Shelves[shelfIndex].IsSealed)
        {
            GameAudio.PlaySfx(GameSfx.Error, 0);
            ShakeShelf(shelfIndex);
            ShowBanner(L.Get("game.banner.shelf_chained"), 1.2f, 24f);
            return;
        }
        if (selectedShelf < 0)
        {
            ShowBanner(L.Get("game.banner.pick_fruit"), 0.9f, 22f);
            return;
        }
        // -1 passes no particular target slot to TryMove.
        TryPlace(selectedShelf, selectedSlot, shelfIndex, -1);
    }

    private void SelectFruit(int shelfIndex, int slotIndex)
    {
        // No filled-slot check here: empty slots have raycasts off, and RefreshShelf only
        // highlights filled slots.
        if (state.Shelves[shelfIndex].IsSealed)
        {
            return;
        }
        selectedShelf = shelfIndex;
        selectedSlot = slotIndex;
        GameAudio.PlaySfx(GameSfx.Pick, 0);
        RefreshBoard();
    }

    private void ClearSelection()
    {
        selectedShelf = -1;
        selectedSlot = -1;
        ClearDragHover();
        RefreshBoard();
    }

    private void TryPlace(int fromShelf, int fromSlot, int toShelf, int toSlot)
    {
        // Dropping on the source shelf cancels the selection instead of moving.
        if (fromShelf == toShelf)
        {
            GameAudio.PlaySfx(GameSfx.Tap, 0);
            ClearSelection();
            return;
        }
        GameMoveOutcome outcome = state.TryMove(fromShelf, fromSlot, toShelf, toSlot);
        if (!outcome.Success)
        {
            GameAudio.PlaySfx(GameSfx.Error, 0);
            if (!string.IsNullOrEmpty(outcome.Message))
            {
                // outcome.Message holds a locale key.
                ShowBanner(L.Get(outcome.Message), 1.2f, 22f);
            }
            ClearSelection();
            return;
        }
        GameAudio.PlaySfx(GameSfx.Drop, 0);
        AfterBoardAction(outcome);
    }

    private void AfterBoardAction(GameMoveOutcome outcome)
    {
        // The selection is cleared after every successful action.
        ClearSelection();
        RefreshBoard();
        RefreshHud();

        if (outcome.ClearedSets > 0)
        {
            string[] cheers = { "game.banner.nice", "game.banner.served", "game.banner.sweet", "game.banner.clean" };
            // More than one set shows a count; a single set picks one of four cheers at random.
            // The clear sound receives sets minus one, so three sets pass 2.
            string message = outcome.ClearedSets > 1 ? L.F("game.banner.set_count", outcome.ClearedSets) : L.Get(cheers[UnityEngine.Random.Range(0, cheers.Length)]);
            ShowBanner(message, 1.0f, 40f);
            GameAudio.PlaySfx(GameSfx.Clear, Mathf.Max(0, outcome.ClearedSets - 1));
        }
        if (outcome.RevealedLayers > 0)
        {
            GameAudio.PlaySfx(GameSfx.Pick, 0);
        }

        // Win is checked before running out of moves, so a final move that clears the board wins.
        if (state.IsCleared)
        {
            WinLevel();
            return;
        }
        if (state.IsOutOfMoves)
        {
            FailLevel(FailReasonNoMoves, L.Get("result.no_moves"));
        }
    }

    public bool BeginDrag(int shelfIndex, int slotIndex, PointerEventData eventData)
    {
        // Returning false tells FruitSlotView to ignore the rest of this drag; drags are refused
        // in hammer mode, on sealed shelves and on empty slots.
        if (busy || paused || ended || toolMode != "")
        {
            return false;
        }
        if (state.Shelves[shelfIndex].IsSealed || slotIndex >= state.Shelves[shelfIndex].Front.Count)
        {
            return false;
        }

        // Dragging also selects the source fruit, just as a tap would.
        SelectFruit(shelfIndex, slotIndex);
        dragFromShelf = shelfIndex;
        dragFromSlot = slotIndex;

        CleanupDragGhost();
        GameObject ghost = new GameObject("DragGhost", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        ghost.transform.SetParent(transform, false);
        RectTransform rect = (RectTransform)ghost.transform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // The ghost is a 94 by 94 copy of the fruit on the screen root, drawn last and ignoring
        // raycasts so drop detection sees what lies under it.
        rect.sizeDelta = new Vector2(94f, 94f);
        Image image = ghost.GetComponent<Image>();
        image.sprite = LoadFruitSprite(state.Shelves[shelfIndex].Front[slotIndex]);
        image.preserveAspect = true;
        image.raycastTarget = false;
        image.color = new Color(1f, 1f, 1f, 0.9f);
        ghost.transform.SetAsLastSibling();
        dragGhost = ghost;

        // Placed under the pointer right away instead of waiting for the first OnDrag.
        UpdateDrag(eventData);
        return true;
    }

    public void UpdateDrag(PointerEventData eventData)
    {
        if (dragGhost == null || rootRect == null)
        {
            return;
        }
        Vector2 point;
        Camera cam = eventData.pressEventCamera;
        // The screen point is converted into the root's local space, which matches the ghost's
        // centred anchors.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, eventData.position, cam, out point))
        {
            ((RectTransform)dragGhost.transform).anchoredPosition = point;
        }

        int shelf;
        int slot;
        // The hover highlight goes only on a filled slot of a different, unsealed shelf; anything
        // else clears it.
        if (state != null && FindDropTarget(eventData.position, cam, out shelf, out slot)
            && shelf != dragFromShelf && slot >= 0 && !state.Shelves[shelf].IsSealed
            && slot < state.Shelves[shelf].Front.Count)
        {
            SetDragHover(shelf, slot);
        }
        else
        {
            ClearDragHover();
        }
    }

    public void EndDrag(PointerEventData eventData)
    {
        int fromShelf = dragFromShelf;
        int fromSlot = dragFromSlot;
        // The drag source is cleared before any result, so a failed placement cannot leave a stale
        // drag.
        dragFromShelf = -1;
        dragFromSlot = -1;
        CleanupDragGhost();

        if (fromShelf < 0 || fromSlot < 0)
        {
            return;
        }

        int toShelf;
        int toSlot;
        // Missing every shelf, or dropping on the source shelf, cancels the selection; a drop on a
        // shelf but between slots passes toSlot -1, like a shelf tap.
        if (!FindDropTarget(eventData.position, eventData.pressEventCamera, out toShelf, out toSlot))
        {
            ClearSelection();
            return;
        }
        if (toShelf == fromShelf)
        {
            ClearSelection();
            return;
        }
        TryPlace(fromShelf, fromSlot, toShelf, toSlot);
    }

    private void SetDragHover(int shelfIndex, int slotIndex)
    {
        // An unchanged target returns early, so moving within one slot does not retrigger
        // highlights.
        if (dragHoverShelf == shelfIndex && dragHoverSlot == slotIndex)
        {
            return;
        }
        FruitSlotView previous = FindSlotView(dragHoverShelf, dragHoverSlot);
        if (previous != null)
        {
            previous.SetDragHighlight(false);
        }
        dragHoverShelf = shelfIndex;
        dragHoverSlot = slotIndex;
        FruitSlotView current = FindSlotView(shelfIndex, slotIndex);
        if (current != null)
        {
            current.SetDragHighlight(true);
        }
    }

    private void ClearDragHover()
    {
        SetDragHover(-1, -1);
    }

    private FruitSlotView FindSlotView(int shelfIndex, int slotIndex)
    {
        if (shelfIndex < 0 || slotIndex < 0)
        {
            return null;
        }
        // Searched by index rather than position because shelfVisuals can skip shelves.
        for (int i = 0; i < shelfVisuals.Count; i++)
        {
            ShelfVisual visual = shelfVisuals[i];
            if (visual.index == shelfIndex && visual.frontSlots != null)
            {
                return slotIndex < visual.frontSlots.Length ? visual.frontSlots[slotIndex] : null;
            }
        }
        return null;
    }

    private bool FindDropTarget(Vector2 screenPoint, Camera cam, out int shelfIndex, out int slotIndex)
    {
        shelfIndex = -1;
        slotIndex = -1;
        // The first shelf whose hit area contains the point wins; among its slots that contain the
        // point, the one with the closest centre is chosen by squared distance.
        for (int i = 0; i < shelfVisuals.Count; i++)
        {
            ShelfVisual shelf = shelfVisuals[i];
            if (shelf.hitRect == null || !RectTransformUtility.RectangleContainsScreenPoint(shelf.hitRect, screenPoint, cam))
            {
                continue;
            }
            shelfIndex = shelf.index;

            float best = float.MaxValue;
            for (int slot = 0; slot < shelf.frontSlots.Length; slot++)
            {
                FruitSlotView slotView = shelf.frontSlots[slot];
                if (slotView == null || slotView.image == null)
                {
                    continue;
                }
                RectTransform rect = slotView.image.rectTransform;
                if (!RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, cam))
                {
                    continue;
                }
                Vector2 center = RectTransformUtility.WorldToScreenPoint(cam, rect.position);
                float distance = (screenPoint - center).sqrMagnitude;
                if (distance < best)
                {
                    best = distance;
                    slotIndex = slot;
                }
            }
            // True once a shelf is hit, even when no slot contains the point and slotIndex stays
            // -1.
            return true;
        }
        return false;
    }

    private void CleanupDragGhost()
    {
        // Hover is cleared even when there is no ghost.
        ClearDragHover();
        if (dragGhost == null)
        {
            return;
        }
        dragGhost.SetActive(false);
        DestroyObject(dragGhost);
        dragGhost = null;
    }

    // --- Power-ups ---
    private void SelectHammer()
    {
        if (busy || paused || ended)
        {
            return;
        }
        if (SaveService.Data.items.hammer <= 0)
        {
            ShowBanner(L.Get("game.banner.no_hammer"), 1.5f, 22f);
            return;
        }
        // A second press turns hammer mode off; the banner shows the hint or the cancel text to
        // match.
        toolMode = toolMode == "hammer" ? "" : "hammer";
        ClearSelection();
        ShowBanner(toolMode == "hammer" ? L.Get("game.banner.hammer_hint") : L.Get("game.banner.hammer_cancel"), 1.5f, 22f);
    }

    private void TryUseHammer(int shelfIndex)
    {
        if (SaveService.Data.items.hammer <= 0)
        {
            GameAudio.PlaySfx(GameSfx.Error, 0);
            toolMode = "";
            ShowBanner(L.Get("game.banner.no_hammer"), 1.5f, 22f);
            return;
        }
        // The hammer item is spent only after GameLevelState accepts the hit; a failed hit keeps
        // hammer mode on so another shelf can be chosen.
        GameMoveOutcome outcome = state.UseHammer(shelfIndex);
        if (!outcome.Success)
        {
            GameAudio.PlaySfx(GameSfx.Error, 0);
            ShowBanner(L.Get(outcome.Message), 1.2f, 22f);
            return;
        }
        SaveService.Data.items.Add("hammer", -1);
        SaveService.SaveNow();
        toolMode = "";
        // AfterBoardAction plays the clear sound only when sets were cleared, so a hammer hit that
        // cleared none gets one here.
        if (outcome.ClearedSets == 0)
        {
            GameAudio.PlaySfx(GameSfx.Clear, 1);
        }
        AfterBoardAction(outcome);
        UpdatePowerUpCounts();
    }

    private void UseMovesPowerUp()
    {
        if (busy || paused || ended)
        {
            return;
        }
        if (SaveService.Data.items.moves <= 0)
        {
            GameAudio.PlaySfx(GameSfx.Error, 0);
            ShowBanner(L.Get("game.banner.no_moves_item"), 1.5f, 22f);
            return;
        }
        // The item is spent and saved before the moves are added.
        SaveService.Data.items.Add("moves", -1);
        SaveService.SaveNow();
        state.AddMoves(MovesPowerUpMoves);
        RefreshHud();
        UpdatePowerUpCounts();
        GameAudio.PlaySfx(GameSfx.Buy, 0);
        ShowBanner(L.Get("defs.item.moves.name"), 1.2f, 30f);
    }

    private void UseShufflePowerUp()
    {
        if (busy || paused || ended)
        {
            return;
        }
        if (SaveService.Data.items.shuffle <= 0)
        {
            GameAudio.PlaySfx(GameSfx.Error, 0);
            ShowBanner(L.Get("game.banner.no_shuffle"), 1.5f, 22f);
            return;
        }
        // The item is spent before shuffling, whatever the shuffle changes; AfterBoardAction then
        // handles any sets it completes.
        SaveService.Data.items.Add("shuffle", -1);
        SaveService.SaveNow();
        GameMoveOutcome outcome = state.ShuffleVisible(new System.Random());
        UpdatePowerUpCounts();
        GameAudio.PlaySfx(GameSfx.Buy, 0);
        AfterBoardAction(outcome);
    }

    private void UseKeyPowerUp()
    {
        if (busy || paused || ended)
        {
            return;
        }
        if (SaveService.Data.items.key <= 0)
        {
            GameAudio.PlaySfx(GameSfx.Error, 0);
            ShowBanner(L.Get("game.banner.no_key"), 1.5f, 22f);
            return;
        }
        string reason;
        // reason holds a locale key both on failure and on success, where it becomes the final
        // banner.
        if (!state.UseMasterKey(out reason))
        {
            GameAudio.PlaySfx(GameSfx.Error, 0);
            ShowBanner(L.Get(reason), 1.3f, 22f);
            return;
        }
        SaveService.Data.items.Add("key", -1);
        SaveService.SaveNow();
        UpdatePowerUpCounts();
        GameAudio.PlaySfx(GameSfx.Buy, 0);
        // The key's result is read from state.LastOutcome; its banner is shown after
        // AfterBoardAction, so it replaces any cheer banner started there.
        AfterBoardAction(state.LastOutcome);
        ShowBanner(L.Get(reason), 1.2f, 28f);
    }

    private void HandleBack()
    {
        if (ExitRequested != null)
        {
            ExitRequested();
        }
    }

    // --- Materials / sprites / create helpers ---
    private Material ResolveSelectedGlowMaterial()
    {
        // Lookup order: the material passed in, then the cached runtime one, then a new one from
        // the UI/OuterGlow shader. If the shader is not found, slots get no glow material and
        // never glow.
        if (selectedFruitGlowMaterial != null)
        {
            return selectedFruitGlowMaterial;
        }
        if (runtimeSelectedGlowMaterial != null)
        {
            return runtimeSelectedGlowMaterial;
        }
        Shader shader = Shader.Find("UI/OuterGlow");
        if (shader == null)
        {
            return null;
        }
        // One runtime material is shared by all slots and reused by later board builds.
        runtimeSelectedGlowMaterial = new Material(shader);
        runtimeSelectedGlowMaterial.name = "UIOuterGlow (Runtime)";
        runtimeSelectedGlowMaterial.SetColor("_GlowColor", new Color(1f, 0.8f, 0.15f, 1f));
        runtimeSelectedGlowMaterial.SetFloat("_GlowRadius", 8f);
        runtimeSelectedGlowMaterial.SetFloat("_GlowIntensity", 3f);
        runtimeSelectedGlowMaterial.SetFloat("_GlowSoftness", 0.7f);
        return runtimeSelectedGlowMaterial;
    }

    private Sprite LoadFruitSprite(int fruit)
    {
        Sprite cached;
        if (fruitSprites.TryGetValue(fruit, out cached))
        {
            return cached;
        }
        // Sprites load from UI/items/spr_item_ followed by the fruit id.
        cached = LoadSprite("UI/items/spr_item_" + fruit);
        fruitSprites[fruit] = cached;
        return cached;
    }

    private static Sprite LoadSprite(string resourcePath)
    {
        return Resources.Load<Sprite>(resourcePath);
    }

    private Image CreateImage(Transform parent, string name, Sprite sprite, Vector2 position, Vector2 size)
    {
        GameObject imageObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        imageObject.transform.SetParent(parent, false);
        RectTransform rect = (RectTransform)imageObject.transform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        Image image = imageObject.GetComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = sprite != null;
        return image;
    }

    private TMP_Text CreateText(Transform parent, string name, TMP_Text template, string value, float size, Color color, TextAlignmentOptions alignment, Vector2 position, Vector2 rectSize)
    {
        if (template == null)
        {
            return null;
        }
        // Cloning keeps the template's font and material; position, size, colour and alignment are
        // then set, with auto-sizing off and overflow allowed so the text keeps its given size.
        GameObject textObject = Object.Instantiate(template.gameObject, parent, false);
        textObject.name = name;
        textObject.SetActive(true);
        RectTransform rect = (RectTransform)textObject.transform;
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.anchoredPosition = position;
        rect.sizeDelta = rectSize;
        TMP_Text text = textObject.GetComponent<TMP_Text>();
        text.text = value;
        text.fontSize = size;
        text.color = color;
        text.alignment = alignment;
        text.raycastTarget = false;
        text.enableAutoSizing = false;
        text.overflowMode = TextOverflowModes.Overflow;
        return text;
    }

    private void ClearChildren(RectTransform parent)
    {
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            DestroyObject(parent.GetChild(i).gameObject);
        }
    }

    private void DestroyObject(GameObject target)
    {
        if (target == null)
        {
            return;
        }
        // Destroy is not allowed outside play mode, so edit mode uses DestroyImmediate.
        if (Application.isPlaying)
        {
            Object.Destroy(target);
        }
        else
        {
            Object.DestroyImmediate(target);
        }
    }

    private void ShakeShelf(int shelfIndex)
    {
        for (int i = 0; i < shelfVisuals.Count; i++)
        {
            // Only the first visual with this shelf index shakes; a shelf without a visual does
            // not shake.
            if (shelfVisuals[i].index == shelfIndex)
            {
                StartCoroutine(ShakeRoutine(shelfVisuals[i].root));
                break;
            }
        }
    }

    private IEnumerator ShakeRoutine(RectTransform target)
    {
        // A shelf that is already shaking finishes that shake alone, so no second shake takes its
        // displaced position as the origin.
        if (target == null || !shakingShelves.Add(target))
        {
            yield break;
        }
        Vector2 origin = target.anchoredPosition;
        float elapsed = 0f;
        while (elapsed < 0.25f)
        {
            elapsed += Time.unscaledDeltaTime;
            // Horizontal wobble with a 5-unit amplitude that shrinks linearly to 0 at 0.25 s; the
            // origin is restored afterwards.
            float offset = Mathf.Sin(elapsed * 90f) * 5f * (1f - elapsed / 0.25f);
            target.anchoredPosition = origin + new Vector2(offset, 0f);
            yield return null;
        }
        target.anchoredPosition = origin;
        shakingShelves.Remove(target);
    }
}
