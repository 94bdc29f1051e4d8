/*
 * Coordinates the main menu: it finds each screen view, subscribes to the views' events, and
 * routes lobby requests to one overlay at a time. Awake resolves each view from the serialized
 * field first, then from children (including inactive ones), and as a last resort builds the
 * settings and story views from Resources prefabs. The help view is created lazily by
 * EnsureHelpView. Every Open method hides all overlays and the bottom banner, records a key in
 * OpenOverlay, then shows one view. CloseOverlays clears that key and restores the lobby and its
 * banner. Play reads the save data to pick a mode and level before loading the game scene.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public class MainMenuController : MonoBehaviour
{
    [Header("Screens")]
    [SerializeField] private LobbyScreenView lobbyView;
    [SerializeField] private CheckInScreenView checkInView;
    [SerializeField] private ShopScreenView shopView;
    [SerializeField] private DrawScreenView drawView;
    [SerializeField] private ProfileScreenView profileView;
    [SerializeField] private SettingsScreenView settingsView;
    [SerializeField] private HelpScreenView helpView;
    [SerializeField] private ToastView toastView;
    [SerializeField] private StoryDialogView storyView;

    /// <summary>
    /// Empty means no overlay. The Open methods set "checkin", "shop", "draw", "profile",
    /// "settings" or "help", and only CloseOverlays resets it to empty. HideOverlays, ShowLobby and
    /// PlayIntro leave it as it was.
    /// </summary>
    public string OpenOverlay { get; private set; } = "";
    /// <summary>
    /// Uses activeSelf, so this reads true whenever the lobby object itself is active, even if a
    /// parent is inactive. CloseOverlays checks activeInHierarchy instead.
    /// </summary>
    public bool LobbyVisible => lobbyView != null && lobbyView.gameObject.activeSelf;

    /// <summary>
    /// Subscribing here and unsubscribing in OnDisable means locale refreshes only reach views
    /// while this component is enabled.
    /// </summary>
    private void OnEnable()
    {
        LocaleService.Changed += HandleLocaleChanged;
    }

    private void OnDisable()
    {
        LocaleService.Changed -= HandleLocaleChanged;
    }

    private void OnDestroy()
    {
        // Removing a handler that is not subscribed is a no-op, so repeating the OnDisable
        // unsubscribe here is harmless.
        LocaleService.Changed -= HandleLocaleChanged;
        UnwireViews();
    }

    private void Awake()
    {
        // GetComponentInChildren is called with includeInactive true so that screens parked hidden
        // in the hierarchy are still found.
        if (lobbyView == null)
        {
            lobbyView = GetComponentInChildren<LobbyScreenView>(true);
        }

        if (checkInView == null)
        {
            checkInView = GetComponentInChildren<CheckInScreenView>(true);
        }

        if (shopView == null)
        {
            shopView = GetComponentInChildren<ShopScreenView>(true);
        }

        if (drawView == null)
        {
            drawView = GetComponentInChildren<DrawScreenView>(true);
        }

        if (profileView == null)
        {
            profileView = GetComponentInChildren<ProfileScreenView>(true);
        }

        if (settingsView == null)
        {
            settingsView = GetComponentInChildren<SettingsScreenView>(true);
        }

        if (helpView == null)
        {
            helpView = GetComponentInChildren<HelpScreenView>(true);
        }

        if (toastView == null)
        {
            toastView = GetComponentInChildren<ToastView>(true);
        }

        if (storyView == null)
        {
            storyView = GetComponentInChildren<StoryDialogView>(true);
        }

        // The settings and story views fall back to prefab instantiation when no child view
        // exists. Each result may still be null if the prefab fails to load.
        if (settingsView == null)
        {
            settingsView = CreateSettingsView();
        }

        if (storyView == null)
        {
            storyView = CreateStoryView();
        }

        // Every overlay starts hidden before any handlers are attached. HideOverlays also hides
        // the banner, so the lobby and banner only appear once ShowLobby is called.
        HideOverlays();
        WireViews();
    }

    private void HandleLocaleChanged()
    {
        // Only views that are currently active are refreshed. Hidden views are left as they are.
        if (lobbyView != null && lobbyView.gameObject.activeSelf) lobbyView.Refresh();
        if (checkInView != null && checkInView.gameObject.activeSelf) checkInView.Refresh();
        if (shopView != null && shopView.gameObject.activeSelf) shopView.Refresh();
        if (drawView != null && drawView.gameObject.activeSelf) drawView.Refresh();
        if (profileView != null && profileView.gameObject.activeSelf) profileView.Refresh();
        if (settingsView != null && settingsView.gameObject.activeSelf) settingsView.Refresh();
        // The help view is re-shown rather than refreshed. The story dialog is checked through
        // IsOpen instead of activeSelf.
        if (helpView != null && helpView.gameObject.activeSelf) helpView.Show();
        if (storyView != null && storyView.IsOpen) storyView.RefreshLocale();
    }

    private void WireViews()
    {
        if (lobbyView != null)
        {
            // ShopRequested and AddCoinsRequested both lead to OpenShop() without the ledger.
            // Every overlay's CloseRequested goes to CloseOverlays and its MessageRequested goes
            // to ShowToast.
            lobbyView.PlayRequested += HandlePlayRequested;
            lobbyView.CheckInRequested += OpenCheckIn;
            lobbyView.ShopRequested += OpenShop;
            lobbyView.DrawRequested += OpenDraw;
            lobbyView.HelpRequested += HandleHelpRequested;
            lobbyView.ProfileRequested += OpenProfile;
            lobbyView.SettingsRequested += HandleSettingsRequested;
            lobbyView.AddCoinsRequested += OpenShop;
        }

        if (checkInView != null)
        {
            checkInView.CloseRequested += CloseOverlays;
            checkInView.MessageRequested += ShowToast;
        }

        if (shopView != null)
        {
            shopView.CloseRequested += CloseOverlays;
            shopView.MessageRequested += ShowToast;
        }

        if (drawView != null)
        {
            drawView.CloseRequested += CloseOverlays;
            drawView.MessageRequested += ShowToast;
        }

        if (profileView != null)
        {
            profileView.CloseRequested += CloseOverlays;
            profileView.MessageRequested += ShowToast;
        }

        if (settingsView != null)
        {
            settingsView.CloseRequested += CloseOverlays;
            settingsView.MessageRequested += ShowToast;
            settingsView.LedgerRequested += HandleLedgerRequested;
        }

        // Help goes through WireHelpView because the help view may also be found or created later
        // by EnsureHelpView and must be wired then too.
        WireHelpView(helpView);
    }

    private void WireHelpView(HelpScreenView view)
    {
        if (view == null)
        {
            return;
        }
        // Removing each handler before adding it keeps exactly one subscription per handler. This
        // matters because WireHelpView can run on the same view from Awake, CreateHelpView and
        // EnsureHelpView.
        view.CloseRequested -= CloseOverlays;
        view.CloseRequested += CloseOverlays;
        view.ReplayIntroRequested -= HandleHelpReplayIntro;
        view.ReplayIntroRequested += HandleHelpReplayIntro;
    }

    private void UnwireViews()
    {
        // Mirrors the subscriptions made in WireViews and WireHelpView. It is called only from
        // OnDestroy.
        if (lobbyView != null)
        {
            lobbyView.PlayRequested -= HandlePlayRequested;
            lobbyView.CheckInRequested -= OpenCheckIn;
            lobbyView.ShopRequested -= OpenShop;
            lobbyView.DrawRequested -= OpenDraw;
            lobbyView.HelpRequested -= HandleHelpRequested;
            lobbyView.ProfileRequested -= OpenProfile;
            lobbyView.SettingsRequested -= HandleSettingsRequested;
            lobbyView.AddCoinsRequested -= OpenShop;
        }

        if (checkInView != null)
        {
            checkInView.CloseRequested -= CloseOverlays;
            checkInView.MessageRequested -= ShowToast;
        }

        if (shopView != null)
        {
            shopView.CloseRequested -= CloseOverlays;
            shopView.MessageRequested -= ShowToast;
        }

        if (drawView != null)
        {
            drawView.CloseRequested -= CloseOverlays;
            drawView.MessageRequested -= ShowToast;
        }

        if (profileView != null)
        {
            profileView.CloseRequested -= CloseOverlays;
            profileView.MessageRequested -= ShowToast;
        }

        if (settingsView != null)
        {
            settingsView.CloseRequested -= CloseOverlays;
            settingsView.MessageRequested -= ShowToast;
            settingsView.LedgerRequested -= HandleLedgerRequested;
        }

        if (helpView != null)
        {
            helpView.CloseRequested -= CloseOverlays;
            helpView.ReplayIntroRequested -= HandleHelpReplayIntro;
        }
    }

    public void ShowLobby()
    {
        // HideOverlays hides the banner, so the banner must be shown again after it, not before.
        HideOverlays();
        if (lobbyView != null) lobbyView.Show();
        AdMobService.ShowBottomBanner();
    }

    /// <summary>Shows the intro story dialog, if one is available.</summary>
    public bool PlayIntro(Action onCompleted = null)
    {
        // Returns false without hiding anything when no story view can be found or built.
        // Otherwise all overlays and the banner are hidden first.
        StoryDialogView view = EnsureStoryView();
        if (view == null) return false;

        HideOverlays();
        view.Show(onCompleted);
        return true;
    }

    public void ReplayIntro()
    {
        // Passes ShowLobby as the completion callback, so the lobby and banner return after the
        // dialog finishes.
        PlayIntro(ShowLobby);
    }

    public void OpenCheckIn()
    {
        // Hiding first keeps only one overlay visible. OpenOverlay is set even if the view is
        // null.
        HideOverlays();
        OpenOverlay = "checkin";
        if (checkInView != null) checkInView.Show();
    }

    public void OpenShop()
    {
        // This parameterless overload matches the lobby's parameterless events. Those events
        // always open the shop with the ledger off.
        OpenShop(false);
    }

    public void OpenShop(bool showLedger)
    {
        HideOverlays();
        OpenOverlay = "shop";
        // showLedger is true only when the request comes from the settings view's LedgerRequested.
        if (shopView != null) shopView.Show(showLedger);
    }

    public void OpenDraw()
    {
        HideOverlays();
        OpenOverlay = "draw";
        if (drawView != null) drawView.Show();
    }

    public void OpenProfile()
    {
        HideOverlays();
        OpenOverlay = "profile";
        if (profileView != null) profileView.Show();
    }

    public void OpenSettings()
    {
        HideOverlays();
        OpenOverlay = "settings";
        // Settings may still be created here if Awake could not get a view, so this method
        // tolerates a null result.
        SettingsScreenView view = EnsureSettingsView();
        if (view != null) view.Show();
    }

    public void CloseOverlays()
    {
        // Unlike HideOverlays, this does not hide the banner. It shows the banner only when the
        // lobby is active in the hierarchy, after refreshing the lobby.
        OpenOverlay = "";

        if (checkInView != null) checkInView.Hide();
        if (helpView != null) helpView.Hide();
        if (shopView != null) shopView.Hide();
        if (drawView != null) drawView.Hide();
        if (profileView != null) profileView.Hide();
        if (settingsView != null) settingsView.Hide();
        if (storyView != null) storyView.Hide();

        if (lobbyView != null && lobbyView.gameObject.activeInHierarchy)
        {
            lobbyView.Refresh();
            AdMobService.ShowBottomBanner();
        }
    }

    private void HideOverlays()
    {
        if (checkInView != null) checkInView.Hide();
        if (helpView != null) helpView.Hide();
        if (shopView != null) shopView.Hide();
        if (drawView != null) drawView.Hide();
        if (profileView != null) profileView.Hide();
        if (settingsView != null) settingsView.Hide();
        if (storyView != null) storyView.Hide();
        AdMobService.HideBottomBanner();
    }

    /// <summary>
    /// Returns the cached view first, then searches the children, then instantiates the prefab. The
    /// cached field is updated at each step.
    /// </summary>
    private SettingsScreenView EnsureSettingsView()
    {
        if (settingsView != null)
        {
            return settingsView;
        }

        settingsView = GetComponentInChildren<SettingsScreenView>(true);
        if (settingsView == null)
        {
            settingsView = CreateSettingsView();
        }
        return settingsView;
    }

    private SettingsScreenView CreateSettingsView()
    {
        // The path is relative to a Resources folder. A missing prefab logs a warning and yields
        // null rather than throwing.
        GameObject prefab = Resources.Load<GameObject>("Prefab/11_setting");
        if (prefab == null)
        {
            Debug.LogWarning("[MainMenu] Could not load Prefab/11_setting.");
            return null;
        }

        // Passing false keeps the prefab's local layout under this transform. The rename drops the
        // "(Clone)" suffix that Instantiate adds.
        GameObject instance = Instantiate(prefab, transform, false);
        instance.name = "11_setting";
        SettingsScreenView view = instance.GetComponent<SettingsScreenView>();
        // If the prefab lacks the view component, one is added so callers always get a usable
        // view.
        if (view == null)
        {
            view = instance.AddComponent<SettingsScreenView>();
        }
        // Moving the object to the last sibling position draws it above earlier siblings in a UI
        // hierarchy.
        instance.transform.SetAsLastSibling();
        return view;
    }

    private HelpScreenView EnsureHelpView()
    {
        if (helpView != null)
        {
            return helpView;
        }

        helpView = GetComponentInChildren<HelpScreenView>(true);
        if (helpView == null)
        {
            helpView = CreateHelpView();
        }
        // Wiring happens here because WireViews ran in Awake, possibly before this view existed.
        // The remove-then-add in WireHelpView makes the second call after CreateHelpView harmless.
        WireHelpView(helpView);
        return helpView;
    }

    private HelpScreenView CreateHelpView()
    {
        GameObject prefab = Resources.Load<GameObject>("Prefab/06_help");
        if (prefab == null)
        {
            Debug.LogWarning("[MainMenu] Could not load Prefab/06_help.");
            return null;
        }

        GameObject instance = Instantiate(prefab, transform, false);
        instance.name = "06_help";
        HelpScreenView view = instance.GetComponent<HelpScreenView>();
        if (view == null)
        {
            view = instance.AddComponent<HelpScreenView>();
        }
        instance.transform.SetAsLastSibling();
        WireHelpView(view);
        return view;
    }

    private StoryDialogView EnsureStoryView()
    {
        if (storyView != null) return storyView;

        storyView = GetComponentInChildren<StoryDialogView>(true);
        if (storyView == null)
        {
            storyView = CreateStoryView();
        }
        return storyView;
    }

    private StoryDialogView CreateStoryView()
    {
        GameObject prefab = Resources.Load<GameObject>("Prefab/UI_StoryDialogPopup");
        if (prefab == null)
        {
            Debug.LogWarning("[MainMenu] Could not load Prefab/UI_StoryDialogPopup.");
            return null;
        }

        GameObject instance = Instantiate(prefab, transform, false);
        instance.name = "UI_StoryDialogPopup";
        StoryDialogView view = instance.GetComponent<StoryDialogView>();
        if (view == null)
        {
            view = instance.AddComponent<StoryDialogView>();
        }
        instance.transform.SetAsLastSibling();
        return view;
    }

    /// <summary>
    /// Loads the save before reading it. The level is one past the cleared count for the selected
    /// mode, clamped to the range 1 to MaxLevel. For example, 4 cleared gives level 5, 0 gives 1,
    /// and a count of MaxLevel stays at MaxLevel.
    /// </summary>
    private void HandlePlayRequested()
    {
        SaveService.EnsureLoaded();
        string mode = SaveService.Data.selectedMode;
        int level = Mathf.Clamp(SaveService.Data.cleared.Get(mode) + 1, 1, GameDefinitions.MaxLevel);

        GameFlowState.PrepareLaunch(mode, level);
        // The banner is hidden before the scene switch, because LoadScene replaces the menu and
        // nothing here would hide it later.
        AdMobService.HideBottomBanner();
        SceneManager.LoadScene("GameScene");
    }

    private void HandleHelpRequested()
    {
        OpenHelp();
    }

    private void HandleHelpReplayIntro()
    {
        ReplayIntro();
    }

    public void OpenHelp()
    {
        HideOverlays();
        OpenOverlay = "help";
        HelpScreenView view = EnsureHelpView();
        if (view != null) view.Show();
    }

    private void HandleSettingsRequested()
    {
        OpenSettings();
    }

    private void HandleLedgerRequested()
    {
        OpenShop(true);
    }

    private void ShowToast(string message)
    {
        // Messages are dropped silently when there is no toast view. Every message uses the same
        // 1.9 duration.
        if (toastView != null)
        {
            toastView.Show(message, 1.9f);
        }
    }
}
