/*
 * Drives a two-button confirm dialog. Show looks up child texts and buttons by fixed hierarchy
 * paths, binds the buttons once, stores the callbacks, fills in the text, then brings the dialog
 * to the front and activates it. Confirm and cancel both capture their callback, Hide the dialog
 * (which clears both callbacks), and only then invoke it. Because of that order, a callback may
 * call Show again without its new callbacks being wiped.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Controller for UI_PopView confirm dialogs.
/// </summary>
[DisallowMultipleComponent]
public class PopViewScreenView : MonoBehaviour
{
    /// <summary>
    /// Each reference stays null until CacheReferences finds it. Ones not found are looked up again
    /// on the next Show.
    /// </summary>
    private TMP_Text titleText;
    private TMP_Text badgeText;
    private TMP_Text bodyText;
    private TMP_Text confirmLabel;
    private TMP_Text cancelLabel;
    private Transform badgeRoot;
    private Button confirmButton;
    private Button cancelButton;

    private Action onConfirm;
    private Action onCancel;
    private bool wired;

    public void Show(PopViewContent content, Action confirm, Action cancel)
    {
        CacheReferences();
        WireButtons();

        onConfirm = confirm;
        onCancel = cancel;

        // A null title, badge or body shows as empty text. The button labels fall back to
        // localized defaults only on null, so an empty string is kept as given.
        if (titleText != null) titleText.text = content.Title ?? "";

        if (badgeRoot != null)
        {
            // The badge is shown only when its text is non-empty.
            badgeRoot.gameObject.SetActive(!string.IsNullOrEmpty(content.Badge));
        }

        if (badgeText != null) badgeText.text = content.Badge ?? "";
        if (bodyText != null) bodyText.text = content.Body ?? "";
        if (confirmLabel != null) confirmLabel.text = content.ConfirmText ?? L.Get("common.ok");
        if (cancelLabel != null) cancelLabel.text = content.CancelText ?? L.Get("common.cancel");

        transform.SetAsLastSibling();
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        onConfirm = null;
        onCancel = null;
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Public so that other code can dismiss the dialog with the same effect as pressing the cancel
    /// button.
    /// </summary>
    public void Cancel()
    {
        Action cancel = onCancel;
        Hide();
        cancel?.Invoke();
    }

    private void CacheReferences()
    {
        if (titleText == null)
        {
            titleText = UIViewUtility.Text(transform, "IMG_BG/GRP_Title/IMG_DailyCheckInTitle/TMP_Title");
        }

        if (badgeRoot == null)
        {
            badgeRoot = UIViewUtility.Find(transform, "IMG_BG/GRP_Title/IMG_DailyCheckInTitle/IMG_PauseModeBadge");
        }

        if (badgeText == null)
        {
            badgeText = UIViewUtility.Text(transform, "IMG_BG/GRP_Title/IMG_DailyCheckInTitle/IMG_PauseModeBadge/TMP_Des");
        }

        if (bodyText == null)
        {
            bodyText = UIViewUtility.Text(transform, "IMG_BG/TMP_Content");
        }

        if (confirmButton == null)
        {
            confirmButton = UIViewUtility.Button(transform, "IMG_BG/GRP_Btns/BTN_Confirm", true);
        }

        if (cancelButton == null)
        {
            cancelButton = UIViewUtility.Button(transform, "IMG_BG/GRP_Btns/BTN_Cancel", true);
        }

        if (confirmLabel == null)
        {
            confirmLabel = UIViewUtility.Text(transform, "IMG_BG/GRP_Btns/BTN_Confirm/Text (TMP)");
        }

        if (cancelLabel == null)
        {
            cancelLabel = UIViewUtility.Text(transform, "IMG_BG/GRP_Btns/BTN_Cancel/Text (TMP)");
        }
    }

    private void WireButtons()
    {
        // Binding runs once. wired becomes true only when at least one button was found, so a Show
        // that found neither button tries again next time.
        if (wired) return;

        bool any = false;
        if (confirmButton != null)
        {
            UIViewUtility.Bind(confirmButton, HandleConfirm);
            any = true;
        }

        if (cancelButton != null)
        {
            UIViewUtility.Bind(cancelButton, HandleCancel);
            any = true;
        }

        if (any)
        {
            wired = true;
        }
    }

    private void HandleConfirm()
    {
        // The callback is read before Hide clears it. Invoking it after Hide lets it open a new
        // dialog safely.
        Action confirm = onConfirm;
        Hide();
        confirm?.Invoke();
    }

    private void HandleCancel()
    {
        Cancel();
    }
}
