// Stand-in for the engine's player: the commands of stubs/Player (show, tap, drag, type, key, wait,
// platform, quit) as calls that tests make too. Each command runs one frame after it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class PlayerCommands
    {
        /// <summary>Starts the game (initializers and the first scene) and runs its first frame.</summary>
        public static void Start(string firstScene = "MainScene")
        {
            EngineStart.Start(firstScene);
            Step();
        }

        /// <summary>One frame; after a scene load, also the new scene's first frame, the one that shows it.</summary>
        private static void Step()
        {
            Engine.RunFrame();
            if (Engine.SceneJustLoaded) Engine.RunFrame();
        }

        /// <summary>Runs one command line; false on quit.</summary>
        public static bool Run(string line)
        {
            List<string> args = Split(line);
            if (args.Count == 0) return true;
            string rest = line.Trim().Substring(args[0].Length).Trim();
            switch (args[0])
            {
                case "show": Show(); break;
                case "tap": Tap(Unquote(rest)); break;
                case "drag": Drag(args[1], args[2]); break;
                case "type": Type(args[1], string.Join(" ", args.Skip(2))); break;
                case "key": Key(args[1]); break;
                case "wait": Wait(float.Parse(args[1], CultureInfo.InvariantCulture)); break;
                case "platform": Platform(); break;
                case "quit": return false;
                default: Debug.Print("unknown command: " + args[0]); break;
            }
            return true;
        }

        private static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        private static List<string> Split(string line)
        {
            List<string> parts = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in line.Trim())
            {
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                if (ch == ' ' && !quoted)
                {
                    if (any) parts.Add(current.ToString());
                    current.Clear();
                    any = false;
                    continue;
                }
                current.Append(ch);
                any = true;
            }
            if (any) parts.Add(current.ToString());
            return parts;
        }

        private static string PathOf(Transform t)
        {
            List<string> names = new List<string>();
            for (; t != null; t = t.parent) names.Insert(0, t.name);
            return string.Join("/", names);
        }

        /// <summary>The first active node whose path ends with PATH (whole names).</summary>
        public static GameObject Find(string path)
        {
            string[] want = path.Split('/');
            foreach (GameObject root in Engine.Roots)
            {
                foreach (Transform t in Engine.Walk(root.transform))
                {
                    if (!t.gameObject.activeInHierarchy) continue;
                    string[] have = PathOf(t).Split('/');
                    if (have.Length >= want.Length && have.Skip(have.Length - want.Length).SequenceEqual(want)) return t.gameObject;
                }
            }
            return null;
        }

        /// <summary>One line for each active node that shows text, a sprite or a button.</summary>
        public static List<string> Show()
        {
            List<string> lines = new List<string>();
            foreach (GameObject root in Engine.Roots) ShowNode(root.transform, lines);
            foreach (string line in lines) Debug.Print(line);
            Step();
            return lines;
        }

        private static void ShowNode(Transform t, List<string> lines)
        {
            if (!t.gameObject.activeInHierarchy) return;
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null && group.enabled && group.alpha <= 0f) return;
            StringBuilder sb = new StringBuilder();
            TMP_Text text = t.GetComponent<TMP_Text>();
            if (text != null && text.enabled && !string.IsNullOrEmpty(text.text)) sb.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
            Image image = t.GetComponent<Image>();
            if (image != null && image.enabled && image.color.a > 0f) sb.Append(" [sprite]");
            Button button = t.GetComponent<Button>();
            if (button != null && button.enabled) sb.Append(button.IsInteractable() ? " <button>" : " <button off>");
            if (image != null && image.enabled && image.color.a > 0f && !string.IsNullOrEmpty(image.sprite?.name)) sb.Append(" (").Append(image.sprite.name).Append(')');
            if (sb.Length > 0) lines.Add(PathOf(t) + sb);
            foreach (Transform child in t.children.ToList()) ShowNode(child, lines);
        }

        private static Vector2 Centre(GameObject go)
        {
            RectTransform rt = go.transform as RectTransform;
            if (rt == null) return go.transform.position;
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            return (corners[0] + corners[2]) / 2f;
        }

        private static GameObject Require(string path)
        {
            GameObject go = Find(path);
            if (go == null) Debug.Print("no active node: " + path);
            return go;
        }

        /// <summary>A pointer click: down, up and click, each to the nearest node upwards that handles it.</summary>
        public static bool Tap(string path)
        {
            GameObject go = Require(path);
            if (go != null)
            {
                Input.Touch();
                PointerEventData data = new PointerEventData(EventSystem.current) { position = Centre(go), pressPosition = Centre(go) };
                data.pointerPress = ExecuteEvents.Execute<IPointerDownHandler>(go, h => h.OnPointerDown(data));
                ExecuteEvents.Execute<IPointerUpHandler>(go, h => h.OnPointerUp(data));
                ExecuteEvents.Execute<IPointerClickHandler>(go, h => h.OnPointerClick(data));
            }
            Step();
            return !ReferenceEquals(go, null);
        }

        /// <summary>Down and begin-drag on FROM at its centre, drag and end-drag at TO's centre, up.</summary>
        public static bool Drag(string from, string to)
        {
            GameObject source = Require(from);
            GameObject target = Require(to);
            if (source != null && target != null)
            {
                Input.Touch();
                Vector2 start = Centre(source), end = Centre(target);
                PointerEventData data = new PointerEventData(EventSystem.current) { position = start, pressPosition = start };
                ExecuteEvents.Execute<IPointerDownHandler>(source, h => h.OnPointerDown(data));
                data.dragging = true;
                data.pointerDrag = ExecuteEvents.Execute<IBeginDragHandler>(source, h => h.OnBeginDrag(data));
                data.delta = end - start;
                data.position = end;
                // Unlike Unity's StandaloneInputModule, this stub sends no
                // initialize-potential-drag or drop events. It also ends the drag before pointer
                // up, whereas on release Unity sends pointer up first, then drop to the object
                // under the pointer, then end drag.
                if (data.pointerDrag != null)
                {
                    ExecuteEvents.Execute<IDragHandler>(data.pointerDrag, h => h.OnDrag(data));
                    ExecuteEvents.Execute<IEndDragHandler>(data.pointerDrag, h => h.OnEndDrag(data));
                }
                data.dragging = false;
                ExecuteEvents.Execute<IPointerUpHandler>(source, h => h.OnPointerUp(data));
            }
            Step();
            return source != null && target != null;
        }

        /// <summary>Sets the text of the TMP_InputField at PATH as typing would.</summary>
        public static bool Type(string path, string text)
        {
            GameObject go = Require(path);
            TMP_InputField field = go != null ? go.GetComponent<TMP_InputField>() ?? go.GetComponentInParent<TMP_InputField>() : null;
            if (go != null && field == null) Debug.Print("no input field: " + path);
            field?.Type(text);
            Step();
            return field != null;
        }

        public static void Key(string name)
        {
            Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), name, true));
            Step();
        }

        public static void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / Engine.FrameStep));
            for (int i = 0; i < frames; i++) Step();
        }

        /// <summary>The parent app opens its platform page.</summary>
        public static void Platform()
        {
            AppRuntimes.Core.AppRuntimesEvents.RaisePlatformOpen();
            Step();
        }
    }
}
