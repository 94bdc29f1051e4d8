// Stand-in for the engine's runtime (UnityEngine): the object registry, the lifecycle messages,
// Instantiate and Destroy, coroutines and the frame loop that the player drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly List<Component> registry = new List<Component>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static string pendingScene;

        /// <summary>True when the last frame ended by loading a scene.</summary>
        public static bool SceneJustLoaded { get; private set; }
        public static int Frame { get; private set; }
        /// <summary>
        /// Every frame advances time by exactly this fixed step, whereas Unity's deltaTime is the
        /// measured length of the last frame.
        /// </summary>
        public const float FrameStep = 1f / 60f;

        /// <summary>Forgets every object and timer, as a fresh start of the player does.</summary>
        public static void Reset()
        {
            foreach (GameObject root in roots)
            {
                foreach (Transform t in Walk(root.transform))
                {
                    foreach (Component c in t.gameObject.components) c.destroyed = true;
                    t.gameObject.destroyed = true;
                }
            }
            roots.Clear();
            registry.Clear();
            pendingDestroy.Clear();
            coroutines.Clear();
            pendingScene = null;
            Frame = 0;
            Time.Reset();
            Input.Reset();
            Resources.ClearCache();
            PlayerPrefs.Reload();
            SceneManagement.SceneManager.Reset();
        }

        public static IEnumerable<GameObject> Roots => roots.Where(r => !r.destroyed).ToList();

        internal static void RegisterRoot(GameObject go)
        {
            if (!go.isAsset && !roots.Contains(go)) roots.Add(go);
        }

        internal static void UnregisterRoot(GameObject go) => roots.Remove(go);
        internal static int RootIndex(GameObject go) => roots.IndexOf(go);
        internal static void Register(Component c) => registry.Add(c);

        internal static IEnumerable<Transform> Walk(Transform t)
        {
            yield return t;
            foreach (Transform child in t.children.ToList())
            {
                foreach (Transform d in Walk(child)) yield return d;
            }
        }

        internal static IEnumerable<T> FindObjects<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject root in Roots)
            {
                foreach (Transform t in Walk(root.transform))
                {
                    if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                    if (t.gameObject is T g) yield return g;
                    foreach (Component c in t.gameObject.components.ToList())
                    {
                        if (!c.destroyed && c is T tc) yield return tc;
                    }
                }
            }
        }

        internal static void MakeRect(GameObject go)
        {
            Transform old = go.transformComponent;
            RectTransform rt = new RectTransform { gameObject = go, localScale = old.localScale };
            rt.parentTransform = old.parentTransform;
            rt.children.AddRange(old.children);
            foreach (Transform child in rt.children) child.parentTransform = rt;
            if (old.parentTransform != null) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = rt;
            go.components[go.components.IndexOf(old)] = rt;
            go.transformComponent = rt;
        }

        // ---- messages -------------------------------------------------------------------------

        private static MethodInfo FindMessage(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found)) return found;
            MethodInfo method = null;
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
                if (method != null) break;
            }
            messages[(type, name)] = method;
            return method;
        }

        public static bool SendMessage(Component c, string name)
        {
            MethodInfo m = FindMessage(c.GetType(), name);
            if (m == null) return false;
            try
            {
                object result = m.Invoke(c, null);
                if (result is IEnumerator routine && c is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return true;
        }

        internal static void AwakeAndEnable(Component c)
        {
            if (c.destroyed || c.owner == null || !c.owner.activeInHierarchy) return;
            if (!c.awoken)
            {
                c.awoken = true;
                SendMessage(c, "Awake");
            }
            if (c is Behaviour b && b.selfEnabled && !c.enabledCalled && !c.destroyed && c.owner.activeInHierarchy)
            {
                c.enabledCalled = true;
                SendMessage(c, "OnEnable");
            }
        }

        internal static void Disable(Component c)
        {
            if (!c.enabledCalled) return;
            c.enabledCalled = false;
            if (c is MonoBehaviour mb) StopAllCoroutines(mb);
            SendMessage(c, "OnDisable");
        }

        /// <summary>Runs Awake and OnEnable for every component that is now active in the hierarchy.</summary>
        internal static void Activate(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Transform t in Walk(go.transform))
            {
                if (!t.gameObject.activeInHierarchy) continue;
                foreach (Component c in t.gameObject.components.ToList()) AwakeAndEnable(c);
            }
        }

        internal static void DeactivateTree(GameObject go)
        {
            foreach (Transform t in Walk(go.transform))
            {
                foreach (Component c in t.gameObject.components.ToList()) Disable(c);
            }
        }

        // ---- destroy --------------------------------------------------------------------------

        internal static void Destroy(Object obj, bool immediate)
        {
            if (obj == null) return;
            if (immediate) DestroyNow(obj);
            else if (!obj.destroyPending)
            {
                obj.destroyPending = true;
                pendingDestroy.Add(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                List<Transform> all = Walk(go.transform).ToList();
                foreach (Transform t in all)
                {
                    foreach (Component c in t.gameObject.components.ToList()) Disable(c);
                }
                foreach (Transform t in all)
                {
                    foreach (Component c in t.gameObject.components.ToList())
                    {
                        if (c.awoken) SendMessage(c, "OnDestroy");
                        c.destroyed = true;
                    }
                    t.gameObject.destroyed = true;
                }
                if (go.transform.parentTransform != null) go.transform.parentTransform.children.Remove(go.transform);
                else roots.Remove(go);
                registry.RemoveAll(c => c.destroyed);
                coroutines.RemoveAll(c => c.owner == null || c.owner.destroyed);
            }
            else if (obj is Component c)
            {
                // Destroying a Transform here destroys its whole game object, whereas Unity
                // refuses to destroy a Transform and logs an error.
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                Disable(c);
                if (c.awoken) SendMessage(c, "OnDestroy");
                c.destroyed = true;
                c.owner?.components.Remove(c);
                registry.Remove(c);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        // ---- instantiate ----------------------------------------------------------------------

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            // worldPositionStays is passed down but not applied, so a clone under a parent always
            // keeps the original's local values, whereas Unity keeps the world position when it is
            // true.
            if (original is GameObject go) return CloneTree(go, parent);
            if (original is Component comp)
            {
                CloneTree(comp.gameObject, parent, out Dictionary<Object, Object> map);
                return map[comp];
            }
            if (original is Material mat) return new Material(mat);
            return (Object)CloneShallow(original);
        }

        private static GameObject CloneTree(GameObject go, Transform parent) => CloneTree(go, parent, out _);

        private static GameObject CloneTree(GameObject original, Transform parent, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyNodes(original, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            }
            copy.transform.parentTransform = parent;
            if (parent != null) parent.children.Add(copy.transform);
            else RegisterRoot(copy);
            if (copy.activeInHierarchy) Activate(copy);
            return copy;
        }

        private static GameObject CopyNodes(GameObject original, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(original.name, true) { selfActive = original.selfActive, tag = original.tag, layer = original.layer };
            copy.isAsset = false;
            copy.components.Clear();
            map[original] = copy;
            foreach (Component c in original.components)
            {
                if (c.destroyed) continue;
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.gameObject = copy;
                if (c is Behaviour b) ((Behaviour)cc).selfEnabled = b.selfEnabled;
                copy.components.Add(cc);
                if (c is Transform) copy.transformComponent = (Transform)cc;
                else Register(cc);
                map[c] = cc;
            }
            foreach (Transform child in original.transform.children)
            {
                if (child.destroyed) continue;
                GameObject childCopy = CopyNodes(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static bool IsEngineType(Type t) => t.Assembly == typeof(Engine).Assembly;

        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsNotSerialized) return false;
            if (IsEngineType(f.DeclaringType)) return true;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Events.UnityEventBase ev) return ev.CloneMapped(x => x is Object xo && map.TryGetValue(xo, out Object m) ? m : x);
            if (value is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            // Any other value, including an instance of a plain serializable class, is shared by
            // reference between original and clone, whereas Unity gives the clone its own copy.
            return value;
        }

        private static object CloneShallow(object o) => typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);

        // ---- coroutines -----------------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.isActiveAndEnabled && owner.gameObject != null && !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine co = new Coroutine(owner, routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co == null) return;
            co.done = true;
            coroutines.Remove(co);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in coroutines.Where(c => c.owner == owner && c.stack.Count > 0 && c.stack.Last() == routine).ToList()) StopCoroutine(co);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in coroutines.Where(c => ReferenceEquals(c.owner, owner)).ToList()) StopCoroutine(co);
        }

        private static bool Waiting(Coroutine co)
        {
            if (co.resumeFrame > Frame) return true;
            if (co.waitScaled > Time.time) return true;
            if (co.waitUnscaled > Time.unscaledTime) return true;
            if (co.waitFor != null && !co.waitFor.done) return true;
            return false;
        }

        private static void Step(Coroutine co)
        {
            co.resumeFrame = 0;
            co.waitScaled = 0f;
            co.waitUnscaled = 0f;
            co.waitFor = null;
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                switch (y)
                {
                    case WaitForSeconds w:
                        co.waitScaled = Time.time + w.seconds;
                        co.resumeFrame = Frame + 1;
                        return;
                    case Coroutine other:
                        co.waitFor = other;
                        co.resumeFrame = Frame + 1;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    // WaitForEndOfFrame lands here, so it resumes in the next frame's coroutine
                    // pass after Update, whereas Unity resumes it at the end of the same frame
                    // after rendering.
                    default:
                        co.resumeFrame = Frame + 1;
                        return;
                }
            }
        }

        private static void Finish(Coroutine co)
        {
            co.done = true;
            coroutines.Remove(co);
        }

        // ---- the frame ------------------------------------------------------------------------

        private static bool Live(Component c) => !c.destroyed && c is Behaviour b && b.selfEnabled && c.owner != null && c.owner.activeInHierarchy && c.awoken;

        /// <summary>One frame: time, pending Starts, Update, coroutines, LateUpdate, layout and meshes,
        /// end-of-frame destroys and a pending scene load.</summary>
        public static void RunFrame()
        {
            Frame++;
            Time.Advance(FrameStep);
            Input.BeginFrame();
            for (int pass = 0; pass < 8; pass++)
            {
                List<Component> toStart = registry.Where(c => !c.started && Live(c)).ToList();
                if (toStart.Count == 0) break;
                foreach (Component c in toStart)
                {
                    if (c.started || !Live(c)) continue;
                    c.started = true;
                    SendMessage(c, "Start");
                }
            }
            foreach (Component c in registry.ToList())
            {
                if (c.started && Live(c)) SendMessage(c, "Update");
            }
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.done || Waiting(co)) continue;
                Step(co);
            }
            foreach (Component c in registry.ToList())
            {
                if (c.started && Live(c)) SendMessage(c, "LateUpdate");
            }
            UI.LayoutRebuilder.RebuildAll();
            UI.Graphic.RebuildDirty();
            EndOfFrame();
        }

        internal static void EndOfFrame()
        {
            SceneJustLoaded = false;
            while (pendingDestroy.Count > 0)
            {
                List<Object> batch = pendingDestroy.ToList();
                pendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            if (pendingScene != null)
            {
                string scene = pendingScene;
                pendingScene = null;
                SceneManagement.SceneManager.LoadNow(scene);
                SceneJustLoaded = true;
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal int resumeFrame;
        internal float waitScaled;
        internal float waitUnscaled;
        internal Coroutine waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.unscaledTime + time; }
        public override bool keepWaiting => Time.unscaledTime < until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Reset()
        {
            time = unscaledTime = deltaTime = unscaledDeltaTime = 0f;
            timeScale = 1f;
        }

        internal static void Advance(float step)
        {
            unscaledDeltaTime = step;
            deltaTime = step * timeScale;
            unscaledTime += step;
            time += deltaTime;
        }
    }
}
