// Replacement of Jotunn: a plain stand-in renderer that draws the visual's mesh bounds as one opaque rectangle.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public bool UseCache { get; set; }
            public float ParticleSimulationTime { get; set; }
        }

        // The bounds of the target's shown meshes, turned by the rotation and seen from the front (x right,
        // y up), drawn as an opaque grey rectangle filling 90 % of a transparent texture of the asked size.
        public Sprite Render(RenderRequest renderRequest)
        {
            GameObject target = renderRequest.Target;
            int width = renderRequest.Width, height = renderRequest.Height;
            if (!target || width <= 0 || height <= 0)
                return null;

            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            Matrix4x4 toTarget = target.transform.worldToLocalMatrix;
            foreach (MeshFilter filter in target.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh || !Shown(filter.transform, target.transform))
                    continue;
                Matrix4x4 matrix = toTarget * filter.transform.localToWorldMatrix;
                Bounds bounds = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = renderRequest.Rotation * matrix.MultiplyPoint3x4(corner);
                    minX = Mathf.Min(minX, p.x);
                    minY = Mathf.Min(minY, p.y);
                    maxX = Mathf.Max(maxX, p.x);
                    maxY = Mathf.Max(maxY, p.y);
                }
            }

            var pixels = new Color32[width * height];
            if (maxX >= minX)
            {
                float sizeX = maxX - minX, sizeY = maxY - minY;
                float scale = 0.9f * Mathf.Min(sizeX > 0f ? width / sizeX : float.MaxValue, sizeY > 0f ? height / sizeY : float.MaxValue);
                int w = Mathf.Clamp(Mathf.RoundToInt(sizeX * scale), 1, width);
                int h = Mathf.Clamp(Mathf.RoundToInt(sizeY * scale), 1, height);
                int x0 = (width - w) / 2, y0 = (height - h) / 2;
                for (int y = y0; y < y0 + h; y++)
                    for (int x = x0; x < x0 + w; x++)
                        pixels[y * width + x] = new Color32(128, 128, 128, 255);
            }

            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.SetPixels32(pixels);
            texture.Apply();
            return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
        }

        // Shown as if the target were active: every object between the mesh and the target is active itself.
        private static bool Shown(Transform transform, Transform target)
        {
            for (; transform && transform != target; transform = transform.parent)
                if (!transform.gameObject.activeSelf)
                    return false;
            return true;
        }
    }
}
