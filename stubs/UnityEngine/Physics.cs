// Stand-in for the Unity engine: colliders, Rigidbody (data only), Physics.RaycastNonAlloc over box colliders, LayerMask; NavMesh (all walkable).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { VelocityChange = 2 }
    public enum QueryTriggerInteraction { Ignore = 1 }

    public partial class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    public partial class BoxCollider : Collider
    {
        // Every box collider made, for raycasts (destroyed ones are dropped there).
        internal static readonly List<BoxCollider> s_all = new List<BoxCollider>();
        public BoxCollider() { s_all.Add(this); }

        public Vector3 center = Vector3.zero;
        public Vector3 size = Vector3.one;

        // World-space axis-aligned box (rotation ignored).
        public Bounds bounds
        {
            get
            {
                Vector3 s = Vector3.Scale(size, transform.lossyScale);
                return new Bounds(transform.TransformPoint(center), new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
            }
        }
    }

    // Data only: nothing integrates the velocity (no physics simulation).
    public partial class Rigidbody : Component
    {
        public Vector3 linearVelocity;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        // The only mode used is VelocityChange.
        public void AddForce(Vector3 force, ForceMode mode) => linearVelocity += force;
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static partial class Physics
    {
        // The enabled box colliders of active objects on a layer of the mask (triggers ignored), nearest first.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f) return 0;
            BoxCollider.s_all.RemoveAll(b => b.m_destroyed);
            foreach (BoxCollider box in BoxCollider.s_all)
            {
                if (!box.enabled || !box.gameObject.activeInHierarchy || (layerMask & (1 << box.gameObject.layer)) == 0) continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if (Slab(box.bounds, origin, dir, out float distance) && distance <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + dir * distance, distance = distance, collider = box });
            }
            // Hits are sorted nearest first, so a short results buffer keeps the nearest ones.
            // Unity's RaycastNonAlloc fills the buffer in no guaranteed order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        private static bool Slab(Bounds b, Vector3 o, Vector3 d, out float distance)
        {
            // Starting tMin at 0 means a ray whose origin lies inside a box hits it at distance 0.
            // Unity raycasts do not detect a collider that contains the ray's origin.
            float tMin = 0f, tMax = float.PositiveInfinity;
            Vector3 lo = b.min, hi = b.max;
            for (int axis = 0; axis < 3; axis++)
            {
                if (Math.Abs(d[axis]) < 1e-12f)
                {
                    if (o[axis] < lo[axis] || o[axis] > hi[axis]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (lo[axis] - o[axis]) / d[axis], t2 = (hi[axis] - o[axis]) / d[axis];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) tMin = t1;
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) { distance = 0f; return false; }
            }
            distance = tMin;
            return true;
        }
    }

    public partial struct LayerMask
    {
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(StandIn.Layers.Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}

namespace UnityEngine.StandIn
{
    // The fixed table of layer names (index = layer); a free slot may be given a name.
    public static class Layers
    {
        public static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "static_solid", "terrain", "piece", "vehicle", "character", "item", "piece_nonsolid", "character_trigger",
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
        };
    }
}

namespace UnityEngine.AI
{
    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public partial struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public partial struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    // The whole world is walkable: a point is on the mesh, and no edge lies between two points.
    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = targetPosition };
            return false;
        }
    }
}
