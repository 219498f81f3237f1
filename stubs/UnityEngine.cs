// Stand-in for UnityEngine, the engine that hosts the game: game objects with components and
// messages, a transform hierarchy, and rectangle geometry on a screen of Screen.width by
// Screen.height, where world space is screen space. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Models objects, components and rectangle layout with plain lists and arithmetic. Messages
    /// are sent by reflection, and no frame loop runs, so Start, Update, OnEnable and OnDisable
    /// never come as they do in Unity.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>Destroys a game object at once: its behaviours get OnDestroy, its children's first.</summary>
        public static void Destroy(Object target) => (target as GameObject)?.Destroy();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (var type in components) if (type != typeof(RectTransform)) AddComponent(type);
        }
        /// <summary>
        /// Only flips the flag. Unlike Unity, no OnEnable or OnDisable message goes to the
        /// behaviours, and Awake is not sent to behaviours that were added while inactive.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Awake runs at once even when the object is inactive. Unity holds Awake back until
            // the object first becomes active.
            if (component is MonoBehaviour) Send(component, "Awake");
            return component;
        }
        void Attach(Component component) { component.gameObject = this; components.Add(component); }
        /// <summary>
        /// Runs at once, where Unity waits until the end of the frame. Object.Destroy on a
        /// component does nothing here, while Unity removes that component.
        /// </summary>
        internal void Destroy()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Destroy();
            foreach (var component in components.ToArray()) if (components.Remove(component) && component is MonoBehaviour) Send(component, "OnDestroy");
            transform.SetParent(null);
            Live.Remove(this);
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeSelf) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (var parent = transform; parent != null; parent = parent.parent)
            {
                var component = parent.gameObject.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }
        /// <summary>Calls the named method, public or not, on every behaviour of this object.</summary>
        public void SendMessage(string methodName)
        {
            // A name that no behaviour has is passed over silently. Unity's default option logs an
            // error when no receiver is found.
            foreach (var component in components.ToArray()) if (component is MonoBehaviour) Send(component, methodName);
        }
        static void Send(object target, string methodName)
        {
            var method = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }
    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>The local layout is kept whatever worldPositionStays says.</summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
        /// <summary>The world position of the local origin; a plain transform sits on its parent's.</summary>
        public virtual Vector3 position => parent == null ? new Vector3() : parent.position;
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var offset = value - offsetMin; sizeDelta -= offset; anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var offset = value - offsetMax; sizeDelta += offset; anchoredPosition += Vector2.Scale(offset, pivot); }
        }
        /// <summary>
        /// The rectangle in world space. A root canvas covers the screen; any other rectangle is
        /// laid out from its anchors in its parent's, and a root one in the screen.
        /// </summary>
        Rect WorldRect()
        {
            var screen = new Rect(0f, 0f, Screen.width, Screen.height);
            if (!(parent is RectTransform) && GetComponent<Canvas>() != null) return screen;
            var area = parent is RectTransform rect ? rect.WorldRect() : screen;
            Vector2 low = area.min + Vector2.Scale(area.size, anchorMin), high = area.min + Vector2.Scale(area.size, anchorMax);
            var size = high - low + sizeDelta;
            var origin = low + Vector2.Scale(high - low, pivot) + anchoredPosition;
            return new Rect(origin - Vector2.Scale(size, pivot), size);
        }
        /// <summary>In local space, whose origin is the pivot.</summary>
        public Rect rect { get { var world = WorldRect(); return new Rect(-Vector2.Scale(world.size, pivot), world.size); } }
        public override Vector3 position { get { var world = WorldRect(); return world.position + Vector2.Scale(world.size, pivot); } }
        /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var world = WorldRect();
            corners[0] = new Vector3(world.xMin, world.yMin); corners[1] = new Vector3(world.xMin, world.yMax);
            corners[2] = new Vector3(world.xMax, world.yMax); corners[3] = new Vector3(world.xMax, world.yMin);
        }
    }

    /// <summary>Screen space is world space here, so a camera changes nothing.</summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
    }

    /// <summary>
    /// FindObjectsOfTypeAll finds only components of live objects. Unity's also returns loaded
    /// assets such as fonts, sprites and materials, which come back empty here.
    /// </summary>
    public static class Resources
    {
        /// <summary>Every live component of the type, on active objects or not.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => GameObject.Live.SelectMany(o => o.GetComponents<T>()).ToArray();
    }

    public sealed class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; public Camera worldCamera; }
    public sealed class CanvasGroup : Behaviour { public float alpha = 1f; public bool blocksRaycasts = true; }
    public sealed class Camera : Behaviour { }
    public class Font : Object { }
    public class Sprite : Object { }
    public class Material : Object { }
    public class Texture : Object { }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>The host sets these each frame.</summary>
    public static class Screen { public static int width = 1920, height = 1080; }
    public static class Input { public static Vector3 mousePosition; }
    public static class Time { public static float unscaledTime; }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float value) => Math.Abs(value);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y);
    }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 min => position;
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }
    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
}
