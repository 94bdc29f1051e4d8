/*
 * Sets up the game scene: it makes sure a screen-space canvas, scaler, event system and camera
 * background exist, then loads or reuses the 02_game screen prefab and starts a level on its
 * GameScreenView. Start takes mode and level from GameFlowState, falling back to the saved
 * selection and the next uncleared level. The screen's ExitRequested loads MainScene after an
 * interstitial attempt, and NextLevelRequested re-initializes the same screen in place instead of
 * reloading the scene.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

[DisallowMultipleComponent]
public class GameSceneController : MonoBehaviour
{
    /// <summary>
    /// Handed to the screen right after it is created, before a board is built, so fruit slots pick
    /// it up; when unset the screen falls back to a runtime glow material.
    /// </summary>
    [SerializeField] private Material selectedFruitGlowMaterial;

    private Canvas canvas;
    private GameScreenView screen;
    private string modeKey;
    private int levelNumber;

    private void Awake()
    {
        EnsureCanvas();
    }

    private void Start()
    {
        // Save data is loaded before Data is read for the mode and level fallback below.
        SaveService.EnsureLoaded();
        AdMobService.PreloadLevelAds();
        AdMobService.HideBottomBanner();
        AdMobService.ShowBottomBanner();
        modeKey = string.IsNullOrEmpty(GameFlowState.ModeKey)
            ? SaveService.Data.selectedMode
            : GameFlowState.ModeKey;
        // Example: with no level in GameFlowState and 4 levels cleared in this mode, level 5
        // starts; the clamp keeps a fully cleared mode on MaxLevel.
        levelNumber = GameFlowState.Level > 0
            ? GameFlowState.Level
            : Mathf.Clamp(SaveService.Data.cleared.Get(modeKey) + 1, 1, GameDefinitions.MaxLevel);
        CreateScreen();
        screen.Initialize(modeKey, levelNumber);
    }

    private void EnsureCanvas()
    {
        // Looks for a canvas on this object, then in its children including inactive ones, and
        // only creates one when both lookups fail.
        canvas = GetComponent<Canvas>();
        if (canvas == null)
        {
            canvas = GetComponentInChildren<Canvas>(true);
        }
        if (canvas == null)
        {
            GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvas = canvasObject.GetComponent<Canvas>();
        }
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;

        CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
        if (scaler == null)
        {
            scaler = canvas.gameObject.AddComponent<CanvasScaler>();
        }
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Scales the UI against a 750×1334 reference, weighting width and height equally.
        scaler.referenceResolution = new Vector2(750f, 1334f);
        scaler.matchWidthOrHeight = 0.5f;

        // An EventSystem is added only when none exists anywhere, so UI input still works in a
        // scene that lacks one.
        if (FindFirstObjectByType<EventSystem>() == null)
        {
            GameObject eventSystem = new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            eventSystem.transform.SetParent(canvas.transform.parent, false);
        }

        Camera mainCamera = Camera.main;
        if (mainCamera != null)
        {
            mainCamera.clearFlags = CameraClearFlags.SolidColor;
            mainCamera.backgroundColor = new Color(0.05f, 0.01f, 0.08f, 1f);
        }
    }

    private void CreateScreen()
    {
        if (screen != null)
        {
            return;
        }

        GameObject prefab = Resources.Load<GameObject>("Prefab/02_game");
        if (prefab == null)
        {
            Debug.LogError("[GameScene] 02_game prefab was not found.");
            return;
        }

        // Reuses a 02_game child already under the canvas, so running this on an existing
        // hierarchy does not duplicate the screen; the prefab must still load.
        Transform existingScreen = canvas.transform.Find("02_game");
        GameObject instance = existingScreen != null
            ? existingScreen.gameObject
            : Object.Instantiate(prefab, canvas.transform, false);
        instance.name = "02_game";
        instance.SetActive(true);
        RectTransform rect = instance.GetComponent<RectTransform>();
        if (rect != null)
        {
            // Stretches the screen to fill the whole canvas.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;
            rect.localScale = Vector3.one;
        }

        screen = instance.GetComponent<GameScreenView>();
        if (screen == null)
        {
            screen = instance.AddComponent<GameScreenView>();
        }
        screen.SetSelectedGlowMaterial(selectedFruitGlowMaterial);
        screen.ExitRequested += HandleExitRequested;
        screen.NextLevelRequested += HandleNextLevelRequested;
    }

    /// <summary>
    /// Unsubscribes so the screen cannot call back into a destroyed controller.
    /// </summary>
    private void OnDestroy()
    {
        AdMobService.HideBottomBanner();
        if (screen == null)
        {
            return;
        }
        screen.ExitRequested -= HandleExitRequested;
        screen.NextLevelRequested -= HandleNextLevelRequested;
    }

    private void HandleExitRequested()
    {
        // The scene changes only inside the callback, after the interstitial step has finished.
        AdMobService.TryShowInterstitialLevel(() =>
        {
            GameFlowState.MarkReturningToLobby();
            SceneManager.LoadScene("MainScene");
        });
    }

    private void HandleNextLevelRequested(int nextLevel)
    {
        // Clamped again and recorded in GameFlowState before the screen rebuilds, so flow state
        // matches the level being played.
        levelNumber = Mathf.Clamp(nextLevel, 1, GameDefinitions.MaxLevel);
        GameFlowState.PrepareLaunch(modeKey, levelNumber);
        screen.Initialize(modeKey, levelNumber);
    }
}
