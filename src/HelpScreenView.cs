/*
 * Builds and shows a scrollable help screen with a fixed "basics" list and a collapsible FAQ list.
 * Show() resolves references, configures the content layout, binds the buttons, then builds the
 * items only once by cloning the two template objects under the content root, and localizes them.
 * One frame later a coroutine expands the default FAQ entries. The built items are kept in
 * runtimeItems, basics first and then FAQs, and RefreshLocalizedItems depends on that order when
 * the locale changes. Close and replay clicks are only forwarded through events, so whoever
 * subscribes decides what happens next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class HelpScreenView : MonoBehaviour {
    private struct Entry {
        public readonly string title;
        public readonly string body;
        public Entry(string title, string body) {
            this.title = title;
            this.body = body;
        }
    }

    /// <summary>
    /// Only the length of this array is read in this class; it sets how many basic items are built
    /// and which "help.basicN" keys are looked up.
    /// </summary>
    private static readonly Entry[] Basics = {
        new Entry("TAP A FRUIT",
            "Tap any fruit on the front of a shelf to pick it up. It lifts up and starts glowing so you know it is held."),
        new Entry("DROP IT ON A SHELF",
            "Tap a shelf — or drag the fruit onto it. A shelf with room takes the fruit; a full shelf swaps it with the fruit you dropped on. Each action costs one move."),
        new Entry("SERVE A SET OF 3",
            "Three identical fruits on the same shelf pop instantly and are served. Serving is free — it never costs a move."),
        new Entry("EMPTY THE STAND",
            "Clear every fruit from every shelf before your moves run out. That clears the level."),
        new Entry("DIG THROUGH LAYERS",
            "Some shelves hide a second layer behind the front row — you can see its shadow through the gaps. Clear the front row and the layer behind slides forward."),
        new Entry("USE POWER-UPS",
            "Hammer, Shuffle and Master Key are free actions. +5 Moves buys you breathing room. Buy more in the shop.")
    };

    /// <summary>
    /// Only the length is read here, as with Basics; the FAQ item count and the "help.faqN" key
    /// range both come from it.
    /// </summary>
    private static readonly Entry[] Faqs = {
        new Entry("How do I clear a level?",
            "Empty every shelf on the stand before you run out of moves. Each tap that moves a fruit counts as one move; serving a set of three is free."),
        new Entry("Do I choose where the fruit goes?",
            "Yes. Tap a fruit to pick it up, then tap any shelf — or drag the fruit onto it. You can put it anywhere that still has a free slot."),
        new Entry("What if the shelf is already full?",
            "Drop on a full shelf and the two fruits trade places — the one you are holding goes in, the one you dropped on comes back to the shelf you took it from. That also costs one move."),
        new Entry("What happens when a shelf holds three of a kind?",
            "They are served immediately and the shelf is empty again. You cannot hold a set of three and save it for later."),
        new Entry("What are the hidden layers?",
            "Some shelves carry a second row of fruit behind the front row. You can see their shadow through the gaps. Once the front row is gone the hidden row slides forward and becomes tappable."),
        new Entry("What do the chains mean?",
            "Chained shelves cannot be used at all. Every set you serve removes one chain from every chained shelf. Master Key snaps one shelf open instantly."),
        new Entry("Do power-ups cost a move?",
            "Hammer, Shuffle and Master Key do not. +5 Moves simply adds five moves to the counter."),
        new Entry("Why can I not drop it there?",
            "That shelf is chained shut, or it already holds three fruits. Pick another highlighted shelf."),
        new Entry("How do I earn coins?",
            "Every served set pays 2 coins. Clearing a level pays a bonus, and leftover moves pay 8 coins each."),
        new Entry("How do I get draw tickets?",
            "The first clear of level 1 always drops one ticket. Every other clear has a 35% chance."),
        new Entry("Does progress save?",
            "Yes — coins, power-ups, level progress, name and daily counters are stored in this browser."),
        new Entry("Is there anything to buy with real money?",
            "No. This is a free single-player prototype with no purchases, ads or cash value.")
    };

    /// <summary>
    /// Fallback paths under this view's transform, used only when the matching serialized reference
    /// is left empty.
    /// </summary>
    private const string ContentPath = "IMG_BG/GRP_Content/Viewport/Content";
    private const string BasicTemplatePath = "Templates/ITEM_BasicTemplate";
    private const string FaqTemplatePath = "Templates/ITEM_FaqTemplate";

    [Header("Prefab References")]
    [SerializeField] private Transform contentRoot;
    [SerializeField] private GameObject basicTemplate;
    [SerializeField] private GameObject faqTemplate;
    [SerializeField] private Transform basicsTitle;
    [SerializeField] private Transform faqTitle;
    [SerializeField] private Button closeButton;
    [SerializeField] private Button replayButton;
    [SerializeField] private ScrollRect scrollRect;

    public event Action CloseRequested;
    public event Action ReplayIntroRequested;

    /// <summary>
    /// Holds only the FAQ items, in build order, so the deferred expand step can pick the first
    /// ones by index.
    /// </summary>
    private readonly List<UIHelpItem> faqItems = new List<UIHelpItem>();
    /// <summary>
    /// Every cloned item: the Basics.Length basic items first, then the FAQ items. Later index
    /// lookups depend on this order.
    /// </summary>
    private readonly List<GameObject> runtimeItems = new List<GameObject>();
    private Sprite[] numberSprites;
    /// <summary>
    /// Set once the items have been cloned, so showing the screen again does not create duplicates.
    /// </summary>
    private bool built;
    /// <summary>
    /// Guards against adding the click listener twice, because WireButtons runs from both Awake and
    /// Show.
    /// </summary>
    private bool closeWired;
    private bool replayWired;
    /// <summary>
    /// Show sets this before it activates the object, so the Awake that fires on first activation
    /// does not hide the screen again.
    /// </summary>
    private bool showing;

    private void Awake() {
        ResolveReferences();
        WireButtons();
        // Keeps the screen hidden at startup unless Show has already started opening it.
        if (!showing) {
            gameObject.SetActive(false);
        }
    }

    private void OnEnable() {
        LocaleService.Changed += HandleLocaleChanged;
    }

    private void OnDisable() {
        LocaleService.Changed -= HandleLocaleChanged;
    }

    private void OnDestroy() {
        LocaleService.Changed -= HandleLocaleChanged;
        if (closeButton != null) {
            closeButton.onClick.RemoveListener(RequestClose);
        }
        if (replayButton != null) {
            replayButton.onClick.RemoveListener(RequestReplay);
        }
    }

    private void HandleLocaleChanged() {
        // While the screen is hidden, nothing is updated. Show reapplies the localized text each
        // time it opens.
        if (isActiveAndEnabled) {
            UILocaleScreens.ApplyHelp(transform);
            RefreshLocalizedItems();
        }
    }

    public void Show() {
        showing = true;
        ResolveReferences();
        ConfigureContent();
        WireButtons();
        // Moves the screen to the last sibling so it draws above the other UI under the same
        // parent.
        transform.SetAsLastSibling();
        // The object has to be active before BuildItems and StartCoroutine run, because Unity
        // cannot start a coroutine on an inactive object.
        gameObject.SetActive(true);
        UILocaleScreens.ApplyHelp(transform);
        BuildItems();
        RefreshLocalizedItems();
        RefreshLayout();
        // The default expansion is deferred by a frame so that it runs after the layout has been
        // measured once.
        StartCoroutine(ExpandDefaultsNextFrame());
        ResetScroll();
    }

    public void Hide() {
        showing = false;
        // Stops a pending ExpandDefaultsNextFrame, so it cannot change items after the screen has
        // closed.
        StopAllCoroutines();
        gameObject.SetActive(false);
    }

    private void ResolveReferences() {
        if (contentRoot == null) {
            contentRoot = UIViewUtility.Find(transform, ContentPath);
        }
        // If the full path is not found, this falls back to any child named "Content" that the
        // lookup finds.
        if (contentRoot == null) {
            contentRoot = UIViewUtility.Find(transform, "Content");
        }
        if (basicTemplate == null) {
            Transform t = UIViewUtility.Find(transform, BasicTemplatePath);
            if (t != null) basicTemplate = t.gameObject;
        }
        if (faqTemplate == null) {
            Transform t = UIViewUtility.Find(transform, FaqTemplatePath);
            if (t != null) faqTemplate = t.gameObject;
        }
        if (basicsTitle == null && contentRoot != null) basicsTitle = contentRoot.Find("TMP_SectionBasics");
        if (faqTitle == null && contentRoot != null) faqTitle = contentRoot.Find("TMP_SectionFaq");
        if (closeButton == null) closeButton = UIViewUtility.Get<Button>(transform, "IMG_BG/BTN_ClosePause");
        if (replayButton == null) {
            replayButton = UIViewUtility.Get<Button>(transform,
                "IMG_BG/GRP_Content/Viewport/Content/GRP_BtnReplayIntro/BTN_ReplayIntro");
        }
        if (scrollRect == null) scrollRect = UIViewUtility.Get<ScrollRect>(transform, "IMG_BG/GRP_Content");
        // Loaded only while the field is null. An empty result is an empty array, so it is kept
        // and not loaded again.
        if (numberSprites == null) numberSprites = Resources.LoadAll<Sprite>("UI/06_help/spr_help_num");
    }

    private void ConfigureContent() {
        if (contentRoot == null) return;
        var layout = contentRoot.GetComponent<VerticalLayoutGroup>();
        if (layout == null) layout = contentRoot.gameObject.AddComponent<VerticalLayoutGroup>();
        // The layout group sizes its children, and the size fitter with PreferredSize grows the
        // content height to fit them. This lets the vertical-only, clamped ScrollRect scroll
        // through the whole list.
        layout.spacing = 10f;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        var fitter = contentRoot.GetComponent<ContentSizeFitter>();
        if (fitter == null) fitter = contentRoot.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        if (scrollRect != null) {
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 30f;
        }
    }

    /// <summary>
    /// Fixes the order of the fixed children before items are inserted: the basics title at 0, the
    /// replay row at 1, the FAQ title at 2.
    /// </summary>
    private void EnsureSectionOrder() {
        if (basicsTitle != null) basicsTitle.SetSiblingIndex(0);
        Transform replayRow = contentRoot.Find("GRP_BtnReplayIntro");
        if (replayRow != null) replayRow.SetSiblingIndex(1);
        if (faqTitle != null) faqTitle.SetSiblingIndex(2);
    }

    private void BuildItems() {
        if (built) return;
        // Because built is not set on this path, a later Show tries again once the templates can
        // be found.
        if (contentRoot == null || basicTemplate == null || faqTemplate == null) {
            Debug.LogWarning("[HelpScreenView] Help templates are not available.");
            return;
        }

        EnsureSectionOrder();
        built = true;

        // Basics go right after their title. With the title at 0, they fill indices 1 to 6 and
        // push the replay row down to 7 and the FAQ title to 8.
        int basicInsert = basicsTitle != null ? basicsTitle.GetSiblingIndex() + 1 : 0;
        for (int i = 0; i < Basics.Length; i++) {
            GameObject go = Instantiate(basicTemplate, contentRoot);
            go.name = "ITEM_Basic_" + (i + 1);
            go.transform.SetSiblingIndex(basicInsert++);
            // Each clone is activated explicitly, whatever active state the template itself has.
            go.SetActive(true);
            var item = go.GetComponent<UIHelpItem>();
            if (item == null) item = go.AddComponent<UIHelpItem>();
            item.Configure((RectTransform)contentRoot, false, true, 48f, 48f, 14f);
            // Keys are numbered from 1. For i = 0 this reads "help.basic1.title" and
            // "help.basic1.body".
            item.SetData(L.Get("help.basic" + (i + 1) + ".title"), L.Get("help.basic" + (i + 1) + ".body"));
            item.SetNumber(GetNumberSprite(i));
            runtimeItems.Add(go);
        }

        // This is computed after the basics are inserted, so it uses the FAQ title's new index. In
        // the example above that is 8, so the FAQs fill 9 to 20. Without a FAQ title, they are
        // added at the end.
        int faqInsert = faqTitle != null ? faqTitle.GetSiblingIndex() + 1 : contentRoot.childCount;
        for (int i = 0; i < Faqs.Length; i++) {
            GameObject go = Instantiate(faqTemplate, contentRoot);
            go.name = "ITEM_Faq_" + (i + 1);
            go.transform.SetSiblingIndex(faqInsert++);
            go.SetActive(true);
            var item = go.GetComponent<UIHelpItem>();
            if (item == null) item = go.AddComponent<UIHelpItem>();
            item.Configure((RectTransform)contentRoot, true, false, 60f, 68f, 16f);
            item.SetData(L.Get("help.faq" + (i + 1) + ".title"), L.Get("help.faq" + (i + 1) + ".body"));
            // Only FAQ headers are bound to Toggle; basic items get no click handling here.
            if (item.HeaderButton != null) UIViewUtility.Bind(item.HeaderButton, item.Toggle);
            faqItems.Add(item);
            runtimeItems.Add(go);
        }
    }

    private void RefreshLayout() {
        if (contentRoot == null) return;
        // The root is rebuilt before and after each item refreshes its own layout, so changes in
        // item height reach the content size and the scroll range.
        Canvas.ForceUpdateCanvases();
        var rootRect = contentRoot as RectTransform;
        if (rootRect != null) LayoutRebuilder.ForceRebuildLayoutImmediate(rootRect);
        for (int i = 0; i < runtimeItems.Count; i++) {
            UIHelpItem item = runtimeItems[i].GetComponent<UIHelpItem>();
            if (item != null) item.RefreshLayout();
        }
        if (rootRect != null) LayoutRebuilder.ForceRebuildLayoutImmediate(rootRect);
        ResetScroll();
    }

    private IEnumerator ExpandDefaultsNextFrame() {
        // Waits one frame so the first layout pass has run.
        yield return null;
        Canvas.ForceUpdateCanvases();
        var rootRect = contentRoot as RectTransform;
        if (rootRect != null) LayoutRebuilder.ForceRebuildLayoutImmediate(rootRect);
        // Expands the first two FAQ entries and collapses the rest. The second argument is true
        // only for the first entry.
        for (int i = 0; i < faqItems.Count; i++) faqItems[i].SetExpanded(i < 2, i == 0);
        if (rootRect != null) LayoutRebuilder.ForceRebuildLayoutImmediate(rootRect);
        ResetScroll();
    }

    private void ResetScroll() {
        if (scrollRect == null) return;
        // A normalized position of 1 is the top of the vertical scroll range.
        scrollRect.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Tries three lookups in turn. For index 2, it first looks for a sprite named "3", then one
    /// named "spr_help_num_2", and finally takes the sprite at position 2 in the loaded array.
    /// </summary>
    private Sprite GetNumberSprite(int index) {
        if (numberSprites == null || numberSprites.Length == 0) return null;
        string number = (index + 1).ToString();
        for (int i = 0; i < numberSprites.Length; i++) {
            if (numberSprites[i] != null && numberSprites[i].name == number) return numberSprites[i];
        }
        for (int i = 0; i < numberSprites.Length; i++) {
            if (numberSprites[i] != null && numberSprites[i].name == "spr_help_num_" + index) return numberSprites[i];
        }
        return index < numberSprites.Length ? numberSprites[index] : null;
    }

    private void WireButtons() {
        if (!closeWired && closeButton != null) {
            UIViewUtility.Bind(closeButton, RequestClose);
            closeWired = true;
        }
        if (!replayWired && replayButton != null) {
            UIViewUtility.Bind(replayButton, RequestReplay);
            replayWired = true;
        }
    }

    private void RequestClose() {
        CloseRequested?.Invoke();
    }

    private void RequestReplay() {
        ReplayIntroRequested?.Invoke();
    }

    private void RefreshLocalizedItems() {
        if (!built) return;
        int basicsCount = Basics.Length;
        // The first basicsCount entries are the basic items; the index bound stops the loop if
        // fewer were built.
        for (int i = 0; i < basicsCount && i < runtimeItems.Count; i++) {
            UIHelpItem item = runtimeItems[i].GetComponent<UIHelpItem>();
            if (item != null) {
                item.SetData(L.Get("help.basic" + (i + 1) + ".title"), L.Get("help.basic" + (i + 1) + ".body"));
            }
        }
        for (int i = 0; i < Faqs.Length; i++) {
            // FAQ items start right after the basics in runtimeItems, so FAQ i is at basicsCount +
            // i.
            int itemIndex = basicsCount + i;
            if (itemIndex >= runtimeItems.Count) break;
            UIHelpItem item = runtimeItems[itemIndex].GetComponent<UIHelpItem>();
            if (item != null) {
                item.SetData(L.Get("help.faq" + (i + 1) + ".title"), L.Get("help.faq" + (i + 1) + ".body"));
            }
        }
    }
}
