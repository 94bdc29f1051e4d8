/*
 * Drives the lobby screen. Awake finds child UI elements by hierarchy path, builds up to three
 * mode cards paired by index with GameDefinitions.Modes, and binds buttons that either raise the
 * public request events or select a mode. Refresh rewrites the player bar, every card, the
 * selected-mode board and the notification dots from SaveService data and localized strings. It
 * runs on enable, on Show, after a mode is selected, and whenever SaveService or LocaleService
 * raise Changed while the component is active. Selecting a mode saves its key and refreshes before
 * raising ModeSelected, so listeners see the updated save.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class LobbyScreenView : MonoBehaviour
{
    /// <summary>
    /// References for one stand, cached once in CacheReferences; definition is the
    /// GameDefinitions.Modes entry at the same index as the stand path.
    /// </summary>
    private sealed class ModeCard
    {
        public ModeDefinition definition;
        public Transform root;
        public TMP_Text levelsTag;
        public TMP_Text level;
        public TMP_Text description;
        public TMP_Text progress;
        public Transform progressFill;
        public Graphic background;
        public Outline outline;
    }

    /// <summary>
    /// Uniform scale for the selected card's root in Refresh; every other card is reset to scale 1.
    /// </summary>
    [Header("Layout")]
    [SerializeField] private float selectedCardScale = 1.02f;

    /// <summary>
    /// These events only carry requests out to listeners; the view handles nothing itself except
    /// storing the selected mode before ModeSelected.
    /// </summary>
    public event Action<ModeDefinition> ModeSelected;
    public event Action PlayRequested;
    public event Action CheckInRequested;
    public event Action ShopRequested;
    public event Action DrawRequested;
    public event Action HelpRequested;
    public event Action ProfileRequested;
    public event Action SettingsRequested;
    public event Action AddCoinsRequested;

    private TMP_Text playerName;
    private TMP_Text playerLevel;
    private TMP_Text playerDescription;
    private Image playerAvatar;
    private TMP_Text coinBalance;
    private TMP_Text topAward;
    private TMP_Text selectedModeInfo;
    private TMP_Text movesLabel;
    private TMP_Text fruitsLabel;
    private Transform checkInDot;
    private Transform drawDot;

    /// <summary>
    /// Three slots matching the three stand paths. A slot stays null when there are fewer modes or
    /// its stand is not found, and every loop skips null slots.
    /// </summary>
    private readonly ModeCard[] modeCards = new ModeCard[3];
    /// <summary>
    /// Guards against binding the buttons a second time.
    /// </summary>
    private bool wired;

    private void Awake()
    {
        // Must run before WireButtons, which reads the card roots built here.
        CacheReferences();
        UIViewUtility.EnableAutoSize(playerName, 38f, 24f);
        WireButtons();
    }

    private void OnEnable()
    {
        SaveService.Changed += HandleSaveChanged;
        LocaleService.Changed += HandleSaveChanged;
        // Subscriptions are off while disabled, so this Refresh picks up any change missed in that
        // time.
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
        // Skips the redraw when the object is not active and enabled.
        if (isActiveAndEnabled) Refresh();
    }

    private void CacheReferences()
    {
        playerName = UIViewUtility.Text(transform, "IMG_PlayerBarBG/TMP_PlayerName");
        playerLevel = UIViewUtility.Text(transform, "IMG_PlayerBarBG/BTN_PlayerAvatar/IMG_PlayerLevelBG/TMP_PlayerLevel");
        playerDescription = UIViewUtility.Text(transform, "IMG_PlayerBarBG/TMP_PlayerDescription");
        playerAvatar = UIViewUtility.Image(transform, "IMG_PlayerBarBG/BTN_PlayerAvatar/IMG_PlayerAvatarIcon");
        coinBalance = UIViewUtility.Text(transform, "IMG_PlayerBarBG/IMG_CoinBalanceBG/TMP_CoinBalance");
        topAward = UIViewUtility.Text(transform, "IMG_TopAwardRibbon/TMP_TopAwardLabel");
        selectedModeInfo = UIViewUtility.Text(transform, "IMG_MainBoardFrame/IMG_NowServingBoard/TMP_SelectedModeInfo");
        movesLabel = UIViewUtility.Text(transform, "IMG_MainBoardFrame/IMG_NowServingBoard/IMG_MovesBadge/TMP_MovesCount");
        fruitsLabel = UIViewUtility.Text(transform, "IMG_MainBoardFrame/IMG_NowServingBoard/IMG_MovesBadge (1)/TMP_FruitsCount");
        checkInDot = UIViewUtility.Find(transform, "IMG_BottomNavBG/IMG_CheckInIcon/IMG_CheckInNotification");
        drawDot = UIViewUtility.Find(transform, "IMG_BottomNavBG/IMG_DrawIcon/IMG_CheckInNotification");

        // Order must match GameDefinitions.Modes, because index i pairs a path with a mode.
        string[] standPaths = new string[]
        {
            "IMG_MainBoardFrame/SCROLL_MainScroll/Viewport/Content/BTN_ClassicStand",
            "IMG_MainBoardFrame/SCROLL_MainScroll/Viewport/Content/BTN_RushStand",
            "IMG_MainBoardFrame/SCROLL_MainScroll/Viewport/Content/BTN_SealedStand"
        };

        // Bounded by both lengths. With two modes, the third slot stays null. standPaths has the
        // same length as modeCards, so standPaths[i] stays in range.
        for (int i = 0; i < GameDefinitions.Modes.Length && i < modeCards.Length; i++)
        {
            Transform root = UIViewUtility.Find(transform, standPaths[i]);
            // A missing stand leaves its slot null instead of stopping the other cards.
            if (root == null) continue;

            modeCards[i] = new ModeCard
            {
                definition = GameDefinitions.Modes[i],
                root = root,
                levelsTag = UIViewUtility.Text(root, "Image (1)/TMP_TagLevels"),
                level = UIViewUtility.Text(root, "TMP_ModeLevel"),
                description = UIViewUtility.Text(root, "TMP_ModeDescription"),
                progress = UIViewUtility.Text(root, "TMP_ModeProgress"),
                progressFill = UIViewUtility.Find(root, "IMG_ClassicProgressBG/IMG_ClassicProgressFill"),
                background = root.GetComponent<Graphic>()
            };
            // Reuses an existing Outline or adds one, then gives it a fixed colour and offset. It
            // stays disabled until Refresh marks this card as selected.
            modeCards[i].outline = root.GetComponent<Outline>();
            if (modeCards[i].outline == null)
            {
                modeCards[i].outline = root.gameObject.AddComponent<Outline>();
            }
            modeCards[i].outline.effectColor = new Color32(255, 215, 92, 235);
            modeCards[i].outline.effectDistance = new Vector2(5f, -5f);
            modeCards[i].outline.useGraphicAlpha = true;
            modeCards[i].outline.enabled = false;
        }
    }

    private void WireButtons()
    {
        if (wired) return;

        for (int i = 0; i < modeCards.Length; i++)
        {
            ModeCard card = modeCards[i];
            if (card == null || card.root == null) continue;

            // Copied into a local so each button's lambda selects its own card's mode.
            ModeDefinition mode = card.definition;
            Button button = UIViewUtility.EnsureButton(card.root);
            UIViewUtility.ConfigureButton(button, card.root.GetComponent<Graphic>());
            UIViewUtility.Bind(button, () => SelectMode(mode));
        }

        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_MainBoardFrame/IMG_NowServingBoard/BTN_Play", true), () => PlayRequested?.Invoke());
        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_BottomNavBG/IMG_CheckInIcon", true), () => CheckInRequested?.Invoke());
        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_BottomNavBG/IMG_ShopIcon", true), () => ShopRequested?.Invoke());
        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_BottomNavBG/IMG_DrawIcon", true), () => DrawRequested?.Invoke());
        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_BottomNavBG/IMG_HelpIcon", true), () => HelpRequested?.Invoke());
        // Both the profile icon and the avatar button raise ProfileRequested.
        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_BottomNavBG/IMG_ProfileIcon", true), () => ProfileRequested?.Invoke());
        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_PlayerBarBG/BTN_PlayerAvatar", true), () => ProfileRequested?.Invoke());
        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_PlayerBarBG/IMG_CoinBalanceBG/BTN_AddCoins", true), () => AddCoinsRequested?.Invoke());
        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_PlayerBarBG/BTN_Settings", true), () => SettingsRequested?.Invoke());

        // Set only after all bindings, so a repeat call returns early.
        wired = true;
    }

    private void SelectMode(ModeDefinition mode)
    {
        if (mode == null) return;
        // The key is saved and the view redrawn before ModeSelected fires, so handlers read the
        // new selection.
        SaveService.SetSelectedMode(mode.key);
        Refresh();
        ModeSelected?.Invoke(mode);
    }

    public void Refresh()
    {
        // Nothing is drawn outside play mode.
        if (!Application.isPlaying) return;

        // Localized static labels are applied first, and the dynamic values below are written
        // after them.
        UILocaleScreens.ApplyLobby(transform);

        GameSaveData data = SaveService.Data;
        string selected = data.selectedMode;

        // Each write is guarded because a path lookup may have produced no component.
        if (playerName != null) playerName.text = data.player.name;
        int level = SaveService.PlayerLevel();
        if (playerLevel != null) playerLevel.text = L.F("lobby.lv_short", level);
        if (playerDescription != null) playerDescription.text = L.F("lobby.local_player", level);
        if (playerAvatar != null)
        {
            Sprite avatar = UIViewUtility.LoadAvatarSprite(data.player.avatar);
            // If the avatar fails to load, the previous sprite is kept.
            if (avatar != null)
                playerAvatar.sprite = avatar;
        }
        if (coinBalance != null) coinBalance.text = UIViewUtility.FormatNumber(data.coins);
        if (topAward != null) topAward.text = L.F("lobby.top_award", UIViewUtility.FormatNumber(SaveService.TopAward()));

        for (int i = 0; i < modeCards.Length; i++)
        {
            ModeCard card = modeCards[i];
            if (card == null) continue;

            // Card values come from the cleared count. For example, with MaxLevel 20: cleared 0
            // gives next level 1 and progress 0; cleared 7 gives level 8 and progress 0.35;
            // cleared 20 clamps the level to 20 with progress 1. The float cast avoids integer
            // division, and progress itself is not clamped.
            int cleared = data.cleared.Get(card.definition.key);
            int nextLevel = Mathf.Clamp(cleared + 1, 1, GameDefinitions.MaxLevel);
            float progress = cleared / (float)GameDefinitions.MaxLevel;

            if (card.level != null) card.level.text = L.F("lobby.lv_progress", nextLevel, GameDefinitions.MaxLevel);
            if (card.levelsTag != null) card.levelsTag.text = L.F("lobby.levels_count", GameDefinitions.MaxLevel);
            if (card.description != null) card.description.text = GameLocale.ModeDescription(card.definition.key);
            // Shows the raw cleared count, not the clamped next level.
            if (card.progress != null) card.progress.text = cleared + "/" + GameDefinitions.MaxLevel;
            UIViewUtility.SetProgress(card.progressFill, progress);

            // Selection is a plain string comparison against the saved mode key.
            bool isSelected = selected == card.definition.key;
            // root is non-null here because a slot is only created when its stand was found.
            card.root.localScale = isSelected ? Vector3.one * selectedCardScale : Vector3.one;
            if (card.background != null)
                card.background.color = isSelected ? Color.white : new Color(0.92f, 0.92f, 0.92f, 1f);
            if (card.outline != null)
                card.outline.enabled = isSelected;
        }

        // The board uses the saved selection independently of which cards exist.
        ModeDefinition mode = GameDefinitions.GetMode(selected);
        int currentLevel = Mathf.Clamp(data.cleared.Get(mode.key) + 1, 1, GameDefinitions.MaxLevel);
        if (selectedModeInfo != null) selectedModeInfo.text = L.F("lobby.mode_level_selected", GameLocale.ModeName(mode.key), currentLevel);
        if (movesLabel != null) movesLabel.text = ParsePreviewMoves(mode.previewMoves);
        if (fruitsLabel != null) fruitsLabel.text = ParsePreviewFruits(mode.previewFruits);
        // Each dot shows only when SaveService reports the action is available.
        if (checkInDot != null) checkInDot.gameObject.SetActive(SaveService.CanCheckInToday());
        if (drawDot != null) drawDot.gameObject.SetActive(SaveService.CanDraw());
    }

    /// <summary>
    /// Concatenates every digit in the string, wherever it appears: "12 moves" gives 12, but "3x4"
    /// gives 34. With no digits, "" fails to parse. A digit run too large for int also fails. In
    /// both cases the original text is returned, and null or empty input is returned unchanged.
    /// </summary>
    private static string ParsePreviewMoves(string preview)
    {
        if (string.IsNullOrEmpty(preview)) return preview;
        string digits = "";
        for (int i = 0; i < preview.Length; i++)
        {
            if (char.IsDigit(preview[i])) digits += preview[i];
        }
        if (int.TryParse(digits, out int value))
            return GameLocale.PreviewMoves(value);
        return preview;
    }

    /// <summary>
    /// Same digit extraction as ParsePreviewMoves, formatted through GameLocale.PreviewFruits
    /// instead.
    /// </summary>
    private static string ParsePreviewFruits(string preview)
    {
        if (string.IsNullOrEmpty(preview)) return preview;
        string digits = "";
        for (int i = 0; i < preview.Length; i++)
        {
            if (char.IsDigit(preview[i])) digits += preview[i];
        }
        if (int.TryParse(digits, out int value))
            return GameLocale.PreviewFruits(value);
        return preview;
    }
}
