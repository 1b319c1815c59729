// Stand-in for the Unity engine (not Unity's code): objects, components, transforms, the MonoBehaviour
// lifecycle, coroutines, time, scenes, the camera, renderers, assets and audio as plain state, and the
// frame loop a host drives (Engine). It draws nothing and plays no sound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum LineAlignment { View, TransformZ }

    [AttributeUsage(AttributeTargets.Field)]
    internal sealed class NoCopyAttribute : Attribute { }

    public class Object
    {
        private static int nextId = 1;
        [NoCopy] private int instanceId = nextId++;
        [NoCopy] internal bool isDestroyed;
        [NoCopy] private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && isDestroyed;
        public override int GetHashCode() => instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.isDestroyed, bNull = b is null || b.isDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.isDestroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!(obj is null)) Engine.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (!(obj is null)) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // This stub keeps the whole hierarchy of any object passed, a child included. Unity
            // only accepts root objects and warns for others.
            if (go != null) go.transform.root.gameObject.keptOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Engine.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Engine.Clone(original, null, true, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => Engine.Clone(original, parent, true, (position, rotation));

        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => Engine.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored here and results always come in hierarchy order. Unity sorts by
        /// instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.FindAll<T>(false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => Engine.FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();
    }

    public class Component : Object
    {
        [NoCopy] internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string tag) => owner.CompareTag(tag);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => owner.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        internal virtual void OnAttached() { }
        internal virtual void OnDetached() { }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour mb && owner != null) Engine.Refresh(mb);
            }
        }
        public bool isActiveAndEnabled => isEnabled && owner != null && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NoCopy] internal bool awoken, started, enabledState;
        [NoCopy] internal List<Coroutine> routines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogWarning("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { routine = routine, owner = this };
            routines.Add(co);
            Engine.coroutines.Add(co);
            Engine.Advance(co);
            return co;
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine co in routines) co.done = true;
            routines.Clear();
        }
    }

    public sealed class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal bool done;
        internal float resumeAt;
        internal Coroutine waitFor;
        internal int lastFrame = -1;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = type.Name;
            Engine.Send(so, "Awake");
            Engine.Send(so, "OnEnable");
            return so;
        }
    }

    public sealed class GameObject : Object
    {
        [NoCopy] internal Transform tr;
        [NoCopy] internal readonly List<Component> components = new List<Component>();
        [NoCopy] internal bool keptOnLoad;
        private bool selfActive = true;
        private string tagName = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool asRoot, bool rect = false)
        {
            this.name = name;
            tr = rect ? new RectTransform() : new Transform();
            tr.owner = this;
            components.Add(tr);
            if (asRoot) Engine.roots.Add(this);
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public string tag { get => tagName; set => tagName = value; }
        public int layer { get; set; }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !isDestroyed && (tr.parentTransform == null || tr.parentTransform.owner.activeInHierarchy);
        public bool CompareTag(string tag) => tagName == tag;

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool before = activeInHierarchy;
            selfActive = value;
            if (before != activeInHierarchy) Engine.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return tr;
            if (type == typeof(RectTransform)) return EnsureRectTransform();
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            c.OnAttached();
            if (c is MonoBehaviour mb) Engine.Refresh(mb);
            return c;
        }

        internal RectTransform EnsureRectTransform()
        {
            if (tr is RectTransform rt) return rt;
            rt = new RectTransform { owner = this };
            rt.CopyLocal(tr);
            rt.parentTransform = tr.parentTransform;
            if (rt.parentTransform != null) rt.parentTransform.children[rt.parentTransform.children.IndexOf(tr)] = rt;
            rt.children.AddRange(tr.children);
            foreach (Transform child in rt.children) child.parentTransform = rt;
            tr.isDestroyed = true;
            components[0] = rt;
            tr = rt;
            return rt;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t && !c.isDestroyed) return t;
            return default;
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.isDestroyed) return c;
            return null;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (GameObject go in Engine.Tree(this, includeInactive))
            {
                T t = go.GetComponent<T>();
                if (t != null) return t;
            }
            return default;
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = tr; t != null; t = t.parentTransform)
            {
                if (!includeInactive && !t.owner.activeInHierarchy) continue;
                T found = t.owner.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Engine.Tree(this, includeInactive).SelectMany(go => go.components.Where(c => !c.isDestroyed).OfType<T>()).ToArray();

        /// <summary>
        /// Only whole object names match here. Unity also treats a name containing / as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject root in Engine.roots.ToList())
                foreach (GameObject go in Engine.Tree(root, false))
                    if (go.name == name) return go;
            return null;
        }

        internal void SendPhysicsMessage(string method, object arg)
        {
            if (isDestroyed) return;
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb && !mb.isDestroyed && !isDestroyed) Engine.Send(mb, method, arg);
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NoCopy] internal Transform parentTransform;
        [NoCopy] internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        internal void CopyLocal(Transform other) { localPos = other.localPos; localRot = other.localRot; localScl = other.localScl; }

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 position
        {
            get => parentTransform == null ? localPos : parentTransform.TransformPoint(localPos);
            set => localPos = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRot : parentTransform.rotation * localRot;
            set => localRot = parentTransform == null ? value : Inverse(parentTransform.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 lossyScale
        {
            get
            {
                if (parentTransform == null) return localScl;
                Vector3 p = parentTransform.lossyScale;
                return new Vector3(p.x * localScl.x, p.y * localScl.y, p.z * localScl.z);
            }
        }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPos + localRot * new Vector3(p.x * localScl.x, p.y * localScl.y, p.z * localScl.z);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentTransform == null ? p : parentTransform.InverseTransformPoint(p);
            Vector3 v = Inverse(localRot) * (inParent - localPos);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }
        public void Rotate(float xAngle, float yAngle, float zAngle) => localRot = localRot * Quaternion.Euler(xAngle, yAngle, zAngle);
        public void Rotate(Vector3 eulers) => Rotate(eulers.x, eulers.y, eulers.z);

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is null && parentTransform == null) return;
            bool wasActive = owner.activeInHierarchy;
            Vector3 worldPos = position, worldScale = lossyScale;
            Quaternion worldRot = rotation;
            if (parentTransform != null) parentTransform.children.Remove(this);
            else Engine.roots.Remove(owner);
            parentTransform = p;
            if (p != null) p.children.Add(this);
            else Engine.roots.Add(owner);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
            }
            if (wasActive != owner.activeInHierarchy) Engine.RefreshTree(owner);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetSiblingIndex(int index)
        {
            List<Transform> list = parentTransform?.children;
            if (list == null) return;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
        internal static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition
        {
            get { Vector2 r = AnchorReference; return new Vector2(localPosition.x - r.x, localPosition.y - r.y); }
            set { Vector2 r = AnchorReference; localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        private Vector2 ParentSize
        {
            get
            {
                if (parentTransform is RectTransform p) return p.rect.size;
                return new Vector2(Camera.ScreenWidth, Camera.ScreenHeight);
            }
        }
        private Vector2 AnchorReference
        {
            get
            {
                if (!(parentTransform is RectTransform p)) return Vector2.zero;
                Rect pr = p.rect;
                return new Vector2(pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                                   pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }
        public Rect rect
        {
            get
            {
                Vector2 ps = ParentSize;
                float w = ps.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = ps.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 max = offsetMax;
                sizeDelta = new Vector2(max.x - value.x, max.y - value.y);
                anchoredPosition = new Vector2(value.x + sizeDelta.x * pivot.x, value.y + sizeDelta.y * pivot.y);
            }
        }
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 min = offsetMin;
                sizeDelta = new Vector2(value.x - min.x, value.y - min.y);
                anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 ps = ParentSize;
            if (axis == Axis.Horizontal) sizeDelta = new Vector2(size - ps.x * (anchorMax.x - anchorMin.x), sizeDelta.y);
            else sizeDelta = new Vector2(sizeDelta.x, size - ps.y * (anchorMax.y - anchorMin.y));
        }
    }

    public static class Time
    {
        private static float scale = 1f;
        internal static bool inFixedStep;
        internal static float frameDelta, unscaledFrameDelta, gameTime, fixedStep = 0.02f;
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }
        public static float deltaTime => inFixedStep ? fixedStep : frameDelta;
        public static float unscaledDeltaTime => unscaledFrameDelta;
        public static float fixedDeltaTime { get => fixedStep; set => fixedStep = value; }
        /// <summary>
        /// Always the frame's game time in this stub. In Unity, Time.time read inside FixedUpdate
        /// gives the fixed-step time instead.
        /// </summary>
        public static float time => gameTime;
    }

    public static class Application
    {
        public static bool isPlaying => true;
    }

    public sealed class Camera : Behaviour
    {
        internal const float ScreenWidth = 1920f, ScreenHeight = 1080f;
        /// <summary>
        /// A new camera is orthographic in this stub, while Unity's default camera is perspective.
        /// </summary>
        public bool orthographic = true;
        public float orthographicSize = 5f;
        public float aspect => ScreenWidth / ScreenHeight;
        public static Camera main
            => Engine.FindAll<Camera>(false).FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));
        /// <summary>
        /// Both conversions here always use an orthographic view, ignore the camera's rotation and
        /// assume a fixed 1920 by 1080 screen. Unity uses the camera's real projection and the
        /// actual screen size.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3(c.x + (p.x / ScreenWidth - 0.5f) * 2f * orthographicSize * aspect,
                               c.y + (p.y / ScreenHeight - 0.5f) * 2f * orthographicSize, c.z + p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            return new Vector3(((p.x - c.x) / (2f * orthographicSize * aspect) + 0.5f) * ScreenWidth,
                               ((p.y - c.y) / (2f * orthographicSize) + 0.5f) * ScreenHeight, p.z - c.z);
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; internal set; }
        public virtual int height { get; internal set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "UnityWhite" };
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector2 pivot { get; private set; }
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f);
                float px = pivot.x / rect.width, py = pivot.y / rect.height;
                return new Bounds(new Vector3((0.5f - px) * size.x, (0.5f - py) * size.y, 0f), size);
            }
        }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always null in this stub. Unity returns the named shader when it is available.
        /// </summary>
        public static Shader Find(string name) => null;
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source?.shader; }
    }

    public static class Resources
    {
        /// <summary>
        /// Always null in this stub. Unity loads the asset at that path from a Resources folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
        public static Object Load(string path) => null;
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public int sortingLayerID;
        public int sortingOrder;
        /// <summary>
        /// A zero-size box at the object's position, which a LineRenderer also gets here. In Unity,
        /// a renderer's bounds cover what it draws.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Bounds b = sprite.bounds;
                Vector3 s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(b.center),
                    new Vector3(Math.Abs(b.size.x * s.x), Math.Abs(b.size.y * s.y), Math.Abs(b.size.z * s.z)));
            }
        }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];
        public LineAlignment alignment;
        public Color startColor = Color.white, endColor = Color.white;
        public float startWidth = 1f, endWidth = 1f;
        public int numCapVertices, numCornerVertices;
        public bool useWorldSpace = true;
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < points.Length; i++) points[i] = positions[i];
        }
    }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float volume = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true here until Stop. In Unity it turns false when a non-looping clip
        /// reaches its end.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    /// The frame loop and world state a host drives: scenes by name, one frame at a time.
    public static class Engine
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> toStart = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static int suspended;
        private static float fixedClock;
        private static string pendingScene;
        internal static string activeScene = "";
        public static int frameCount { get; private set; }
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static IReadOnlyList<GameObject> Roots => roots;
        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        public static void Boot(params Assembly[] assemblies)
        {
            foreach (GameObject go in roots.ToList()) DestroyNow(go);
            roots.Clear(); coroutines.Clear(); live.Clear(); toStart.Clear(); doomed.Clear(); Exceptions.Clear();
            pendingScene = null; activeScene = ""; frameCount = 0; fixedClock = 0f;
            Time.timeScale = 1f; Time.gameTime = 0f; Time.frameDelta = 0f; Time.unscaledFrameDelta = 0f;
            var inits = assemblies.SelectMany(a => a.GetTypes()).SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(m => (m, attr: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(p => p.attr != null)
                .OrderBy(p => p.attr.loadType == RuntimeInitializeLoadType.SubsystemRegistration ? 0 : 1);
            foreach (var (m, _) in inits) m.Invoke(null, null);
        }

        public static void Step(float seconds = 1f / 60f)
        {
            frameCount++;
            InputSystem.InputSystem.Update();
            Time.unscaledFrameDelta = seconds;
            Time.frameDelta = seconds * Time.timeScale;
            Time.gameTime += Time.frameDelta;
            RunStarts();
            fixedClock += Time.frameDelta;
            while (fixedClock >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                fixedClock -= Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try
                {
                    Broadcast("FixedUpdate");
                    Physics2D.Simulate(Time.fixedDeltaTime);
                }
                catch (Exception e) { Report(e); }
                finally { Time.inFixedStep = false; }
            }
            RunStarts();
            Broadcast("Update");
            foreach (Coroutine co in coroutines.ToList())
            {
                if (co.done || co.lastFrame == frameCount || Time.time < co.resumeAt) continue;
                if (co.waitFor != null && !co.waitFor.done) continue;
                Advance(co);
            }
            coroutines.RemoveAll(c => c.done);
            Broadcast("LateUpdate");
            foreach (var d in doomed.ToList())
                if (d.at <= Time.time) { doomed.Remove(d); DestroyNow(d.obj); }
            if (pendingScene != null) LoadNow();
        }

        public static void LoadScene(string name) => pendingScene = name;

        private static void LoadNow()
        {
            string name = pendingScene;
            pendingScene = null;
            if (!scenes.TryGetValue(name, out Action build)) { Debug.LogWarning("Scene '" + name + "' couldn't be loaded."); return; }
            foreach (GameObject go in roots.Where(r => !r.keptOnLoad).ToList()) DestroyNow(go);
            doomed.RemoveAll(d => d.obj.isDestroyed);
            activeScene = name;
            var before = new HashSet<GameObject>(roots);
            suspended++;
            try { build(); }
            finally { suspended--; }
            foreach (GameObject go in roots.Where(r => !before.Contains(r)).ToList()) RefreshTree(go);
            SceneManager.RaiseLoaded(new Scene(name));
        }

        internal static IEnumerable<GameObject> Tree(GameObject go, bool includeInactive)
        {
            if (go.isDestroyed || (!includeInactive && !go.activeInHierarchy)) yield break;
            yield return go;
            foreach (Transform child in go.tr.children.ToList())
                foreach (GameObject g in Tree(child.owner, includeInactive)) yield return g;
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive)
        {
            foreach (GameObject root in roots.ToList())
                foreach (GameObject go in Tree(root, includeInactive))
                    foreach (Component c in go.components.ToList())
                        if (c is T t && !c.isDestroyed) yield return t;
        }

        internal static void RefreshTree(GameObject go)
        {
            foreach (GameObject g in Tree(go, true).ToList())
            {
                if (!g.activeInHierarchy)
                    foreach (Coroutine co in g.components.OfType<MonoBehaviour>().SelectMany(m => m.routines).ToList()) co.done = true;
                foreach (Component c in g.components.ToList())
                    if (c is MonoBehaviour mb) Refresh(mb);
                    // As in Unity, a source with playOnAwake starts when its object becomes active: a tree is refreshed only then.
                    else if (c is AudioSource source && suspended == 0 && g.activeInHierarchy && source.enabled && source.playOnAwake) source.Play();
            }
        }

        internal static void Refresh(MonoBehaviour mb)
        {
            if (suspended > 0 || mb.isDestroyed) return;
            GameObject go = mb.owner;
            if (go.activeInHierarchy && !mb.awoken)
            {
                mb.awoken = true;
                Send(mb, "Awake");
            }
            bool want = mb.enabled && go.activeInHierarchy && !mb.isDestroyed && mb.awoken;
            if (want == mb.enabledState) return;
            mb.enabledState = want;
            if (want)
            {
                live.Add(mb);
                if (!mb.started) toStart.Add(mb);
                Send(mb, "OnEnable");
            }
            else
            {
                live.Remove(mb);
                Send(mb, "OnDisable");
            }
        }

        private static void RunStarts()
        {
            while (toStart.Count > 0)
            {
                MonoBehaviour mb = toStart[0];
                toStart.RemoveAt(0);
                if (mb.started || mb.isDestroyed || !mb.enabledState) continue;
                mb.started = true;
                Send(mb, "Start");
            }
        }

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in live.ToArray())
            {
                if (!mb.enabledState || mb.isDestroyed || !mb.started) continue;
                MethodInfo m = Find(mb.GetType(), message);
                if (m != null) Call(mb, m, null);
            }
        }

        internal static void Send(Object target, string message, object arg = null)
        {
            MethodInfo m = Find(target.GetType(), message, arg != null);
            if (m != null) Call(target, m, arg == null ? null : new[] { arg });
        }

        private static MethodInfo Find(Type type, string message, bool oneArg = false)
        {
            var key = (type, oneArg ? message + "/1" : message);
            if (messages.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == (oneArg ? 1 : 0));
            return messages[key] = found;
        }

        private static void Call(object target, MethodInfo m, object[] args)
        {
            try
            {
                object result = m.Invoke(target, args);
                if (result is IEnumerator routine && target is MonoBehaviour mb && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        internal static void Report(Exception e)
        {
            Exceptions.Add(e);
            Console.Error.WriteLine(e);
        }

        internal static void Advance(Coroutine co)
        {
            co.lastFrame = frameCount;
            co.waitFor = null;
            try
            {
                if (!co.routine.MoveNext()) { co.done = true; co.owner.routines.Remove(co); return; }
            }
            catch (Exception e)
            {
                co.done = true;
                co.owner.routines.Remove(co);
                Report(e);
                return;
            }
            object y = co.routine.Current;
            co.resumeAt = y is WaitForSeconds w ? Time.time + w.seconds : 0f;
            if (y is Coroutine inner) co.waitFor = inner;
            else if (y is IEnumerator nested) co.waitFor = co.owner.StartCoroutine(nested);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj.isDestroyed) return;
            if (obj is GameObject || obj is Component) doomed.Add((obj, Time.time + Math.Max(0f, delay)));
            else obj.isDestroyed = true;
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.isDestroyed) return;
            if (obj is GameObject go)
            {
                var tree = Tree(go, true).ToList();
                if (go.activeInHierarchy)
                    foreach (MonoBehaviour mb in tree.SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
                        if (mb.enabledState) { mb.enabledState = false; live.Remove(mb); Send(mb, "OnDisable"); }
                foreach (GameObject g in tree)
                    foreach (Component c in g.components.ToList()) DestroyComponent(c);
                foreach (GameObject g in tree) g.isDestroyed = true;
                if (go.tr.parentTransform != null) go.tr.parentTransform.children.Remove(go.tr);
                roots.Remove(go);
            }
            else if (obj is Component c && !(c is Transform)) { DestroyComponent(c); c.owner.components.Remove(c); }
            else obj.isDestroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.isDestroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.enabledState) { mb.enabledState = false; live.Remove(mb); Send(mb, "OnDisable"); }
                mb.StopAllCoroutines();
                if (mb.awoken) Send(mb, "OnDestroy");
            }
            c.OnDetached();
            c.isDestroyed = true;
        }

        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, (Vector3 pos, Quaternion rot)? place) where T : Object
        {
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                CopyFields(so, copy, o => o);
                copy.name = so.name + "(Clone)";
                return (T)(Object)copy;
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            suspended++;
            GameObject result;
            try
            {
                result = Build(source, map);
                Func<object, object> remap = o => o is Object u && map.TryGetValue(u, out Object m) ? m : o;
                foreach (var pair in map.ToList())
                    if (pair.Key is Component oc) CopyFields(oc, (Component)pair.Value, remap);
                result.name = source.name + "(Clone)";
                Transform t = result.transform;
                if (place.HasValue)
                {
                    if (parent != null) t.SetParent(parent, false);
                    t.position = place.Value.pos;
                    t.rotation = place.Value.rot;
                }
                else if (parent != null)
                {
                    if (worldPositionStays) { t.position = source.transform.position; t.rotation = source.transform.rotation; }
                    t.SetParent(parent, worldPositionStays);
                }
                foreach (var pair in map) if (pair.Value is Component nc) nc.OnAttached();
            }
            finally { suspended--; }
            RefreshTree(result);
            if (original is GameObject) return (T)(Object)result;
            return (T)map[original];
        }

        private static GameObject Build(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, true, source.tr is RectTransform) { tag = source.tag, layer = source.layer };
            map[source] = go;
            map[source.tr] = go.tr;
            go.tr.CopyLocal(source.tr);
            if (!source.activeSelf) go.SetActive(false);
            foreach (Component c in source.components)
            {
                if (c is Transform || c.isDestroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.owner = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.tr.children)
            {
                if (child.owner.isDestroyed) continue;
                GameObject copy = Build(child.owner, map);
                roots.Remove(copy);
                copy.tr.parentTransform = go.tr;
                go.tr.children.Add(copy.tr);
            }
            return go;
        }

        private static readonly Assembly engineAssembly = typeof(Engine).Assembly;

        private static void CopyFields(object from, object to, Func<object, object> remap)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                bool engine = t.Assembly == engineAssembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NoCopyAttribute)) || f.IsInitOnly && !engine) continue;
                    if (!engine && (f.IsDefined(typeof(NonSerializedAttribute)) || !(f.IsPublic || f.IsDefined(typeof(SerializeField))) || !Serializable(f.FieldType))) continue;
                    object value = f.GetValue(from);
                    if (engine && value != null && !(value is Object) && !(value is UnityEventBase) && !f.FieldType.IsValueType
                        && !(value is string) && !(value is IList) && value.GetType().Assembly != engineAssembly) continue;
                    f.SetValue(to, CopyValue(value, remap));
                }
            }
        }

        private static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || typeof(UnityEventBase).IsAssignableFrom(t)) return true;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.Assembly == engineAssembly || t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static object CopyValue(object value, Func<object, object> remap)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return remap(o);
                case UnityEventBase e: return e.CloneForInstantiate(remap);
                case string s: return s;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), remap), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(CopyValue(item, remap));
                    return copy;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || t.Assembly == engineAssembly && t.IsValueType) return value;
            object clone = Activator.CreateInstance(t, true);
            CopyFields(value, clone, remap);
            return clone;
        }
    }
}

namespace UnityEngine.Rendering
{
    public sealed class SortingGroup : Behaviour
    {
        public int sortingOrder;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene(Engine.activeScene);
        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName);
        internal static void RaiseLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}
