/*
 * Drives one collapsible help entry inside a layout by setting its LayoutElement's
 * preferredHeight. The height is the header height when collapsed, and the measured body text
 * height plus offsets when expanded. Configure supplies the layout root to rebuild and decides
 * whether the entry can collapse. Until it is called, heights are still set but no rebuild is
 * requested. Entries that cannot collapse stay expanded, with the toggle button and arrow hidden.
 * Every data or expansion change ends in ApplyHeight.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(LayoutElement))]
public class UIHelpItem : MonoBehaviour
{
    [Header("Layout")]
    [SerializeField] private float headerHeight = 60f;
    [SerializeField] private float bodyTop = 68f;
    [SerializeField] private float bottomPadding = 16f;

    private RectTransform contentRoot;
    private RectTransform bodyRect;
    private RectTransform arrow;
    private TMP_Text titleText;
    private TMP_Text bodyText;
    private Button headerButton;
    private Image numberImage;
    private GameObject divider;
    private LayoutElement layoutElement;
    /// <summary>
    /// When false, the entry is permanently expanded: SetExpanded forces true and Toggle does
    /// nothing.
    /// </summary>
    private bool expandable;
    private bool expanded;

    public Button HeaderButton => headerButton;
    public bool Expandable => expandable;
    public bool Expanded => expanded;

    private void Awake()
    {
        layoutElement = GetComponent<LayoutElement>();
        if (layoutElement == null)
        {
            layoutElement = gameObject.AddComponent<LayoutElement>();
        }
        // Zero flexible height keeps the layout from stretching the entry beyond its preferred
        // height.
        layoutElement.flexibleHeight = 0f;
        CacheReferences();
    }

    public void Configure(RectTransform content, bool canExpand, bool openByDefault, float header, float bodyOffset, float bottom)
    {
        contentRoot = content;
        expandable = canExpand;
        headerHeight = header;
        bodyTop = bodyOffset;
        bottomPadding = bottom;
        CacheReferences();

        if (headerButton != null)
        {
            headerButton.gameObject.SetActive(canExpand);
        }
        if (arrow != null)
        {
            arrow.gameObject.SetActive(canExpand);
        }

        // An entry that cannot collapse ignores openByDefault and opens.
        SetExpanded(canExpand ? openByDefault : true, false);
    }

    public void SetData(string title, string body)
    {
        CacheReferences();
        if (titleText != null)
        {
            titleText.text = title;
        }
        if (bodyText != null)
        {
            bodyText.text = body;
        }
        ApplyHeight(false);
    }

    public void SetNumber(Sprite sprite)
    {
        CacheReferences();
        if (numberImage != null && sprite != null)
        {
            numberImage.sprite = sprite;
        }
    }

    public void RefreshLayout()
    {
        ApplyHeight(false);
    }

    public void Toggle()
    {
        if (!expandable)
        {
            return;
        }
        SetExpanded(!expanded, false);
    }

    public void SetExpanded(bool value, bool immediate)
    {
        if (!expandable)
        {
            value = true;
        }

        expanded = value;
        if (bodyText != null)
        {
            bodyText.gameObject.SetActive(value);
        }
        if (bodyRect != null)
        {
            bodyRect.gameObject.SetActive(value);
        }
        if (divider != null)
        {
            divider.SetActive(value);
        }
        if (arrow != null)
        {
            // The arrow is flipped 180 degrees while expanded and upright while collapsed.
            arrow.localRotation = Quaternion.Euler(0f, 0f, value ? 180f : 0f);
        }
        ApplyHeight(immediate);
    }

    private void ApplyHeight(bool immediate)
    {
        if (layoutElement == null)
        {
            layoutElement = GetComponent<LayoutElement>();
        }
        if (layoutElement == null)
        {
            return;
        }

        layoutElement.flexibleHeight = 0f;

        // With bodyTop 68, bottomPadding 16 and a body measuring 120, the expanded height is 204.
        // Collapsed, it is just headerHeight, 60 by default.
        if (!expanded)
        {
            layoutElement.preferredHeight = headerHeight;
        }
        else
        {
            float measured = MeasureBodyHeight();
            if (bodyRect != null)
            {
                // Resizes the body rect to the measured height so it matches the text it holds.
                bodyRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, measured);
            }
            layoutElement.preferredHeight = bodyTop + measured + bottomPadding;
        }

        MarkLayout(immediate);
    }

    /// <summary>
    /// Returns the wrapped text height for the body's width. Canvases update first so the rect
    /// width is current. A width of 1 or less means the rect is not laid out yet, so the width is
    /// derived instead. With fixed horizontal anchors, sizeDelta.x is the width. Stretched anchors
    /// add sizeDelta.x to this item's width, or to the content root's if that is also unset: 600 +
    /// (-40) = 560. Height is measured with unlimited vertical space.
    /// </summary>
    private float MeasureBodyHeight()
    {
        if (bodyText == null || bodyRect == null)
        {
            return 0f;
        }

        Canvas.ForceUpdateCanvases();
        float width = bodyRect.rect.width;
        if (width <= 1f)
        {
            if (Mathf.Approximately(bodyRect.anchorMin.x, bodyRect.anchorMax.x))
            {
                width = bodyRect.sizeDelta.x;
            }
            else
            {
                float rootWidth = ((RectTransform)transform).rect.width;
                if (rootWidth <= 1f && contentRoot != null)
                {
                    rootWidth = contentRoot.rect.width;
                }
                width = rootWidth + bodyRect.sizeDelta.x;
            }
        }
        // Clamped to at least 1 so the measurement never uses a zero or negative width.
        width = Mathf.Max(1f, width);
        return bodyText.GetPreferredValues(bodyText.text, width, float.PositiveInfinity).y;
    }

    /// <summary>
    /// Immediate mode rebuilds the content root now; otherwise the root is only marked, to be
    /// rebuilt in the next layout pass. Nothing happens until Configure sets the root.
    /// </summary>
    private void MarkLayout(bool immediate)
    {
        if (contentRoot == null)
        {
            return;
        }
        if (immediate)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(contentRoot);
        }
        else
        {
            LayoutRebuilder.MarkLayoutForRebuild(contentRoot);
        }
    }

    /// <summary>
    /// Fills only unset references, trying IMG_BG paths before direct children, so it can run
    /// before every use. The body rect is the body text's own RectTransform.
    /// </summary>
    private void CacheReferences()
    {
        if (layoutElement == null)
        {
            layoutElement = GetComponent<LayoutElement>();
        }
        if (titleText == null)
        {
            var trans = transform.Find("IMG_BG/TMP_Title");
            if (trans == null)
            {
                trans = transform.Find("TMP_Title");
            }
            if (trans != null)
            {
                titleText = trans.GetComponent<TMP_Text>();
            }
        }
        if (bodyText == null)
        {
            var trans = transform.Find("IMG_BG/TMP_Content");
            if (trans == null)
            {
                trans = transform.Find("TMP_Content");
            }
            if (trans != null)
            {
                bodyText = trans.GetComponent<TMP_Text>();
            }
        }
        if (bodyRect == null && bodyText != null)
        {
            bodyRect = bodyText.rectTransform;
        }
        if (headerButton == null)
        {
            var trans = transform.Find("BTN_FAQToggle");
            if (trans != null)
            {
                headerButton = trans.GetComponent<Button>();
            }
        }
        if (arrow == null)
        {
            arrow = transform.Find("BTN_FAQToggle/IMG_Arrow") as RectTransform;
        }
        if (divider == null)
        {
            var trans = transform.Find("IMG_BG/Image");
            if (trans != null)
            {
                divider = trans.gameObject;
            }
        }
        if (numberImage == null)
        {
            var trans = transform.Find("IMG_Num");
            if (trans != null)
            {
                numberImage = trans.GetComponent<Image>();
            }
        }
    }
}
