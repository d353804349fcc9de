// Stand-in for the Unity engine's parts (UnityEngine, .AI, .Audio, .Events, .Rendering): raycasts
// against box colliders, free rigidbodies that keep their velocity and land on boxes, materials
// with their shader's named properties, meshes, textures, audio that records what plays, the
// level's walkable areas for NavMesh, and events. Renderers, lights, animators and particle
// systems are plain holders: nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Vector3 point;
    }

    public class Collider : Behaviour
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>
        /// Slab test in the box's own space; a ray that starts inside does not hit, as in the engine.
        /// </summary>
        internal bool Hit(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            Vector3 o = transform.InverseTransformPoint(origin) - center;
            Vector3 d = transform.InverseTransformPoint(origin + direction) - transform.InverseTransformPoint(origin);
            float[] from = { o.x, o.y, o.z }, step = { d.x, d.y, d.z }, half = { size.x / 2f, size.y / 2f, size.z / 2f };
            float near = 0f, far = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(step[i]) < 1e-8f)
                {
                    if (Math.Abs(from[i]) > half[i]) near = float.MaxValue;
                    continue;
                }
                float t1 = (-half[i] - from[i]) / step[i], t2 = (half[i] - from[i]) / step[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            distance = near;
            return near > 0f && near <= far;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
    }

    public static class Physics
    {
        public static Vector3 gravity = new(0f, -9.81f, 0f);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            int n = 0;
            direction = direction.normalized;
            // Only box colliders are tested, so capsule, sphere and mesh colliders never block a
            // ray or report a hit here, unlike Unity, which casts against every collider type.
            foreach (BoxCollider box in Engine.objects.Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0).SelectMany(g => g.components.OfType<BoxCollider>()).ToArray())
            {
                if (n == results.Length) break;
                if (!box.enabled || box.isTrigger && query == QueryTriggerInteraction.Ignore || !box.Hit(origin, direction, maxDistance, out float d)) continue;
                results[n++] = new RaycastHit { collider = box, distance = d, point = origin + direction * d };
            }
            return n;
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool useGravity = true;
        public bool isKinematic;
        /// <summary>
        /// AddForce adds its force to this velocity unchanged in every mode, unlike Unity, where
        /// Impulse divides by mass and Force and Acceleration act over one physics step.
        /// </summary>
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;

        /// <summary>
        /// Stood on a box at the last step (the stand-in's own).
        /// </summary>
        internal bool touching;

        /// <summary>
        /// Only a velocity change is asked for.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => linearVelocity += force;

        /// <summary>
        /// Falls under gravity and lands on the top of the first box below.
        /// </summary>
        internal void Move(float dt)
        {
            // Only the top of a box below stops the body: there are no sideways collisions and
            // angularVelocity never turns it, unlike Unity's physics.
            if (isKinematic) return;
            if (useGravity) linearVelocity += Physics.gravity * dt;
            Vector3 from = transform.position;
            Vector3 to = from + linearVelocity * dt;
            touching = false;
            RaycastHit[] hits = new RaycastHit[8];
            if (linearVelocity.y <= 0f)
            {
                Vector3 top = new(to.x, from.y + 0.05f, to.z);
                int n = Physics.RaycastNonAlloc(top, -Vector3.up, hits, from.y - to.y + 0.06f, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < n; i++)
                {
                    if (hits[i].collider.transform.IsChildOf(transform) || touching && hits[i].point.y < to.y) continue;
                    to.y = hits[i].point.y;
                    linearVelocity.y = 0f;
                    touching = true;
                }
            }
            transform.position = to;
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new();
        private static readonly List<string> ids = new();

        internal readonly Dictionary<string, ShaderPropertyType> properties;

        /// <summary>
        /// Unity has no public Shader constructor; here a shader is built with its property list
        /// and registered for Find under its name, replacing any shader of the same name.
        /// </summary>
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            this.properties = properties.ToDictionary(p => p.name, p => p.type);
            shaders[name] = this;
        }

        public static Shader Find(string name) => shaders.TryGetValue(name, out Shader shader) ? shader : null;

        public static int PropertyToID(string name)
        {
            if (!ids.Contains(name)) ids.Add(name);
            return ids.IndexOf(name);
        }

        internal static string NameOf(int id) => ids[id];

        static Shader()
        {
            _ = new Shader("Standard", ("_Color", ShaderPropertyType.Color), ("_MainTex", ShaderPropertyType.Texture), ("_BumpMap", ShaderPropertyType.Texture),
                ("_EmissionColor", ShaderPropertyType.Color), ("_EmissionMap", ShaderPropertyType.Texture), ("_Metallic", ShaderPropertyType.Float), ("_Glossiness", ShaderPropertyType.Float));
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;
        internal readonly HashSet<string> keywords;

        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader.name;
            values = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public bool HasProperty(string property) => shader.properties.ContainsKey(property);

        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));

        public void SetTexture(string property, Texture value) => values[property] = value;

        public void SetColor(string property, Color value) => values[property] = value;

        public void SetColor(int id, Color value) => SetColor(Shader.NameOf(id), value);

        public void SetFloat(string property, float value) => values[property] = value;

        /// <summary>
        /// A colour that was never set gives default(Color), all zero, where Unity gives the
        /// shader's default value for that property.
        /// </summary>
        public Color GetColor(int id) => values.TryGetValue(Shader.NameOf(id), out object value) ? (Color)value : default;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        private static Texture2D white, black;

        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { name = "white" };

        public static Texture2D blackTexture => black ??= new Texture2D(4, 4) { name = "black" };

        /// <summary>
        /// Takes the size from the PNG's header; false for anything that is not a PNG.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            // Only the size is read: pixels are not decoded and JPG data gives false, unlike
            // Unity, which decodes both formats into the texture.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices;
        public Vector3[] normals;
        public Vector2[] uv;
        public int[] triangles;
        public Bounds bounds;

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) return;
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) / 2f, max - min);
        }

        /// <summary>
        /// Tangents only serve normal-mapped drawing, which the stand-in does not do.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Behaviour
    {
        private Material instance;

        public Material sharedMaterial;

        /// <summary>
        /// The renderer's own copy of its shared material, made on first use.
        /// </summary>
        public Material material
        {
            get
            {
                if (sharedMaterial != instance) instance = sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                return instance;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            internal ParticleSystem system;

            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
        }

        internal bool playOnAwake = true;

        public MainModule main => new() { system = this };
    }

    public class Light : Behaviour { }

    public class Animator : Behaviour { }

    public class AudioClip : Object
    {
        private float[] data;

        public int samples, channels, frequency;

        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] samples, int offset)
        {
            Array.Copy(samples, 0, data, offset, Math.Min(samples.Length, data.Length - offset));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// Every clip played, where and how loud (the stand-in's record).
        /// </summary>
        public static readonly List<(AudioClip clip, Vector3 at, float volume)> Played = new();

        public bool playOnAwake = true;
        public bool loop;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public float pitch = 1f;
        public AudioMixerGroup outputAudioMixerGroup;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Played.Add((clip, transform.position, volumeScale));

        /// <summary>
        /// Unity plays the clip through a temporary game object that it destroys afterwards; here
        /// the clip is only recorded.
        /// </summary>
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) => Played.Add((clip, position, volume));
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        internal static readonly List<Bounds> areas = new();

        /// <summary>
        /// Declares the top of a box as walkable (the stand-in's own; the level calls it).
        /// </summary>
        public static void AddWalkable(Bounds area) => areas.Add(area);

        /// <summary>
        /// The nearest walkable point within maxDistance.
        /// </summary>
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // areaMask is not used and hit holds only a position; Unity also fills distance,
            // normal and mask, and it samples the baked navmesh rather than the declared box tops.
            hit = default;
            float best = maxDistance;
            bool found = false;
            foreach (Bounds area in areas)
            {
                Vector3 p = new(Mathf.Clamp(source.x, area.min.x, area.max.x), area.max.y, Mathf.Clamp(source.z, area.min.z, area.max.z));
                if (Vector3.Distance(p, source) > best) continue;
                best = Vector3.Distance(p, source);
                hit.position = p;
                found = true;
            }
            return found;
        }
    }
}
