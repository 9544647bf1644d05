// Stand-in for the game engine (UnityEngine, UnityEngine.Rendering), not the engine itself: the members that
// the plug-in and the game stand-in call, written from those calls. Objects, components, hierarchy, copying
// and math work for real; textures keep their pixels in memory. The renderer is not rebuilt: a camera's
// Render only clears its target to the background colour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only the names match the engine's HideFlags; the numeric values here are not Unity's, so
    /// code must not rely on them.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 1, DontSave = 2, HideAndDontSave = 4 }

    public class Object
    {
        private static int _nextId;
        [NonSerialized] private readonly int _id = ++_nextId;
        [NonSerialized] internal bool _destroyed;
        private string _name = "";

        public virtual string name { get { return _name; } set { _name = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a._destroyed, bNull = (object)b == null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => _id;

        public static GameObject Instantiate(GameObject original) => Instantiate(original, (Transform)null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original, null);
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            copy.WakeTree();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Copy(original, parent);
            copy.WakeTree();
            return copy;
        }

        // The copy keeps the original's local placement under the new parent. Fields are copied as the
        // engine serializes them: references into the copied tree point at the copies, arrays, lists and
        // [Serializable] plain classes are copied, [NonSerialized] fields are left at their defaults.
        private static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component)
                    CopyFields(pair.Key, pair.Value, typeof(Component), map);
            if (parent != null)
                copy.transform.SetParent(parent, false);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name) { layer = original.layer };
            go._activeSelf = original.activeSelf;
            map[original] = go;
            map[original.transform] = go.transform;
            foreach (Component c in original._components.Skip(1))
                map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (Transform child in original.transform._children)
                CopyTree(child.gameObject, map).transform.Attach(go.transform);
            return go;
        }

        private static void CopyFields(object from, object to, Type stop, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != stop && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized)
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            Object o = value as Object;
            if ((object)o != null)
                return map.TryGetValue(o, out Object copy) ? copy : o;
            if (value is Array array)
            {
                Array result = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    result.SetValue(CopyValue(array.GetValue(i), map), i);
                return result;
            }
            Type type = value?.GetType();
            if (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                    list.Add(CopyValue(item, map));
                return list;
            }
            if (type != null && type.IsClass && type.IsSerializable && type.Assembly != typeof(object).Assembly)
            {
                object plain = Activator.CreateInstance(type, true);
                CopyFields(value, plain, typeof(object), map);
                return plain;
            }
            return value;
        }

        /// <summary>
        /// Destroys at once, unlike Unity, where Destroy waits until the end of the current frame.
        /// Here the object compares equal to null straight after this call.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        /// <summary>
        /// No OnDestroy is called on the destroyed behaviours, unlike Unity.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
                return;
            GameObject go = obj as GameObject;
            if (go != null)
            {
                go.transform.Attach(null);
                foreach (Transform child in go.transform._children.ToArray())
                    DestroyImmediate(child.gameObject);
                foreach (Component c in go._components)
                    c._destroyed = true;
            }
            // A Transform passed here is removed from its object like any other component, unlike
            // Unity, which refuses to destroy a Transform.
            Component component = obj as Component;
            if (component != null)
                component.gameObject._components.Remove(component);
            obj._destroyed = true;
        }

        // There is one scene and it is never unloaded.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _activeSelf = value;
            WakeTree();
        }

        internal Component Attach(Component c)
        {
            c._gameObject = this;
            _components.Add(c);
            return c;
        }

        // Runs Awake on every behaviour below that is now active in the hierarchy and has not woken yet.
        internal void WakeTree()
        {
            if (!activeInHierarchy)
                return;
            foreach (MonoBehaviour b in _components.OfType<MonoBehaviour>().ToArray())
                b.Wake();
            foreach (Transform child in transform._children.ToArray())
                child.gameObject.WakeTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            if (activeInHierarchy)
                (c as MonoBehaviour)?.Wake();
            return c;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Depth first from this object, as the engine orders them.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
                found.AddRange(_components.OfType<T>());
            foreach (Transform child in transform._children)
                child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;
        public override string name { get { return _gameObject.name; } set { _gameObject.name = value; } }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] private bool _awoken;

        // Awake runs once, the first time the object is active in the hierarchy.
        internal void Wake()
        {
            if (_awoken)
                return;
            _awoken = true;
            // Only Awake is looked for. OnEnable, Start, Update and OnDisable, which Unity also
            // calls, never run here, and neither does SetActive(false) notify anything.
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake != null)
                {
                    awake.Invoke(this, null);
                    return;
                }
            }
        }
    }

    public sealed class Transform : Component
    {
        [NonSerialized] private Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        /// <summary>
        /// Matches only the names of direct children, unlike Unity, where Find also takes a
        /// slash-separated path down through grandchildren.
        /// </summary>
        public Transform Find(string n) => _children.FirstOrDefault(c => c.name == n);
        public bool IsChildOf(Transform other) => this == other || (_parent != null && _parent.IsChildOf(other));

        internal void Attach(Transform newParent)
        {
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Attach(newParent);
            if (!worldPositionStays)
                return;
            position = pos;
            rotation = rot;
            localScale = _parent == null ? scale : Vector3.Scale(scale, Inverse(_parent.lossyScale));
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition); }
            set { localPosition = _parent == null ? value : Vector3.Scale(Inverse(_parent.lossyScale), Quaternion.Inverse(_parent.rotation) * (value - _parent.position)); }
        }

        private static Vector3 Inverse(Vector3 v) => new Vector3(1f / v.x, 1f / v.y, 1f / v.z);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class LayerMask
    {
        private static readonly string[] Layers = { "Default", "piece", "ghost" };

        /// <summary>
        /// An unknown name gives -1, as in Unity, but the known indices are only positions in this
        /// three-name list, not a project's layer settings.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always Vulkan here. In Unity the value depends on the graphics API the running player
        /// uses.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public Material[] sharedMaterials = new Material[0];
        [NonSerialized] private bool _ownMaterials;

        // The first read gives this renderer its own copies; the shared materials stay as they were.
        public Material[] materials
        {
            get
            {
                if (!_ownMaterials)
                    sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray();
                _ownMaterials = true;
                return (Material[])sharedMaterials.Clone();
            }
            set
            {
                sharedMaterials = (Material[])value.Clone();
                _ownMaterials = true;
            }
        }

        /// <summary>
        /// In Unity this is the world-space box around the rendered mesh. Here it is only centred
        /// on the transform's position and sized by its lossy scale, with no mesh and no rotation.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class ParticleSystem : Component
    {
        private MinMaxGradient _startColor = Color.white;

        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public MinMaxGradient startColor
            {
                get { return _system._startColor; }
                set { _system._startColor = value; }
            }
        }

        public struct MinMaxGradient
        {
            public Color color;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _properties;

        public Material(params string[] properties)
        {
            _properties = properties.ToDictionary(p => p, p => (object)null);
        }

        public Material(Material source)
        {
            _properties = new Dictionary<string, object>(source._properties);
            name = source.name;
        }

        public bool HasProperty(string property) => _properties.ContainsKey(property);
        public void SetColor(string property, Color color) => _properties[property] = color;

        public Texture mainTexture
        {
            get { return _properties.TryGetValue("_MainTex", out object t) ? t as Texture : null; }
            set { _properties["_MainTex"] = value; }
        }
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        internal Color32[] _pixels;
        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height)
        {
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public Color[] GetPixels() => _pixels.Select(p => (Color)p).ToArray();
        public void SetPixels(Color[] colors) => _pixels = colors.Select(c => (Color32)c).ToArray();

        // The pixels stay in memory, so there is nothing to upload.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Copies the rect of RenderTexture.active to (destX, destY) of this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    _pixels[(destY + y) * width + destX + x] = from._pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32) : base(width, height)
        {
        }

        /// <summary>
        /// Each call makes a new texture and ReleaseTemporary does nothing, unlike Unity, which
        /// pools temporary render textures and hands them out again.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }

        public void Release()
        {
        }
    }

    public static class Graphics
    {
        // Copies the source into the target, scaled to its size by nearest pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Nearest-pixel copy that ignores the source's filterMode, whereas Unity draws the
            // source through a shader.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest._pixels[y * dest.width + x] = source._pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public enum CameraClearFlags { Skybox, SolidColor }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask = -1;
        public bool orthographic, allowHDR, allowMSAA;
        public float orthographicSize, nearClipPlane, farClipPlane;
        public RenderTexture targetTexture;

        // Nothing is drawn: the target is only cleared to the background colour.
        public void Render()
        {
            // clearFlags and cullingMask are ignored, so even Skybox clears to the background
            // colour. A null targetTexture throws here, while Unity would render to the screen.
            for (int i = 0; i < targetTexture._pixels.Length; i++)
                targetTexture._pixels[i] = backgroundColor;
        }
    }

    public enum LightType { Directional }
    public enum LightShadows { None }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public int cullingMask;
        public float intensity;
        public LightShadows shadows;
    }

    public sealed class LODGroup : Component
    {
        public int forcedLod = -1;

        public void ForceLOD(int index) => forcedLod = index;
    }

    public class Collider : Component
    {
    }

    public sealed class Rigidbody : Component
    {
    }

    public static class RenderSettings
    {
        public static bool fog = true;
        public static AmbientMode ambientMode;
        public static Color ambientLight;
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(params float[] values) => values.Max();
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3();
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        // Degrees about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) => Axis(0f, 1f, 0f, y) * Axis(1f, 0f, 0f, x) * Axis(0f, 0f, 1f, z);

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            float half = degrees * (float)Math.PI / 360f, s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public void Encapsulate(Bounds other)
        {
            Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
            Vector3 olo = other.center - other.size * 0.5f, ohi = other.center + other.size * 0.5f;
            lo = new Vector3(Math.Min(lo.x, olo.x), Math.Min(lo.y, olo.y), Math.Min(lo.z, olo.z));
            hi = new Vector3(Math.Max(hi.x, ohi.x), Math.Max(hi.y, ohi.y), Math.Max(hi.z, ohi.z));
            center = (lo + hi) * 0.5f;
            size = hi - lo;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);

        public static implicit operator Color32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        internal static byte Byte(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) => Color.Byte(c.r).ToString("X2") + Color.Byte(c.g).ToString("X2") + Color.Byte(c.b).ToString("X2");
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, Vulkan }
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Skybox, Flat }
}
