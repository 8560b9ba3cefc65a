// Stand-in for Unity's UI, navigation, rendering, scene, networking and event modules: only what src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's rendering, audio, physics, animation, texture, UI, navigation and web
    /// request classes as plain data: setters store values and getters read them back, and nothing
    /// is drawn, played or simulated. Physics queries test only the colliders a caller puts in
    /// Physics.Geometry, and only by their bounding boxes. The navmesh covers all space, and web
    /// requests read local files at once. Shader names and property ids live in static tables that
    /// every caller shares.
    /// </summary>
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly List<string> Ids = new List<string>();

        // Property names the shader declares; a material answers HasProperty for these and for what was set on it.
        public List<string> properties = new List<string>();

        /// <summary>
        /// An unknown name makes and keeps a new, empty shader here, so this never gives null,
        /// unlike Unity, which returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Shaders.TryGetValue(name, out var shader))
                Shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            int id = Ids.IndexOf(name);
            if (id < 0) { Ids.Add(name); id = Ids.Count - 1; }
            return id;
        }

        internal static string NameOf(int id) => id >= 0 && id < Ids.Count ? Ids[id] : "";
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = -1;
        public Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Dictionary<string, float> floats = new Dictionary<string, float>();
        public Dictionary<string, int> ints = new Dictionary<string, int>();
        public Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            ints = new Dictionary<string, int>(source.ints);
            textures = new Dictionary<string, Texture>(source.textures);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string name) =>
            (shader != null && shader.properties.Contains(name)) || colors.ContainsKey(name) || floats.ContainsKey(name)
            || ints.ContainsKey(name) || textures.ContainsKey(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOf(nameID));

        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.NameOf(nameID), value);
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetInt(string name, int value) => ints[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Mesh : Object
    {
        public int subMeshCount = 1;
        public Bounds bounds;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage;
        public ReflectionProbeUsage reflectionProbeUsage;

        // World-space box; a plain renderer is a point at its transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        private Material[] _materials = new Material[0];
        // Materials this renderer made for itself (Unity's instances); they are not copied again.
        private readonly HashSet<Material> _own = new HashSet<Material>();

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set { _materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Material sharedMaterial
        {
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        // Reading material(s) replaces the shared materials with this renderer's own copies, once.
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) _materials[i] = Own(_materials[i]);
                return (Material[])_materials.Clone();
            }
        }

        public Material material
        {
            get
            {
                if (_materials.Length == 0) return null;
                return _materials[0] = Own(_materials[0]);
            }
        }

        private Material Own(Material shared)
        {
            if (shared == null || _own.Contains(shared)) return shared;
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            _own.Add(copy);
            return copy;
        }
    }

    public class MeshRenderer : Renderer
    {
        // The box around the MeshFilter's mesh, through this transform.
        public override Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return base.bounds;
                Bounds local = mesh.bounds, result = default;
                for (int i = 0; i < 8; i++)
                {
                    var corner = transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z));
                    if (i == 0) result = new Bounds(corner, Vector3.zero);
                    else result.Encapsulate(corner);
                }
                return result;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    /// <summary>
    /// Adds no bounds of its own, so its bounds stay a point at the transform whatever localBounds
    /// or the mesh say, unlike Unity, where a skinned renderer's bounds cover its mesh.
    /// </summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
    }

    public class SpriteRenderer : Renderer
    {
        public Color color = Color.white;
    }

    /// <summary>
    /// Its bounds also stay a point at the transform, rather than covering the line's positions as
    /// in Unity.
    /// </summary>
    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public int numCapVertices;
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public float widthMultiplier = 1f;
        private Vector3[] _positions = new Vector3[0];

        public int positionCount
        {
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        public Vector3 GetPosition(int index) => _positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < _positions.Length; i++) _positions[i] = positions[i];
        }
    }

    public class ParticleSystem : Component
    {
        public MinMaxGradient startColor = new MinMaxGradient(Color.white);

        public MainModule main => new MainModule(this);

        // As in Unity, the module is a handle: setting through a copy changes the system.
        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public MinMaxGradient startColor { set => _system.startColor = value; }
        }

        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    public class ParticleSystemRenderer : Renderer { }

    public enum LightType { Point }

    public enum LightShadows { None, Hard }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
    }

    public static class RenderSettings
    {
        public static Color ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
    }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float fieldOfView = 60f;

        // The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }
    }

    public enum AudioType { OGGVORBIS }

    public class AudioClip : Object
    {
        public int samples;
        public int channels;
        public int frequency;
        public float[] data = new float[0];

        /// <summary>
        /// The stream flag is ignored: every clip holds all its samples in data.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels]
            };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (data == null || start < 0 || start > this.data.Length) return false;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public bool mute;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public float time;
        public bool isPlaying;
        public Audio.AudioMixerGroup outputAudioMixerGroup;

        /// <summary>
        /// Only sets the flag: time never advances and isPlaying never turns false when a clip
        /// ends, unlike Unity.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() { isPlaying = false; time = 0f; }
        // A one-shot is fire and forget: it does not change the playing state; it is only counted.
        public int oneShots;
        public AudioClip lastOneShot;
        public void PlayOneShot(AudioClip clip, float volumeScale) { oneShots++; lastOneShot = clip; }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // A plain collider is a point at its transform.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position)
        {
            var b = bounds;
            return new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y),
                Mathf.Clamp(position.z, b.min.z, b.max.z));
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var first = transform.TransformPoint(Corner(0));
                var result = new Bounds(first, Vector3.zero);
                for (int i = 1; i < 8; i++) result.Encapsulate(transform.TransformPoint(Corner(i)));
                return result;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            var half = size * 0.5f;
            local = new Vector3(Mathf.Clamp(local.x, center.x - half.x, center.x + half.x),
                Mathf.Clamp(local.y, center.y - half.y, center.y + half.y), Mathf.Clamp(local.z, center.z - half.z, center.z + half.z));
            return transform.TransformPoint(local);
        }

        private Vector3 Corner(int i) => center + new Vector3(
            (i & 1) == 0 ? -size.x * 0.5f : size.x * 0.5f,
            (i & 2) == 0 ? -size.y * 0.5f : size.y * 0.5f,
            (i & 4) == 0 ? -size.z * 0.5f : size.z * 0.5f);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center = Vector3.zero;
        public float radius = 0.5f;

        private float WorldRadius
        {
            get
            {
                var s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            var middle = transform.TransformPoint(center);
            var offset = position - middle;
            return offset.magnitude <= WorldRadius ? position : middle + offset.normalized * WorldRadius;
        }
    }

    /// <summary>
    /// Adds no bounds of its own, so its bounds stay a point at its transform whatever sharedMesh
    /// holds, and physics queries that meet it as Geometry see only that point.
    /// </summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
    }

    public class Rigidbody : Component
    {
        public Vector3 angularVelocity;
        public Vector3 linearVelocity { get; set; }

        // The body's position is its transform's position (no simulation runs).
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
    }

    // No geometry but what a caller puts in Geometry: rays, lines, sphere casts and capsule checks meet
    // only those colliders' bounds (grown by the radius); RaycastAll finds nothing.
    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        // The scene's solid walls: empty unless a caller adds some.
        public static readonly List<Collider> Geometry = new List<Collider>();

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // The nearest Geometry collider that a sphere of the radius, moved along the ray, first touches.
        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            var ray = direction.normalized;
            foreach (var collider in Geometry)
            {
                if (!Solid(collider, layerMask, queryTriggerInteraction)) continue;
                if (Enter(Grown(collider, radius), origin, ray, out var distance, out var normal) && distance <= maxDistance
                    && (hitInfo.collider == null || distance < hitInfo.distance))
                    hitInfo = new RaycastHit { point = origin + ray * distance - normal * radius, normal = normal, distance = distance, collider = collider };
            }
            return hitInfo.collider != null;
        }

        private static bool Solid(Collider collider, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            collider != null && collider.enabled && collider.gameObject.activeInHierarchy && (layerMask & (1 << collider.gameObject.layer)) != 0
            && !(collider.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore);

        private static Bounds Grown(Collider collider, float radius)
        {
            var box = collider.bounds;
            box.Expand(radius * 2f);
            return box;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        // Where a ray from outside first enters a box, and the face's outward normal.
        private static bool Enter(Bounds box, Vector3 origin, Vector3 ray, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            float far = float.PositiveInfinity;
            float[] o = { origin.x, origin.y, origin.z }, d = { ray.x, ray.y, ray.z };
            float[] min = { box.min.x, box.min.y, box.min.z }, max = { box.max.x, box.max.y, box.max.z };
            for (int axis = 0; axis < 3; axis++)
            {
                if (Mathf.Abs(d[axis]) < 1e-8f)
                {
                    if (o[axis] < min[axis] || o[axis] > max[axis]) return false;
                    continue;
                }
                float t1 = (min[axis] - o[axis]) / d[axis], t2 = (max[axis] - o[axis]) / d[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > distance)
                {
                    distance = t1;
                    float side = d[axis] > 0f ? -1f : 1f;
                    normal = axis == 0 ? new Vector3(side, 0f, 0f) : axis == 1 ? new Vector3(0f, side, 0f) : new Vector3(0f, 0f, side);
                }
                far = Mathf.Min(far, t2);
                if (distance > far) return false;
            }
            return normal != Vector3.zero;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            new RaycastHit[0];

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // Whether a Geometry collider's bounds, grown by the radius, meet the line from start to end.
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (var collider in Geometry)
            {
                if (!Solid(collider, layerMask, queryTriggerInteraction)) continue;
                var box = Grown(collider, radius);
                if (box.Contains(start) || box.Contains(end)
                    || (Enter(box, start, (end - start).normalized, out var distance, out _) && distance <= (end - start).magnitude))
                    return true;
            }
            return false;
        }

        // The pairs told to ignore each other, both ways round.
        public static readonly HashSet<(Collider, Collider)> IgnoredPairs = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { IgnoredPairs.Add((collider1, collider2)); IgnoredPairs.Add((collider2, collider1)); }
            else { IgnoredPairs.Remove((collider1, collider2)); IgnoredPairs.Remove((collider2, collider1)); }
        }
    }

    public class RuntimeAnimatorController : Object { }

    public class Avatar : Object { }

    public enum AnimatorCullingMode { AlwaysAnimate }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public Avatar avatar;
        public AnimatorCullingMode cullingMode = AnimatorCullingMode.AlwaysAnimate;
        public bool applyRootMotion;
        public bool keepAnimatorStateOnDisable;
        public Dictionary<string, bool> bools = new Dictionary<string, bool>();
        // The state each layer was last told to play (no animation runs, so it stays there).
        public Dictionary<int, string> states = new Dictionary<int, string>();

        /// <summary>
        /// The normalized time is ignored; only the state name is kept for each layer.
        /// </summary>
        public void Play(string stateName, int layer, float normalizedTime) => states[layer] = stateName;

        public void SetBool(string name, bool value) => bools[name] = value;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo(states.TryGetValue(layerIndex, out var state) ? state : "");
    }

    public struct AnimatorStateInfo
    {
        private readonly string _name;
        internal AnimatorStateInfo(string name) { _name = name; }
        /// <summary>
        /// Matches only the exact name given to Play; Unity also accepts the layer-qualified path
        /// here.
        /// </summary>
        public bool IsName(string name) => _name == name;
    }

    public enum TextureFormat { RGB24, RGBA32 }

    public enum FilterMode { Bilinear }

    public enum TextureWrapMode { Clamp }

    public class Texture : Object
    {
        public int width;
        public int height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;

        public TextureFormat format;
        public Color[] pixels;

        /// <summary>
        /// The mip chain flag is ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < _white.pixels.Length; i++) _white.pixels[i] = Color.white;
                }
                return _white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        // Uploading to the GPU: nothing to do here.
        public void Apply() { }
    }

    public static class ImageConversion
    {
        // No decoding: the texture takes the PNG or JPEG header's size; other data is refused.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || !ImageSize(data, out int w, out int h)) return false;
            tex.width = w;
            tex.height = h;
            tex.pixels = new Color[w * h];
            return true;
        }

        private static bool ImageSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G')
            {
                width = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                height = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return width > 0 && height > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte marker = d[i + 1];
                    int length = (d[i + 2] << 8) | d[i + 3];
                    // Start-of-frame markers carry the size; C4, C8 and CC are not frames.
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = (d[i + 5] << 8) | d[i + 6];
                        width = (d[i + 7] << 8) | d[i + 8];
                        return width > 0 && height > 0;
                    }
                    i += 2 + length;
                }
            }
            return false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        // The size is the parent's size between the anchors plus sizeDelta; the position is relative to the pivot.
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
                float w = parentSize.x * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float h = parentSize.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += new Vector2(offset.x * (1f - pivot.x), offset.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += new Vector2(offset.x * pivot.x, offset.y * pivot.y);
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;

        // The outermost canvas among this one and its ancestors.
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var canvas = t.GetComponent<Canvas>();
                    if (canvas != null) root = canvas;
                }
                return root;
            }
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
    }

    public class CanvasRenderer : Component { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }

    public enum BlendMode { SrcAlpha, OneMinusSrcAlpha }

    public enum CullMode { Off, Back }

    public enum CompareFunction { Greater, Always }

    public enum RenderQueue { Overlay }

    public enum LightProbeUsage { Off }

    public enum ReflectionProbeUsage { Off }
}

namespace UnityEngine.Rendering.PostProcessing
{
    public class ParameterOverride<T>
    {
        public T value;
        public bool overrideState;

        public ParameterOverride(T value) { this.value = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : ParameterOverride<float>
    {
        public FloatParameter(float value = 0f) : base(value) { }
    }

    public enum GradingMode { HighDefinitionRange }

    public class GradingModeParameter : ParameterOverride<GradingMode>
    {
        public GradingModeParameter(GradingMode value = GradingMode.HighDefinitionRange) : base(value) { }
    }

    public class ColorGrading : Object
    {
        public GradingModeParameter gradingMode = new GradingModeParameter();
        public FloatParameter postExposure = new FloatParameter();
        public FloatParameter brightness = new FloatParameter();
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        // Listeners set up in the editor, by method name; the stand-in only lists them (there is no target to call).
        public List<string> persistentMethodNames = new List<string>();

        public int GetPersistentEventCount() => persistentMethodNames.Count;
        public string GetPersistentMethodName(int index) => persistentMethodNames[index];
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        // A UI graphic requires a RectTransform, as Unity's does: one is added on first use.
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { EnvelopeParent }

        public AspectMode aspectMode;
        public float aspectRatio = 1f;
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathInvalid }

    public enum ObstacleAvoidanceType { LowQualityObstacleAvoidance }

    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
    }

    public class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int count = Math.Min(results.Length, corners.Length);
            Array.Copy(corners, results, count);
            return count;
        }
    }

    // The stand-in navmesh covers everywhere and has no edges: every point is on it, every path is a straight line.
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = 0f };
            return true;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = float.PositiveInfinity };
            return false;
        }
    }

    // A MonoBehaviour here (a Behaviour in Unity) so that the frame loop gives it its Update.
    public class NavMeshAgent : MonoBehaviour
    {
        public float speed = 3.5f;
        public float angularSpeed = 120f;
        public float acceleration = 8f;
        public float radius = 0.5f;
        public float height = 2f;
        public int avoidancePriority = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType;
        public bool isStopped;
        public bool hasPath;
        public bool pathPending;
        public NavMeshPathStatus pathStatus = NavMeshPathStatus.PathComplete;
        public Vector3 destination;
        public Vector3 velocity;

        public bool isOnNavMesh => isActiveAndEnabled;

        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destination) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            destination = target;
            hasPath = true;
            pathStatus = NavMeshPathStatus.PathComplete;
            return true;
        }

        public void ResetPath() => hasPath = false;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            return true;
        }

        public void Move(Vector3 offset) => transform.position += offset;

        // Walks the straight path toward the destination at speed.
        private void Update()
        {
            velocity = Vector3.zero;
            if (!hasPath || isStopped || Time.deltaTime <= 0f) return;
            var from = transform.position;
            // Moves at full speed from the first frame and never turns the transform:
            // acceleration, angularSpeed, radius and avoidance are ignored, unlike Unity's agent.
            transform.position = Vector3.MoveTowards(from, destination, speed * Time.deltaTime);
            velocity = (transform.position - from) / Time.deltaTime;
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : YieldInstruction { }

    public class DownloadHandler
    {
        public byte[] data;
    }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        public AudioType audioType;

        public DownloadHandlerAudioClip(string uri, AudioType audioType) { this.audioType = audioType; }

        // No decoding: the clip is only named after the file.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www.result != UnityWebRequest.Result.Success) return null;
            // The clip gets no sound: samples, channels and frequency stay 0, and the downloaded
            // bytes are never read.
            return new AudioClip { name = Path.GetFileNameWithoutExtension(www.LocalPath) };
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        public string url;
        public Result result = Result.InProgress;
        public string error;
        public DownloadHandler downloadHandler;

        public UnityWebRequest(string url, DownloadHandler downloadHandler)
        {
            this.url = url;
            this.downloadHandler = downloadHandler;
        }

        internal string LocalPath => url.StartsWith("file://") ? url.Substring("file://".Length) : url;

        // Only file:// uris are served: the file is read at once.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (!url.StartsWith("file://"))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else if (!File.Exists(LocalPath))
            {
                result = Result.ConnectionError;
                error = "Cannot find the file " + LocalPath;
            }
            else
            {
                if (downloadHandler != null) downloadHandler.data = File.ReadAllBytes(LocalPath);
                result = Result.Success;
                error = null;
            }
            // The request has already finished when this returns, so the returned operation needs
            // no waiting.
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}
