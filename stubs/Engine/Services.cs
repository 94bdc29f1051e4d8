// Stand-in for the engine's services (UnityEngine): Application, Debug, PlayerPrefs, JsonUtility,
// Input, Screen, Camera and the asset types (TextAsset, Sprite, Texture2D, Material, Shader,
// ScriptableObject, AudioClip, AudioSource).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{

    public static class Application
    {
        /// <summary>The data folder: the GAME_DATA_DIR environment variable, else ./gamedata.</summary>
        public static string persistentDataPath
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Directory.GetCurrentDirectory(), "gamedata");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static bool isPlaying => true;
        /// <summary>
        /// This is a fixed string; Unity gives the version set in the project's player settings.
        /// </summary>
        public static string version => "1.0.0";

        /// <summary>
        /// The address is only printed; Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Print("[open] " + url);
    }

    public static class Debug
    {
        public static event Action<string> Printed;

        /// <summary>Every line the player shows goes through here.</summary>
        public static void Print(string line)
        {
            Console.WriteLine(line);
            Printed?.Invoke(line);
        }

        public static void Log(object message) => Print(message?.ToString());
        /// <summary>
        /// The context is ignored; Unity uses it to point at that object in the editor.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Print("[warning] " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Print("[error] " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Print("[exception] " + e);
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, JToken> values;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Dictionary<string, JToken> Values
        {
            get
            {
                if (values == null)
                {
                    values = new Dictionary<string, JToken>();
                    if (File.Exists(FilePath))
                    {
                        JObject obj = JObject.Parse(File.ReadAllText(FilePath));
                        foreach (KeyValuePair<string, JToken> pair in obj) values[pair.Key] = pair.Value;
                    }
                }
                return values;
            }
        }

        internal static void Reload() => values = null;

        private static void Set(string key, JToken value)
        {
            Values[key] = value;
            // Every Set rewrites the whole file at once, whereas Unity keeps changes in memory
            // until Save is called or the application quits.
            Save();
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out JToken v) && v.Type == JTokenType.Integer ? (int)v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out JToken v) && (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) ? (float)v : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out JToken v) && v.Type == JTokenType.String ? (string)v : defaultValue;

        public static void Save()
        {
            JObject obj = new JObject();
            foreach (KeyValuePair<string, JToken> pair in Values) obj[pair.Key] = pair.Value;
            File.WriteAllText(FilePath, obj.ToString());
        }
    }

    /// <summary>The engine's JSON rules (public and [SerializeField] fields of [Serializable] types,
    /// no properties, absent keys keep their initial values), handed on to Newtonsoft.Json.</summary>
    public static class JsonUtility
    {
        private sealed class FieldsOnly : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                List<MemberInfo> list = new List<MemberInfo>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    // Base type's fields first, each type's in declaration order, as the engine writes them.
                    list.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))));
                }
                return list;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract c = base.CreateObjectContract(objectType);
                if (!typeof(Object).IsAssignableFrom(objectType))
                {
                    c.DefaultCreator = () => Activator.CreateInstance(objectType, true);
                }
                return c;
            }
        }

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new FieldsOnly(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Include,
            MissingMemberHandling = MissingMemberHandling.Ignore,
        };

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            return JsonConvert.DeserializeObject(json, type, Settings);
        }

        public static void FromJsonOverwrite(string json, object target)
        {
            if (string.IsNullOrEmpty(json)) return;
            JsonConvert.PopulateObject(json, target, Settings);
        }

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);
        }
    }

    public enum KeyCode { None, Escape, Space, Return, Backspace, Mouse0 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> next = new HashSet<KeyCode>();
        private static int touches;

        /// <summary>The key is down for the next frame.</summary>
        public static void PressKey(KeyCode key) => next.Add(key);

        /// <summary>A touch counts for the next frame.</summary>
        public static void Touch() => touches = 2;

        internal static void Reset() { down.Clear(); next.Clear(); touches = 0; }

        internal static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(next);
            next.Clear();
            if (touches > 0) touches--;
        }


        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool anyKeyDown => down.Count > 0;
        public static int touchCount => touches > 0 ? 1 : 0;
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed; Unity reports the real window or display size.
        /// </summary>
        public const float Width = 750f, Height = 1334f;
        internal static Vector2 Size => new Vector2(Width, Height);
        public static int width => (int)Width;
        public static int height => (int)Height;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        /// <summary>
        /// This returns the first Camera found, whatever its tag; Unity's main is the first enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindFirstObjectByType<Camera>();
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text ?? ""; }
        /// <summary>
        /// The text is re-encoded as UTF-8 rather than giving the file's raw bytes, as Unity does.
        /// </summary>
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Texture2D texture { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The pivot is kept as passed, in normalized units; Unity's Sprite.pivot reports it in
            // pixels within rect, so a pivot of (0.5, 0.5) on a 100-pixel-wide sprite reads as x =
            // 50 there.
            return new Sprite { texture = texture, rect = rect, pivot = pivot };
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>The renderer keeps no shader code, so any name gives a shader.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
            if (shader != null && shader.name == "UI/OuterGlow")
            {
                properties["_GlowRadius"] = 0f;
                properties["_GlowColor"] = Color.white;
            }
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (KeyValuePair<string, object> pair in source.properties) properties[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Only the properties seeded for UI/OuterGlow, or set since, are known here; Unity answers
        /// from the shader's declared properties.
        /// </summary>
        public bool HasProperty(string property) => properties.ContainsKey(property);
        public void SetFloat(string property, float value) => properties[property] = value;
        public float GetFloat(string property) => properties.TryGetValue(property, out object v) && v is float f ? f : 0f;
        public void SetColor(string property, Color value) => properties[property] = value;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Activator only builds the object and runs neither Awake nor OnEnable, both of which
        /// Unity's CreateInstance calls.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class AudioClip : Object
    {
        private float[] data;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples => data.Length / Math.Max(1, channels);
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>
        /// The stream argument is ignored; Unity uses it to stream the clip's data.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency };
        }

        public bool SetData(float[] values, int offsetSamples)
        {
            Array.Copy(values, 0, data, offsetSamples, Math.Min(values.Length, data.Length - offsetSamples));
            return true;
        }
    }

    /// <summary>Plays nothing: Play, Stop and PlayOneShot are recorded, and each sound is printed as it starts.</summary>
    public sealed class AudioSource : Behaviour
    {
        public static readonly List<string> Played = new List<string>();
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float volume = 1f;
        public float pitch = 1f;
        public float spatialBlend;
        [NonSerialized] private bool playing;

        public bool isPlaying => playing;

        private void Record(string what, AudioClip sound, float vol)
        {
            string line = "[sound] " + what + " " + (sound != null ? sound.name : "(none)") + (vol != 1f ? $" volume {vol:0.##}" : "");
            Played.Add(line);
            Debug.Print(line);
        }

        public void Play()
        {
            playing = true;
            Record(loop ? "loop" : "play", clip, volume);
        }

        public void Stop()
        {
            if (playing) Played.Add("[sound] stop " + (clip != null ? clip.name : "(none)"));
            if (playing) Debug.Print("[sound] stop " + (clip != null ? clip.name : "(none)"));
            playing = false;
        }

        public void Pause() => playing = false;
        public void PlayOneShot(AudioClip sound) => PlayOneShot(sound, 1f);
        public void PlayOneShot(AudioClip sound, float volumeScale) => Record("play", sound, volume * volumeScale);
    }
}
