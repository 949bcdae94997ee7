using HarmonyLib;
using UnityEngine;

namespace CyreRa;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject))]
internal static class CreateObjectPatch
{
    // A ZDO that names a hover log variant is instantiated as the real hover log, whatever prefab it carries.
    private static bool Prefix(ZDO zdo, ref GameObject __result)
    {
        var name = zdo.GetString(HoverLogDisguise.VariantHash);
        var prefab = name.Length > 0 ? HoverLogPrefabs.PrefabFor(name) : null;
        // Returning true leaves ordinary ZDOs to the game's own CreateObject.
        if (!prefab) return true;
        // The init ZDO flags make the new ZNetView bind to this existing ZDO instead of creating
        // one; they are cleared straight after so later spawns aren't affected.
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        __result = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        ZNetView.m_useInitZDO = false;
        return false;
    }
}
