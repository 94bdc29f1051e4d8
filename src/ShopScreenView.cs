/*
 * Runs a shop screen with two tabs: a list of power-ups bought with coins, and a ledger of coin
 * activity. Awake finds child objects by hierarchy path and binds buttons once. OnEnable
 * subscribes to save and locale changes, so any change while the screen is active redraws it
 * through Refresh. Refresh redraws the balance and every item row from SaveService.Data, and
 * rebuilds the ledger only while that tab is showing. Purchases go through
 * SaveService.TryPurchasePowerUp; close requests and toast messages are raised as events for the
 * owner to handle.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class ShopScreenView : MonoBehaviour
{
    public event System.Action CloseRequested;
    public event System.Action<string> MessageRequested;

    private TMP_Text coinBalance;
    private Transform itemsPanel;
    private Transform ledgerPanel;
    private Transform itemsSelected;
    private Transform itemsNormal;
    private Transform ledgerSelected;
    private Transform ledgerNormal;
    private Button itemsTab;
    private Button ledgerTab;
    private TMP_Text earnedValue;
    private TMP_Text spentValue;
    private TMP_Text balanceValue;
    private Transform ledgerContent;
    private Transform ledgerTemplate;
    private ScrollRect ledgerScroll;
    private readonly List<GameObject> ledgerRows = new List<GameObject>();
    /// <summary>
    /// Slot i pairs with GameDefinitions.PowerUps[i] and rootNames[i]. A slot stays null when its
    /// row object is not found, so every loop over this array skips nulls.
    /// </summary>
    private readonly ItemRow[] itemRows = new ItemRow[GameDefinitions.PowerUps.Length];
    /// <summary>
    /// Set once WireButtons has run, so a second call cannot add duplicate listeners.
    /// </summary>
    private bool wired;
    /// <summary>
    /// Records the tab chosen by SetTab; Refresh rebuilds the ledger only while this is true.
    /// </summary>
    private bool showingLedger;

    private sealed class ItemRow
    {
        public PowerUpDefinition definition;
        public Transform root;
        public Button buyButton;
        public TMP_Text countText;
        public TMP_Text priceText;
    }

    /// <summary>
    /// Caching must come first because WireButtons reads the tab buttons and itemRows that
    /// CacheReferences fills.
    /// </summary>
    private void Awake()
    {
        CacheReferences();
        WireButtons();
    }

    private void OnEnable()
    {
        // Save and locale changes share one handler because either one alters the numbers or text
        // on screen.
        SaveService.Changed += HandleSaveChanged;
        LocaleService.Changed += HandleSaveChanged;
        Refresh();
    }

    private void OnDisable()
    {
        // Unsubscribing here matches OnEnable, so a hidden or destroyed view is not called from
        // these static events.
        SaveService.Changed -= HandleSaveChanged;
        LocaleService.Changed -= HandleSaveChanged;
    }

    /// <summary>
    /// Activating first runs OnEnable, which subscribes and refreshes. SetTab then applies the
    /// chosen tab and refreshes again, which builds the ledger if it is shown.
    /// </summary>
    public void Show(bool showLedgerTab = false)
    {
        gameObject.SetActive(true);
        SetTab(showLedgerTab);
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    private void HandleSaveChanged()
    {
        if (isActiveAndEnabled) Refresh();
    }

    private void CacheReferences()
    {
        coinBalance = UIViewUtility.Text(transform, "IMG_BG/IMG_CoinPanel/TMP_CoinBalance");
        itemsPanel = UIViewUtility.Find(transform, "IMG_BG/GRP_ItemsPanel");
        ledgerPanel = UIViewUtility.Find(transform, "IMG_BG/GRP_LedgerPanel");
        itemsTab = UIViewUtility.Button(transform, "IMG_BG/BTN_ItemsTab");
        ledgerTab = UIViewUtility.Button(transform, "IMG_BG/BTN_LedgerTab");
        itemsSelected = UIViewUtility.Find(transform, "IMG_BG/BTN_ItemsTab/IMG_Select");
        itemsNormal = UIViewUtility.Find(transform, "IMG_BG/BTN_ItemsTab/IMG_Normal");
        ledgerSelected = UIViewUtility.Find(transform, "IMG_BG/BTN_LedgerTab/IMG_Select");
        ledgerNormal = UIViewUtility.Find(transform, "IMG_BG/BTN_LedgerTab/IMG_Normal");
        earnedValue = UIViewUtility.Text(transform, "IMG_BG/GRP_LedgerPanel/GRP_LedgerSummary/GRP_EarnedStat/TMP_EarnedValue");
        spentValue = UIViewUtility.Text(transform, "IMG_BG/GRP_LedgerPanel/GRP_LedgerSummary/GRP_SpentStat/TMP_SpentValue");
        balanceValue = UIViewUtility.Text(transform, "IMG_BG/GRP_LedgerPanel/GRP_LedgerSummary/GRP_BalanceStat/TMP_BalanceValue");
        ledgerScroll = UIViewUtility.Get<ScrollRect>(transform, "IMG_BG/GRP_LedgerPanel/SCR_ActivityList");
        ledgerContent = UIViewUtility.Find(transform, "IMG_BG/GRP_LedgerPanel/SCR_ActivityList/Viewport/Content");
        ledgerTemplate = UIViewUtility.Find(transform, "IMG_BG/GRP_LedgerPanel/SCR_ActivityList/Viewport/Content/GRP_Temp");

        // The order must match GameDefinitions.PowerUps, because index i pairs path i with
        // definition i. PowerUps must not be longer than this array, or rootNames[index] throws.
        string[] rootNames =
        {
            "IMG_BG/GRP_ItemsPanel/GRP_Items/ITEM_Hammer",
            "IMG_BG/GRP_ItemsPanel/GRP_Items/ITEM_ExtraMoves",
            "IMG_BG/GRP_ItemsPanel/GRP_Items/ITEM_Shuffle",
            "IMG_BG/GRP_ItemsPanel/GRP_Items/ITEM_MasterKey"
        };

        for (int index = 0; index < itemRows.Length; index++)
        {
            Transform root = UIViewUtility.Find(transform, rootNames[index]);
            // A missing row object leaves its slot null, and that item is then neither wired nor
            // refreshed.
            if (root == null) continue;
            itemRows[index] = new ItemRow
            {
                definition = GameDefinitions.PowerUps[index],
                root = root,
                buyButton = UIViewUtility.Button(root, "BTN_Buy"),
                countText = UIViewUtility.Text(root, "TMP_ItemCount"),
                priceText = UIViewUtility.Text(root, "BTN_Buy/TMP_PriceLabel")
            };
        }
    }

    private void WireButtons()
    {
        if (wired) return;
        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_BG/BTN_ClosePause"), () => CloseRequested?.Invoke());
        UIViewUtility.Bind(itemsTab, () => SetTab(false));
        UIViewUtility.Bind(ledgerTab, () => SetTab(true));

        for (int index = 0; index < itemRows.Length; index++)
        {
            ItemRow row = itemRows[index];
            if (row == null) continue;
            // Copying the key into a local gives each lambda its own item's key rather than a
            // shared loop variable.
            string capturedKey = row.definition.key;
            UIViewUtility.Bind(row.buyButton, () => Buy(capturedKey));
        }
        wired = true;
    }

    /// <summary>
    /// Looks the definition up again by key and ignores unknown keys. On success it plays a sound,
    /// shows a toast and refreshes. On failure it reports the shortfall, for example price 300 with
    /// 120 coins gives 180. The shortfall is clamped to 0 when coins already cover the price.
    /// </summary>
    private void Buy(string itemKey)
    {
        PowerUpDefinition definition = GameDefinitions.GetPowerUp(itemKey);
        if (definition == null) return;
        if (SaveService.TryPurchasePowerUp(itemKey))
        {
            GameAudio.PlaySfx(GameSfx.Buy);
            MessageRequested?.Invoke(L.F("toast.item_purchased", GameLocale.PowerUpName(itemKey)));
            Refresh();
            return;
        }

        GameAudio.PlaySfx(GameSfx.Error);
        int missing = Mathf.Max(0, definition.price - SaveService.Data.coins);
        MessageRequested?.Invoke(L.F("toast.need_coins", UIViewUtility.FormatNumber(missing)));
    }

    /// <summary>
    /// Shows one panel and hides the other, and swaps the selected and normal art on both tab
    /// buttons. Each reference is null-checked because lookups may have found nothing. It ends with
    /// Refresh so a newly opened ledger is built.
    /// </summary>
    public void SetTab(bool showLedgerTab)
    {
        showingLedger = showLedgerTab;
        if (itemsPanel != null) itemsPanel.gameObject.SetActive(!showLedgerTab);
        if (ledgerPanel != null) ledgerPanel.gameObject.SetActive(showLedgerTab);
        if (itemsSelected != null) itemsSelected.gameObject.SetActive(!showLedgerTab);
        if (itemsNormal != null) itemsNormal.gameObject.SetActive(showLedgerTab);
        if (ledgerSelected != null) ledgerSelected.gameObject.SetActive(showLedgerTab);
        if (ledgerNormal != null) ledgerNormal.gameObject.SetActive(!showLedgerTab);
        Refresh();
    }

    public void Refresh()
    {
        // Outside play mode nothing is redrawn.
        if (!Application.isPlaying) return;
        UILocaleScreens.ApplyShop(transform);
        GameSaveData data = SaveService.Data;
        if (coinBalance != null) coinBalance.text = UIViewUtility.FormatNumber(data.coins);

        for (int index = 0; index < itemRows.Length; index++)
        {
            ItemRow row = itemRows[index];
            if (row == null) continue;
            int owned = data.items.Get(row.definition.key);
            bool affordable = data.coins >= row.definition.price;
            // Names and descriptions are looked up and set on every refresh, so a locale change
            // re-applies them.
            TMP_Text title = UIViewUtility.Text(row.root, "TMP_ItemName");
            if (title != null) title.text = GameLocale.PowerUpName(row.definition.key);
            TMP_Text description = UIViewUtility.Text(row.root, "TMP_ItemDescription");
            if (description != null) description.text = GameLocale.PowerUpDescription(row.definition.key);
            if (row.countText != null) row.countText.text = L.F("shop.owned", owned);
            if (row.priceText != null) row.priceText.text = UIViewUtility.FormatNumber(row.definition.price);
            if (row.buyButton != null)
            {
                // The button always stays clickable, even when the item is unaffordable, so a
                // click still reaches Buy and its need-coins message. Affordability is shown only
                // by the grey tint below.
                row.buyButton.interactable = true;
                ColorBlock colors = row.buyButton.colors;
                Color normal = affordable ? Color.white : new Color(0.68f, 0.68f, 0.68f, 1f);
                colors.normalColor = normal;
                colors.highlightedColor = affordable ? new Color(0.96f, 0.96f, 0.96f, 1f) : new Color(0.74f, 0.74f, 0.74f, 1f);
                colors.pressedColor = affordable ? new Color(0.86f, 0.86f, 0.86f, 1f) : new Color(0.62f, 0.62f, 0.62f, 1f);
                // Selected and disabled states reuse the normal tint, so a button keeps its
                // affordability colour after being focused.
                colors.selectedColor = normal;
                colors.disabledColor = normal;
                row.buyButton.colors = colors;
            }
        }

        if (showingLedger) RefreshLedger();
    }

    private void RefreshLedger()
    {
        // Rows from the previous build are destroyed before new ones are made, so rebuilding does
        // not stack duplicates.
        if (ledgerContent == null || ledgerTemplate == null) return;
        for (int index = 0; index < ledgerRows.Count; index++)
        {
            if (ledgerRows[index] != null) Destroy(ledgerRows[index]);
        }
        ledgerRows.Clear();

        List<LedgerEntry> ledger = SaveService.Data.ledger;
        int earned = 0;
        int spent = 0;
        // Positive amounts add to earned; zero and negative amounts add to spent, so spent is
        // never above 0. For example, +50, -30 and -20 give earned 50 and spent -50, shown as
        // "+50" and "-50".
        for (int index = 0; index < ledger.Count; index++)
        {
            if (ledger[index].amount > 0) earned += ledger[index].amount;
            else spent += ledger[index].amount;
        }

        if (earnedValue != null) earnedValue.text = "+" + UIViewUtility.FormatNumber(earned);
        if (spentValue != null) spentValue.text = spent == 0 ? "0" : "-" + UIViewUtility.FormatNumber(-spent);
        if (balanceValue != null) balanceValue.text = UIViewUtility.FormatNumber(SaveService.Data.coins);

        // At most the first 60 entries, in list order, become rows, while the totals above still
        // cover every entry.
        int count = Mathf.Min(ledger.Count, 60);
        if (count == 0)
        {
            // An empty ledger gets one placeholder row with blank time; amount 0 leaves the amount
            // text empty.
            CreateLedgerRow(0, L.Get("ledger.empty"), "", 0, false);
        }
        for (int index = 0; index < count; index++)
        {
            LedgerEntry entry = ledger[index];
            CreateLedgerRow(index, FormatLedgerNote(entry.note), entry.time, entry.amount, entry.amount > 0);
        }

        // The scroll reset waits one frame, so the newly created rows are in place before the list
        // jumps to the top.
        if (ledgerScroll != null) StartCoroutine(ResetScrollNextFrame());
    }

    /// <summary>
    /// Current notes are a key plus "|"-separated arguments; for example "ledger.checkin|3" becomes
    /// the localized check-in text for day 3. If arguments are missing or do not parse, the switch
    /// breaks into the older English formats below, and an unmatched note is returned unchanged.
    /// Null or empty notes are returned as they are.
    /// </summary>
    private static string FormatLedgerNote(string note)
    {
        if (string.IsNullOrEmpty(note)) return note;
        string[] parts = note.Split('|');
        switch (parts[0])
        {
            case "ledger.game_clear":
                if (parts.Length >= 3 && int.TryParse(parts[2], out int level))
                    return L.F("ledger.game_clear", GameLocale.ModeName(parts[1]), level);
                break;
            case "ledger.shop":
                if (parts.Length >= 2) return L.F("ledger.shop", GameLocale.PowerUpName(parts[1]));
                break;
            case "ledger.ad_revive":
                if (parts.Length >= 2 && int.TryParse(parts[1], out int moves))
                    return L.F("ledger.ad_revive", moves);
                break;
            case "ledger.checkin":
                if (parts.Length >= 2 && int.TryParse(parts[1], out int day))
                    return L.F("ledger.checkin", day);
                break;
            case "ledger.lucky_draw":
                return L.Get("ledger.lucky_draw");
        }

        // Fallback for rows already persisted as English before localization.
        if (note == "LUCKY DRAW") return L.Get("ledger.lucky_draw");

        // For example, "CHECK-IN - DAY 3" yields day 3; a trailing non-number falls through.
        const string checkinPrefix = "CHECK-IN - DAY ";
        if (note.StartsWith(checkinPrefix, System.StringComparison.Ordinal)
            && int.TryParse(note.Substring(checkinPrefix.Length), out int oldDay))
            return L.F("ledger.checkin", oldDay);

        const string reviveEnd = " MOVES";
        const string reviveStart = "AD REVIVE +";
        // The number is the text between the prefix and the suffix; for example, "AD REVIVE +5
        // MOVES" yields "5".
        if (note.StartsWith(reviveStart, System.StringComparison.Ordinal)
            && note.EndsWith(reviveEnd, System.StringComparison.Ordinal)
            && int.TryParse(note.Substring(reviveStart.Length, note.Length - reviveStart.Length - reviveEnd.Length), out int oldMoves))
            return L.F("ledger.ad_revive", oldMoves);

        if (note.StartsWith("SHOP - ", System.StringComparison.Ordinal))
        {
            // Maps the stored display name back to an item key; an unknown name leaves the raw
            // note.
            string itemKey = LegacyItemKey(note.Substring("SHOP - ".Length));
            if (!string.IsNullOrEmpty(itemKey)) return L.F("ledger.shop", GameLocale.PowerUpName(itemKey));
        }

        const string clearPrefix = "GAME CLEAR - ";
        const string lvMarker = " LV ";
        if (note.StartsWith(clearPrefix, System.StringComparison.Ordinal))
        {
            string detail = note.Substring(clearPrefix.Length);
            // Splitting at the last " LV " keeps a mode name that itself contains that marker
            // intact. lvIndex > 0 requires a non-empty mode part; for example, "GAME CLEAR -
            // <mode> LV 7" yields level 7.
            int lvIndex = detail.LastIndexOf(lvMarker, System.StringComparison.Ordinal);
            if (lvIndex > 0 && int.TryParse(detail.Substring(lvIndex + lvMarker.Length), out int legacyLevel))
            {
                string modeKey = LegacyModeKey(detail.Substring(0, lvIndex));
                if (!string.IsNullOrEmpty(modeKey))
                    return L.F("ledger.game_clear", GameLocale.ModeName(modeKey), legacyLevel);
            }
        }
        return note;
    }

    /// <summary>
    /// Linear search matching a definition's name exactly; returns null when none matches.
    /// </summary>
    private static string LegacyItemKey(string itemName)
    {
        for (int index = 0; index < GameDefinitions.PowerUps.Length; index++)
        {
            if (GameDefinitions.PowerUps[index].name == itemName) return GameDefinitions.PowerUps[index].key;
        }
        return null;
    }

    private static string LegacyModeKey(string modeName)
    {
        for (int index = 0; index < GameDefinitions.Modes.Length; index++)
        {
            if (GameDefinitions.Modes[index].name == modeName) return GameDefinitions.Modes[index].key;
        }
        return null;
    }

    /// <summary>
    /// Clones the template under the list content, activates it, and tracks it so RefreshLedger can
    /// destroy it later. Even and odd indexes alternate the two backgrounds. Positive amounts get a
    /// "+" and green; all others red.
    /// </summary>
    private void CreateLedgerRow(int index, string title, string time, int amount, bool positive)
    {
        GameObject clone = Instantiate(ledgerTemplate.gameObject, ledgerContent);
        clone.name = "LedgerRow_" + index;
        clone.SetActive(true);
        ledgerRows.Add(clone);
        Transform row = clone.transform;
        UIViewUtility.SetGraphicVisible(row, "IMG_Bg1", index % 2 == 0);
        UIViewUtility.SetGraphicVisible(row, "IMG_Bg2", index % 2 != 0);
        TMP_Text titleText = UIViewUtility.Text(row, "TMP_ActivityTitle");
        if (titleText != null) titleText.text = title;
        TMP_Text timeText = UIViewUtility.Text(row, "TMP_ActivityTime");
        if (timeText != null) timeText.text = time;
        TMP_Text amountText = UIViewUtility.Text(row, "TMP_ActivityAmount");
        if (amountText != null)
        {
            amountText.text = amount == 0 ? "" : (positive ? "+" : "") + UIViewUtility.FormatNumber(amount);
            amountText.color = positive ? new Color32(87, 224, 138, 255) : new Color32(255, 107, 107, 255);
        }
    }

    /// <summary>
    /// Waits one frame, then sets the vertical position to 1, which is the top of a ScrollRect.
    /// </summary>
    private System.Collections.IEnumerator ResetScrollNextFrame()
    {
        yield return null;
        if (ledgerScroll != null) ledgerScroll.verticalNormalizedPosition = 1f;
    }
}
