/*
 * A settings screen with music, sound-effect and reduce-motion toggles, save status, a language
 * picker, a ledger link and a save reset. Any reference left unset in the prefab is found by
 * hierarchy path. Awake and Show run the same steps: resolve references, load the toggle sprites,
 * wire the buttons and hide both overlays. Each step only fills what is missing or returns if
 * already done, so running them twice is harmless. The reset confirmation and language picker are
 * overlays drawn on top by moving them last among their siblings. A language tap is held in
 * pendingLocale until confirmed, and each toggle tap flips a saved setting, saves at once and
 * repaints.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

[DisallowMultipleComponent]
public class SettingsScreenView : MonoBehaviour
{
    /// <summary>
    /// Shared prefix for every row inside the scroll view's content.
    /// </summary>
    private const string ContentPath = "IMG_BG/Scroll View/Viewport/Content";

    [Header("Prefab References")]
    [SerializeField] private Image musicToggle;
    [SerializeField] private Image sfxToggle;
    [SerializeField] private Image motionToggle;
    [SerializeField] private Button ledgerButton;
    [SerializeField] private Button resetButton;
    [SerializeField] private Button closeButton;
    [SerializeField] private TMP_Text localSaveValue;
    [SerializeField] private TMP_Text currentLanguageValue;
    [SerializeField] private Transform resetSaveGroup;
    [SerializeField] private Transform languagePanel;
    [SerializeField] private Button languageOpenButton;
    [SerializeField] private Button languageConfirmButton;
    [SerializeField] private Button languageCancelButton;
    [SerializeField] private Button resetCancelButton;
    [SerializeField] private Button resetConfirmButton;

    private Sprite toggleOnSprite;
    private Sprite toggleOffSprite;
    private ScrollRect scrollRect;
    /// <summary>
    /// Locale chosen in the picker but not yet applied; the highlight follows it until
    /// ConfirmLanguage passes it to LocaleService.
    /// </summary>
    private string pendingLocale;
    private bool wired;
    /// <summary>
    /// Tracks whether Show has been called, so Awake knows whether to hide an object that started
    /// active.
    /// </summary>
    private bool showing;

    /// <summary>
    /// Maps each language card's child name to the locale code passed to LocaleService; both card
    /// wiring and highlighting walk this table in order.
    /// </summary>
    private static readonly (string panelName, string localeCode)[] LanguageOptions =
    {
        ("GRP_US", "en"),
        ("GRP_ES", "es"),
        ("GRP_BR", "pt-BR"),
        ("GRP_DE", "de"),
        ("GRP_FR", "fr"),
        ("GRP_IT", "it"),
    };

    public event Action CloseRequested;
    public event Action<string> MessageRequested;
    public event Action LedgerRequested;

    private void Awake()
    {
        ResolveReferences();
        LoadSprites();
        WireButtons();
        HideConfirm();
        HideLanguagePanel();

        // Show sets showing before SetActive(true) can run Awake, so a screen opened through Show
        // stays visible, while one that starts active in the scene without Show hides itself.
        if (!showing)
            gameObject.SetActive(false);
    }

    private void OnEnable()
    {
        LocaleService.Changed += Refresh;
    }

    private void OnDisable()
    {
        LocaleService.Changed -= Refresh;
    }

    private void OnDestroy()
    {
        // Besides the locale event, five of the click listeners added in WireButtons are removed
        // here.
        LocaleService.Changed -= Refresh;
        if (closeButton != null) closeButton.onClick.RemoveListener(RequestClose);
        if (ledgerButton != null) ledgerButton.onClick.RemoveListener(RequestLedger);
        if (resetButton != null) resetButton.onClick.RemoveListener(RequestReset);
        if (resetCancelButton != null) resetCancelButton.onClick.RemoveListener(HideConfirm);
        if (resetConfirmButton != null) resetConfirmButton.onClick.RemoveListener(ConfirmReset);
    }

    public void Show()
    {
        showing = true;

        // Repeats the Awake steps so the screen is ready even if Show runs first;
        // ResolveReferences only fills nulls, LoadSprites and WireButtons return early once done.
        ResolveReferences();
        LoadSprites();
        WireButtons();
        HideConfirm();
        HideLanguagePanel();

        // Moving last among its siblings draws the screen above them.
        transform.SetAsLastSibling();
        gameObject.SetActive(true);
        Refresh();
        // Runs after activation and refresh so the list opens at the top.
        ResetScroll();
    }

    public void Hide()
    {
        showing = false;
        HideConfirm();
        HideLanguagePanel();
        gameObject.SetActive(false);
    }

    public void Refresh()
    {
        if (!Application.isPlaying) return;

        UILocaleScreens.ApplySettings(transform);

        SaveSettings settings = SaveService.Data.settings;
        ApplyToggle(musicToggle, settings.bgm);
        ApplyToggle(sfxToggle, settings.sfx);
        ApplyToggle(motionToggle, settings.reduceMotion);

        if (localSaveValue != null)
        {
            localSaveValue.text = SaveService.SaveAvailable
                ? L.Get("settings.save_available")
                : L.Get("settings.save_unavailable");
            // Applied after each text change so the localized status string fits its label.
            UIViewUtility.EnableAutoSize(localSaveValue, 26f, 17f);
        }

        if (currentLanguageValue != null)
        {
            currentLanguageValue.text = LocaleService.DisplayLanguageName(LocaleService.CurrentLocale);
        }

        UpdateLanguageSelectionHighlight();
    }

    private void ResolveReferences()
    {
        if (musicToggle == null)
            musicToggle = UIViewUtility.Image(transform, ContentPath + "/GRP_Audio/IMG_MusicRow/TGL_Img");
        if (sfxToggle == null)
            sfxToggle = UIViewUtility.Image(transform, ContentPath + "/GRP_Audio/IMG_SoundFxRow/TGL_Img");
        // Looks under GRP_Display first and then under GRP_Desplay, so either name in the
        // hierarchy works.
        if (motionToggle == null)
            motionToggle = UIViewUtility.Image(transform, ContentPath + "/GRP_Display/IMG_MusicRow/TGL_Img");
        if (motionToggle == null)
            motionToggle = UIViewUtility.Image(transform, ContentPath + "/GRP_Desplay/IMG_MusicRow/TGL_Img");

        Transform displayGroup = UIViewUtility.Find(transform, ContentPath + "/GRP_Display");
        if (displayGroup == null)
            displayGroup = UIViewUtility.Find(transform, ContentPath + "/GRP_Desplay");
        // The group is renamed to GRP_Display so later lookups with the first path succeed on
        // either hierarchy.
        if (displayGroup != null)
            displayGroup.name = "GRP_Display";

        if (ledgerButton == null)
            ledgerButton = UIViewUtility.Button(transform, ContentPath + "/GRP_Data/IMG_MusicRow/Button", false);
        if (resetButton == null)
            resetButton = UIViewUtility.Button(transform, ContentPath + "/GRP_Data/IMG_SoundFxRow/Button", false);
        if (closeButton == null)
            closeButton = UIViewUtility.Button(transform, "IMG_BG/BTN_ClosePause", false);
        if (resetSaveGroup == null)
            resetSaveGroup = transform.Find("GRP_ResetSave");
        // Direct child lookup by the name GRP_SelectLanuage, which must match the hierarchy as it
        // stands.
        if (languagePanel == null)
            languagePanel = transform.Find("GRP_SelectLanuage");
        if (languageOpenButton == null)
            languageOpenButton = UIViewUtility.Button(transform, ContentPath + "/GRP_Data/IMG_SwitchLanuage/Button", false);
        // The picker's confirm and cancel buttons are searched only under the panel, so they stay
        // null when the panel is missing.
        if (languageConfirmButton == null && languagePanel != null)
            languageConfirmButton = UIViewUtility.Button(languagePanel, "IMG_BG/BTN_Confirm", false);
        if (languageCancelButton == null && languagePanel != null)
            languageCancelButton = UIViewUtility.Button(languagePanel, "IMG_BG/BTN_Cancel", false);
        if (resetCancelButton == null && resetSaveGroup != null)
            resetCancelButton = UIViewUtility.Button(resetSaveGroup, "IMG_BG/BTN_Cancel", false);
        if (resetConfirmButton == null && resetSaveGroup != null)
            resetConfirmButton = UIViewUtility.Button(resetSaveGroup, "IMG_BG/BTN_Confirm", false);
        if (currentLanguageValue == null)
            currentLanguageValue = UIViewUtility.Text(transform, ContentPath + "/GRP_Data/IMG_SwitchLanuage/TMP_RowDescription");
        if (localSaveValue == null)
            localSaveValue = UIViewUtility.Text(transform, ContentPath + "/GRP_About/IMG_SoundFxRow/TMP_RowValue");
        if (scrollRect == null)
            scrollRect = UIViewUtility.Get<ScrollRect>(transform, "IMG_BG/Scroll View");
    }

    private void LoadSprites()
    {
        // The sprites load only once; a second call returns as soon as both exist.
        if (toggleOnSprite != null && toggleOffSprite != null)
            return;

        // Loads every sprite from that resource path and keeps the ones named "on" and "off"; if
        // either is missing, ApplyToggle leaves that toggle's sprite as it is.
        Sprite[] sprites = Resources.LoadAll<Sprite>("UI/11_setting/spr_toggle");
        for (int i = 0; i < sprites.Length; i++)
        {
            if (sprites[i].name == "on")
                toggleOnSprite = sprites[i];
            else if (sprites[i].name == "off")
                toggleOffSprite = sprites[i];
        }
    }

    private void WireButtons()
    {
        // Listeners are added only once, since Show calls this again on every open.
        if (wired) return;

        if (closeButton != null)
            UIViewUtility.Bind(closeButton, RequestClose);
        if (ledgerButton != null)
            UIViewUtility.Bind(ledgerButton, RequestLedger);
        if (resetButton != null)
            UIViewUtility.Bind(resetButton, RequestReset);
        if (resetCancelButton != null)
            UIViewUtility.Bind(resetCancelButton, HideConfirm);
        if (resetConfirmButton != null)
            UIViewUtility.Bind(resetConfirmButton, ConfirmReset);

        if (languageOpenButton != null)
            UIViewUtility.Bind(languageOpenButton, OpenLanguagePanel);
        if (languageConfirmButton != null)
            UIViewUtility.Bind(languageConfirmButton, ConfirmLanguage);
        if (languageCancelButton != null)
            UIViewUtility.Bind(languageCancelButton, HideLanguagePanel);

        WireLanguageCards();

        // Each toggle gets its own action; a null toggle is skipped inside BindToggleRow.
        BindToggleRow(musicToggle, ToggleMusic);
        BindToggleRow(sfxToggle, ToggleSfx);
        BindToggleRow(motionToggle, ToggleMotion);

        wired = true;
    }

    private void WireLanguageCards()
    {
        if (languagePanel == null) return;

        for (int i = 0; i < LanguageOptions.Length; i++)
        {
            var option = LanguageOptions[i];
            Transform card = languagePanel.Find("IMG_BG/GRP_Content/" + option.panelName);
            // If the direct path lookup fails, the card is searched again through
            // UIViewUtility.Find before it is skipped.
            if (card == null)
                card = UIViewUtility.Find(languagePanel, "IMG_BG/GRP_Content/" + option.panelName);
            if (card == null) continue;

            Button button = UIViewUtility.EnsureButton(card);
            UIViewUtility.ConfigureButton(button, card.GetComponent<Graphic>());
            // A per-iteration copy so each card's delegate passes its own locale code.
            string captured = option.localeCode;
            UIViewUtility.Bind(button, delegate { SelectPendingLocale(captured); });
        }
    }

    private void SelectPendingLocale(string locale)
    {
        pendingLocale = locale;
        UpdateLanguageSelectionHighlight();
    }

    private void UpdateLanguageSelectionHighlight()
    {
        if (languagePanel == null) return;

        // The pending choice wins over the live locale, so the highlight follows taps before they
        // are confirmed.
        string locale = string.IsNullOrEmpty(pendingLocale) ? LocaleService.CurrentLocale : pendingLocale;
        for (int i = 0; i < LanguageOptions.Length; i++)
        {
            Transform card = languagePanel.Find("IMG_BG/GRP_Content/" + LanguageOptions[i].panelName);
            if (card == null) continue;
            Transform select = card.Find("IMG_Select");
            if (select != null)
                select.gameObject.SetActive(LanguageOptions[i].localeCode == locale);
        }
    }

    private void OpenLanguagePanel()
    {
        if (languagePanel == null)
            ResolveReferences();

        // Starts the pending choice at the live locale, so cancelling and reopening never shows an
        // old tap as selected.
        pendingLocale = LocaleService.CurrentLocale;
        if (languagePanel != null)
        {
            languagePanel.gameObject.SetActive(true);
            // Brought to the front so the picker draws over the scroll content.
            languagePanel.SetAsLastSibling();
            UpdateLanguageSelectionHighlight();
        }
    }

    private void ConfirmLanguage()
    {
        // With nothing pending the locale is left alone; the panel still closes and the screen
        // repaints.
        if (!string.IsNullOrEmpty(pendingLocale))
        {
            LocaleService.SetLocale(pendingLocale);
        }

        HideLanguagePanel();
        Refresh();
    }

    private void HideLanguagePanel()
    {
        if (languagePanel != null)
            languagePanel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Binds the same action to the row (the toggle's parent) and to the toggle image, adding
    /// Buttons where missing, so a tap on either one runs it.
    /// </summary>
    private void BindToggleRow(Image toggle, UnityEngine.Events.UnityAction action)
    {
        if (toggle == null) return;

        Transform row = toggle.transform.parent;
        if (row != null)
        {
            Button rowButton = UIViewUtility.EnsureButton(row);
            UIViewUtility.ConfigureButton(rowButton, row.GetComponent<Graphic>());
            UIViewUtility.Bind(rowButton, action);
        }

        Button toggleButton = UIViewUtility.EnsureButton(toggle.transform);
        UIViewUtility.ConfigureButton(toggleButton, toggle);
        UIViewUtility.Bind(toggleButton, action);
    }

    private void ToggleMusic()
    {
        SaveSettings settings = SaveService.Data.settings;
        settings.bgm = !settings.bgm;
        // The change is saved at once, then audio rereads the settings so music stops or starts
        // without waiting.
        SaveService.SaveNow();
        GameAudio.RefreshSettings();
        Refresh();
    }

    private void ToggleSfx()
    {
        SaveSettings settings = SaveService.Data.settings;
        settings.sfx = !settings.sfx;
        SaveService.SaveNow();
        GameAudio.RefreshSettings();
        Refresh();
    }

    private void ToggleMotion()
    {
        SaveSettings settings = SaveService.Data.settings;
        // Reduce-motion is only saved and repainted; the audio refresh is not needed here.
        settings.reduceMotion = !settings.reduceMotion;
        SaveService.SaveNow();
        Refresh();
    }

    private void ApplyToggle(Image target, bool value)
    {
        if (target == null) return;
        // True picks the "on" sprite; a sprite that failed to load leaves the image unchanged.
        Sprite sprite = value ? toggleOnSprite : toggleOffSprite;
        if (sprite != null)
            target.sprite = sprite;
    }

    private void RequestClose()
    {
        // Both overlays close first so the screen doesn't reopen with one still showing.
        HideConfirm();
        HideLanguagePanel();
        CloseRequested?.Invoke();
    }

    private void RequestLedger()
    {
        LedgerRequested?.Invoke();
    }

    private void RequestReset()
    {
        // References are resolved again if the reset group was not found earlier; the overlay
        // opens only if it exists.
        if (resetSaveGroup == null)
            ResolveReferences();

        if (resetSaveGroup != null)
        {
            resetSaveGroup.gameObject.SetActive(true);
            resetSaveGroup.SetAsLastSibling();
        }
    }

    private void ConfirmReset()
    {
        // Order: close the confirmation, reset the save, reapply audio from the defaults, repaint,
        // show the toast, then ask to close the screen.
        HideConfirm();
        SaveService.ResetToDefaults();
        GameAudio.RefreshSettings();
        Refresh();
        MessageRequested?.Invoke(L.Get("toast.save_reset"));
        CloseRequested?.Invoke();
    }

    private void HideConfirm()
    {
        if (resetSaveGroup != null)
            resetSaveGroup.gameObject.SetActive(false);
    }

    private void ResetScroll()
    {
        if (scrollRect == null) return;
        // Stops any fling first, so inertia cannot move the list after it is set; 1 means the top
        // of a vertical scroll.
        scrollRect.StopMovement();
        scrollRect.verticalNormalizedPosition = 1f;
    }
}
