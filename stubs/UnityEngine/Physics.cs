// Stand-in for the Unity engine's physics (not the real UnityEngine): bodies keep their state and the
// frame moves them by their velocity; queries answer against the colliders' world bounding boxes.
// Nothing collides by itself: the host's side reports collisions through Frame.Collide.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal,
    Ignore,
    Collide
}

public enum RigidbodyInterpolation
{
    None,
    Interpolate
}

public enum CollisionDetectionMode
{
    Discrete,
    Continuous
}

public class Rigidbody : Component
{
    public float mass = 1f;
    public bool useGravity = true;
    public bool isKinematic;
    public bool freezeRotation;
    public RigidbodyInterpolation interpolation;
    public CollisionDetectionMode collisionDetectionMode;
    public float maxDepenetrationVelocity;
    public Vector3 linearVelocity;
    // Radians per second.
    public Vector3 angularVelocity;

    public Vector3 position
    {
        get => transform.position;
        set => transform.position = value;
    }

    public Quaternion rotation
    {
        get => transform.rotation;
        set => transform.rotation = value;
    }

    /// <summary>
    /// The move takes effect at once. Unity's MovePosition applies the move during the next physics
    /// step.
    /// </summary>
    public void MovePosition(Vector3 position) => this.position = position;

    public void MoveRotation(Quaternion rotation) => this.rotation = rotation;

    /// <summary>
    /// The lever arm is measured from the transform's position. Unity measures it from the body's
    /// world centre of mass, so the two differ when that centre is offset.
    /// </summary>
    public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - position);
}

public abstract class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;

    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

    // The world box around the collider's local box.
    public Bounds bounds
    {
        get
        {
            (Vector3 center, Vector3 extents) = LocalBox();
            Matrix4x4 world = transform.localToWorldMatrix;
            var box = new Bounds(world.MultiplyPoint3x4(center), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -extents.x : extents.x, (i & 2) == 0 ? -extents.y : extents.y, (i & 4) == 0 ? -extents.z : extents.z);
                box.Encapsulate(world.MultiplyPoint3x4(center + corner));
            }
            return box;
        }
    }

    private protected abstract (Vector3 center, Vector3 extents) LocalBox();
}

public class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;

    private protected override (Vector3, Vector3) LocalBox() => (center, size / 2f);
}

public class CapsuleCollider : Collider
{
    public Vector3 center;
    public float radius = 0.5f;
    public float height = 2f;
    // The axis of the length: 0 x, 1 y, 2 z.
    public int direction = 1;

    private protected override (Vector3, Vector3) LocalBox()
    {
        float half = Mathf.Max(radius, height / 2f);
        return (center, new Vector3(direction == 0 ? half : radius, direction == 1 ? half : radius, direction == 2 ? half : radius));
    }
}

public struct RaycastHit
{
    public Vector3 point;
    public Vector3 normal;
    public float distance;
    public Collider collider;
}

public struct ContactPoint
{
    public Vector3 point;
}

// Made by the host's side and delivered through Frame.Collide.
public class Collision
{
    private readonly ContactPoint[] m_contacts;
    public Collider collider;
    public Vector3 impulse;

    public Collision(Collider collider, Vector3 impulse, params Vector3[] contacts)
    {
        this.collider = collider;
        this.impulse = impulse;
        m_contacts = contacts.Select(p => new ContactPoint { point = p }).ToArray();
    }

    public int contactCount => m_contacts.Length;

    public ContactPoint GetContact(int index) => m_contacts[index];
}

public static class LayerMask
{
    /// <summary>
    /// Only these layers exist here. Unity's built-in TransparentFX, Water and UI layers give -1
    /// from NameToLayer in this stub, not 1, 4 and 5.
    /// </summary>
    private static readonly Dictionary<string, int> s_layers = new()
    {
        ["Default"] = 0,
        ["Ignore Raycast"] = 2,
        ["static_solid"] = 8,
        ["Default_small"] = 9,
        ["piece"] = 10,
        ["terrain"] = 11,
        ["vehicle"] = 12,
        ["character"] = 13,
    };

    public static int NameToLayer(string layerName) => s_layers.TryGetValue(layerName, out int layer) ? layer : -1;

    public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (mask, l) => mask | 1 << l);
}

public static class Physics
{
    public const int DefaultRaycastLayers = ~(1 << 2);
    public static Vector3 gravity = new(0f, -9.81f, 0f);

    public static void IgnoreCollision(Collider collider1, Collider collider2)
    {
        // Colliders never collide on their own here, so there is nothing to switch off.
    }

    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        hitInfo = hits.FirstOrDefault();
        return hits.Count > 0;
    }

    /// <summary>
    /// Hits arrive nearest first, because Cast sorts them. Unity does not guarantee any order in
    /// these results.
    /// </summary>
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        List<RaycastHit> hits = Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
        int count = Math.Min(hits.Count, results.Length);
        hits.CopyTo(0, results, 0, count);
        return count;
    }

    // Colliders whose box meets the box around the capsule.
    public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        Vector3 reach = Vector3.one * radius;
        var capsule = new Bounds(point0, Vector3.zero);
        capsule.Encapsulate(point1);
        Vector3 min = capsule.min - reach, max = capsule.max + reach;
        int count = 0;
        foreach (Collider collider in Colliders(layerMask, queryTriggerInteraction))
        {
            Bounds b = collider.bounds;
            if (count < results.Length && b.min.x <= max.x && b.max.x >= min.x && b.min.y <= max.y && b.max.y >= min.y
                && b.min.z <= max.z && b.max.z >= min.z)
            {
                results[count++] = collider;
            }
        }
        return count;
    }

    private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query) =>
        GameObject.s_live.ToArray()
            .Where(go => go.activeInHierarchy && (layerMask & 1 << go.layer) != 0)
            .SelectMany(go => go.m_components.OfType<Collider>())
            .Where(c => c.enabled && !(c.isTrigger && query == QueryTriggerInteraction.Ignore));

    // Every box the ray enters within reach, nearest first; a ray starting inside a box misses it.
    private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
    {
        Vector3 dir = direction.normalized;
        var hits = new List<RaycastHit>();
        foreach (Collider collider in Colliders(layerMask, query))
        {
            Bounds b = collider.bounds;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            Vector3 normal = Vector3.zero;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Axis(origin, axis), d = Axis(dir, axis), lo = Axis(b.min, axis), hi = Axis(b.max, axis);
                if (Mathf.Abs(d) < 1e-8f)
                {
                    if (o < lo || o > hi)
                    {
                        exit = float.NegativeInfinity;
                    }
                    continue;
                }
                float t0 = (lo - o) / d, t1 = (hi - o) / d;
                if (t0 > t1)
                {
                    (t0, t1) = (t1, t0);
                }
                if (t0 > enter)
                {
                    enter = t0;
                    float side = d > 0f ? -1f : 1f;
                    normal = new Vector3(axis == 0 ? side : 0f, axis == 1 ? side : 0f, axis == 2 ? side : 0f);
                }
                exit = Mathf.Min(exit, t1);
            }
            if (enter >= 0f && enter <= exit && enter <= maxDistance)
            {
                hits.Add(new RaycastHit { point = origin + dir * enter, normal = normal, distance = enter, collider = collider });
            }
        }
        return hits.OrderBy(h => h.distance).ToList();
    }

    private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
}
