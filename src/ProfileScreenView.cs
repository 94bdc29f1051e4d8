/*
 * Shows the player's profile: name, level, ID, avatar, coin balance, stats, per-mode progress bars
 * and an avatar picker, all read from SaveService.Data. Awake looks up each child by hierarchy
 * path once and binds the buttons, and Refresh then repaints the whole screen. Refresh runs on
 * enable, on Show, after a name or avatar change, and when SaveService or LocaleService raises
 * Changed while the screen is active. Results of user actions go out through MessageRequested as
 * localized toast text, and closing is left to whoever handles CloseRequested.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class ProfileScreenView : MonoBehaviour
{
    private TMP_Text playerName;
    private TMP_Text playerLevel;
    private TMP_Text playerDescription;
    private Image playerAvatar;
    private TMP_Text coinBalance;
    private TMP_Text levelsCleared;
    private TMP_Text setsServed;
    private TMP_Text bestScore;
    private TMP_Text coinsEarned;
    private TMP_InputField nameInput;
    private Button saveNameButton;
    /// <summary>
    /// Set once WireButtons has run, so a repeat call returns early instead of adding a second
    /// listener to every button.
    /// </summary>
    private bool wired;

    public event Action CloseRequested;
    public event Action<string> MessageRequested;

    private void Awake()
    {
        CacheReferences();
        // Auto-sizing is set up once here with the two size bounds given, because Refresh only
        // replaces the label's text.
        UIViewUtility.EnableAutoSize(playerName, 40f, 22f);
        WireButtons();
    }

    private void OnEnable()
    {
        SaveService.Changed += HandleSaveChanged;
        // Locale changes go to the same handler so every localized label and format is rebuilt in
        // the new language.
        LocaleService.Changed += HandleSaveChanged;
        Refresh();
    }

    private void OnDisable()
    {
        // Both subscriptions are removed here, so a hidden screen gets no callbacks and the static
        // events hold no reference to a disabled view.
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
        // Events can still arrive while the object is inactive, and repainting is skipped then;
        // OnEnable refreshes anyway when the screen comes back.
        if (isActiveAndEnabled) Refresh();
    }

    private void CacheReferences()
    {
        playerName = UIViewUtility.Text(transform, "IMG_BG/GRP_PlayerBar/TMP_PlayerName");
        playerLevel = UIViewUtility.Text(transform, "IMG_BG/GRP_PlayerBar/IMG_PlayerLevelBG/TMP_PlayerLevel");
        playerDescription = UIViewUtility.Text(transform, "IMG_BG/GRP_PlayerBar/TMP_PlayerDescription");
        playerAvatar = UIViewUtility.Image(transform, "IMG_BG/GRP_PlayerBar/BTN_PlayerAvatar/IMG_PlayerAvatarIcon");
        coinBalance = UIViewUtility.Text(transform, "IMG_BG/GRP_PlayerBar/IMG_CoinPanel/TMP_CoinBalance");
        levelsCleared = UIViewUtility.Text(transform, "IMG_BG/GRP_PlayerBar/GRP_PlayerStats/GRP_LevelsCleared/TMP_Count");
        setsServed = UIViewUtility.Text(transform, "IMG_BG/GRP_PlayerBar/GRP_PlayerStats/GRP_SetsServed/TMP_Count");
        bestScore = UIViewUtility.Text(transform, "IMG_BG/GRP_PlayerBar/GRP_PlayerStats/GRP_BestScore/TMP_Count");
        coinsEarned = UIViewUtility.Text(transform, "IMG_BG/GRP_PlayerBar/GRP_PlayerStats/GRP_CoinsEarned/TMP_Count");
        nameInput = UIViewUtility.Get<TMP_InputField>(transform, "IMG_BG/GRP_EditName/INP_PlayerName");
        saveNameButton = UIViewUtility.Button(transform, "IMG_BG/GRP_EditName/BTN_Save", true);

        // The order here must match GameDefinitions.Modes, because Refresh fills modeFills[i] and
        // modeValues[i] using the mode's index.
        string[] progressPaths = { "GRP_ClassicStand", "GRP_RushHour", "GRP_SealedStand" };
        for (int i = 0; i < progressPaths.Length; i++)
        {
            modeFills[i] = UIViewUtility.Find(transform, "IMG_BG/GRP_ModeProgress/" + progressPaths[i] + "/IMG_ProgressFill");
            modeValues[i] = UIViewUtility.Text(transform, "IMG_BG/GRP_ModeProgress/" + progressPaths[i] + "/TMP_ProgressValue");
        }

        // Cells are named IMG_Avatar1, IMG_Avatar2 and so on (1-based), while each cell's sprite
        // comes from AvatarSpriteIndices at the same position, so a cell maps to that sprite
        // index, not to its own position.
        for (int i = 0; i < avatarCells.Length; i++)
        {
            Transform avatarCell = UIViewUtility.Find(transform, "IMG_BG/GRP_AvatarSelect/GRP_AvatarRows/IMG_Avatar" + (i + 1));
            // A missing cell stays null in the array; WireButtons and Refresh both skip null
            // entries.
            if (avatarCell == null) continue;
            avatarCells[i] = new AvatarCell
            {
                spriteIndex = GameDefinitions.AvatarSpriteIndices[i],
                root = avatarCell,
                image = UIViewUtility.Image(avatarCell, "Image"),
                selectedFrame = UIViewUtility.Find(avatarCell, "IMG_Select"),
                selectedCheck = UIViewUtility.Find(avatarCell, "IMG_AvatarSelectedCheck")
            };
        }

        // These two avatar slots are hidden whatever the array length, so they never show even if
        // they exist in the hierarchy.
        UIViewUtility.SetGraphicVisible(transform, "IMG_BG/GRP_AvatarSelect/GRP_AvatarRows/IMG_Avatar13", false);
        UIViewUtility.SetGraphicVisible(transform, "IMG_BG/GRP_AvatarSelect/GRP_AvatarRows/IMG_Avatar14", false);
    }

    private void WireButtons()
    {
        if (wired) return;
        UIViewUtility.Bind(UIViewUtility.Button(transform, "IMG_BG/BTN_ClosePause", true), delegate { CloseRequested?.Invoke(); });
        UIViewUtility.Bind(saveNameButton, SaveName);
        for (int i = 0; i < avatarCells.Length; i++)
        {
            AvatarCell cell = avatarCells[i];
            if (cell == null) continue;
            // The index is copied into a per-iteration local so each delegate keeps its own cell's
            // sprite index.
            int capturedIndex = cell.spriteIndex;
            // The cell root may have no Button, so one is ensured and given the root's Graphic
            // before the click handler is bound.
            Button button = UIViewUtility.EnsureButton(cell.root);
            UIViewUtility.ConfigureButton(button, cell.root.GetComponent<Graphic>());
            UIViewUtility.Bind(button, delegate { SelectAvatar(capturedIndex); });
        }
        wired = true;
    }

    /// <summary>
    /// Stores the choice, then repaints so the selection frame and check move to the new cell and
    /// the header avatar changes.
    /// </summary>
    private void SelectAvatar(int spriteIndex)
    {
        SaveService.SetAvatar(spriteIndex);
        Refresh();
        MessageRequested?.Invoke(L.Get("toast.avatar_updated"));
    }

    private void SaveName()
    {
        string sanitized;
        // A missing input field counts as an empty name. On false the name is rejected and the
        // "too short" toast is shown; on true, sanitized holds the stored form.
        if (!SaveService.SetPlayerName(nameInput != null ? nameInput.text : "", out sanitized))
        {
            GameAudio.PlaySfx(GameSfx.Error, 0);
            MessageRequested?.Invoke(L.Get("toast.name_short"));
            return;
        }
        // The sanitized value is written back so the field shows exactly what was saved.
        if (nameInput != null) nameInput.text = sanitized;
        GameAudio.PlaySfx(GameSfx.Buy, 0);
        Refresh();
        MessageRequested?.Invoke(L.Get("toast.name_updated"));
    }

    public void Refresh()
    {
        // Returns outside play mode so edit-time calls don't touch the save or locale services.
        if (!Application.isPlaying) return;
        UILocaleScreens.ApplyProfile(transform);
        GameSaveData data = SaveService.Data;
        int level = SaveService.PlayerLevel();
        if (playerName != null) playerName.text = data.player.name;
        if (playerLevel != null) playerLevel.text = L.F("profile.level", level);
        if (playerDescription != null) playerDescription.text = L.F("profile.player_id", data.player.id);
        if (nameInput != null && nameInput.placeholder != null)
        {
            // The placeholder is typed as a Graphic, so only a TMP_Text placeholder gets the
            // localized hint.
            TMP_Text placeholderText = nameInput.placeholder as TMP_Text;
            if (placeholderText != null) placeholderText.text = L.Get("profile.name_placeholder");
        }
        if (playerAvatar != null)
        {
            Sprite avatar = UIViewUtility.LoadAvatarSprite(data.player.avatar);
            // If no sprite loads, the current one is kept rather than cleared.
            if (avatar != null) playerAvatar.sprite = avatar;
        }
        if (coinBalance != null) coinBalance.text = UIViewUtility.FormatNumber(data.coins);
        if (levelsCleared != null) levelsCleared.text = UIViewUtility.FormatNumber(data.stats.clears);
        if (setsServed != null) setsServed.text = UIViewUtility.FormatNumber(data.stats.served);
        if (bestScore != null) bestScore.text = UIViewUtility.FormatNumber(data.stats.best);
        if (coinsEarned != null) coinsEarned.text = UIViewUtility.FormatNumber(data.stats.earned);
        for (int i = 0; i < GameDefinitions.Modes.Length; i++)
        {
            ModeDefinition mode = GameDefinitions.Modes[i];
            int modeCleared = data.cleared.Get(mode.key);
            // With 12 cleared and a MaxLevel of 30, the label reads "12/30" and the fill gets 0.4;
            // the float cast stops integer division from giving 0.
            if (modeValues[i] != null) modeValues[i].text = modeCleared + "/" + GameDefinitions.MaxLevel;
            UIViewUtility.SetProgress(modeFills[i], modeCleared / (float)GameDefinitions.MaxLevel);
        }
        for (int i = 0; i < avatarCells.Length; i++)
        {
            AvatarCell cell = avatarCells[i];
            if (cell == null) continue;
            // A cell counts as selected when its sprite index equals the saved avatar value, so
            // only cells with that index show the frame and check.
            bool selected = cell.spriteIndex == data.player.avatar;
            if (cell.selectedFrame != null) cell.selectedFrame.gameObject.SetActive(selected);
            if (cell.selectedCheck != null) cell.selectedCheck.gameObject.SetActive(selected);
            if (cell.image != null)
            {
                Sprite sprite = UIViewUtility.LoadAvatarSprite(cell.spriteIndex);
                if (sprite != null) cell.image.sprite = sprite;
            }
        }
        // The field is not overwritten while it has focus, so a save or locale event can't wipe a
        // name the player is still typing.
        if (nameInput != null && !nameInput.isFocused) nameInput.text = data.player.name;
    }

    /// <summary>
    /// Per-cell references gathered in CacheReferences: the sprite index it selects, its root for
    /// the button, its image, and the two selection markers.
    /// </summary>
    private sealed class AvatarCell
    {
        public int spriteIndex;
        public Transform root;
        public Image image;
        public Transform selectedFrame;
        public Transform selectedCheck;
    }

    /// <summary>
    /// Field initializers run before Awake, so these arrays exist by the time CacheReferences fills
    /// them; mode arrays have three slots to match progressPaths.
    /// </summary>
    private readonly AvatarCell[] avatarCells = new AvatarCell[GameDefinitions.AvatarSpriteIndices.Length];
    private readonly Transform[] modeFills = new Transform[3];
    private readonly TMP_Text[] modeValues = new TMP_Text[3];
}
