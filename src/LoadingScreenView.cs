/*
 * Drives a loading overlay that shows a clamped progress bar, a localized percentage label and an
 * icon that bobs up and down. The bob runs on unscaled time in Update and is measured from a
 * cached base position, which is put back when the overlay is disabled. The screen is hidden
 * either at once with Hide or through the FadeOutAndHide coroutine, which the caller must run.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class LoadingScreenView : MonoBehaviour {
    [Header("References")]
    [SerializeField] private Image progressFill;
    [SerializeField] private TMP_Text progressLabel;
    [SerializeField] private RectTransform icon;
    [SerializeField] private CanvasGroup canvasGroup;

    [Header("Idle Animation")]
    [SerializeField] private float bobAmplitude = 6f;
    [SerializeField] private float bobPeriod = 2.4f;

    /// <summary>
    /// The icon's resting position. The bob offset is added to it, and it is put back on disable.
    /// </summary>
    private Vector2 iconBasePosition;
    private bool hasIconBasePosition;
    private float progressValue;

    private void Awake() {
        if (canvasGroup == null) {
            canvasGroup = GetComponent<CanvasGroup>();
        }
        CacheIconPosition();
    }

    private void OnEnable() {
        // Makes sure saved data is loaded before the localized text below is built.
        SaveService.EnsureLoaded();
        // Taken again on each enable. Because OnDisable moves the icon back to its base, this
        // reads the resting spot and not a point partway through the bob.
        CacheIconPosition();
        LocaleService.Changed += HandleLocaleChanged;
        RefreshLocalizedText();
        UILocaleScreens.ApplyLoading(transform);
    }

    private void OnDisable() {
        LocaleService.Changed -= HandleLocaleChanged;
        if (icon != null && hasIconBasePosition) {
            icon.anchoredPosition = iconBasePosition;
        }
    }

    private void Update() {
        // A period of zero would divide by zero below, so zero or negative settings turn the bob
        // off.
        if (icon == null || bobAmplitude <= 0f || bobPeriod <= 0f) {
            return;
        }

        if (!hasIconBasePosition) {
            CacheIconPosition();
        }

        // Uses unscaled time, so the bob keeps running while time is paused. With a period of 2.4
        // and an amplitude of 6, the icon moves up to 6 units up and down and completes a cycle
        // every 2.4 seconds.
        float angle = Time.unscaledTime * Mathf.PI * 2f / bobPeriod;
        icon.anchoredPosition = iconBasePosition + Vector2.up * (Mathf.Sin(angle) * bobAmplitude);
    }

    private void CacheIconPosition() {
        if (icon == null) {
            return;
        }

        iconBasePosition = icon.anchoredPosition;
        hasIconBasePosition = true;
    }

    public void SetProgress(float normalized) {
        // Values outside 0 to 1 are clamped, so 1.3 fills the bar completely.
        progressValue = Mathf.Clamp01(normalized);
        if (progressFill != null) {
            progressFill.fillAmount = progressValue;
        }
        RefreshLocalizedText();
    }

    /// <summary>Re-renders the percent label.</summary>
    private void RefreshLocalizedText() {
        if (progressLabel != null) {
            // The label shows a rounded whole percentage: a progress of 0.456 shows 46.
            progressLabel.text = L.F("common.loading", Mathf.RoundToInt(progressValue * 100f));
        }
    }

    private void HandleLocaleChanged() {
        RefreshLocalizedText();
        UILocaleScreens.ApplyLoading(transform);
    }

    public void Show() {
        gameObject.SetActive(true);
        transform.SetAsLastSibling();
        if (canvasGroup == null) {
            return;
        }

        canvasGroup.alpha = 1f;
        canvasGroup.interactable = false;
        // The overlay is visible but lets input pass through to the UI behind it.
        canvasGroup.blocksRaycasts = false;
    }

    public void Hide() {
        if (canvasGroup != null) {
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        gameObject.SetActive(false);
    }

    public IEnumerator FadeOutAndHide(float duration) {
        // Without a CanvasGroup, or when the duration is zero or less, the screen is hidden
        // immediately and no fade runs.
        if (canvasGroup == null || duration <= 0f) {
            Hide();
            yield break;
        }

        canvasGroup.interactable = false;
        // Input is blocked only while the fade is running; Hide clears this again at the end.
        canvasGroup.blocksRaycasts = true;

        float startAlpha = canvasGroup.alpha;
        float elapsed = 0f;
        while (elapsed < duration) {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            // The fade starts from the current alpha, so a screen that is already partly faded
            // never gets brighter first. It eases out to 0 over the duration, measured in unscaled
            // time.
            canvasGroup.alpha = startAlpha * Mathf.SmoothStep(1f, 0f, t);
            yield return null;
        }

        Hide();
    }

    public void SetVisible(bool visible) {
        if (visible) {
            Show();
        } else {
            Hide();
        }
    }
}
