/*
 * Shows the title screen: it fades the screen in through a CanvasGroup and raises StartRequested
 * when the start button is clicked. The click listener is added at most once, tracked by
 * buttonWired, and removed on destroy. Each show path rewires the button and stops any running
 * fade before setting alpha and interactivity. Localized text is applied on enable and again on
 * every locale change while enabled.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class StartScreenView : MonoBehaviour
{
    [Header("Transition")]
    [SerializeField] private float fadeDuration = 0.3f;

    [Header("References")]
    [SerializeField] private Button gameStartButton;
    [SerializeField] private CanvasGroup canvasGroup;

    public event Action StartRequested;

    private Coroutine fadeRoutine;
    private bool buttonWired;

    private void Awake()
    {
        // Falls back to a CanvasGroup on the same object; every later use is null-checked in case
        // none exists.
        if (canvasGroup == null) canvasGroup = GetComponent<CanvasGroup>();
        WireButton();
    }

    private void OnEnable()
    {
        // Loads save data when the screen appears, before any start request can be raised.
        SaveService.EnsureLoaded();
        LocaleService.Changed += RefreshLocalizedText;
        RefreshLocalizedText();
    }

    private void OnDisable()
    {
        LocaleService.Changed -= RefreshLocalizedText;
    }

    private void RefreshLocalizedText()
    {
        UILocaleScreens.ApplyStart(transform);
    }

    private void OnDestroy()
    {
        UnwireButton();
    }

    private void WireButton()
    {
        if (buttonWired || gameStartButton == null) return;
        gameStartButton.onClick.AddListener(HandleGameStartClicked);
        buttonWired = true;
    }

    private void UnwireButton()
    {
        if (!buttonWired || gameStartButton == null) return;
        gameStartButton.onClick.RemoveListener(HandleGameStartClicked);
        buttonWired = false;
    }

    public void Show()
    {
        gameObject.SetActive(true);
        WireButton();
        // Stopping the previous fade keeps two coroutines from writing alpha at once.
        if (fadeRoutine != null) StopCoroutine(fadeRoutine);
        // A zero or negative duration shows the screen at once, which also keeps FadeIn from
        // dividing by it.
        if (fadeDuration <= 0f)
        {
            if (canvasGroup != null) canvasGroup.alpha = 1f;
            SetInteractable(true);
            return;
        }
        fadeRoutine = StartCoroutine(FadeIn());
    }

    public void ShowPrivacy()
    {
        // Without a configured URL it logs an error and opens nothing.
        if (string.IsNullOrWhiteSpace(AppSettings.Instance.PrivacyUrl))
        {
            Debug.LogError("PrivacyUrl is not configured in Resources/AppSettings.asset.");
            return;
        }
        Application.OpenURL(AppSettings.Instance.PrivacyUrl);
    }

    /// <summary>
    /// interactive false shows the screen fully visible but not accepting input.
    /// </summary>
    public void ShowImmediate(bool interactive = true)
    {
        if (fadeRoutine != null)
        {
            StopCoroutine(fadeRoutine);
            fadeRoutine = null;
        }
        gameObject.SetActive(true);
        WireButton();
        if (canvasGroup != null) canvasGroup.alpha = 1f;
        SetInteractable(interactive);
    }

    public void HideImmediate()
    {
        if (fadeRoutine != null)
        {
            StopCoroutine(fadeRoutine);
            fadeRoutine = null;
        }
        // Input is cut before fading out and deactivating, so nothing is clicked during the hide.
        SetInteractable(false);
        if (canvasGroup != null) canvasGroup.alpha = 0f;
        gameObject.SetActive(false);
    }

    public void SetInteractable(bool value)
    {
        if (gameStartButton != null) gameStartButton.interactable = value;
        if (canvasGroup != null)
        {
            canvasGroup.interactable = value;
            canvasGroup.blocksRaycasts = value;
        }
    }

    /// <summary>
    /// Counts unscaled time, so the fade still runs when Time.timeScale is 0. For example, with 0.3
    /// s duration and 0.15 s elapsed, alpha is 0.5. Input stays off until the loop ends, and alpha
    /// is then set to exactly 1.
    /// </summary>
    private IEnumerator FadeIn()
    {
        if (canvasGroup != null) canvasGroup.alpha = 0f;
        SetInteractable(false);

        float elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            if (canvasGroup != null) canvasGroup.alpha = Mathf.Clamp01(elapsed / fadeDuration);
            yield return null;
        }

        if (canvasGroup != null) canvasGroup.alpha = 1f;
        SetInteractable(true);
        fadeRoutine = null;
    }

    private void HandleGameStartClicked()
    {
        GameAudio.NotifyInteraction();
        GameAudio.PlaySfx(GameSfx.Tap);
        StartRequested?.Invoke();
    }
}
