/*
 * Shows a short message that fades in, holds and fades out, then deactivates itself. Show
 * activates the object, sets the text and restarts the Run coroutine, so a new Show during a
 * running toast cancels it and starts over. Only one sequence runs at a time. Timing uses unscaled
 * time, so toasts still play while the time scale is zero.
 */
using System.Collections;
using TMPro;
using UnityEngine;

[DisallowMultipleComponent]
public class ToastView : MonoBehaviour
{
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private TMP_Text label;
    [SerializeField] private float fadeInDuration = 0.12f;
    [SerializeField] private float fadeOutDuration = 0.22f;

    private Coroutine routine;

    private void Awake()
    {
        if (canvasGroup == null)
        {
            canvasGroup = GetComponent<CanvasGroup>();
        }
        if (label == null)
        {
            label = GetComponentInChildren<TMP_Text>(true);
        }
        // The toast starts fully transparent and never blocks or receives input.
        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }
    }

    public void Show(string message, float holdDuration = 1.9f)
    {
        // Null or empty messages are ignored and leave any current toast running.
        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        // Activation comes first because a coroutine cannot start on an inactive object.
        gameObject.SetActive(true);
        transform.SetAsLastSibling();
        if (label != null)
        {
            label.text = message;
        }

        if (routine != null)
        {
            StopCoroutine(routine);
        }

        routine = StartCoroutine(Run(message, holdDuration));
    }

    public void HideImmediate()
    {
        if (routine != null)
        {
            StopCoroutine(routine);
            routine = null;
        }

        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0f;
        }

        gameObject.SetActive(false);
    }

    private IEnumerator Run(string message, float holdDuration)
    {
        if (label != null)
        {
            label.text = message;
        }

        // Without a canvas group there is no fade: the message stays for holdDuration, then the
        // object is hidden.
        if (canvasGroup == null)
        {
            yield return new WaitForSecondsRealtime(holdDuration);
            gameObject.SetActive(false);
            yield break;
        }

        float elapsed = 0f;
        // Alpha follows elapsed time: 0.06 s into the default 0.12 s fade gives 0.5. A zero
        // duration skips the loop, and the line after it snaps alpha to full.
        while (elapsed < fadeInDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            canvasGroup.alpha = Mathf.Clamp01(elapsed / fadeInDuration);
            yield return null;
        }
        canvasGroup.alpha = 1f;

        // A hold of zero or less goes straight to the fade-out.
        if (holdDuration > 0f)
        {
            yield return new WaitForSecondsRealtime(holdDuration);
        }

        elapsed = 0f;
        while (elapsed < fadeOutDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            canvasGroup.alpha = 1f - Mathf.Clamp01(elapsed / fadeOutDuration);
            yield return null;
        }
        canvasGroup.alpha = 0f;
        // Clears the handle so later Show and HideImmediate calls find no running sequence.
        routine = null;
        gameObject.SetActive(false);
    }
}
