using System;
using HarmonyLib;
using UnityEngine;

namespace CyreRa;

// Calling InUse() on a destroyed cart throws a NullReferenceException; a destroyed cart is reported as not in use.
[HarmonyPatch(typeof(Vagon), nameof(Vagon.InUse))]
internal static class NullCartNotInUsePatch
{
    private static Exception Finalizer(Exception __exception, Vagon __instance, ref bool __result)
    {
        // Only swallows the exception for a destroyed instance; other failures still propagate.
        if (__exception is NullReferenceException && __instance == null)
        {
            __result = false;
            return null;
        }
        return __exception;
    }
}
