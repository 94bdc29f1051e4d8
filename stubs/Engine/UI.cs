// Stand-in for the engine's UI (UnityEngine.UI and the canvas types of UnityEngine): graphics with
// their quad and mesh effects, buttons, canvas groups, scroll rects, layout groups and fitters, and
// RectTransformUtility for a screen-space overlay canvas of 750x1334.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public AdditionalCanvasShaderChannels additionalShaderChannels;

        public static void ForceUpdateCanvases() => UI.LayoutRebuilder.RebuildAll();
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
        public bool ignoreParentGroups;
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        public int vertexCount => verts.Length;
        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default(Bounds); return; }
            Vector3 min = verts[0], max = verts[0];
            foreach (Vector3 v in verts)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) / 2f, max - min);
        }

        public void Clear() => verts = new Vector3[0];
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size / 2f;
        public Vector3 max => center + size / 2f;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);

        /// <summary>
        /// The camera is ignored here and the point is compared directly with the world corners, as
        /// for an overlay canvas. Unity projects the corners through the camera when one is given.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            Vector3[] corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }

        /// <summary>
        /// The camera is ignored and the world coordinates are returned unchanged, which matches an
        /// overlay canvas. Unity projects the point through the camera when one is given.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        /// <summary>
        /// This always succeeds and ignores the camera. Unity returns false when the ray from the
        /// camera misses the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> verts = new List<UIVertex>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => verts.Count;

        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }

        public void GetUIVertexStream(List<UIVertex> stream)
        {
            stream.Clear();
            foreach (int i in indices) stream.Add(verts[i]);
        }

        public void AddUIVertexTriangleStream(List<UIVertex> stream)
        {
            int start = verts.Count;
            verts.AddRange(stream);
            for (int i = 0; i < stream.Count; i++) indices.Add(start + i);
        }

        internal List<UIVertex> Stream()
        {
            List<UIVertex> s = new List<UIVertex>();
            GetUIVertexStream(s);
            return s;
        }

        public void Dispose() { }
    }

    public abstract class Graphic : UIBehaviour
    {
        private static readonly HashSet<Graphic> dirty = new HashSet<Graphic>();
        public Color color = Color.white;
        public bool raycastTarget = true;
        [NonSerialized] protected Material m_Material;
        [NonSerialized] private List<UIVertex> lastMesh = new List<UIVertex>();

        public virtual Material material { get => m_Material; set { m_Material = value; SetVerticesDirty(); } }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();

        /// <summary>The triangle stream last built for this graphic, after its mesh effects.</summary>
        public IReadOnlyList<UIVertex> MeshStream => lastMesh;

        public void SetVerticesDirty() => dirty.Add(this);

        protected virtual void OnEnable() => SetVerticesDirty();
        protected virtual void OnDisable() { }

        /// <summary>One quad over the rect; subclasses may build another mesh.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        public virtual void Rebuild()
        {
            VertexHelper vh = new VertexHelper();
            OnPopulateMesh(vh);
            foreach (Component c in gameObject.components.ToList())
            {
                if (c is BaseMeshEffect effect && effect.isActiveAndEnabled) effect.ModifyMesh(vh);
            }
            lastMesh = vh.Stream();
        }

        internal static void RebuildDirty()
        {
            foreach (Graphic g in dirty.ToList())
            {
                dirty.Remove(g);
                if (g && g.isActiveAndEnabled) g.Rebuild();
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// The stub draws Graphic's plain quad whatever the sprite, type, fillAmount or preserveAspect
    /// are set to. Unity's Image shapes its mesh by these settings.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        [SerializeField] private Sprite m_Sprite;
        [NonSerialized] private Sprite m_OverrideSprite;
        public Type type;
        public bool preserveAspect;
        public bool useSpriteMesh;
        public float fillAmount = 1f;

        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetVerticesDirty(); } }
        public Sprite overrideSprite { get => m_OverrideSprite ?? m_Sprite; set { m_OverrideSprite = value; SetVerticesDirty(); } }
        public void SetNativeSize()
        {
            if (m_Sprite != null && rectTransform != null) rectTransform.sizeDelta = m_Sprite.rect.size;
        }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1f, fadeDuration = 0.1f };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        [SerializeField] private bool m_Interactable = true;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Navigation navigation = Navigation.defaultNavigation;
        public Graphic targetGraphic;

        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        /// <summary>False when this or a CanvasGroup above it (up to one that ignores its parents) is not interactable.</summary>
        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.interactable) return false;
                    if (group.ignoreParentGroups) break;
                }
            }
            return true;
        }

        /// <summary>
        /// The pointer handlers do nothing here, and transition and colors are only stored, so no
        /// tint or sprite swap ever happens. Unity's Selectable changes the target graphic's look
        /// on these events.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Any pointer button counts as a click here. Unity's Button ignores clicks that are
            // not made with the left button.
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }
    }

    /// <summary>
    /// Neither Mask nor RectMask2D clips anything in this stub. Unity hides children that fall
    /// outside the masking rect.
    /// </summary>
    public class Mask : UIBehaviour
    {
    }

    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : BaseRaycaster { }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        public Graphic graphic => GetComponent<Graphic>();
        protected virtual void OnEnable() => graphic?.SetVerticesDirty();
        protected virtual void OnDisable() => graphic?.SetVerticesDirty();
        public abstract void ModifyMesh(VertexHelper vh);
        public virtual void ModifyMesh(Mesh mesh) { }
    }

    /// <summary>Keeps its settings; the renderer draws no outline.</summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance = new Vector2(1f, -1f);
        public bool useGraphicAlpha = true;
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        /// <summary>
        /// The velocity is only stored; nothing in this stub moves the content by it. Unity's
        /// ScrollRect keeps moving the content by the velocity while inertia is on.
        /// </summary>
        public Vector2 velocity;
        public UnityEvent<Vector2> onValueChanged = new UnityEvent<Vector2>();

        private RectTransform View => viewport != null ? viewport : transform as RectTransform;

        private float Overflow(int axis) => content == null ? 0f : Math.Max(0f, content.rect.size[axis] - View.rect.size[axis]);

        public float verticalNormalizedPosition
        {
            get { float o = Overflow(1); return o <= 0f ? 1f : Mathf.Clamp01(1f - content.anchoredPosition.y / o); }
            set { if (content != null) content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - value) * Overflow(1)); }
        }

        public float horizontalNormalizedPosition
        {
            get { float o = Overflow(0); return o <= 0f ? 0f : Mathf.Clamp01(-content.anchoredPosition.x / o); }
            set { if (content != null) content.anchoredPosition = new Vector2(-value * Overflow(0), content.anchoredPosition.y); }
        }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; }
        }

        public void StopMovement() => velocity = Vector2.zero;
    }

    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    public class LayoutElement : UIBehaviour, ILayoutIgnorer
    {
        [SerializeField] private bool m_IgnoreLayout;
        public float minWidth = -1f, minHeight = -1f;
        public float preferredWidth = -1f, preferredHeight = -1f;
        public float flexibleWidth = -1f, flexibleHeight = -1f;
        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit;
        public FitMode verticalFit;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;

        internal abstract void Arrange();
        internal abstract float Preferred(int axis);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
        public bool childControlWidth = true;
        public bool childControlHeight = true;

        protected abstract int MainAxis { get; }

        private List<RectTransform> Children()
        {
            List<RectTransform> list = new List<RectTransform>();
            foreach (Transform t in transform.children)
            {
                if (!(t is RectTransform rt) || !t.gameObject.activeInHierarchy) continue;
                LayoutElement le = t.GetComponent<LayoutElement>();
                if (le != null && le.enabled && le.ignoreLayout) continue;
                list.Add(rt);
            }
            return list;
        }

        private bool Controls(int axis) => axis == 0 ? childControlWidth : childControlHeight;
        private bool Expands(int axis) => axis == 0 ? childForceExpandWidth : childForceExpandHeight;

        private float ChildSize(RectTransform child, int axis)
        {
            if (Controls(axis)) return LayoutRebuilder.PreferredSize(child, axis);
            return child.rect.size[axis];
        }

        internal override float Preferred(int axis)
        {
            List<RectTransform> children = Children();
            float pad = axis == 0 ? padding.horizontal : padding.vertical;
            if (axis == MainAxis)
            {
                return pad + children.Sum(c => ChildSize(c, axis)) + spacing * Math.Max(0, children.Count - 1);
            }
            return pad + (children.Count == 0 ? 0f : children.Max(c => ChildSize(c, axis)));
        }

        internal override void Arrange()
        {
            RectTransform self = (RectTransform)transform;
            Rect r = self.rect;
            int main = MainAxis, cross = 1 - main;
            float innerMain = main == 0 ? r.width - padding.horizontal : r.height - padding.vertical;
            float innerCross = cross == 0 ? r.width - padding.horizontal : r.height - padding.vertical;
            List<RectTransform> children = Children();
            float total = children.Sum(c => ChildSize(c, main)) + spacing * Math.Max(0, children.Count - 1);
            int column = (int)childAlignment % 3;
            int row = (int)childAlignment / 3;
            float mainAlign = main == 0 ? column * 0.5f : row * 0.5f;
            float crossAlign = cross == 0 ? column * 0.5f : row * 0.5f;
            // Space left over on the main axis only shifts the children according to
            // childAlignment. Main-axis childForceExpand and flexible sizes from a LayoutElement
            // are not applied here, whereas Unity shares that space out among the children.
            float cursor = Math.Max(0f, innerMain - total) * mainAlign;
            foreach (RectTransform child in children)
            {
                float size = ChildSize(child, main);
                float crossSize = Controls(cross) && Expands(cross) ? innerCross : ChildSize(child, cross);
                Vector2 sd = child.sizeDelta;
                child.anchorMin = new Vector2(0f, 1f);
                child.anchorMax = new Vector2(0f, 1f);
                sd[main] = size;
                sd[cross] = crossSize;
                child.sizeDelta = sd;
                float crossOffset = (innerCross - crossSize) * crossAlign;
                // Distances from the group's top-left corner, inside the padding.
                float left = padding.left + (main == 0 ? cursor : crossOffset);
                float top = padding.top + (main == 1 ? cursor : crossOffset);
                child.anchoredPosition = new Vector2(left + child.pivot.x * sd.x, -(top + (1f - child.pivot.y) * sd.y));
                cursor += size + spacing;
            }
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis => 1;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis => 0;
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot != null) Rebuild(layoutRoot);
        }

        /// <summary>
        /// This does nothing in the stub, so layout only changes on ForceRebuildLayoutImmediate or
        /// Canvas.ForceUpdateCanvases. Unity queues the rect for a rebuild at the next canvas
        /// update.
        /// </summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }

        internal static void RebuildAll()
        {
            foreach (GameObject root in Engine.Roots) Rebuild(root.transform);
        }

        private static void Rebuild(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return;
            foreach (Transform child in t.children.ToList()) Rebuild(child);
            if (!(t is RectTransform rt)) return;
            ContentSizeFitter fitter = t.GetComponent<ContentSizeFitter>();
            if (fitter != null && fitter.enabled)
            {
                // Only PreferredSize is handled. A MinSize fit leaves the rect unchanged here,
                // whereas Unity sizes the rect to its minimum size.
                if (fitter.horizontalFit == ContentSizeFitter.FitMode.PreferredSize) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, PreferredSize(rt, 0));
                if (fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, PreferredSize(rt, 1));
            }
            LayoutGroup group = t.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) group.Arrange();
        }

        /// <summary>A LayoutElement's preferred size, else a layout group's or a text's, else the current size.</summary>
        internal static float PreferredSize(RectTransform rt, int axis)
        {
            LayoutElement le = rt.GetComponent<LayoutElement>();
            if (le != null && le.enabled)
            {
                float p = axis == 0 ? le.preferredWidth : le.preferredHeight;
                if (p >= 0f) return p;
            }
            LayoutGroup group = rt.GetComponent<LayoutGroup>();
            if (group != null && group.enabled) return group.Preferred(axis);
            TMPro.TMP_Text text = rt.GetComponent<TMPro.TMP_Text>();
            if (text != null)
            {
                Vector2 size = text.GetPreferredValues(text.text, axis == 1 ? rt.rect.width : float.PositiveInfinity, float.PositiveInfinity);
                return size[axis];
            }
            return rt.rect.size[axis];
        }
    }
}
