// Stand-in for the Unity engine, which no registry here serves: objects, components and a transform
// tree, written from what the mod and the other stand-ins call. No layout and no rendering: the values
// stay as they are set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        public static implicit operator bool(Object value) => !ReferenceEquals(value, null) && !value.destroyed;

        /// <summary>
        /// Destruction here is immediate and does not reach child objects. Unity defers it to the
        /// end of the frame and destroys the children too.
        /// </summary>
        public static void Destroy(Object value)
        {
            value.destroyed = true;
            if (value is Component component)
                component.gameObject.components.Remove(component);
            else if (value is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                foreach (var part in gameObject.components)
                    part.destroyed = true;
            }
        }

        /// <summary>Clones the object, or the component's object, with its components and children.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var copies = new Dictionary<Object, Object>();
            var copy = Clone(original as GameObject ?? ((Component)(Object)original).gameObject, copies);
            copy.transform.SetParent(parent, worldPositionStays);
            return (T)copies[original];
        }

        private static GameObject Clone(GameObject original, Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)original.MemberwiseClone();
            copies[original] = copy;
            copy.components = original.components.Select(component =>
            {
                var part = (Component)component.MemberwiseClone();
                part.gameObject = copy;
                copies[component] = part;
                return part;
            }).ToList();
            copy.transform.parent = null;
            copy.transform.children = new List<Transform>();
            foreach (var child in original.transform.children)
                Clone(child.gameObject, copies).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(type => type != typeof(RectTransform)))
                AddComponent(type);
        }

        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)components[0];

        /// <summary>
        /// Only the flag changes here. Unity also runs OnEnable or OnDisable on the components.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        /// <summary>Calls the method of that name on each component that has one.</summary>
        public void SendMessage(string methodName)
        {
            // Components without the method are skipped silently. Unity's default SendMessage
            // reports an error when no receiver exists.
            foreach (var component in components.ToArray())
                Call(component, methodName);
        }

        private static void Call(Component component, string method) => component.GetType()
            .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
            ?.Invoke(component, null);

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>This object's components and its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf)
                return new T[0];
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get; internal set; }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public int GetSiblingIndex() => parent ? parent.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, offsetMin, offsetMax, anchoredPosition;
        /// <summary>
        /// Here rect is a plain settable field. In Unity it is read-only and computed by layout.
        /// </summary>
        public Rect rect;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 right => new Vector2(1, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0, 0, 0, 0);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
    }

    /// <summary>
    /// Only a few key names exist in this stub, and their numbers do not match Unity's.
    /// </summary>
    public enum KeyCode { None, Return, Escape, Space, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>Stand-in only: the start presses a key for one frame, and releases all keys after it.</summary>
        public static void Press(KeyCode key) => down.Add(key);
        public static void EndFrame() => down.Clear();
    }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleCenter }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Font : Object { }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}
