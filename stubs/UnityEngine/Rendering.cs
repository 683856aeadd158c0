// Stand-in for the Unity engine: rendering data only (Shader, Material, Mesh, renderers, LineRenderer, LOD groups, particles). Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On = 1 }
}

namespace UnityEngine
{
    public enum LineTextureMode { Tile = 1 }
    public enum LineAlignment { }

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

        /// <summary>
        /// Unity answers from the properties the shader declares, but here only names set on this
        /// material or copied into it count, so a fresh material has none.
        /// </summary>
        public bool HasProperty(string name) => m_floats.ContainsKey(name) || m_colors.ContainsKey(name) || m_textures.ContainsKey(name);
        public float GetFloat(string name) => m_floats.TryGetValue(name, out float v) ? v : 0f;
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public Color GetColor(string name) => m_colors.TryGetValue(name, out Color v) ? v : Color.white;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture v) ? v : null;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;

        public void EnableKeyword(string keyword) { if (!m_keywords.Contains(keyword)) m_keywords.Add(keyword); }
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
    }

    public partial class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        internal Material[] m_materials = new Material[0];

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = value != null ? (Material[])value.Clone() : new Material[0]; }
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Mesh sharedMesh;
    }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[2];
        public bool useWorldSpace = true;
        public AnimationCurve widthCurve = new AnimationCurve();
        public float widthMultiplier = 1f;
        public LineTextureMode textureMode;
        public LineAlignment alignment;
        public bool generateLightingData;

        public int positionCount { get => m_positions.Length; set => Array.Resize(ref m_positions, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
        public Vector3 GetPosition(int index) => m_positions[index];
    }

    // Kept as a whole; its keys are not stored (nothing reads them).
    [Serializable]
    public partial class AnimationCurve
    {
        /// <summary>
        /// All four arguments are dropped, so the curve never holds the straight line from
        /// (timeStart, valueStart) to (timeEnd, valueEnd) that Unity builds.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    public partial class LODGroup : Component { }

    public partial class ParticleSystem : Component { }
}
