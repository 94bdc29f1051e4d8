/*
 * Displays the daily check-in grid and claims today's reward. Awake finds each day cell and both
 * buttons by fixed child paths. Refresh recomputes every cell, the subtitle and the claim button
 * from SaveService. It runs when the view is enabled or shown, after a claim, and when save data
 * or locale change while the view is active. Claim asks SaveService to perform the claim, plays a
 * sound and raises MessageRequested with a localized toast. CloseRequested is only raised, so
 * closing is left to its listeners.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Renders the 7-day check-in roster and handles the claim flow (CheckInPopup).
///
/// Layout: rewards 1-4 in the first row, then 5-7 in the second. The
/// current day shows the active reward card, claimed days show a fog overlay.
/// </summary>
[DisallowMultipleComponent]
public class CheckInScreenView : MonoBehaviour
{
    public event Action CloseRequested;
    public event Action<string> MessageRequested;

    /// <summary>
    /// Slot i holds day i + 1. A slot whose object is missing stays null and is skipped by Refresh.
    /// </summary>
    private readonly DayCell[] cells = new DayCell[GameDefinitions.MaxCheckInDay];
    private TMP_Text subtitle;
    private Button claimButton;
    private TMP_Text claimLabel;
    private bool wired;

    private void Awake()
    {
        CacheReferences();
        WireButtons();
    }

    private void OnEnable()
    {
        SaveService.Changed += HandleSaveChanged;
        LocaleService.Changed += HandleSaveChanged;
        Refresh();
    }

    private void OnDisable()
    {
        SaveService.Changed -= HandleSaveChanged;
        LocaleService.Changed -= HandleSaveChanged;
    }

    public void Show()
    {
        gameObject.SetActive(true);
        Refresh();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    private void HandleSaveChanged()
    {
        if (isActiveAndEnabled)
        {
            Refresh();
        }
    }

    // ------------------------------------------------------------------ refs

    private void CacheReferences()
    {
        const string itemsPath = "IMG_BG/GRP_CheckInItems";
        subtitle = UIViewUtility.Text(transform, "IMG_BG/IMG_PauseModeBadge/TMP_PauseModeInfo");
        claimButton = UIViewUtility.Button(transform, "IMG_BG/BTN_Claim");
        claimLabel = UIViewUtility.Text(transform, "IMG_BG/BTN_Claim/TMP_ClaimLabel");

        // Days 1 to 4 sit under the first row object and days 5 to 7 under the second. The order
        // of these paths is what ties each object to its day number.
        string[] paths =
        {
            itemsPath + "/GameObject/GRP_Item_1",
            itemsPath + "/GameObject/GRP_Item_2",
            itemsPath + "/GameObject/GRP_Item_3",
            itemsPath + "/GameObject/GRP_Item_4",
            itemsPath + "/GameObject (1)/GRP_Item_5",
            itemsPath + "/GameObject (1)/GRP_Item_6",
            itemsPath + "/GameObject (1)/GRP_Item_7",
        };
        for (int i = 0; i < paths.Length; i++)
        {
            Transform root = UIViewUtility.Find(transform, paths[i]);
            if (root == null)
            {
                continue;
            }

            cells[i] = new DayCell
            {
                root = root,
                activeCard = UIViewUtility.Find(root, "IMG_RewardCardActive"),
                claimedOverlay = UIViewUtility.Find(root, "IMG_CheckInClaimedOverlay"),
                dayLabel = UIViewUtility.Text(root, "TMP_DayLabel"),
                rewardLabel = UIViewUtility.Text(root, "Image/TMP_RewardLabel"),
            };
        }
    }

    private void WireButtons()
    {
        // Keeps the listeners from being bound twice if this runs more than once.
        if (wired)
        {
            return;
        }
        wired = true;

        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_BG/BTN_ClosePause"), () => CloseRequested?.Invoke());
        UIViewUtility.Bind(claimButton, Claim);
    }

    // -------------------------------------------------------------- behavior

    private void Claim()
    {
        // When the claim fails, only the error sound plays and the display is not refreshed.
        if (!SaveService.ClaimCheckIn(out int day, out CheckInReward reward))
        {
            GameAudio.PlaySfx(GameSfx.Error);
            return;
        }

        GameAudio.PlaySfx(GameSfx.Buy);
        // The toast shows the day returned by the claim, with either the formatted coin amount or
        // the power-up name, depending on the reward kind.
        string text = reward.coins
            ? L.F("toast.checkin_coins", day, UIViewUtility.FormatNumber(reward.amount))
            : L.F("toast.checkin_item", day, GameLocale.PowerUpName(reward.itemKey));
        MessageRequested?.Invoke(text);
        Refresh();
    }

    public void Refresh()
    {
        // In edit mode, saved and localized data are not applied, so the authored layout stays as
        // it is.
        if (!Application.isPlaying)
        {
            return;
        }
        UILocaleScreens.ApplyCheckIn(transform);
        bool canClaim = SaveService.CanCheckInToday();
        int day = SaveService.CheckInDay();
        // Trace: claimable on day 3 fogs days 1 and 2 and shows the active card on day 3. Already
        // claimed with day 3 gives the same fog and no active card. Already claimed with day 1
        // fogs all seven cells.
        bool sequenceStarted = !canClaim && day == 1;

        for (int i = 0; i < cells.Length; i++)
        {
            DayCell cell = cells[i];
            if (cell == null)
            {
                continue;
            }

            int dayNumber = i + 1;
            bool claimedFog = sequenceStarted || dayNumber < day;
            bool isCurrent = canClaim && dayNumber == day;
            if (cell.activeCard != null)
            {
                cell.activeCard.gameObject.SetActive(isCurrent);
            }
            if (cell.claimedOverlay != null)
            {
                cell.claimedOverlay.gameObject.SetActive(claimedFog);
            }
            if (cell.dayLabel != null)
            {
                cell.dayLabel.text = L.F("checkin.day_label", dayNumber);
            }
            // Rewards are read by cell index, so a cell past the end of CheckInRewards keeps its
            // authored text.
            if (cell.rewardLabel != null && i < GameDefinitions.CheckInRewards.Length)
            {
                CheckInReward reward = GameDefinitions.CheckInRewards[i];
                cell.rewardLabel.text = reward.coins
                    ? UIViewUtility.FormatNumber(reward.amount)
                    : GameLocale.PowerUpName(reward.itemKey);
            }
        }

        if (subtitle != null)
        {
            subtitle.text = L.F("checkin.subtitle", day, GameDefinitions.MaxCheckInDay);
        }
        if (claimLabel != null)
        {
            claimLabel.text = canClaim ? L.F("checkin.claim_day", day) : L.Get("checkin.claimed_today");
            Color color = claimLabel.color;
            // Once today is claimed, the label drops to 128/255 alpha, about half, matching the
            // disabled button.
            color.a = canClaim ? 1f : 128f / 255f;
            claimLabel.color = color;
        }
        if (claimButton != null)
        {
            claimButton.interactable = canClaim;
        }
    }

    /// <summary>
    /// Child references found by CacheReferences. Any of them may be null, so Refresh checks each
    /// one before use.
    /// </summary>
    private sealed class DayCell
    {
        public Transform root;
        public Transform activeCard;
        public Transform claimedOverlay;
        public TMP_Text dayLabel;
        public TMP_Text rewardLabel;
    }
}
