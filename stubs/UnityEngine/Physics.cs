// Stand-in for the Unity engine (UnityEngine): colliders, layers and the overlap query. There is no
// physics simulation: rigidbodies hold their settings and stay where they are put.
using System.Linq;

namespace UnityEngine
{
    public class Collider : Component
    {
        private bool _enabled = true;

        public bool enabled { get { return _enabled; } set { _enabled = value; } }

        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>As in the engine, a box added beside a mesh takes the mesh's box.</summary>
        internal override void OnAttached()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
            {
                center = filter.sharedMesh.bounds.center;
                size = filter.sharedMesh.bounds.size;
            }
        }

        public override Bounds bounds
        {
            get { return Bounds.Transformed(new Bounds(center, size), transform); }
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal = 0
    }

    public struct LayerMask
    {
        /// <summary>The project's layer names, by index.</summary>
        private static readonly string[] LayerNames = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "PhysGrabObject" };

        public int value { get; set; }

        public static implicit operator LayerMask(int mask)
        {
            return new LayerMask { value = mask };
        }

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : System.Array.IndexOf(LayerNames, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            return layerNames.Select(NameToLayer).Where(layer => layer >= 0).Aggregate(0, (mask, layer) => mask | (1 << layer));
        }
    }

    public static class Physics
    {
        /// <summary>
        /// Every enabled collider of an active scene object on a layer in the mask whose world box comes within the
        /// radius of the position.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Simulation.LiveObjects().OfType<Collider>()
                .Where(c => c.enabled && Simulation.IsLiveInScene(c) && (layerMask & (1 << c.gameObject.layer)) != 0)
                .Where(c =>
                {
                    Bounds box = c.bounds;
                    Vector3 closest = Vector3.Min(Vector3.Max(position, box.min), box.max);
                    return (closest - position).sqrMagnitude <= radius * radius;
                })
                .ToArray();
        }
    }
}
