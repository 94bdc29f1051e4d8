/*
 * Forwards pointer, click and drag events from one fruit slot, and clicks from one shelf area, to
 * GameScreenView, using the shelf and slot indices GameScreenView assigns when it builds the
 * board. FruitSlotView also keeps selection, hover, press and drag-hover flags. While any of them
 * is set on a slot that shows a fruit, it swaps the image material for the glow material.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FruitSlotView : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    public GameScreenView screen;
    public int shelfIndex;
    public int slotIndex;
    public Image image;
    public Material baseMaterial;
    public Material glowMaterial;
    /// <summary>
    /// True only when GameScreenView.BeginDrag accepted the drag; after a refused drag, OnDrag
    /// calls are ignored.
    /// </summary>
    private bool dragging;
    private bool selected;
    private bool hovered;
    private bool pressed;
    private bool dragHighlighted;

    public void OnPointerClick(PointerEventData eventData)
    {
        // A click that arrives while a drag is active is not treated as a tap.
        if (dragging)
        {
            return;
        }
        if (screen != null)
        {
            screen.HandleFruitClicked(shelfIndex, slotIndex);
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        dragging = screen != null && screen.BeginDrag(shelfIndex, slotIndex, eventData);
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!dragging || screen == null)
        {
            return;
        }
        screen.UpdateDrag(eventData);
    }

    /// <summary>
    /// EndDrag is forwarded even after a refused drag; GameScreenView returns early when it has no
    /// drag source.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData)
    {
        if (screen != null)
        {
            screen.EndDrag(eventData);
        }
        dragging = false;
        pressed = false;
        hovered = false;
        ApplyGlow();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovered = true;
        ApplyGlow();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovered = false;
        pressed = false;
        ApplyGlow();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        pressed = true;
        ApplyGlow();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        pressed = false;
        ApplyGlow();
    }

    /// <summary>
    /// Making a slot unavailable drops every glow reason; making it available keeps the current
    /// flags.
    /// </summary>
    public void SetAvailable(bool available)
    {
        if (!available)
        {
            selected = false;
            hovered = false;
            pressed = false;
            dragHighlighted = false;
        }
        ApplyGlow();
    }

    public void SetSelected(bool value)
    {
        selected = value;
        ApplyGlow();
    }

    public void SetDragHighlight(bool value)
    {
        // Skips redundant material writes while the drag hover stays on the same slot.
        if (dragHighlighted == value)
        {
            return;
        }
        dragHighlighted = value;
        ApplyGlow();
    }

    private void ApplyGlow()
    {
        if (image == null)
        {
            return;
        }
        // GameScreenView.RefreshShelf draws empty slots with alpha 0, so this test keeps empty
        // slots from glowing; baseMaterial returns whenever no flag is set or no glow material
        // exists.
        bool occupied = image.color.a > 0f;
        bool useGlow = glowMaterial != null && occupied && (selected || hovered || pressed || dragHighlighted);
        image.material = useGlow ? glowMaterial : baseMaterial;
    }
}

/// <summary>
/// Click target covering a shelf's item area or its lock overlay; clicks there go to
/// HandleShelfClicked.
/// </summary>
public class ShelfHitView : MonoBehaviour, IPointerClickHandler
{
    public GameScreenView screen;
    public int shelfIndex;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (screen != null)
        {
            screen.HandleShelfClicked(shelfIndex);
        }
    }
}
