/*
 * Runs a fixed five-page story dialog. Show resets it to the first page and activates the view,
 * and each tap on the next button, the card or the mask calls Advance. Advancing past the last
 * page sets the save data's story field to 1, saves, hides the view and invokes the caller's
 * callback. RefreshPage rebuilds the page text, button label and dot sprites from pageIndex, and
 * it also reruns on locale changes while the view is enabled. Child references, page dots and
 * button wiring come from repeatable helpers that both Awake and Show call, so Show works even
 * before Awake has run.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class StoryDialogView : MonoBehaviour
{
    /// <summary>
    /// Pages are indexed 0 to 4 here and numbered 1 to 5 in locale keys, and this is also the
    /// number of page dots kept visible.
    /// </summary>
    private const int PageCount = 5;

    [Header("Prefab References")]
    [SerializeField] private TMP_Text storyTitle;
    [SerializeField] private TMP_Text dialogueText;
    [SerializeField] private Button nextButton;
    [SerializeField] private TMP_Text nextLabel;
    [SerializeField] private Transform pageDotsRoot;

    /// <summary>
    /// Show sets it and Hide and Complete clear it, so it fires at most once per Show.
    /// </summary>
    private Action completedCallback;
    private Button cardButton;
    private Button maskButton;
    private readonly List<Image> pageDots = new List<Image>();
    private Sprite activeDotSprite;
    private Sprite inactiveDotSprite;
    private int pageIndex;
    /// <summary>
    /// True from Show until Hide or Complete. Show sets it before activating the object, so an
    /// Awake triggered by that activation does not deactivate the view again.
    /// </summary>
    private bool showing;
    /// <summary>
    /// Both guard flags let wiring and dot setup run only once, even though Awake and every Show
    /// call them.
    /// </summary>
    private bool wired;
    private bool dotsReady;

    public bool IsOpen => gameObject.activeSelf;

    private void Awake()
    {
        // Performs the same setup as Show, so a view that starts active in the scene is ready
        // before it is hidden.
        CacheReferences();
        EnsurePageDots();
        WireInteractions();
        if (!showing)
        {
            gameObject.SetActive(false);
        }
    }

    private void OnEnable()
    {
        // RefreshPage is subscribed only while enabled, so a hidden dialog ignores locale changes.
        // Only page content is refreshed here; RefreshLocale also redoes the owner and character
        // labels.
        LocaleService.Changed += RefreshPage;
    }

    private void OnDisable()
    {
        LocaleService.Changed -= RefreshPage;
    }

    private void OnDestroy()
    {
        LocaleService.Changed -= RefreshPage;
        // Removes the Advance handler from each button that WireInteractions bound.
        if (nextButton != null)
        {
            nextButton.onClick.RemoveListener(Advance);
        }
        if (cardButton != null)
        {
            cardButton.onClick.RemoveListener(Advance);
        }
        if (maskButton != null)
        {
            maskButton.onClick.RemoveListener(Advance);
        }
    }

    public void Show(Action onCompleted = null)
    {
        // showing must be set before SetActive(true) below, because that activation may run Awake
        // for the first time.
        showing = true;
        completedCallback = onCompleted;
        pageIndex = 0;
        CacheReferences();
        EnsurePageDots();
        WireInteractions();
        // Moving it to the end of the sibling list makes it render over the other UI under the
        // same parent.
        transform.SetAsLastSibling();
        gameObject.SetActive(true);
        ApplyStaticStoryLabels();
        RefreshPage();
    }

    /// <summary>
    /// Cancels without completing: the callback is dropped and the save data is left unchanged.
    /// </summary>
    public void Hide()
    {
        showing = false;
        completedCallback = null;
        gameObject.SetActive(false);
    }

    public void Advance()
    {
        // Clicks that arrive while the view is hidden are ignored.
        if (!gameObject.activeSelf)
        {
            return;
        }

        // On the last page, index 4, a tap completes instead of moving on. From index 3, one tap
        // shows page 5 and the next tap completes.
        if (pageIndex >= PageCount - 1)
        {
            Complete();
            return;
        }

        pageIndex++;
        RefreshPage();
    }

    private void Complete()
    {
        // The callback is taken and cleared first and invoked last, after the view is hidden. A
        // callback that calls Show again therefore keeps its new callback and stays visible.
        var callback = completedCallback;
        completedCallback = null;

        // The story field is written and saved before the caller is notified.
        SaveService.EnsureLoaded();
        SaveService.Data.story = 1;
        SaveService.SaveNow();

        showing = false;
        gameObject.SetActive(false);
        callback?.Invoke();
    }

    private void ApplyStaticStoryLabels()
    {
        LocaleUI.SetText(transform, "IMG_BG/TMP_OwnerBadge", "story.owner");
        LocaleUI.SetText(transform, "IMG_BG/Image/TMP_CharacterName", "story.character");
    }

    public void RefreshLocale()
    {
        ApplyStaticStoryLabels();
        RefreshPage();
    }

    private void RefreshPage()
    {
        // Keys are 1-based: pageIndex 0 reads story.page1.title and story.page1.body.
        int page = pageIndex + 1;
        if (storyTitle != null)
        {
            storyTitle.text = L.Get("story.page" + page + ".title");
        }

        if (dialogueText != null)
        {
            dialogueText.text = L.Get("story.page" + page + ".body");
        }

        if (nextLabel != null)
        {
            // The final page relabels the button with the start text, at size 28 instead of 36.
            nextLabel.text = pageIndex >= PageCount - 1 ? L.Get("story.start_shift") : L.Get("common.next");
            nextLabel.fontSize = pageIndex >= PageCount - 1 ? 28f : 36f;
        }

        // Only the dot at pageIndex gets the active sprite.
        for (int i = 0; i < pageDots.Count; i++)
        {
            pageDots[i].sprite = i == pageIndex ? activeDotSprite : inactiveDotSprite;
        }
    }

    /// <summary>
    /// Serialized references win, and only missing ones are looked up by child path, so repeated
    /// calls are harmless. The next label falls back to the first text under the next button,
    /// including inactive ones.
    /// </summary>
    private void CacheReferences()
    {
        if (storyTitle == null)
        {
            storyTitle = UIViewUtility.Text(transform, "IMG_BG/TMP_StoryTitle");
        }
        if (dialogueText == null)
        {
            dialogueText = UIViewUtility.Text(transform, "IMG_BG/Image/TMP_DialogueText");
        }
        if (nextButton == null)
        {
            nextButton = UIViewUtility.Button(transform, "IMG_BG/BTN_Next", false);
        }
        if (nextLabel == null && nextButton != null)
        {
            nextLabel = nextButton.GetComponentInChildren<TMP_Text>(true);
        }
        if (pageDotsRoot == null)
        {
            pageDotsRoot = UIViewUtility.Find(transform, "IMG_BG/GRP_StoryPagination");
        }

        UIViewUtility.EnableAutoSize(dialogueText, 30f, 20f);
    }

    /// <summary>
    /// Uses the Image children of the dots root as page dots. The first child's sprite becomes the
    /// active sprite and the second's the inactive one, or the first again if there is only one.
    /// Missing dots are cloned from the first: with two children, IMG_PageDot3 to IMG_PageDot5 are
    /// added. Dots beyond five are hidden. If the root has no Image child, dotsReady stays false
    /// and the next call tries again.
    /// </summary>
    private void EnsurePageDots()
    {
        if (dotsReady || pageDotsRoot == null)
        {
            return;
        }

        Image template = null;
        for (int i = 0; i < pageDotsRoot.childCount; i++)
        {
            var image = pageDotsRoot.GetChild(i).GetComponent<Image>();
            if (image == null)
            {
                continue;
            }
            if (template == null)
            {
                template = image;
            }
            pageDots.Add(image);
        }

        if (template == null)
        {
            return;
        }

        activeDotSprite = pageDots.Count > 0 ? pageDots[0].sprite : template.sprite;
        inactiveDotSprite = pageDots.Count > 1 ? pageDots[1].sprite : activeDotSprite;
        foreach (var dot in pageDots)
        {
            // Dots never catch raycasts, so taps on them reach the card button.
            dot.raycastTarget = false;
        }

        while (pageDots.Count < PageCount)
        {
            var copy = Instantiate(template.gameObject, pageDotsRoot);
            copy.name = "IMG_PageDot" + (pageDots.Count + 1);
            var image = copy.GetComponent<Image>();
            image.raycastTarget = false;
            pageDots.Add(image);
        }
        for (int i = PageCount; i < pageDots.Count; i++)
        {
            pageDots[i].gameObject.SetActive(false);
        }

        dotsReady = true;
    }

    /// <summary>
    /// Turns the whole card into a tap target. Every graphic under IMG_BG stops catching raycasts,
    /// then only the card's own graphic and the next button's graphic catch them again, so a tap
    /// anywhere else on the card lands on the card's button. The card and IMG_Mask each get a
    /// button with no visual transition and no navigation, bound to Advance like the next button.
    /// </summary>
    private void WireInteractions()
    {
        if (wired)
        {
            return;
        }

        UIViewUtility.Bind(nextButton, Advance);

        var card = UIViewUtility.Find(transform, "IMG_BG");
        if (card != null)
        {
            foreach (var graphic in card.GetComponentsInChildren<Graphic>(true))
            {
                graphic.raycastTarget = false;
            }

            var cardGraphic = card.GetComponent<Graphic>();
            if (cardGraphic != null)
            {
                cardGraphic.raycastTarget = true;
            }

            var nextGraphic = nextButton != null ? nextButton.GetComponent<Graphic>() : null;
            if (nextGraphic != null)
            {
                nextGraphic.raycastTarget = true;
            }

            cardButton = UIViewUtility.EnsureButton(card);
            cardButton.transition = Selectable.Transition.None;
            cardButton.navigation = new Navigation { mode = Navigation.Mode.None };
            UIViewUtility.Bind(cardButton, Advance);
        }

        var mask = UIViewUtility.Find(transform, "IMG_Mask");
        if (mask != null)
        {
            maskButton = UIViewUtility.EnsureButton(mask);
            maskButton.transition = Selectable.Transition.None;
            maskButton.navigation = new Navigation { mode = Navigation.Mode.None };
            UIViewUtility.Bind(maskButton, Advance);
        }

        wired = true;
    }
}
