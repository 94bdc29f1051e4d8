/*
 * Shows a nine-cell draw grid with prize labels and runs a free or ticket spin. BeginSpin asks
 * SaveService.CanDraw, then SpinRoutine fixes a weighted prize with PickPrize. It then lights
 * cells along GameDefinitions.DrawRingGridOrder, slowing down over a step count derived from that
 * prize's ring position. ResolvePendingPrize grants the prize through SaveService.ApplyDrawPrize
 * and raises MessageRequested with the toast text. pendingPrizeIndex keeps a chosen prize from
 * being lost or applied twice when the view is disabled mid-spin, and spinRoutine blocks new spins
 * and refreshes while one runs.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class DrawScreenView : MonoBehaviour
{
    /// <summary>
    /// Raised by the close button bound in WireButtons; the view never hides itself here, so hiding
    /// is left to whoever listens, for example through Hide.
    /// </summary>
    public event Action CloseRequested;
    /// <summary>
    /// Carries localized text for the owner to show: the no-ticket message from BeginSpin and the
    /// prize message from ResolvePendingPrize.
    /// </summary>
    public event Action<string> MessageRequested;

    /// <summary>
    /// One entry per grid cell, indexed 0 to 8 in the same order as DrawGridPrizeMap; an entry
    /// stays null when its item node is missing, and every loop over cells skips such entries.
    /// </summary>
    private readonly Cell[] cells = new Cell[9];
    private Button spinButton;
    private TMP_Text spinLabel;
    private TMP_Text subtitle;
    /// <summary>
    /// Set while a spin runs and cleared when it finishes or is stopped; it gates BeginSpin,
    /// HandleSaveChanged and the spin button's interactable state.
    /// </summary>
    private Coroutine spinRoutine;
    private bool wired;
    /// <summary>
    /// Prize chosen by the running spin but not yet granted, or -1 when none; ResolvePendingPrize
    /// resets it to -1 before granting, so a prize is applied at most once.
    /// </summary>
    private int pendingPrizeIndex = -1;

    private void Awake()
    {
        CacheReferences();
        WireButtons();
    }

    private void OnEnable()
    {
        // Both save and locale changes redraw the view, because cell labels, the subtitle and the
        // spin label come from save data and localized strings.
        SaveService.Changed += HandleSaveChanged;
        LocaleService.Changed += HandleSaveChanged;
        Refresh();
    }

    private void OnDisable()
    {
        SaveService.Changed -= HandleSaveChanged;
        LocaleService.Changed -= HandleSaveChanged;
        // A spin cut short by disabling is not lost: its coroutine is stopped and the chosen prize
        // is granted at once, and highlights are cleared so the grid is clean when the view
        // returns.
        if (spinRoutine != null)
        {
            StopCoroutine(spinRoutine);
            spinRoutine = null;
            ResolvePendingPrize();
        }
        ClearHighlights();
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

    /// <summary>
    /// Ignored during a spin so a save change raised while granting the prize does not redraw the
    /// button mid-animation; SpinRoutine calls Refresh itself when done.
    /// </summary>
    private void HandleSaveChanged()
    {
        if (isActiveAndEnabled && spinRoutine == null)
        {
            Refresh();
        }
    }

    private void CacheReferences()
    {
        subtitle = UIViewUtility.Text(transform, "IMG_BG/IMG_PauseModeBadge/TMP_PauseModeInfo");
        spinButton = UIViewUtility.Button(transform, "IMG_BG/BTN_Spin", true);
        spinLabel = UIViewUtility.Text(transform, "IMG_BG/BTN_Spin/TMP_SpinLabel");

        for (int i = 0; i < cells.Length; i++)
        {
            // Cell i comes from node item(i+1), so index 0 reads item1 and index 8 reads item9.
            Transform root = UIViewUtility.Find(transform, "IMG_BG/GameObject/item" + (i + 1));
            if (root == null)
            {
                continue;
            }
            cells[i] = new Cell
            {
                root = root,
                glow = UIViewUtility.Find(root, "IMG_RewardHighlightGlow"),
                highlight = UIViewUtility.Find(root, "IMG_RewardCardActive"),
                label = UIViewUtility.Text(root, "TMP_RewardLabel")
            };
        }
    }

    private void WireButtons()
    {
        // The guard keeps listeners from being bound twice if WireButtons runs again.
        if (wired)
        {
            return;
        }
        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_BG/BTN_ClosePause", true), () => CloseRequested?.Invoke());
        UIViewUtility.Bind(spinButton, BeginSpin);
        wired = true;
    }

    public void Refresh()
    {
        if (!Application.isPlaying)
        {
            return;
        }
        UILocaleScreens.ApplyDraw(transform);

        for (int i = 0; i < cells.Length; i++)
        {
            Cell cell = cells[i];
            if (cell == null || cell.label == null)
            {
                continue;
            }
            // DrawGridPrizeMap turns a grid position into an index into DrawPrizes; an
            // out-of-range entry leaves that cell's label unchanged.
            int prizeIndex = GameDefinitions.DrawGridPrizeMap[i];
            if (prizeIndex < 0 || prizeIndex >= GameDefinitions.DrawPrizes.Length)
            {
                continue;
            }
            DrawPrize prize = GameDefinitions.DrawPrizes[prizeIndex];
            cell.label.text = prize.coins
                ? UIViewUtility.FormatNumber(prize.amount)
                : GameLocale.PowerUpShortName(prize.itemKey);
        }

        bool free = SaveService.FreeDrawAvailable();
        int tickets = SaveService.Data.tickets;
        // Ready when a free draw exists or at least one ticket remains; the label prefers the free
        // draw, so the ticket count is not shown while a free draw is available.
        bool ready = free || tickets > 0;
        if (subtitle != null)
        {
            subtitle.text = L.Get("draw.subtitle");
        }
        if (spinLabel != null)
        {
            if (free)
            {
                spinLabel.text = L.Get("draw.free_today");
            }
            else if (tickets > 0)
            {
                spinLabel.text = L.F("draw.ticket", tickets);
            }
            else
            {
                spinLabel.text = L.Get("draw.no_ticket");
            }
        }
        if (spinButton != null)
        {
            // Clickable whenever no spin runs, even when not ready; BeginSpin then reports the
            // missing tickets. Readiness only changes the button tints and dims the label.
            spinButton.interactable = spinRoutine == null;
            ColorBlock buttonColors = spinButton.colors;
            Color readyColor = ready ? Color.white : new Color(0.62f, 0.62f, 0.62f, 1f);
            buttonColors.normalColor = readyColor;
            buttonColors.highlightedColor = ready ? new Color(0.96f, 0.96f, 0.96f, 1f) : new Color(0.70f, 0.70f, 0.70f, 1f);
            buttonColors.pressedColor = ready ? new Color(0.86f, 0.86f, 0.86f, 1f) : new Color(0.56f, 0.56f, 0.56f, 1f);
            buttonColors.selectedColor = readyColor;
            buttonColors.disabledColor = new Color(0.72f, 0.72f, 0.72f, 0.72f);
            spinButton.colors = buttonColors;
            Color labelColor = spinLabel.color;
            labelColor.a = ready ? 1f : 0.5019608f;
            spinLabel.color = labelColor;
        }
    }

    private void BeginSpin()
    {
        if (spinRoutine != null)
        {
            return;
        }
        // Eligibility comes from SaveService.CanDraw here, not from the free and ticket values
        // read in Refresh.
        if (!SaveService.CanDraw())
        {
            GameAudio.PlaySfx(GameSfx.Error);
            MessageRequested?.Invoke(L.Get("toast.draw_tickets"));
            return;
        }
        spinRoutine = StartCoroutine(SpinRoutine());
    }

    private IEnumerator SpinRoutine()
    {
        if (spinButton != null)
        {
            spinButton.interactable = false;
        }
        // The prize is fixed before any animation; the animation only walks the ring toward where
        // that prize sits.
        int prizeIndex = PickPrize();
        pendingPrizeIndex = prizeIndex;
        // If no grid cell maps to the prize, targetGrid stays -1, no ring slot matches it, and
        // targetRing stays 0.
        int targetGrid = -1;
        for (int i = 0; i < GameDefinitions.DrawGridPrizeMap.Length; i++)
        {
            if (GameDefinitions.DrawGridPrizeMap[i] == prizeIndex)
            {
                targetGrid = i;
                break;
            }
        }
        int targetRing = 0;
        for (int i = 0; i < GameDefinitions.DrawRingGridOrder.Length; i++)
        {
            if (GameDefinitions.DrawRingGridOrder[i] == targetGrid)
            {
                targetRing = i;
                break;
            }
        }
        // Steps 0 through totalSteps run inclusive, so the walk ends on ring slot (16 +
        // targetRing) modulo the ring length. Example: targetRing 3 gives totalSteps 19, and the
        // last step uses slot 19 modulo the ring length.
        int totalSteps = 16 + Mathf.Max(0, targetRing);
        int currentGrid = -1;
        for (int step = 0; step <= totalSteps; step++)
        {
            int ringSlot = step % GameDefinitions.DrawRingGridOrder.Length;
            int gridIndex = GameDefinitions.DrawRingGridOrder[ringSlot];
            // Only a change of cell redraws the highlight and plays the click, so a ring listing
            // the same grid index on adjacent slots does not replay it.
            if (gridIndex != currentGrid)
            {
                ClearHighlights();
                SetHighlight(gridIndex, true);
                currentGrid = gridIndex;
                GameAudio.PlaySfx(GameSfx.Spin);
            }
            int remaining = totalSteps - step;
            // Each step waits 0.055 s until the last six, then slows down: 6 remaining waits 0.09
            // s, 3 remaining waits 0.255 s, 0 remaining waits 0.42 s. Realtime waits keep this
            // pace independent of Time.timeScale.
            float delay = remaining <= 6 ? 0.09f + ((6 - remaining) * 0.055f) : 0.055f;
            yield return new WaitForSecondsRealtime(delay);
        }
        // The prize is granted while the final cell is still lit; the highlight then holds for
        // 0.65 s before it clears.
        ResolvePendingPrize();
        yield return new WaitForSecondsRealtime(0.65f);
        ClearHighlights();
        spinRoutine = null;
        Refresh();
    }

    private void ResolvePendingPrize()
    {
        if (pendingPrizeIndex < 0)
        {
            return;
        }
        int prizeIndex = pendingPrizeIndex;
        pendingPrizeIndex = -1;
        // When SaveService rejects the prize, no sound or message follows, but pendingPrizeIndex
        // has already been reset.
        if (!SaveService.ApplyDrawPrize(prizeIndex, out DrawPrize prize))
        {
            return;
        }
        GameAudio.PlaySfx(prize.coins ? GameSfx.Coin : GameSfx.Buy);
        string text = prize.coins
            ? L.F("toast.draw_coins", UIViewUtility.FormatNumber(prize.amount))
            : L.F("toast.draw_item", GameLocale.PowerUpName(prize.itemKey));
        MessageRequested?.Invoke(text);
    }

    private int PickPrize()
    {
        // Weighted pick: the weights are summed, a roll is taken in 0..total, and weights are
        // subtracted in order until the roll reaches zero or below. Example: weights 5, 3 and 2
        // with roll 7 give 7-5=2, then 2-3=-1, so index 1.
        int totalWeight = 0;
        for (int i = 0; i < GameDefinitions.DrawPrizes.Length; i++)
        {
            totalWeight += GameDefinitions.DrawPrizes[i].weight;
        }
        float roll = UnityEngine.Random.value * totalWeight;
        for (int i = 0; i < GameDefinitions.DrawPrizes.Length; i++)
        {
            roll -= GameDefinitions.DrawPrizes[i].weight;
            if (roll <= 0f)
            {
                return i;
            }
        }
        // Fallback for the case where the loop ends without the roll reaching zero.
        return GameDefinitions.DrawPrizes.Length - 1;
    }

    private void SetHighlight(int gridIndex, bool active)
    {
        // Out-of-range indices, such as -1 from an unmatched prize, are ignored.
        if (gridIndex < 0 || gridIndex >= cells.Length)
        {
            return;
        }
        Cell cell = cells[gridIndex];
        if (cell == null)
        {
            return;
        }
        if (cell.glow != null)
        {
            cell.glow.gameObject.SetActive(active);
        }
        if (cell.highlight != null)
        {
            cell.highlight.gameObject.SetActive(active);
        }
    }

    private void ClearHighlights()
    {
        for (int i = 0; i < cells.Length; i++)
        {
            Cell cell = cells[i];
            if (cell == null)
            {
                continue;
            }
            if (cell.glow != null)
            {
                cell.glow.gameObject.SetActive(false);
            }
            if (cell.highlight != null)
            {
                cell.highlight.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// References for one grid cell; glow and highlight are switched together by SetHighlight and
    /// ClearHighlights, and label is written by Refresh.
    /// </summary>
    private sealed class Cell
    {
        public Transform root;
        public Transform glow;
        public Transform highlight;
        public TMP_Text label;
    }
}
