// Stand-in for Unity's physics: colliders, Rigidbody, layers, and the two queries the plug-in makes.
// Shapes are measured by their world-space bounding boxes, not by exact geometry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;

        // The shape's box in the collider's own space.
        internal abstract Bounds LocalBounds();

        public Bounds bounds => WorldBounds(transform.position, transform.rotation);

        internal Bounds WorldBounds(Vector3 position, Quaternion rotation)
        {
            Bounds local = LocalBounds();
            var m = Matrix4x4.TRS(position, rotation, transform.lossyScale);
            var b = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(new Vector3(
                    (i & 1) == 0 ? local.min.x : local.max.x,
                    (i & 2) == 0 ? local.min.y : local.max.y,
                    (i & 4) == 0 ? local.min.z : local.max.z)));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        internal override Bounds LocalBounds() => new(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal override Bounds LocalBounds() => new(center, Vector3.one * 2f * radius);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        internal override Bounds LocalBounds()
        {
            float d = 2f * radius, along = Math.Max(height, d);
            return new Bounds(center, new Vector3(direction == 0 ? along : d, direction == 1 ? along : d, direction == 2 ? along : d));
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
        /// <summary>
        /// With no mesh the box is a point at the collider's origin, which OverlapSphereNonAlloc
        /// can still find; in Unity a MeshCollider without a mesh collides with nothing.
        /// </summary>
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
    }

    public static class LayerMask
    {
        /// <summary>
        /// A fixed table of names; Unity reads layer names from the project's settings, and an
        /// unknown name gives -1 in both.
        /// </summary>
        private static readonly Dictionary<string, int> Layers = new()
        {
            ["Default"] = 0, ["UI"] = 5, ["character"] = 9, ["piece"] = 10, ["item"] = 12, ["piece_nonsolid"] = 16
        };

        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out int l) ? l : -1;

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | (1 << l));
    }

    public static class Physics
    {
        // Live colliders: enabled, on an active object, on a layer in the mask.
        private static IEnumerable<Collider> Live(int layerMask) =>
            Engine.Objects.Where(g => g.activeInHierarchy && (layerMask & (1 << g.layer)) != 0)
                .SelectMany(g => g.m_components.OfType<Collider>()).Where(c => c.enabled);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int n = 0;
            foreach (Collider c in Live(layerMask))
            {
                if (n == results.Length) break;
                Bounds b = c.bounds;
                Vector3 nearest = Vector3.Max(b.min, Vector3.Min(b.max, position));
                if ((nearest - position).sqrMagnitude <= radius * radius) results[n++] = c;
            }
            return n;
        }

        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            Bounds a = colliderA.WorldBounds(positionA, rotationA), b = colliderB.WorldBounds(positionB, rotationB);
            direction = Vector3.zero;
            distance = 0f;
            float best = float.MaxValue;
            for (int axis = 0; axis < 3; axis++)
            {
                float overlap = Math.Min(a.max[axis], b.max[axis]) - Math.Max(a.min[axis], b.min[axis]);
                if (overlap <= 0f) return false;
                if (overlap >= best) continue;
                best = overlap;
                // Points the way A must move to leave B.
                float sign = a.center[axis] < b.center[axis] ? -1f : 1f;
                direction = new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f);
            }
            distance = best;
            return true;
        }
    }
}
