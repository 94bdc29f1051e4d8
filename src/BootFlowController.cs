/*
 * Runs the launch screens. Awake learns from GameFlowState whether the scene is being re-entered
 * from gameplay, and Start either opens the lobby at once or starts the RunBootSequence coroutine.
 * That coroutine fills the loading bar, fades it out behind the Start screen, and enables the
 * Start button once the app-open ad step reports back. Pressing Start reaches
 * HandleStartRequested, which plays the opening story when the saved story value is 0 or goes
 * straight to FinishStartFlow, where the lobby, the bottom banner and onGameStart follow.
 */
using System.Collections;
using AppRuntimes.Core;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Coordinates the loading bar, bottom Start screen and lobby entry.
/// </summary>
[DisallowMultipleComponent]
public class BootFlowController : MonoBehaviour
{
    [Header("Views")]
    [SerializeField] private LoadingScreenView loadingView;
    [SerializeField] private StartScreenView startView;
    [SerializeField] private LobbyScreenView lobbyView;
    /// <summary>
    /// Left empty, this is filled in Awake from the same GameObject. Lobby display goes through it
    /// when present and through lobbyView otherwise.
    /// </summary>
    [SerializeField] private MainMenuController menuController;

    [Header("Events")]
    [SerializeField] private UnityEvent onGameStart;

    [Header("Loading")]
    [SerializeField] private float loadingDuration = 1.4f;
    [SerializeField] private float holdAtFull = 0.32f;
    [SerializeField] private float loadingFadeOutDuration = 0.35f;
    [SerializeField] private bool useRandomStep = true;
    [SerializeField] private float stepInterval = 0.09f;
    [SerializeField] private Vector2 randomStepRange = new Vector2(0.04f, 0.13f);

    private Coroutine bootRoutine;
    private bool returningFromGame;

    private void Awake()
    {
        if (menuController == null)
        {
            menuController = GetComponent<MainMenuController>();
        }

        AdMobService.Initialize();
        // Read once and kept, because Start branches on the same value after Awake has already set
        // up the views for it.
        returningFromGame = GameFlowState.ConsumeReturningToLobby();
        if (startView != null)
        {
            startView.HideImmediate();
        }

        if (lobbyView != null)
        {
            lobbyView.Hide();
        }

        if (menuController != null)
        {
            menuController.CloseOverlays();
        }

        // On a return from gameplay the loading bar stays hidden, so the lobby appears without a
        // loading pass.
        if (returningFromGame)
        {
            if (loadingView != null)
            {
                loadingView.Hide();
            }

            return;
        }

        if (loadingView != null)
        {
            loadingView.Show();
            loadingView.SetProgress(0f);
        }
    }

    private void OnEnable()
    {
        if (startView != null)
        {
            startView.StartRequested += HandleStartRequested;
        }
    }

    private void OnDisable()
    {
        if (startView != null)
        {
            startView.StartRequested -= HandleStartRequested;
        }
    }

    private async void Start()
    {
        // 平台页面打开时立即停止 BGM。Removing first keeps one handler however often the scene starts.
        AppRuntimesEvents.OnPlatformOpen -= GameAudio.StopBgmImmediate;
        AppRuntimesEvents.OnPlatformOpen += GameAudio.StopBgmImmediate;

        if (returningFromGame)
        {
            if (menuController != null)
            {
                menuController.ShowLobby();
            }
            else if (lobbyView != null)
            {
                lobbyView.Show();
            }

            AdMobService.ShowBottomBanner();
            return;
        }

        bootRoutine = StartCoroutine(RunBootSequence());
    }

    private IEnumerator RunBootSequence()
    {
        // Both views are required. If either is missing, this routine ends without ever enabling
        // the Start button.
        if (loadingView == null || startView == null)
        {
            yield break;
        }

        loadingView.Show();
        loadingView.SetProgress(0f);

        // Each step adds a random amount and waits in real time. With the defaults of 0.04 to 0.13
        // per step and 0.09 s per wait, reaching 1 takes 8 to 25 steps, about 0.72 to 2.25 s.
        if (useRandomStep)
        {
            float progress = 0f;
            while (progress < 1f)
            {
                progress = Mathf.Min(1f, progress + UnityEngine.Random.Range(randomStepRange.x, randomStepRange.y));
                loadingView.SetProgress(progress);
                yield return new WaitForSecondsRealtime(stepInterval);
            }
        }
        else
        {
            float progress = 0f;
            // The 0.01 floor keeps the division below away from zero or a negative duration.
            float duration = Mathf.Max(0.01f, loadingDuration);
            while (progress < duration)
            {
                progress += Time.unscaledDeltaTime;
                loadingView.SetProgress(progress / duration);
                yield return null;
            }

            // The last frame's ratio can pass 1, so the bar is pinned to exactly full here.
            loadingView.SetProgress(1f);
        }

        if (holdAtFull > 0f)
        {
            yield return new WaitForSecondsRealtime(holdAtFull);
        }

        // The Start screen is placed before the loading bar fades. It becomes interactable only
        // after the app-open wait below.
        startView.ShowImmediate(false);
        if (loadingFadeOutDuration > 0f)
        {
            yield return loadingView.FadeOutAndHide(loadingFadeOutDuration);
        }
        else
        {
            loadingView.Hide();
        }

        // 等待父应用开屏广告：加载屏已消失但开屏还没放出来这段，Start 按钮保持禁用，
        // 避免玩家在广告上方被误导进入大厅。拿到/放完/失败（超时）即释放。
        yield return WaitForAppOpenGate();

        startView.SetInteractable(true);
        bootRoutine = null;
    }

    private IEnumerator WaitForAppOpenGate()
    {
        bool done = false;
        // The loop ends only when TryShowAppOpenLaunch invokes this callback. Until then the
        // routine yields one frame at a time.
        AdMobService.TryShowAppOpenLaunch(() => done = true);
        while (!done)
        {
            yield return null;
        }
    }

    private void HandleStartRequested()
    {
        SaveService.EnsureLoaded();
        if (SaveService.Data.story == 0 && menuController != null)
        {
            if (startView != null)
            {
                startView.SetInteractable(false);
            }

            // FinishStartFlow is handed over as the intro's callback. If PlayIntro returns false,
            // control falls through and the lobby opens immediately.
            if (menuController.PlayIntro(FinishStartFlow))
            {
                Debug.Log("[BootFlow] GAME START clicked. Playing the opening story.");
                return;
            }
        }

        Debug.Log("[BootFlow] GAME START clicked. Opening the lobby.");
        FinishStartFlow();
    }

    private void FinishStartFlow()
    {
        if (startView != null)
        {
            startView.HideImmediate();
        }

        if (menuController != null)
        {
            menuController.ShowLobby();
        }
        else if (lobbyView != null)
        {
            lobbyView.Show();
        }

        AdMobService.ShowBottomBanner();
        // Fires after the lobby and banner are up, on both the intro path and the direct path.
        onGameStart?.Invoke();
    }
}
