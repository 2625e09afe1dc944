// Stand-in for the Unity engine's object model: objects, game objects, components, behaviours and their
// messages, transforms and rect transforms. Nothing is drawn; the hierarchy and the messages are real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        private static int nextInstanceId;
        private int instanceId = ++nextInstanceId;
        // A copy made without its constructor still needs an identity of its own.
        internal void NewIdentity() => instanceId = ++nextInstanceId;
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;

        // As in Unity, a destroyed object compares equal to null and converts to false.
        private static bool IsGone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object x, Object y) => IsGone(x) || IsGone(y) ? IsGone(x) && IsGone(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object o) => !IsGone(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => instanceId;

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneHierarchy(original, map);
            foreach (var pair in map)
            {
                if (pair.Value is Component c && !(c is Transform))
                    CopyFields(pair.Key, c, map);
            }
            copy.transform.SetParent(parent, false);
            foreach (var behaviour in map.Values.OfType<MonoBehaviour>())
                behaviour.Register();
            return copy;
        }

        private static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            // Unity names the root of the copy after the original with "(Clone)" appended; this
            // stub keeps the original's name unchanged.
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            {
                layer = source.layer,
                hideFlags = source.hideFlags
            };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            source.transform.CopyLayoutTo(copy.transform);
            foreach (var component in source.components.Skip(1))
            {
                var clone = (Component)RuntimeHelpers.GetUninitializedObject(component.GetType());
                clone.InitCopy(copy);
                copy.components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in source.transform.children)
                CloneHierarchy(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        // Every field of the component is copied; references to objects inside the copied hierarchy
        // point at their copies, and lists and arrays are copied with their items mapped the same way.
        private static void CopyFields(Object source, Component target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o)
                return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list)
                    copy.Add(CopyValue(item, map));
                return copy;
            }
            return value;
        }

        /// <summary>
        /// Unity defers Destroy until the end of the current frame; this stub destroys at once, so
        /// the object compares equal to null straight after the call.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            if (obj is Component component && !(obj is Transform))
            {
                component.gameObject.components.Remove(component);
                component.MarkDestroyed();
                return;
            }
            // Given a Transform, Unity refuses and logs an error; this stub instead destroys the
            // Transform's whole game object.
            var go = obj as GameObject ?? ((Component)obj).gameObject;
            go.transform.SetParent(null, false);
            go.DestroyHierarchy();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // A RectTransform among the types replaces the plain Transform, as in Unity.
            bool rect = components.Contains(typeof(RectTransform));
            Component t = rect ? new RectTransform() : new Transform();
            t.Attach(this);
            this.components.Add(t);
            foreach (var type in components.Where(c => c != typeof(RectTransform) && c != typeof(Transform)))
                AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unity sends OnEnable or OnDisable when the state changes; this stub only sets the flag.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            (component as MonoBehaviour)?.Register();
            return component;
        }

        internal void DestroyHierarchy()
        {
            foreach (var child in transform.children.ToList())
                child.gameObject.DestroyHierarchy();
            foreach (var component in components)
                component.MarkDestroyed();
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject owner) => gameObject = owner;

        internal void InitCopy(GameObject owner)
        {
            NewIdentity();
            Attach(owner);
        }

        internal virtual void MarkDestroyed() => destroyed = true;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    /// <summary>
    /// Unity's messages, found by name whatever their access: Awake when added, Start before the first
    /// Update, Update once a frame while active in the hierarchy, OnDestroy when destroyed.
    /// </summary>
    public class MonoBehaviour : Component
    {
        private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool started;

        internal void Register()
        {
            started = false;
            Live.Add(this);
            Send("Awake");
        }

        internal override void MarkDestroyed()
        {
            if (destroyed)
                return;
            base.MarkDestroyed();
            Live.Remove(this);
            Send("OnDestroy");
        }

        private void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (Type t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                // Unity logs an exception thrown by a message and carries on.
                Console.Error.WriteLine($"Exception in {GetType().Name}.{message}: {ex.InnerException}");
            }
        }

        /// <summary>Runs one frame: newest behaviours first, each started before its first update.</summary>
        internal static void UpdateAll()
        {
            foreach (var behaviour in Enumerable.Reverse(Live.ToList()))
            {
                if (behaviour.destroyed || !behaviour.gameObject.activeInHierarchy)
                    continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
                behaviour.Send("Update");
            }
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        // Nothing is drawn, so local values are kept whether or not the world position stays.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null)
                return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(Math.Clamp(index, 0, parentTransform.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal virtual void CopyLayoutTo(Transform target)
        {
            target.localPosition = localPosition;
            target.localScale = localScale;
            target.localRotation = localRotation;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition
        {
            // In Unity the anchored position is the pivot's offset from the anchors' reference
            // point, so it differs from localPosition when the anchors are not at the parent's
            // pivot; this stub treats the two as the same value.
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        /// <summary>The size is the anchors' share of the parent's size plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                float w = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        internal override void CopyLayoutTo(Transform target)
        {
            base.CopyLayoutTo(target);
            var r = (RectTransform)target;
            r.anchorMin = anchorMin;
            r.anchorMax = anchorMax;
            r.pivot = pivot;
            r.sizeDelta = sizeDelta;
        }
    }

    /// <summary>
    /// Stand-in for the engine's player loop, driven by the host: a frame counts up, lets the game
    /// work out its input state, then updates the behaviours.
    /// </summary>
    public static class EngineLoop
    {
        public static event Action BeforeUpdate;

        public static void RunFrame()
        {
            Time.frameCount++;
            BeforeUpdate?.Invoke();
            MonoBehaviour.UpdateAll();
        }
    }
}
