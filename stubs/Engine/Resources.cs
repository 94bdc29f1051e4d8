// Stand-in for the engine's Resources, SceneManager and start-up (UnityEngine,
// UnityEngine.SceneManagement): assets are read from the Resources folder copied next to the
// build, scenes and prefabs from plain .layout files (see DESIGN.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        /// <summary>Where resources and scenes are read from: the build's folder, or GAME_CONTENT_DIR.</summary>
        public static string ContentRoot
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GAME_CONTENT_DIR");
                return string.IsNullOrEmpty(dir) ? AppContext.BaseDirectory : dir;
            }
        }

        private static string Root => Path.Combine(ContentRoot, "Resources");

        internal static void ClearCache() => cache.Clear();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (cache.TryGetValue((path, type), out Object cached) && cached != null) return cached;
            Object asset = null;
            foreach (string file in Candidates(path))
            {
                asset = LoadFile(file, type);
                if (asset != null) break;
            }
            cache[(path, type)] = asset;
            return asset;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string dir = Path.Combine(Root, path);
            // A path that names a single asset rather than a folder gives an empty array here,
            // while Unity's LoadAll returns that one asset.
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Load(Path.GetRelativePath(Root, Path.ChangeExtension(f, null)).Replace('\\', '/'), typeof(T)))
                .OfType<T>()
                .ToArray();
        }


        private static IEnumerable<string> Candidates(string path)
        {
            string dir = Path.GetDirectoryName(Path.Combine(Root, path));
            if (!Directory.Exists(dir)) return new string[0];
            string stem = Path.GetFileName(path);
            return Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == stem).OrderBy(f => f, StringComparer.Ordinal);
        }

        private static Object LoadFile(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            string stem = Path.GetFileNameWithoutExtension(file);
            if (ext == ".layout" && type.IsAssignableFrom(typeof(GameObject)))
            {
                return LayoutLoader.LoadPrefab(file);
            }
            if ((ext == ".json" || ext == ".txt" || ext == ".bytes") && type.IsAssignableFrom(typeof(TextAsset)))
            {
                // A .bytes file is read as text here, and TextAsset keeps only that string, so
                // binary content goes through text decoding; Unity keeps a .bytes file's raw
                // bytes.
                return new TextAsset(File.ReadAllText(file)) { name = stem };
            }
            if (ext == ".json" && typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
            {
                ScriptableObject so = ScriptableObject.CreateInstance(type);
                so.name = stem;
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                return so;
            }
            if (ext == ".png" && (type.IsAssignableFrom(typeof(Sprite)) || type == typeof(Texture2D)))
            {
                // Only the width and height are read from the file header (1 by 1 for a file under
                // 24 bytes), and no pixels are decoded; in Unity the texture holds the image
                // itself.
                byte[] bytes = File.ReadAllBytes(file);
                int w = bytes.Length >= 24 ? (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19] : 1;
                int h = bytes.Length >= 24 ? (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23] : 1;
                Texture2D texture = new Texture2D(w, h) { name = stem };
                if (type == typeof(Texture2D)) return texture;
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, w, h), new Vector2(0.5f, 0.5f));
                sprite.name = stem;
                return sprite;
            }
            return null;
        }
    }

    /// <summary>Reads the plain .layout files: one node a line, two spaces of indent a level,
    /// `Name: Token ...` (see DESIGN.md).</summary>
    public static class LayoutLoader
    {
        private static Dictionary<string, Type> componentTypes;

        private sealed class Node
        {
            public GameObject go;
            public string path;
            public List<string> tokens;
        }

        internal static Type ComponentType(string name)
        {
            if (componentTypes == null)
            {
                componentTypes = new Dictionary<string, Type>();
                foreach (Assembly a in EngineStart.GameAssemblies())
                {
                    foreach (Type t in a.GetTypes().Where(t => typeof(Component).IsAssignableFrom(t) && !t.IsAbstract))
                    {
                        if (!componentTypes.ContainsKey(t.Name) || t.Assembly != typeof(Engine).Assembly) componentTypes[t.Name] = t;
                    }
                }
            }
            return componentTypes.TryGetValue(name, out Type found) ? found : null;
        }

        public static GameObject LoadPrefab(string file)
        {
            List<GameObject> tops = Build(file, true);
            return tops.FirstOrDefault();
        }

        /// <summary>Builds a scene file's objects and makes them live (Awake and OnEnable run).</summary>
        public static void LoadScene(string file)
        {
            List<GameObject> tops = Build(file, true);
            foreach (GameObject top in tops)
            {
                top.isAsset = false;
                Engine.RegisterRoot(top);
            }
            foreach (GameObject top in tops) Engine.Activate(top);
        }

        private static List<GameObject> Build(string file, bool asset)
        {
            List<Node> nodes = new List<Node>();
            List<GameObject> tops = new List<GameObject>();
            Stack<(int, Node)> stack = new Stack<(int, Node)>();
            foreach (string raw in File.ReadAllLines(file))
            {
                string line = StripComment(raw);
                if (line.Trim().Length == 0) continue;
                int indent = line.Length - line.TrimStart(' ').Length;
                int colon = line.IndexOf(':');
                string name = (colon >= 0 ? line.Substring(0, colon) : line).Trim();
                List<string> tokens = colon >= 0 ? Tokenize(line.Substring(colon + 1)) : new List<string>();
                while (stack.Count > 0 && stack.Peek().Item1 >= indent) stack.Pop();
                Node parent = stack.Count > 0 ? stack.Peek().Item2 : null;
                GameObject go = new GameObject(name, parent == null && asset);
                if (parent != null)
                {
                    go.transform.parentTransform = parent.go.transform;
                    parent.go.transform.children.Add(go.transform);
                }
                else
                {
                    tops.Add(go);
                }
                Node node = new Node { go = go, path = parent != null ? parent.path + "/" + name : name, tokens = tokens };
                nodes.Add(node);
                stack.Push((indent, node));
                RectTransform rt = (RectTransform)go.transform;
                foreach (string token in tokens)
                {
                    if (token == "inactive") go.selfActive = false;
                    else if (token == "stretch")
                    {
                        rt.anchorMin = Vector2.zero;
                        rt.anchorMax = Vector2.one;
                        rt.sizeDelta = Vector2.zero;
                        rt.anchoredPosition = Vector2.zero;
                    }
                    else if (token.StartsWith("rect="))
                    {
                        float[] v = Numbers(token.Substring(5));
                        rt.anchoredPosition = new Vector2(v[0], v[1]);
                        rt.sizeDelta = new Vector2(v[2], v[3]);
                    }
                    else if (!token.Contains('=') && !token.Contains('.'))
                    {
                        Type type = ComponentType(token);
                        if (type == null) throw new InvalidDataException(file + ": unknown component " + token);
                        if (!typeof(Transform).IsAssignableFrom(type)) go.AddComponent(type);
                    }
                }
            }
            foreach (Node node in nodes)
            {
                foreach (string token in node.tokens)
                {
                    int eq = token.IndexOf('=');
                    int dot = token.IndexOf('.');
                    if (eq < 0 || dot < 0 || dot > eq || token.StartsWith("rect=")) continue;
                    string typeName = token.Substring(0, dot);
                    string member = token.Substring(dot + 1, eq - dot - 1);
                    string value = token.Substring(eq + 1);
                    Component target = node.go.components.FirstOrDefault(c => c.GetType().Name == typeName || BaseNames(c.GetType()).Contains(typeName));
                    if (target == null) throw new InvalidDataException(file + ": " + node.path + " has no " + typeName);
                    Assign(file, target, member, value, nodes);
                }
            }
            return tops;
        }

        private static IEnumerable<string> BaseNames(Type t)
        {
            for (Type b = t.BaseType; b != null; b = b.BaseType) yield return b.Name;
        }

        private static string StripComment(string line)
        {
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"') quoted = !quoted;
                else if (line[i] == '#' && !quoted) return line.Substring(0, i);
            }
            return line;
        }

        private static List<string> Tokenize(string text)
        {
            List<string> tokens = new List<string>();
            StringBuilder current = new StringBuilder();
            bool quoted = false;
            foreach (char ch in text)
            {
                if (ch == '"') quoted = !quoted;
                if (ch == ' ' && !quoted)
                {
                    if (current.Length > 0) tokens.Add(current.ToString());
                    current.Clear();
                }
                else current.Append(ch);
            }
            if (current.Length > 0) tokens.Add(current.ToString());
            return tokens;
        }

        private static float[] Numbers(string text) => text.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        private static Node FindNode(List<Node> nodes, string path)
        {
            string[] want = path.Split('/');
            foreach (Node n in nodes)
            {
                string[] have = n.path.Split('/');
                if (have.Length >= want.Length && have.Skip(have.Length - want.Length).SequenceEqual(want)) return n;
            }
            return null;
        }

        private static void Assign(string file, Component target, string member, string value, List<Node> nodes)
        {
            Type memberType = null;
            FieldInfo field = null;
            PropertyInfo property = null;
            for (Type t = target.GetType(); t != null && memberType == null; t = t.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                field = t.GetField(member, flags);
                if (field != null) { memberType = field.FieldType; break; }
                property = t.GetProperty(member, flags);
                if (property != null && property.CanWrite) memberType = property.PropertyType;
                else property = null;
            }
            if (memberType == null) throw new InvalidDataException(file + ": " + target.GetType().Name + " has no member " + member);

            if (typeof(Events.UnityEventBase).IsAssignableFrom(memberType))
            {
                Events.UnityEventBase ev = (Events.UnityEventBase)(field != null ? field.GetValue(target) : property.GetValue(target));
                int slash = value.LastIndexOf('/');
                string path = value.Substring(0, slash);
                string[] call = value.Substring(slash + 1).Split('.');
                Node node = FindNode(nodes, path) ?? throw new InvalidDataException(file + ": no node " + path);
                Component receiver = node.go.components.FirstOrDefault(c => c.GetType().Name == call[0])
                    ?? throw new InvalidDataException(file + ": " + path + " has no " + call[0]);
                ev.AddPersistentListener(receiver, call[1]);
                return;
            }

            object converted = Convert(file, value, memberType, nodes);
            if (field != null) field.SetValue(target, converted);
            else property.SetValue(target, converted);
        }

        private static object Convert(string file, string value, Type type, List<Node> nodes)
        {
            string text = value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2).Replace("\\n", "\n") : value;
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return text == "true";
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(Vector2)) { float[] v = Numbers(text); return new Vector2(v[0], v[1]); }
            if (type == typeof(Vector3)) { float[] v = Numbers(text); return new Vector3(v[0], v[1], v.Length > 2 ? v[2] : 0f); }
            if (type == typeof(Vector4)) { float[] v = Numbers(text); return new Vector4(v[0], v[1], v[2], v[3]); }
            if (type == typeof(Color)) { float[] v = Numbers(text); return new Color(v[0], v[1], v[2], v.Length > 3 ? v[3] : 1f); }
            if (text.StartsWith("res:")) return Resources.Load(text.Substring(4), type);
            Node node = FindNode(nodes, text) ?? throw new InvalidDataException(file + ": no node " + text);
            if (type == typeof(GameObject)) return node.go;
            if (typeof(Component).IsAssignableFrom(type)) return node.go.GetComponent(type);
            throw new InvalidDataException(file + ": cannot set a " + type.Name + " from " + value);
        }
    }

    /// <summary>The start: [RuntimeInitializeOnLoadMethod] methods and the first scene.</summary>
    public static class EngineStart
    {
        private static List<Assembly> assemblies;

        internal static IEnumerable<Assembly> GameAssemblies()
        {
            if (assemblies != null) return assemblies;
            string stubs = typeof(Engine).Assembly.GetName().Name;
            foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    AssemblyName name = AssemblyName.GetAssemblyName(dll);
                    if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name.Name)) continue;
                    Assembly.Load(name);
                }
                catch (Exception)
                {
                    // Not a managed assembly.
                }
            }
            assemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == typeof(Engine).Assembly || a.GetReferencedAssemblies().Any(r => r.Name == stubs))
                .ToList();
            return assemblies;
        }

        private static void RunInitializers(params RuntimeInitializeLoadType[] kinds)
        {
            foreach (Assembly a in GameAssemblies())
            {
                foreach (Type t in a.GetTypes())
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        RuntimeInitializeOnLoadMethodAttribute attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && kinds.Contains(attr.loadType)) m.Invoke(null, null);
                    }
                }
            }
        }

        /// <summary>Starts the game as the engine does: a clean state, the initializers, the first scene.</summary>
        public static void Start(string firstScene = "MainScene")
        {
            Engine.Reset();
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
            // AfterAssembliesLoaded and BeforeSplashScreen methods run in one pass, ordered by
            // assembly, type and method rather than by kind; Unity runs every
            // AfterAssembliesLoaded method before any BeforeSplashScreen one.
            RunInitializers(RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManagement.SceneManager.LoadNow(firstScene);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded => !string.IsNullOrEmpty(name);
    }

    public static class SceneManager
    {
        private static Scene active;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static void Reset()
        {
            active = default(Scene);
            sceneLoaded = null;
        }

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName) => Engine.pendingScene = sceneName;
        /// <summary>
        /// The mode argument is ignored, so an Additive load only sets the pending name, just as a
        /// Single load does; in Unity, Additive keeps the scenes already loaded.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Engine.pendingScene = sceneName;

        internal static void LoadNow(string sceneName)
        {
            string file = System.IO.Path.Combine(Resources.ContentRoot, "Scenes", sceneName + ".layout");
            if (!System.IO.File.Exists(file))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded: no " + file);
                return;
            }
            foreach (GameObject root in Engine.Roots.Where(r => !r.dontDestroyOnLoad).ToList()) Object.DestroyImmediate(root);
            active = new Scene { name = sceneName };
            LayoutLoader.LoadScene(file);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
