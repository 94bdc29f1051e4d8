/*
 * Static helpers that write localized strings into TMP labels. SetText and SetFormat target the
 * label at path under root, or root's own label when path is empty. They do nothing if root or key
 * is missing.
 */
using TMPro;
using UnityEngine;

/// <summary>Tiện ích đổi chữ trên các màn hình UI.</summary>
public static class LocaleUI
{
    public static void SetText(Transform root, string path, string key)
    {
        if (root == null || string.IsNullOrEmpty(key)) return;
        TMP_Text text = string.IsNullOrEmpty(path) ? root.GetComponent<TMP_Text>() : UIViewUtility.Text(root, path);
        if (text != null) text.text = L.Get(key);
    }

    public static void SetFormat(Transform root, string path, string key, params object[] args)
    {
        if (root == null || string.IsNullOrEmpty(key)) return;
        TMP_Text text = string.IsNullOrEmpty(path) ? root.GetComponent<TMP_Text>() : UIViewUtility.Text(root, path);
        if (text != null) text.text = L.F(key, args);
    }

    public static void ApplyLocalizedTmp(Transform root)
    {
        if (root == null) return;
        // Passing true includes inactive children, so hidden labels are updated too.
        LocalizedTMP[] labels = root.GetComponentsInChildren<LocalizedTMP>(true);
        for (int i = 0; i < labels.Length; i++) labels[i].Apply();
    }
}
