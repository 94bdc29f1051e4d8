// Stand-in for the engine's events (UnityEngine.Events) and pointer events
// (UnityEngine.EventSystems), with the members the game calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal readonly List<(object target, string method)> persistent = new List<(object, string)>();

        internal void AddPersistentListener(object target, string method) => persistent.Add((target, method));

        protected void InvokePersistent(object[] args)
        {
            foreach ((object target, string method) in persistent.ToList())
            {
                if (target is Object o && !o) continue;
                MethodInfo m = null;
                for (Type t = target.GetType(); t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length);
                }
                m?.Invoke(target, args);
            }
        }

        internal UnityEventBase CloneMapped(Func<object, object> map)
        {
            UnityEventBase copy = (UnityEventBase)Activator.CreateInstance(GetType());
            foreach ((object target, string method) in persistent) copy.persistent.Add((map(target), method));
            return copy;
        }

    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);

        public void Invoke()
        {
            InvokePersistent(new object[0]);
            foreach (UnityAction call in listeners.ToList()) call();
        }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (UnityAction<T0> call in listeners.ToList()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class BaseEventData
    {
    }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position;
        public Vector2 pressPosition;
        public Vector2 delta;
        public bool dragging;
        public GameObject pointerPress;
        public GameObject pointerDrag;
        /// <summary>
        /// Always null in this stub, unlike Unity, where this is the event camera of the raycaster
        /// that hit the press (null there only for overlay canvases).
        /// </summary>
        public Camera pressEventCamera => null;
        /// <summary>
        /// The event system argument is ignored here, unlike Unity, where BaseEventData keeps it
        /// for the event's currentInputModule and selection calls.
        /// </summary>
        public PointerEventData(EventSystem eventSystem) { }
    }

    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current => Object.FindFirstObjectByType<EventSystem>();
    }

    public class BaseInputModule : UIBehaviour { }
    public class StandaloneInputModule : BaseInputModule { }
    public class BaseRaycaster : UIBehaviour { }

    /// <summary>Sends pointer events to the nearest object upwards that handles them.</summary>
    public static class ExecuteEvents
    {
        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
            {
                if (t.gameObject.activeInHierarchy && t.gameObject.components.Any(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled))) return t.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Unlike Unity's Execute, which runs the call on the given object only and returns whether
        /// any handler ran, this stub works like ExecuteHierarchy: it climbs to the nearest active
        /// handler, calls every enabled handler component there, and returns that object or null.
        /// </summary>
        public static GameObject Execute<T>(GameObject root, Action<T> call) where T : IEventSystemHandler
        {
            GameObject handler = GetEventHandler<T>(root);
            if (handler == null) return null;
            foreach (Component c in handler.components.ToList())
            {
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) call(h);
            }
            return handler;
        }
    }
}
