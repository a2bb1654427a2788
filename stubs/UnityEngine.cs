// Stand-in for the Unity engine (UnityEngine): a plain object model with no drawing. Objects, the
// hierarchy, Instantiate and the component messages follow Unity's rules; Engine.Step plays one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LineAlignment { View, TransformZ }
    public enum GradientMode { Blend, Fixed }

    public class Object
    {
        private string _name = "";
        internal bool Destroyed;
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        /// <summary>A destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool gone = a is null || a.Destroyed, otherGone = b is null || b.Destroyed;
            return gone || otherGone ? gone && otherGone : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;
        public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original, null, null, Quaternion.identity);
        /// <summary>
        /// The worldPositionStays argument is ignored here. The copy keeps the original's local
        /// position, rotation and scale under the new parent, which Unity does only when the
        /// argument is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Engine.Instantiate(original, parent, null, Quaternion.identity);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Instantiate(original, null, position, rotation);
        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(Object obj) => Engine.Pending.Add(obj);
        public static void DestroyImmediate(Object obj) => Engine.Kill(obj);
        public static void DontDestroyOnLoad(Object target) { }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public class ScriptableObject : Object { }

    public class Material : Object
    {
        public Material(string name) { this.name = name; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool Active = true;
        public GameObject(string name = "")
        {
            this.name = name;
            Components.Add(new Transform { gameObject = this });
            Engine.All.Add(this);
        }
        public Transform transform => (Transform)Components[0];
        public bool activeSelf => Active;
        public bool activeInHierarchy => Active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { Active = value; Engine.Wake(this); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            Components.Add(component);
            Engine.Wake(this);
            return component;
        }
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
                return new T[0];
            return Components.OfType<T>().Concat(transform.Children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        internal bool Awoken, Started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component, IEnumerable
    {
        internal Transform Parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform parent => Parent;
        /// <summary>
        /// A root transform has no Parent here, so calling this on a root throws. Unity instead
        /// reorders roots within their scene.
        /// </summary>
        public void SetSiblingIndex(int index)
        {
            Parent.Children.Remove(this);
            Parent.Children.Insert(index, this);
        }
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 at = position; Quaternion turn = rotation;
            Parent?.Children.Remove(this);
            Parent = parent;
            parent?.Children.Add(this);
            // Position and rotation are kept but scale is not. Unity also adjusts localScale so
            // the world scale stays the same.
            if (worldPositionStays) { position = at; rotation = turn; }
            Engine.Wake(gameObject);
        }
        public Vector3 lossyScale => Parent == null ? localScale : Vector3.Scale(Parent.lossyScale, localScale);
        public Quaternion rotation
        {
            get => Parent == null ? localRotation : Parent.rotation * localRotation;
            set => localRotation = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * value;
        }
        public Vector3 position
        {
            get => Parent == null ? localPosition : Parent.TransformPoint(localPosition);
            set => localPosition = Parent == null ? value : Parent.InverseTransformPoint(value);
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position), scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
        /// <summary>Finds a descendant by a path of child names such as "a/b".</summary>
        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
                if ((found = found.Children.FirstOrDefault(c => c.name == part)) == null)
                    return null;
            return found;
        }
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.Parent)
                if (t == parent)
                    return true;
            return false;
        }
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    /// <summary>
    /// The stand-in's frame loop, which has no Unity counterpart: Step plays one frame (Start before a
    /// component's first Update, then Update, then the frame's Destroy calls), Reset unloads everything.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal static readonly List<Object> Pending = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<Type> EngineBases = new HashSet<Type> {
            typeof(object), typeof(ValueType), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };
        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            var live = All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList();
            foreach (var b in live)
            {
                if (b == null || !b.Awoken || !b.enabled || !b.gameObject.activeInHierarchy)
                    continue;
                // Start and Update alternate per behaviour: the first behaviour gets Start then
                // Update, then the next behaviour does the same. Unity runs every pending Start
                // before any Update of that frame.
                if (!b.Started) { b.Started = true; Send(b, "Start"); }
                Send(b, "Update");
            }
            while (Pending.Count > 0)
            {
                var obj = Pending[0];
                Pending.RemoveAt(0);
                Kill(obj);
            }
        }

        /// <summary>Destroys every object at once and sets the clock back.</summary>
        public static void Reset()
        {
            foreach (var root in All.Where(g => g.transform.parent == null).ToList())
                Kill(root);
            Pending.Clear();
            Time.time = 0f;
        }

        private static void Send(Component c, string message)
        {
            if (!Messages.TryGetValue((c.GetType(), message), out var method))
            {
                for (var t = c.GetType(); method == null && !EngineBases.Contains(t); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(c.GetType(), message)] = method;
            }
            method?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        /// <summary>
        /// Awake runs once, when a component first becomes active in the hierarchy; a particle system set to
        /// play on awake starts playing then.
        /// </summary>
        internal static void Wake(GameObject go)
        {
            foreach (var c in go.GetComponentsInChildren<Component>())
                if (!c.Awoken && c != null && c.gameObject.activeInHierarchy && (c is MonoBehaviour || c is ParticleSystem))
                {
                    c.Awoken = true;
                    if (c is ParticleSystem system && system.main.playOnAwake)
                        system.Play();
                    else if (c is MonoBehaviour)
                        Send(c, "Awake");
                }
        }

        internal static void Kill(Object obj)
        {
            if (obj is null || obj.Destroyed)
                return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform)
                    Kill(child.gameObject);
                foreach (var c in go.Components.ToList())
                {
                    if (c is MonoBehaviour b && b.Awoken)
                        Send(b, "OnDestroy");
                    c.Destroyed = true;
                }
                go.transform.Parent?.Children.Remove(go.transform);
                All.Remove(go);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour b && b.Awoken)
                    Send(b, "OnDestroy");
                component.gameObject.Components.Remove(component);
            }
            obj.Destroyed = true;
        }

        /// <summary>
        /// Copies a GameObject's hierarchy (adding "(Clone)" to the root's name), a component's object or a
        /// ScriptableObject. Every field of a copy that referred into the copied hierarchy points at the copy.
        /// </summary>
        internal static T Instantiate<T>(T original, Transform parent, Vector3? position, Quaternion rotation) where T : Object
        {
            var map = new Dictionary<object, object>();
            if (original is ScriptableObject)
            {
                var asset = (Object)CloneMethod.Invoke(original, null);
                CopyFields(asset, map);
                asset.name = original.name + "(Clone)";
                return (T)asset;
            }
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = CloneTree(source, map);
            foreach (var c in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList())
                CopyFields(c, map);
            copy.name = source.name + "(Clone)";
            copy.transform.Parent = parent;
            parent?.Children.Add(copy.transform);
            if (position != null)
            {
                copy.transform.position = position.Value;
                copy.transform.rotation = rotation;
            }
            Wake(copy);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name) { Active = source.Active };
            var t = copy.transform;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            map[source] = copy;
            map[source.transform] = t;
            foreach (var c in source.Components.Skip(1))
            {
                // MemberwiseClone copies every field, private and unserialized ones included. A
                // dictionary or set field stays shared with the original, since Copy rebuilds only
                // arrays and generic lists. Unity's Instantiate copies only serialized fields and
                // leaves the rest as the component's own initializers set them.
                var clone = (Component)CloneMethod.Invoke(c, null);
                clone.gameObject = copy;
                clone.Awoken = clone.Started = false;
                copy.Components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in source.transform)
            {
                var childCopy = CloneTree(child.gameObject, map).transform;
                childCopy.Parent = t;
                t.Children.Add(childCopy);
            }
            return copy;
        }

        private static void CopyFields(object target, Dictionary<object, object> map)
        {
            for (var type = target.GetType(); !EngineBases.Contains(type); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    field.SetValue(target, Copy(field.GetValue(target), map));
        }

        /// <summary>
        /// Objects are pointed at their copies; arrays, lists and the stand-ins' own plain classes are copied,
        /// as Unity copies serialized data.
        /// </summary>
        private static object Copy(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out var copy) ? copy : obj;
                case Array array:
                    var items = (Array)array.Clone();
                    for (int i = 0; i < items.Length; i++)
                        items.SetValue(Copy(items.GetValue(i), map), i);
                    return items;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list)
                        newList.Add(Copy(item, map));
                    return newList;
            }
            var type = value.GetType();
            if (type.Assembly != typeof(Engine).Assembly || type.IsEnum || type.IsPrimitive)
                return value;
            var plain = type.IsValueType ? value : CloneMethod.Invoke(value, null);
            CopyFields(plain, map);
            return plain;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }
}
