// Stand-in for the engine's object model (UnityEngine): Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform and RectTransform, with the lifecycle the engine gives them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    /// <summary>
    /// In this stub, Range, Min, Space, TextArea, Header and Tooltip throw away their constructor
    /// arguments, whereas Unity's RangeAttribute keeps min and max in public fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SpaceAttribute : Attribute { public SpaceAttribute(float height = 8f) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines = 3, int maxLines = 3) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public readonly RuntimeInitializeLoadType loadType;
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        [NonSerialized] private readonly int instanceId = ++nextId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] internal bool destroyPending;
        [NonSerialized] private string objectName = "";
        [NonSerialized] public HideFlags hideFlags;

        public virtual string name
        {
            get => objectName;
            set => objectName = value ?? "";
        }


        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays);
        /// <summary>
        /// This stub ignores the rotation argument and sets only the position, whereas Unity also
        /// gives the copy the requested rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Engine.Clone(original, parent, false);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) t.position = position;
            return copy;
        }
        public static Object Instantiate(Object original) => Engine.Clone(original, null, false);

        public static void Destroy(Object obj) => Engine.Destroy(obj, false);
        /// <summary>
        /// The delay is ignored here, so the object is removed at the end of the current frame,
        /// whereas Unity destroys it only after that many seconds.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Engine.Destroy(obj, false);
        public static void DestroyImmediate(Object obj) => Engine.Destroy(obj, true);
        /// <summary>
        /// This stub ignores allowDestroyingAssets, whereas Unity refuses to destroy an asset
        /// unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.Destroy(obj, true);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object => Engine.FindObjects<T>(false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => Engine.FindObjects<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => Engine.FindObjects<T>(false).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool selfActive = true;
        [NonSerialized] internal bool isAsset;
        [NonSerialized] internal bool dontDestroyOnLoad;
        [NonSerialized] internal Transform transformComponent;
        /// <summary>
        /// Any string is accepted as a tag here, whereas Unity throws when a tag that is not
        /// defined is assigned.
        /// </summary>
        public string tag = "Untagged";
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t) || typeof(UI.Graphic).IsAssignableFrom(t));
            transformComponent = rect ? new RectTransform() : new Transform();
            transformComponent.gameObject = this;
            this.components.Add(transformComponent);
            Engine.RegisterRoot(this);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            transformComponent = new RectTransform { gameObject = this };
            components.Add(transformComponent);
        }

        public Transform transform => transformComponent;
        public GameObject gameObject => this;
        public bool activeSelf => selfActive;
        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                Transform t = transformComponent;
                while (t != null)
                {
                    GameObject g = t.gameObject;
                    if (!g.selfActive || g.isAsset) return false;
                    t = t.parent;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (selfActive == value || destroyed) return;
            if (value)
            {
                selfActive = true;
                Engine.Activate(this);
            }
            else
            {
                bool wasActive = activeInHierarchy;
                if (wasActive) Engine.DeactivateTree(this);
                selfActive = false;
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transformComponent is RectTransform)) Engine.MakeRect(this);
                return transformComponent;
            }
            if (typeof(UI.Graphic).IsAssignableFrom(type) || typeof(UI.LayoutGroup).IsAssignableFrom(type) || typeof(Canvas).IsAssignableFrom(type))
            {
                if (!(transformComponent is RectTransform)) Engine.MakeRect(this);
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(req.type) == null && !req.type.IsAbstract) AddComponent(req.type);
            }
            // This stub does not check DisallowMultipleComponent, so a second component of such a
            // type is added, whereas Unity refuses it.
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            Engine.Register(c);
            if (activeInHierarchy) Engine.AwakeAndEnable(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>
        /// This stub always returns the active scene, whereas Unity returns the scene the object
        /// actually belongs to.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool enabledCalled;
        [NonSerialized] internal bool started;

        public GameObject gameObject
        {
            get => owner;
            internal set => owner = value;
        }

        public Transform transform => owner?.transform;
        public override string name
        {
            get => owner != null ? owner.name : "";
            set { if (owner != null) owner.name = value; }
        }
        public string tag { get => owner.tag; set => owner.tag = value; }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => transform.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool selfEnabled = true;

        public bool enabled
        {
            get => selfEnabled;
            set
            {
                if (selfEnabled == value) return;
                selfEnabled = value;
                if (owner == null || !owner.activeInHierarchy) return;
                if (value) Engine.AwakeAndEnable(this);
                else Engine.Disable(this);
            }
        }

        public bool isActiveAndEnabled => selfEnabled && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(this, routine);
        public void StopAllCoroutines() => Engine.StopAllCoroutines(this);
        /// <summary>
        /// Invoke runs as a coroutine in this stub, so StopAllCoroutines also cancels it, whereas
        /// Unity's Invoke is not stopped by StopAllCoroutines.
        /// </summary>
        public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time));

        private IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            Engine.SendMessage(this, methodName);
        }

    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root { get { Transform t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => parentTransform != null ? parentTransform.children.IndexOf(this) : Engine.RootIndex(gameObject);
        public void SetSiblingIndex(int index)
        {
            // A root object keeps its place here, so SetSiblingIndex and SetAsLastSibling on a
            // root do nothing, whereas Unity reorders it among the scene's root objects.
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Mathf.Clamp(index, 0, parentTransform.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        /// <summary>
        /// In this stub rotation is simply localRotation with no parent rotations combined, whereas
        /// Unity's rotation is the world rotation.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        /// <summary>
        /// localEulerAngles is stored apart from localRotation, and Rotate only adds to it, so
        /// neither changes rotation, whereas in Unity both are views of the same rotation.
        /// </summary>
        public Vector3 localEulerAngles { get; set; }
        public void Rotate(float x, float y, float z) => localEulerAngles += new Vector3(x, y, z);

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                for (Transform t = parentTransform; t != null; t = t.parentTransform) s = Vector3.Scale(s, t.localScale);
                return s;
            }
        }

        public virtual Vector3 position
        {
            get => parentTransform == null ? ComputedLocalPosition() : parentTransform.TransformPoint(ComputedLocalPosition());
            set
            {
                Vector3 local = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
                SetComputedLocalPosition(local);
            }
        }

        internal virtual Vector3 ComputedLocalPosition() => localPosition;
        internal virtual void SetComputedLocalPosition(Vector3 value) => localPosition = value;

        /// <summary>
        /// Only position and lossy scale are applied here, whereas Unity also applies rotation, so
        /// results differ under any rotated transform.
        /// </summary>
        public Vector3 TransformPoint(Vector3 local) => position + Vector3.Scale(local, lossyScale);
        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 s = lossyScale;
            Vector3 d = world - position;
            return new Vector3(s.x != 0 ? d.x / s.x : 0, s.y != 0 ? d.y / s.y : 0, s.z != 0 ? d.z / s.z : 0);
        }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentTransform) return;
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 world = position;
            if (parentTransform != null) parentTransform.children.Remove(this);
            else Engine.UnregisterRoot(gameObject);
            parentTransform = newParent;
            if (newParent != null) newParent.children.Add(this);
            else Engine.RegisterRoot(gameObject);
            if (worldPositionStays) position = world;
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive && !nowActive) Engine.DeactivateTree(gameObject);
            else if (!wasActive && nowActive) Engine.Activate(gameObject);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => !c.destroyed && c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }


        public new T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (Transform t in Engine.Walk(this))
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public new T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            foreach (Transform t in Engine.Walk(this))
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                list.AddRange(t.gameObject.GetComponents<T>());
            }
            return list.ToArray();
        }

        public new T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = this; t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public enum Axis { Horizontal, Vertical }

        private Vector2 ParentSize()
        {
            RectTransform p = parentTransform as RectTransform;
            return p != null ? p.rect.size : Screen.Size;
        }

        private Vector2 ParentMin()
        {
            RectTransform p = parentTransform as RectTransform;
            if (p != null) return p.rect.min;
            return -Screen.Size / 2f;
        }

        public Rect rect
        {
            get
            {
                if (parentTransform == null && GetComponent<Canvas>() != null) return new Rect(-Screen.Size / 2f, Screen.Size);
                Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, ParentSize());
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        internal override Vector3 ComputedLocalPosition()
        {
            if (parentTransform == null && GetComponent<Canvas>() != null) return Screen.Size / 2f;
            Vector2 parentSize = ParentSize();
            Vector2 anchorRef = ParentMin() + Vector2.Scale(parentSize, anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot));
            return new Vector3(anchorRef.x + anchoredPosition.x, anchorRef.y + anchoredPosition.y, base.localPosition.z);
        }

        internal override void SetComputedLocalPosition(Vector3 value)
        {
            Vector3 now = ComputedLocalPosition();
            anchoredPosition += new Vector2(value.x - now.x, value.y - now.y);
        }

        public new Vector3 localPosition
        {
            get => ComputedLocalPosition();
            set => SetComputedLocalPosition(value);
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize();
            int i = (int)axis;
            Vector2 sd = sizeDelta;
            sd[i] = size - parentSize[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = sd;
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

    }
}
