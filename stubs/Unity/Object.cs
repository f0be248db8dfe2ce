/*
 * Stand-in for the Unity engine's object model (UnityEngine): objects that test false once
 * destroyed, game objects with components and a transform hierarchy, Instantiate, and the
 * behaviour lifetime (AddComponent runs Awake, Host.RunFrame runs Update, Destroy runs OnDestroy).
 * Host is the stand-in's own entry point for the program that plays the engine's part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;
        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object value) => value is not null && !value._destroyed;
        public static bool operator ==(Object left, Object right) =>
            (bool)left ? (object)left == right : !(bool)right;
        public static bool operator !=(Object left, Object right) => !(left == right);
        public override bool Equals(object other) => other is Object value ? this == value : other is null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Does nothing here, and Host.Reset destroys such objects too; in Unity the object
        /// survives the loading of a new scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            Host.Objects.Where(item => item.activeInHierarchy).SelectMany(item => item.Components.OfType<T>()).ToArray();

        /// <summary>
        /// Destruction happens at once here, with OnDestroy run during the call; Unity defers
        /// Destroy until the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            switch (target)
            {
                case GameObject gameObject:
                    foreach (Transform child in gameObject.transform.Children.ToArray()) Destroy(child.gameObject);
                    foreach (Component component in gameObject.Components.ToArray()) Destroy(component);
                    gameObject.transform.SetParent(null, false);
                    Host.Objects.Remove(gameObject);
                    break;
                case Component component:
                    if (component is Behaviour) Host.Call(component, "OnDestroy");
                    component.gameObject.Components.Remove(component);
                    break;
            }
            target._destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        /// <summary>
        /// The rotation is ignored here; Unity applies it to the copy as well.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            (copy as GameObject ?? (copy as Component)?.gameObject).transform.position = position;
            return copy;
        }

        /// <summary>
        /// worldPositionStays is ignored here, while Unity uses it to keep the copy's world
        /// position under the new parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(source, parent, map);
            foreach (Component component in map.Values.OfType<Component>()) component.Cloned(map);
            copy.Wake();
            return (T)(original is GameObject ? copy : map[original]);
        }

        private static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(map.Count == 0 ? source.name + "(Clone)" : source.name, (Transform)null);
            map[source] = copy;
            copy.SetActiveQuietly(source.activeSelf);
            foreach (Component component in source.Components)
            {
                Component clone = component.Copy(copy);
                map[component] = clone;
                if (clone is Transform transform) copy.transform = transform;
            }
            copy.transform.SetParent(parent, false);
            foreach (Transform child in source.transform.Children) Clone(child.gameObject, copy.transform, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components) : this(name, components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform())
        {
            foreach (Type type in components.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        /// <summary>A copy passes no transform: its transform comes with its copied components.</summary>
        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            Host.Objects.Add(this);
            this.transform = transform;
            transform?.Attach(this);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        internal void SetActiveQuietly(bool value) => _active = value;

        /// <summary>
        /// Only Awake is run here, on activation; Unity also calls OnEnable on activation and
        /// OnDisable on deactivation.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
            Wake();
        }

        /// <summary>Runs Awake once on every component that has become active, as Unity does on activation.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in Components.ToArray().Where(component => !component.Awoken))
            {
                component.Awoken = true;
                Host.Call(component, "Awake");
            }
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            Wake();
            return component;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => transform.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        internal bool Awoken;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            owner.Components.Add(this);
        }

        internal Component Copy(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.Awoken = false;
            copy.Attach(owner);
            copy.OnCopied();
            return copy;
        }

        /// <summary>Gives a copy its own state where a field copy would share it with the original.</summary>
        internal virtual void OnCopied() { }

        /// <summary>Points references into the copied hierarchy at their copies, as Unity does.</summary>
        internal virtual void Cloned(Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(this) is Object value && map.TryGetValue(value, out Object copy)) field.SetValue(this, copy);
        }

        public T GetComponent<T>() => gameObject.Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => gameObject.Components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Collect(Transform node)
            {
                if (!includeInactive && !node.gameObject.activeInHierarchy) return;
                found.AddRange(node.gameObject.Components.OfType<T>());
                foreach (Transform child in node.Children) Collect(child);
            }
            Collect(transform);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node is not null; node = node.parent)
                if (node.TryGetComponent(out T component)) return component;
            return default;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: setting it runs nothing, whereas Unity calls OnEnable or OnDisable
        /// when it changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The new object gets no Awake or OnEnable here, unlike in Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new();
        public Transform parent { get; private set; }

        internal override void OnCopied()
        {
            Children = new List<Transform>();
            parent = null;
        }
        /// <summary>
        /// position is a plain value: children do not move with their parent and SetParent ignores
        /// worldPositionStays, unlike Unity's world-space position.
        /// </summary>
        public Vector3 position { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>A direct child by name, or a path of names separated by slashes.</summary>
        public Transform Find(string name) => name.Split('/').Aggregate(this,
            (node, part) => node?.Children.FirstOrDefault(child => child.name == part));

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.Children.Remove(this);
            this.parent = parent;
            parent?.Children.Add(this);
        }

        /// <summary>
        /// Only translation is applied; rotation and scale are ignored, unlike in Unity.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => point + position;
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        private Vector2 ParentSize => parent is RectTransform owner ? owner.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta + Vector2.Scale(ParentSize, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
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
    }

    /// <summary>
    /// The stand-in's engine loop: what Unity's player does between frames. The program playing the
    /// host calls RunFrame; everything else here is internal bookkeeping.
    /// </summary>
    public static class Host
    {
        internal static readonly List<GameObject> Objects = new();

        /// <summary>Advances the clocks and runs Update on every enabled behaviour of an active object.</summary>
        public static void RunFrame(float seconds = 0.02f)
        {
            Time.Advance(seconds);
            foreach (Behaviour behaviour in Objects.ToArray().Where(item => item && item.activeInHierarchy)
                .SelectMany(item => item.Components.OfType<Behaviour>().ToArray()))
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Call(behaviour, "Update");
        }

        /// <summary>Destroys every object, as unloading a scene does.</summary>
        public static void Reset()
        {
            foreach (GameObject item in Objects.ToArray().Where(item => item && item.transform.parent is null)) Object.Destroy(item);
            Objects.Clear();
        }

        internal static void Call(Component component, string message)
        {
            for (Type type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method is null) continue;
                // An exception leaves through this call and stops the frame's remaining calls;
                // Unity logs the exception and goes on with other behaviours.
                try { method.Invoke(component, null); }
                catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
                return;
            }
        }
    }
}
