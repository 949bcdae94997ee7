using HarmonyLib;
using UnityEngine;

namespace CyreRa;

// Carries a rider's hover log through a portal: after the teleport the log is moved to the rider
// and they are put back on it, or dropped off if it doesn't turn up in time.
internal static class MountedPortal
{
    public static bool Active { get; private set; }
    private static HoverLog s_log;
    private static ZDOID s_logId = ZDOID.None;
    private static bool s_moved;
    private static float s_arrivedAt;

    public static void Begin(HoverLog log)
    {
        Active = true;
        s_log = log;
        s_logId = log.Id;
        s_moved = false;
        s_arrivedAt = 0f;
    }

    // Whether this log is the one being carried through the portal.
    public static bool Holds(HoverLog log) => Active && log == s_log;

    public static void Update(Player player)
    {
        if (!Active || player.IsTeleporting()) return;
        // The arrival time is taken at the first update after the teleport ends and kept until
        // Begin runs again.
        s_arrivedAt = s_arrivedAt > 0 ? s_arrivedAt : Time.time;
        // If the log object survived the teleport it can be used directly.
        if (s_log != null) { Finish(s_log, player); return; }

        // The ZDO is moved only once; later updates only wait or time out.
        if (!s_moved)
        {
            s_moved = true;
            var zdo = ZDOMan.instance.GetZDO(s_logId);
            if (zdo == null) { GiveUp(player); return; }
            // Position changes only stick from the owner, so ownership is taken before moving the
            // ZDO.
            zdo.SetOwner(ZDOMan.GetSessionID()); // take it over
            zdo.SetPosition(player.transform.position);
            var near = ZNetScene.instance.FindInstance(zdo);
            if (near && near.GetComponent<HoverLog>() is { } moved) { Finish(moved, player); return; }
            // Otherwise wait for the log to load at its new position (OnLogLoaded).
        }
        // Give up if the log hasn't turned up within ten seconds of arrival.
        if (Time.time - s_arrivedAt > 10f) GiveUp(player);
    }

    public static void OnLogLoaded(HoverLog log, Player player)
    {
        // Only matches after the ZDO was moved and the teleport ended, so a log loading at the old
        // place is ignored.
        if (Active && s_moved && !player.IsTeleporting() && log.Id == s_logId)
            Finish(log, player);
    }

    private static void Finish(HoverLog log, Player player)
    {
        Active = false;
        s_log = null;
        log.ArriveUnder(player);
    }

    private static void GiveUp(Player player)
    {
        Active = false;
        s_log = null;
        // Clearing the controller before AttachStop detaches the rider from a log that isn't
        // there.
        player.m_doodadController = null;
        player.AttachStop();
        CyreRaPlugin.Log.LogWarning("The hover log didn't make it through the portal; it's where you left it.");
    }
}

// A rider who teleports starts carrying their log through the portal.
[HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
internal static class RideThroughPortalPatch
{
    private static void Postfix(Player __instance, bool __result)
    {
        // Only a teleport that started, for the local player, is followed.
        if (!__result || __instance != Player.m_localPlayer) return;
        if (__instance.GetDoodadController() is HoverLog log) MountedPortal.Begin(log);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
internal static class ArriveOnLogPatch
{
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer) MountedPortal.Update(__instance);
    }
}

// The local player's attach isn't updated while their log is being carried through a portal.
[HarmonyPatch(typeof(Player), nameof(Player.UpdateAttach))]
internal static class FreeRiderInPortalPatch
{
    /// <summary>
    /// Skipping attach updates keeps the rider attached while the log is still elsewhere.
    /// </summary>
    private static bool Prefix(Player __instance) =>
        !MountedPortal.Active || __instance != Player.m_localPlayer;
}

// While riding, doors, logs, containers, portals and signs can be reached from further away.
[HarmonyPatch(typeof(Player), nameof(Player.UpdateHover))]
internal static class DoorsWhileRidingPatch
{
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer || __instance.GetDoodadController() is not HoverLog log) return;
        // The ride's own colliders are let through for the hover ray, and the old reach and
        // pass-through are restored even if the search throws.
        var hover = HoverLog.BeginRiderPassThrough();
        float reach = __instance.m_maxInteractDistance;
        __instance.m_maxInteractDistance = reach + CyreRaPlugin.RidingReach.Value;
        GameObject go;
        try
        {
            __instance.FindHoverObject(out go, out _);
        }
        finally { __instance.m_maxInteractDistance = reach; hover?.EndRiderPassThrough(); }
        // Only these kinds replace the game's hover target; other objects found at the longer
        // reach are ignored.
        if (go != null && (go.GetComponentInParent<Door>() || go.GetComponentInParent<HoverLog>()
                || go.GetComponentInParent<Container>() || go.GetComponentInParent<TeleportWorld>()
                || go.GetComponentInParent<Sign>()))
            __instance.m_hovering = go;
        PortalByLog.Check(__instance, log);
    }
}
