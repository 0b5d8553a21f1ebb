// Stand-in for the Unity engine core (UnityEngine, UnityEngine.SceneManagement): objects, the
// transform hierarchy, behaviours and their messages, RectTransform layout, time, cursor, clipboard
// and the value types the plug-in uses. Not Unity: written from what the plug-in calls, so that its
// code runs here. Engine.RunFrame plays the engine's frame for the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        // Destroy was called: the object goes at the end of the frame.
        internal bool doomed;
        internal bool destroyed;
        private string objectName = string.Empty;

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        /// <summary>
        /// This compares references only. Unity's Equals uses the same destroyed-is-null rule as
        /// ==, so a destroyed object equals null there but not here.
        /// </summary>
        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        internal Object Clone()
        {
            return (Object)MemberwiseClone();
        }

        public static void Destroy(Object target)
        {
            if (target == null || target.doomed)
            {
                return;
            }

            target.doomed = true;
            Engine.Pending.Add(target);
        }

        public static void DestroyImmediate(Object target)
        {
            if (target == null)
            {
                return;
            }

            // No OnDisable is sent before OnDestroy here, unlike Unity, which sends it first to an
            // active, enabled behaviour.
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray())
                {
                    DestroyImmediate(child.gameObject);
                }

                foreach (Component component in go.components.Skip(1).Reverse().ToArray())
                {
                    Engine.Kill(component);
                }

                go.transform.Link(null);
                go.transform.destroyed = true;
                go.destroyed = true;
                Engine.Objects.Remove(go);
            }
            else if (target is Component component && !(component is Transform))
            {
                Engine.Kill(component);
            }
        }

        // Copies a GameObject with its children and components; references inside the copy point
        // into the copy.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            // Only a GameObject can be copied here, and a component makes this cast throw. Given a
            // component, Unity copies its whole object and returns the twin component.
            GameObject copy = Engine.Copy((GameObject)(Object)original, parent, map);
            copy.name = original.name + "(Clone)";
            foreach (Object made in map.Values)
            {
                if (made is Component component && !(component is Transform))
                {
                    Engine.Remap(component, map);
                }
            }

            if (copy.activeInHierarchy)
            {
                Engine.Wake(copy);
            }

            return (T)(Object)copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes)
        {
        }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Engine.Objects.Add(this);
            Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in types.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy); }
        }

        public Scene scene
        {
            get { return new Scene(!destroyed); }
        }

        public void SetActive(bool value)
        {
            // Activation here only wakes behaviours that were never awake. Unity also sends
            // OnEnable on activation and OnDisable on deactivation.
            active = value;
            if (activeInHierarchy)
            {
                Engine.Wake(this);
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                Engine.Awaken(behaviour);
            }

            return component;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.Behaviours.Add(behaviour);
            }
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }

            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        // Looks on this object first, then on each parent up to the root.
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null && (includeInactive || at.gameObject.activeInHierarchy))
                {
                    return found;
                }
            }

            return default;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// The value is only stored here. Setting it in Unity also sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled
        {
            get { return enabled && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform root
        {
            get { return parent is null ? this : parent.root; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        /// <summary>
        /// worldPositionStays is ignored, so the layout values are kept and the rect moves with its
        /// new parent. Unity, by default, adjusts them so the object keeps its world position.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Link(value);
            if (gameObject.activeInHierarchy)
            {
                Engine.Wake(gameObject);
            }
        }

        internal void Link(Transform value)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public int GetSiblingIndex()
        {
            return parent is null ? 0 : parent.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (parent is null)
            {
                return;
            }

            parent.children.Remove(this);
            parent.children.Insert(Math.Max(0, Math.Min(index, parent.children.Count)), this);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        internal virtual void CopyLayout(Transform source)
        {
        }
    }

    // Anchors, pivot, position and size as Unity keeps them; offsets are derived. A root canvas
    // covers the screen.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Scale(sizeDelta, pivot); }
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = value + Scale(sizeDelta, pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = min + Scale(sizeDelta, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = WorldRect.size;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The stand-in's own: where the rect lies on the screen, in pixels from the bottom left.
        public Rect WorldRect
        {
            get
            {
                Canvas canvas = GetComponent<Canvas>();
                if (canvas != null && canvas.isRootCanvas)
                {
                    return new Rect(0f, 0f, Screen.width, Screen.height);
                }

                Rect outer = parent is RectTransform rectParent ? rectParent.WorldRect : new Rect(0f, 0f, Screen.width, Screen.height);
                Vector2 min = outer.min + Scale(anchorMin, outer.size) + offsetMin;
                Vector2 max = outer.min + Scale(anchorMax, outer.size) + offsetMax;
                return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
            }
        }

        internal override void CopyLayout(Transform source)
        {
            var from = (RectTransform)source;
            anchorMin = from.anchorMin;
            anchorMax = from.anchorMax;
            pivot = from.pivot;
            anchoredPosition = from.anchoredPosition;
            sizeDelta = from.sizeDelta;
        }

        private static Vector2 Scale(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x * b.x, a.y * b.y);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the result is always true, as for an overlay canvas. Unity
        /// projects the point through the camera for camera or world-space canvases and can return
        /// false.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector2 localPoint)
        {
            Rect world = rect.WorldRect;
            localPoint = new Vector2(
                screenPoint.x - (world.x + (rect.pivot.x * world.width)),
                screenPoint.y - (world.y + (rect.pivot.y * world.height)));
            return true;
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        public bool isRootCanvas
        {
            get
            {
                for (Transform up = transform.parent; up != null; up = up.parent)
                {
                    if (up.GetComponent<Canvas>() != null)
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }

    public class Camera : Behaviour
    {
    }

    public class Material : Object
    {
    }

    public class Texture2D : Object
    {
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        public void SetPixel(int x, int y, Color color)
        {
            pixels[(y * width) + x] = color;
        }

        /// <summary>
        /// This does nothing here, whereas Unity uploads the pixels set so far to the graphics
        /// card.
        /// </summary>
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// Only the texture is kept and the rect and pivot are dropped, unlike Unity's sprite,
        /// which exposes both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Only live scene objects and their components are searched. Unity's version also returns
        /// loaded assets such as materials, textures and sprites.
        /// </summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in Engine.Objects)
            {
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }

                found.AddRange(go.components.Where(type.IsInstanceOfType));
            }

            return found.ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, whereas Unity reports the current window or
        /// display resolution.
        /// </summary>
        public static int width
        {
            get { return 1920; }
        }

        public static int height
        {
            get { return 1080; }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        /// <summary>
        /// The value is only stored, and the frame here ignores it. Unity scales Time.time,
        /// deltaTime and physics by it.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// This is a plain field here, whereas Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public enum KeyCode
    {
        None = 0,
        F10 = 291,
    }

    public static class Input
    {
        // The game runs the new Input System only, so the old Input class refuses to be read.
        public static bool GetKeyDown(KeyCode key)
        {
            throw new InvalidOperationException("You are trying to read Input using the UnityEngine.Input class, but you have switched active Input handling to Input System package in Player Settings.");
        }
    }

    // The host's side of the engine: the frame, and the objects and behaviours that live.
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> Pending = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // One frame: time moves on, active behaviours update in the order they were added, pending
        // destroys finish, and the keys pressed for this frame are let go.
        public static void RunFrame(float seconds = 1f / 60f)
        {
            // Update is the only per-frame message here. Unity also calls Start before a
            // behaviour's first Update and LateUpdate after all Updates.
            Time.frameCount++;
            Time.unscaledTime += seconds;
            // Running behaviours in the order they were added is this stub's own rule. Unity makes
            // no such promise and follows its script execution order settings instead.
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
            {
                if (!behaviour.destroyed && !behaviour.doomed && behaviour.awake && behaviour.isActiveAndEnabled)
                {
                    Send(behaviour, "Update");
                }
            }

            while (Pending.Count > 0)
            {
                Object target = Pending[0];
                Pending.RemoveAt(0);
                Object.DestroyImmediate(target);
            }

            ButtonControl.ReleaseAll();
        }

        internal static void Wake(GameObject go)
        {
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>())
            {
                Awaken(behaviour);
            }
        }

        internal static void Awaken(MonoBehaviour behaviour)
        {
            if (!behaviour.awake)
            {
                behaviour.awake = true;
                Send(behaviour, "Awake");
            }
        }

        internal static void Kill(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                if (behaviour.awake)
                {
                    Send(behaviour, "OnDestroy");
                }

                Behaviours.Remove(behaviour);
            }

            component.gameObject.components.Remove(component);
            component.destroyed = true;
        }

        // Unity logs what a message throws and goes on with the frame.
        private static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                Messages[(type, message)] = method;
            }

            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(ex.InnerException);
            }
        }

        internal static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.active = source.active;
            copy.transform.CopyLayout(source.transform);
            copy.transform.Link(parent);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.components.Skip(1))
            {
                // MemberwiseClone copies every field, runtime-only ones included. Unity's
                // Instantiate copies only serialized fields and gives the rest their initial
                // values.
                var twin = (Component)component.Clone();
                twin.doomed = false;
                if (twin is MonoBehaviour behaviour)
                {
                    behaviour.awake = false;
                }

                copy.Attach(twin);
                map[component] = twin;
            }

            foreach (Transform child in source.transform.children)
            {
                Copy(child.gameObject, copy.transform, map);
            }

            return copy;
        }

        /// <summary>
        /// Only fields and nested structs are walked. An array or list stays shared with the
        /// original, and its entries keep pointing at the original's objects, whereas Unity gives
        /// the copy its own serialized lists with remapped references.
        /// </summary>
        internal static void Remap(object target, Dictionary<Object, Object> map)
        {
            for (Type type = target.GetType(); type != typeof(Component) && type != typeof(ValueType) && type != null; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(target);
                    if (value is Object reference && map.TryGetValue(reference, out Object twin))
                    {
                        field.SetValue(target, twin);
                    }
                    else if (value is UnityEvent unityEvent)
                    {
                        field.SetValue(target, unityEvent.Copy());
                    }
                    else if (value is ValueType && !field.FieldType.IsPrimitive && !field.FieldType.IsEnum)
                    {
                        Remap(value, map);
                        field.SetValue(target, value);
                    }
                }
            }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero
        {
            get { return new Vector2(0f, 0f); }
        }

        public static Vector2 one
        {
            get { return new Vector2(1f, 1f); }
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }

        public override string ToString()
        {
            return "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ")";
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        public float xMin
        {
            get { return x; }
        }

        public float yMin
        {
            get { return y; }
        }

        public float xMax
        {
            get { return x + width; }
        }

        public float yMax
        {
            get { return y + height; }
        }

        public Vector2 min
        {
            get { return new Vector2(x, y); }
        }

        public Vector2 size
        {
            get { return new Vector2(width, height); }
        }

        public Vector2 center
        {
            get { return new Vector2(x + (width / 2f), y + (height / 2f)); }
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            return Byte(color.r) + Byte(color.g) + Byte(color.b);
        }

        // #RGB, #RGBA, #RRGGBB and #RRGGBBAA; anything else is refused.
        public static bool TryParseHtmlString(string text, out Color color)
        {
            color = default(Color);
            // Named colours such as red are refused here, while Unity also accepts a set of colour
            // names written without the hash.
            if (text == null || !text.StartsWith("#"))
            {
                return false;
            }

            string digits = text.Substring(1);
            int width = digits.Length == 3 || digits.Length == 4 ? 1 : digits.Length == 6 || digits.Length == 8 ? 2 : 0;
            if (width == 0 || !digits.All(Uri.IsHexDigit))
            {
                return false;
            }

            var channels = new float[] { 1f, 1f, 1f, 1f };
            for (int i = 0; i < digits.Length / width; i++)
            {
                string part = digits.Substring(i * width, width);
                channels[i] = Convert.ToInt32(width == 1 ? part + part : part, 16) / 255f;
            }

            color = new Color(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }

        private static string Byte(float channel)
        {
            return Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f).ToString("X2");
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static float Round(float value)
        {
            return (float)Math.Round(value, MidpointRounding.ToEven);
        }

        public static int RoundToInt(float value)
        {
            return (int)Round(value);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Abs(float value)
        {
            return Math.Abs(value);
        }

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool valid;

        internal Scene(bool valid)
        {
            this.valid = valid;
        }

        public bool IsValid()
        {
            return valid;
        }
    }
}
