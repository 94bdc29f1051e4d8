/*
 * Static helpers for screen code that work on a built UI hierarchy. They find children by path
 * with a fallback search by name and fetch components from them. They can also turn any object
 * into a consistently tinted Button and bind clicks that play the tap sound first. Other helpers
 * drive left-anchored progress bars, format numbers, and load sprites from Resources, caching
 * avatar sprites by index.
 */
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public static class UIViewUtility
{
    /// <summary>
    /// Caches avatar lookups by index, including failed lookups stored as null, for the rest of the
    /// session.
    /// </summary>
    private static readonly Dictionary<int, Sprite> AvatarSprites = new Dictionary<int, Sprite>();

    /// <summary>
    /// Tries the exact relative path first. If that fails, it searches the whole subtree for the
    /// last path segment, so a path that is wrong but ends in a unique name still resolves.
    /// </summary>
    public static Transform Find(Transform root, string path)
    {
        if (root == null || string.IsNullOrEmpty(path)) return null;
        Transform exact = root.Find(path);
        if (exact != null) return exact;

        string[] parts = path.Split('/');
        string leafName = parts[parts.Length - 1];
        return FindByName(root, leafName);
    }

    /// <summary>
    /// Depth-first and in child order, including root itself. When names repeat, the first match
    /// wins, which may not be the object the caller meant.
    /// </summary>
    public static Transform FindByName(Transform root, string name)
    {
        if (root == null) return null;
        if (root.name == name) return root;

        for (int index = 0; index < root.childCount; index++)
        {
            Transform found = FindByName(root.GetChild(index), name);
            if (found != null) return found;
        }
        return null;
    }

    public static T Get<T>(Transform root, string path) where T : Component
    {
        Transform target = Find(root, path);
        return target != null ? target.GetComponent<T>() : null;
    }

    public static TMP_Text Text(Transform root, string path)
    {
        return Get<TMP_Text>(root, path);
    }

    public static Image Image(Transform root, string path)
    {
        return Get<Image>(root, path);
    }

    /// <summary>
    /// By default a missing Button is added to the found object, so plain images become clickable.
    /// </summary>
    public static Button Button(Transform root, string path, bool ensure = true)
    {
        Transform target = Find(root, path);
        if (target == null) return null;
        return ensure ? EnsureButton(target) : target.GetComponent<Button>();
    }

    public static Button EnsureButton(Transform target)
    {
        if (target == null) return null;
        Button button = target.GetComponent<Button>();
        if (button == null)
        {
            button = target.gameObject.AddComponent<Button>();
            Graphic graphic = target.GetComponent<Graphic>();
            ConfigureButton(button, graphic);
        }
        return button;
    }

    public static void ConfigureButton(Button button, Graphic targetGraphic)
    {
        if (button == null) return;
        if (targetGraphic != null) button.targetGraphic = targetGraphic;
        button.transition = Selectable.Transition.ColorTint;
        button.colors = new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.86f, 0.86f, 0.86f, 1f),
            selectedColor = Color.white,
            disabledColor = new Color(0.72f, 0.72f, 0.72f, 0.72f),
            colorMultiplier = 1f,
            fadeDuration = 0.08f
        };
        // Navigation set to None stops keyboard or gamepad input from moving selection between
        // these buttons.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
    }

    public static void Bind(Button button, UnityAction action)
    {
        if (button == null || action == null) return;
        // Removing both listeners first means binding the same delegate again does not stack
        // duplicate handlers. Adding the tap sound before the action makes it play first.
        button.onClick.RemoveListener(action);
        button.onClick.RemoveListener(GameAudio.PlayTap);
        button.onClick.AddListener(GameAudio.PlayTap);
        button.onClick.AddListener(action);
    }

    public static void EnsureGraphicRaycast(Transform target)
    {
        Graphic graphic = target != null ? target.GetComponent<Graphic>() : null;
        if (graphic != null) graphic.raycastTarget = true;
    }

    /// <summary>
    /// Expects fillContainer to be a RectTransform whose first child is the fill. The fill is
    /// pinned left at full width and only the container's width follows the value. For example, a
    /// fill 200 wide and normalized 0.25 give a container 50 wide, while the fill keeps its size.
    /// </summary>
    public static void SetProgress(Transform fillContainer, float normalized)
    {
        if (fillContainer == null || fillContainer.childCount == 0) return;
        RectTransform container = fillContainer as RectTransform;
        RectTransform fill = fillContainer.GetChild(0) as RectTransform;
        if (container == null || fill == null) return;

        // The fill's full width is measured from the fill, not from the container. This keeps
        // repeated calls stable after earlier calls have narrowed the container.
        float width = Mathf.Max(fill.rect.width, fill.sizeDelta.x);
        if (width <= 0f) width = container.rect.width;
        if (width <= 0f) return;

        fill.anchorMin = new Vector2(0f, fill.anchorMin.y);
        fill.anchorMax = new Vector2(0f, fill.anchorMax.y);
        fill.pivot = new Vector2(0f, fill.pivot.y);
        fill.anchoredPosition = new Vector2(0f, fill.anchoredPosition.y);
        fill.sizeDelta = new Vector2(width, fill.sizeDelta.y);
        container.sizeDelta = new Vector2(width * Mathf.Clamp01(normalized), container.sizeDelta.y);
    }

    public static void SetGraphicVisible(Transform root, string path, bool visible)
    {
        Transform target = Find(root, path);
        if (target != null) target.gameObject.SetActive(visible);
    }

    public static void EnableAutoSize(TMP_Text text, float maxSize, float minSize)
    {
        if (text == null) return;
        text.enableAutoSizing = true;
        text.fontSizeMax = maxSize;
        text.fontSizeMin = minSize;
    }

    public static string FormatNumber(int value)
    {
        // Uses invariant grouping whatever the device locale, so 1234567 becomes "1,234,567".
        return value.ToString("N0", CultureInfo.InvariantCulture);
    }

    public static Sprite LoadAvatarSprite(int itemIndex)
    {
        Sprite cached;
        if (AvatarSprites.TryGetValue(itemIndex, out cached)) return cached;

        Sprite sprite = Resources.Load<Sprite>("UI/items/spr_item_" + itemIndex);
        AvatarSprites[itemIndex] = sprite;
        return sprite;
    }

    public static Sprite LoadSprite(string resourcePath)
    {
        if (string.IsNullOrEmpty(resourcePath)) return null;
        return Resources.Load<Sprite>(resourcePath);
    }
}
