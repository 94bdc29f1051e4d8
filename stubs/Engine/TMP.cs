// Stand-in for the text package (TMPro): labels keep their state; measuring and the text mesh use a
// plain fixed-size glyph quad per character. The text mesh is rebuilt when the text changes (at the
// end of the frame, or at once on ForceMeshUpdate), which raises TEXT_CHANGED_EVENT.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight, Midline, Justified }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    public class TMP_FontAsset : ScriptableObject { }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
        public int materialReferenceIndex;
        public int vertexIndex;
        public int lineNumber;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public Vector3[] vertices;
        public int vertexCount;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];
    }

    public class FastAction<T>
    {
        private readonly List<Action<T>> calls = new List<Action<T>>();
        public void Add(Action<T> call) => calls.Add(call);
        public void Remove(Action<T> call) => calls.Remove(call);
        public void Call(T arg) { foreach (Action<T> c in calls.ToList()) c(arg); }
        public int Count => calls.Count;
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");
        [SerializeField] protected string m_text = "";
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode;
        public bool richText = true;
        public bool enableWordWrapping = true;
        public TMP_FontAsset font;
        [NonSerialized] private TMP_TextInfo info = new TMP_TextInfo();
        [NonSerialized] private readonly List<Vector3> shownVertices = new List<Vector3>();

        public virtual string text
        {
            get => m_text;
            set
            {
                if (m_text == (value ?? "")) return;
                m_text = value ?? "";
                SetVerticesDirty();
            }
        }

        public void SetText(string value) => text = value;
        public TMP_TextInfo textInfo => info;

        /// <summary>The text mesh's vertices as last handed to the renderer (after UpdateGeometry).</summary>
        public IReadOnlyList<Vector3> ShownVertices => shownVertices;

        /// <summary>
        /// Every character is measured as a box half the font size wide and 1.2 font sizes tall,
        /// with no font asset involved. TextMeshPro measures from the font's glyph metrics, so
        /// preferred sizes and character positions here differ from the real component.
        /// </summary>
        public float GlyphWidth => fontSize * 0.5f;
        public float LineHeight => fontSize * 1.2f;
        public string VisibleText => richText ? Tags.Replace(m_text ?? "", "") : (m_text ?? "");

        private List<string> Lines(string value, float width)
        {
            List<string> lines = new List<string>();
            int perLine = enableWordWrapping && !float.IsInfinity(width) && width > 0f ? Math.Max(1, (int)(width / GlyphWidth)) : int.MaxValue;
            foreach (string paragraph in value.Split('\n'))
            {
                string rest = paragraph;
                while (rest.Length > perLine)
                {
                    int cut = rest.LastIndexOf(' ', perLine);
                    if (cut <= 0) cut = perLine;
                    lines.Add(rest.Substring(0, cut));
                    rest = rest.Substring(cut).TrimStart(' ');
                }
                lines.Add(rest);
            }
            return lines;
        }

        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            string plain = richText ? Tags.Replace(value ?? "", "") : (value ?? "");
            List<string> lines = Lines(plain, width);
            float w = lines.Max(l => l.Length) * GlyphWidth;
            return new Vector2(w, lines.Count * LineHeight);
        }

        public Vector2 GetPreferredValues() => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity);
        public float preferredWidth => GetPreferredValues(m_text, float.PositiveInfinity, float.PositiveInfinity).x;
        public float preferredHeight => GetPreferredValues(m_text, rectTransform != null ? rectTransform.rect.width : float.PositiveInfinity, float.PositiveInfinity).y;

        /// <summary>Lays out one quad per character from the rect's top-left corner and raises TEXT_CHANGED_EVENT.</summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            // Lines always start at the rect's left edge and top, whatever alignment or
            // overflowMode say, and both arguments are ignored. TextMeshPro places each line
            // according to alignment.
            Rect r = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            List<string> lines = Lines(VisibleText, r.width);
            List<TMP_CharacterInfo> chars = new List<TMP_CharacterInfo>();
            List<Vector3> verts = new List<Vector3>();
            for (int line = 0; line < lines.Count; line++)
            {
                float top = r.yMax - line * LineHeight;
                for (int i = 0; i < lines[line].Length; i++)
                {
                    float left = r.xMin + i * GlyphWidth;
                    TMP_CharacterInfo ch = new TMP_CharacterInfo
                    {
                        character = lines[line][i],
                        isVisible = !char.IsWhiteSpace(lines[line][i]),
                        bottomLeft = new Vector3(left, top - fontSize, 0f),
                        topLeft = new Vector3(left, top, 0f),
                        topRight = new Vector3(left + GlyphWidth, top, 0f),
                        bottomRight = new Vector3(left + GlyphWidth, top - fontSize, 0f),
                        lineNumber = line,
                        vertexIndex = verts.Count,
                    };
                    if (ch.isVisible)
                    {
                        verts.Add(ch.bottomLeft);
                        verts.Add(ch.topLeft);
                        verts.Add(ch.topRight);
                        verts.Add(ch.bottomRight);
                    }
                    chars.Add(ch);
                }
            }
            Mesh mesh = new Mesh { vertices = verts.ToArray() };
            info = new TMP_TextInfo
            {
                characterCount = chars.Count,
                lineCount = lines.Count,
                characterInfo = chars.ToArray(),
                meshInfo = new[] { new TMP_MeshInfo { mesh = mesh, vertices = verts.ToArray(), vertexCount = verts.Count } },
            };
            shownVertices.Clear();
            shownVertices.AddRange(verts);
            TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
        }

        public void UpdateGeometry(Mesh mesh, int index)
        {
            shownVertices.Clear();
            shownVertices.AddRange(mesh.vertices);
        }


        public override void Rebuild()
        {
            base.Rebuild();
            ForceMeshUpdate();
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";
        public TMP_Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        /// <summary>
        /// Always false in this stub, because the field never takes focus. TMP_InputField reports
        /// whether it is being edited.
        /// </summary>
        public bool isFocused => false;

        public string text
        {
            get => m_Text;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                if (v == m_Text) return;
                m_Text = v;
                if (textComponent != null) textComponent.text = v;
                if (placeholder != null) placeholder.enabled = v.Length == 0;
                onValueChanged.Invoke(v);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            m_Text = value ?? "";
            if (textComponent != null) textComponent.text = m_Text;
        }

        /// <summary>What a player's typing does: the new text, then the end of editing.</summary>
        public void Type(string value)
        {
            text = value;
            onEndEdit.Invoke(m_Text);
        }

    }
}
