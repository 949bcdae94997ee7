/*
 * Each call tests whether a hover log's capsule frame overlaps a portal trigger and teleports the
 * player once on entering it. s_inside keeps the previous call's portal, so staying inside doesn't
 * repeat the teleport; it clears when nothing is found or checks are skipped.
 */
using HarmonyLib;
using UnityEngine;

namespace CyreRa;

/// <summary>Teleports the player when a hover log's frame enters a portal trigger.</summary>
internal static class PortalByLog
{
    /// <summary>
    /// Shared hit buffer; overlaps beyond 32 are dropped.
    /// </summary>
    private static readonly Collider[] s_hits = new Collider[32];
    private static TeleportWorld? s_inside;

    public static void Check(Player player, HoverLog log)
    {
        if (!MountedPortal.Active && !player.IsTeleporting())
        {
            CapsuleCollider? frame = log.Frame.GetComponent<CapsuleCollider>();
            if (frame is not null)
            {
                Transform t = frame.transform;
                Vector3 center = t.TransformPoint(frame.center);
                // Half-segment along local forward to the cap centres, clamped at zero: height 4
                // and radius 1 give 1 unit each way.
                Vector3 axis = t.TransformVector(Vector3.forward * Mathf.Max(0f, frame.height / 2f - frame.radius));
                // Uses the larger x/y scale, plus a 0.2 margin.
                float radius = frame.radius * Mathf.Max(t.lossyScale.x, t.lossyScale.y) + 0.2f;
                int n = Physics.OverlapCapsuleNonAlloc(center - axis, center + axis, radius, s_hits,
                                                       Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
                TeleportWorld? world = null;
                for (int i = 0; i < n && world == null; ++i)
                {
                    if (s_hits[i].isTrigger)
                    {
                        TeleportWorldTrigger? trigger = s_hits[i].GetComponentInParent<TeleportWorldTrigger>();
                        if (trigger is not null)
                        {
                            world = trigger.m_teleportWorld;
                        }
                    }
                }
                // Teleport only when the portal differs from last call's.
                if (world != null && world != s_inside)
                {
                    ZLog.Log("Teleportation TRIGGER (hover log)");
                    world.Teleport(player);
                }
                s_inside = world;
                return;
            }
        }
        s_inside = null;
    }
}
