// Stand-in for the Unity engine: rendering data only (Shader, Material, Mesh, renderers, LineRenderer, LOD groups, particles, Animator). Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private Shader() { }
        // One shader per name, made on first use.
        public static Shader Find(string name)
        {
            if (!s_shaders.TryGetValue(name, out Shader shader) || !shader)
                s_shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public partial class Material : Object
    {
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private readonly List<string> m_keywords = new List<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => m_floats.ContainsKey(name) || m_colors.ContainsKey(name) || m_textures.ContainsKey(name);
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color v) ? v : Color.white;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture v) ? v : null;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;

        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public string[] shaderKeywords
        {
            get => m_keywords.ToArray();
            set { m_keywords.Clear(); if (value != null) foreach (string k in value) EnableKeyword(k); }
        }

        // Properties and keywords (not the shader or the name).
        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_floats.Clear(); m_colors.Clear(); m_textures.Clear();
            foreach (var p in mat.m_floats) m_floats[p.Key] = p.Value;
            foreach (var p in mat.m_colors) m_colors[p.Key] = p.Value;
            foreach (var p in mat.m_textures) m_textures[p.Key] = p.Value;
            shaderKeywords = mat.shaderKeywords;
        }
    }

    public partial class Mesh : Object
    {
        // A unit cube unless set.
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh;
        // The filter's mesh (the same object as sharedMesh here: meshes are not edited).
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public partial class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        internal Material[] m_materials = new Material[0];
        [NonSerialized] private bool m_instanced;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        // The renderer's own copies of its materials, made on first use.
        public Material material { get => materials.FirstOrDefault(); set { sharedMaterial = value; m_instanced = true; } }
        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    m_materials = m_materials.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray();
                    m_instanced = true;
                }
                return (Material[])m_materials.Clone();
            }
            set { sharedMaterials = value; m_instanced = true; }
        }

        protected virtual Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;
        // World-space box around the mesh bounds.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = RenderedMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var world = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    world.Encapsulate(m.MultiplyPoint3x4(new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Mesh sharedMesh;
        protected override Mesh RenderedMesh => sharedMesh;
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[2];
        public bool useWorldSpace = true;
        public bool loop;
        public AnimationCurve widthCurve = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier = 1f;
        public float startWidth = 1f, endWidth = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public bool generateLightingData;

        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
        public void SetPositions(Vector3[] positions) => m_positions = (Vector3[])positions.Clone();
        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_positions.Length);
            Array.Copy(m_positions, positions, n);
            return n;
        }
    }

    [Serializable]
    public partial struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public partial class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public int length => keys.Length;
        // Linear between keys, the end values outside them.
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, time));
            return keys[keys.Length - 1].value;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public partial class LODGroup : Component { }

    public partial class ParticleSystem : Component
    {
        [NonSerialized] private bool m_playing;
        public bool isPlaying => m_playing;
        public void Play() => m_playing = true;
        public void Stop() => m_playing = false;
    }

    // Keeps the parameters it is given.
    public partial class Animator : Behaviour
    {
        private readonly Dictionary<string, float> m_values = new Dictionary<string, float>();
        public float speed = 1f;
        public void SetBool(string name, bool value) => m_values[name] = value ? 1f : 0f;
        public bool GetBool(string name) => GetFloat(name) != 0f;
        public void SetFloat(string name, float value) => m_values[name] = value;
        public float GetFloat(string name) => m_values.TryGetValue(name, out float v) ? v : 0f;
        public void SetInteger(string name, int value) => m_values[name] = value;
        public int GetInteger(string name) => (int)GetFloat(name);
        public void SetTrigger(string name) => m_values[name] = 1f;
        public void ResetTrigger(string name) => m_values[name] = 0f;
    }
}
