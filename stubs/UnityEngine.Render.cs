// Stand-in for UnityEngine's meshes, materials, shaders, textures and audio, and for
// UnityEngine.Rendering, UnityEngine.Audio and UnityEngine.Events (the engine cannot be had here).
// They keep what is set on them; nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles }

    public sealed class Mesh : Object
    {
        int stride;
        int[] indices = new int[0];
        public Array vertexData { get; private set; }
        public int vertexCount { get; private set; }
        public Bounds bounds;
        public void MarkDynamic() { }
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            this.vertexCount = vertexCount;
            stride = attributes.Sum(a => a.dimension * 4);
        }
        /// <summary>
        /// calculateBounds and topology are ignored and bounds is never computed, unlike Unity,
        /// which recalculates the bounds from the indexed vertices when calculateBounds is true.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            if (indices.Any(i => i < 0 || i >= vertexCount)) throw new ArgumentException("Index out of the vertex buffer.");
            this.indices = (int[])indices.Clone();
        }
        /// <summary>Copies raw, so the element size must match the declared layout.</summary>
        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (Marshal.SizeOf<T>() != stride) throw new ArgumentException("Vertex size differs from the vertex buffer layout.");
            if (meshBufferStart + count > vertexCount) throw new ArgumentException("Vertex data past the vertex buffer.");
            // Each call replaces the whole buffer with a fresh array, so vertices outside the
            // written range become zero, whereas Unity writes only the given range and keeps the
            // rest.
            var copy = new T[vertexCount];
            Array.Copy(data, dataStart, copy, meshBufferStart, count);
            vertexData = copy;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial;
        /// <summary>
        /// Defaults to Off here, whereas a new Unity renderer casts shadows (On).
        /// </summary>
        public ShadowCastingMode shadowCastingMode;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public sealed class Shader : Object
    {
        internal string[] properties;
        static readonly Dictionary<string, string[]> known = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Glossiness", "_EmissionMap", "_EmissionColor" },
            ["Legacy Shaders/Diffuse"] = new[] { "_Color", "_MainTex" },
            ["Unlit/Texture"] = new[] { "_MainTex" },
        };
        /// <summary>
        /// Only the three names in the table are found; Unity finds any shader present in the
        /// build.
        /// </summary>
        public static Shader Find(string name) => known.TryGetValue(name, out var p) ? new Shader { name = name, properties = p } : null;
    }

    public sealed class Material : Object
    {
        readonly Shader shader;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string name) => shader.properties.Contains(name);
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        /// <summary>
        /// A color never set gives all zeros; a Unity material starts from its shader's defaults,
        /// such as white for the Standard shader's _Color.
        /// </summary>
        public Color GetColor(string name) => values.TryGetValue(name, out var v) ? (Color)v : default(Color);
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => values.TryGetValue("_MainTex", out var v) ? (Texture)v : null; set => SetTexture("_MainTex", value); }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public class Texture : Object { public TextureWrapMode wrapMode; }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public int width { get; }
        public int height { get; }
        public bool isReadable { get; private set; } = true;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture is not readable.");
            if (colors.Length != pixels.Length) throw new ArgumentException("Pixel count differs from the texture size.");
            pixels = (Color32[])colors.Clone();
        }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
    }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] values, int offsetSamples) { Array.Copy(values, 0, data, offsetSamples * channels, Math.Min(values.Length, data.Length - offsetSamples * channels)); return true; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        /// <summary>
        /// playOnAwake is kept but nothing plays on awake here, unlike Unity, which starts the clip
        /// when a source with it set awakes.
        /// </summary>
        public bool playOnAwake = true, loop;
        public float volume = 1, pitch = 1, spatialBlend, dopplerLevel = 1, minDistance = 1, maxDistance = 500;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Pause or Stop, since no time passes for the clip; in Unity it
        /// turns false when a clip that does not loop ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Normal, TexCoord0 = 4 }
    public enum VertexAttributeFormat { Float32 }
    public enum ShadowCastingMode { Off, On }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontRecalculateBounds = 4 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute; public VertexAttributeFormat format; public int dimension;
        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format, int dimension) { this.attribute = attribute; this.format = format; this.dimension = dimension; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        protected sealed class Call { public Object Target; public string Method; public UnityEventCallState State; }
        protected List<Call> persistent = new List<Call>();
        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int index) => persistent[index].Target;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistent[index].State = state;
        public UnityEventCallState GetPersistentListenerState(int index) => persistent[index].State;
        /// <summary>What the inspector wires: a listener saved with the object.</summary>
        public void AddPersistentListener(Object target, string method) => persistent.Add(new Call { Target = target, Method = method, State = UnityEventCallState.RuntimeOnly });
        internal UnityEventBase Copy(Func<Object, Object> map)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.persistent = persistent.Select(c => new Call { Target = map(c.Target), Method = c.Method, State = c.State }).ToList();
            return copy;
        }
        protected void InvokePersistent()
        {
            foreach (var c in persistent.Where(c => c.State != UnityEventCallState.Off && c.Target))
                c.Target.GetType().GetMethod(c.Method, Type.EmptyTypes)?.Invoke(c.Target, null);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        UnityAction runtime;
        public void AddListener(UnityAction call) => runtime += call;
        public void Invoke() { InvokePersistent(); runtime?.Invoke(); }
    }
}
