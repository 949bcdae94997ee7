// Stand-in for the game's world services (not the real game): terrain and sea level, global keys,
// liquids, prefab names, input buttons, text and the HUD.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    private static readonly int s_terrainMask = LayerMask.GetMask("terrain");
    public static ZoneSystem instance;
    public float m_waterLevel = -30f;
    public HashSet<string> m_globalKeys = new();

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    // The top of the terrain colliders at that spot; none there gives negative infinity.
    public float GetGroundHeight(Vector3 p) =>
        Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit hit, 20000f, s_terrainMask, QueryTriggerInteraction.Ignore)
            ? hit.point.y
            : float.NegativeInfinity;
}

public enum LiquidType
{
    Water,
    Tar,
    All
}

public static class Floating
{
    // The sea is flat and everywhere.
    public static float GetLiquidLevel(Vector3 p, float waveFactor, LiquidType type) => ZoneSystem.instance.m_waterLevel;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new()
    {
        ["Crouch"] = KeyCode.LeftControl,
    };

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.keysHeld.Contains(key);
}

public class Localization
{
    public static readonly Localization instance = new();

    // The stand-in game's texts are already in plain words.
    public string Localize(string text) => text;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public void StaminaBarEmptyFlash()
    {
        // Nothing is drawn.
    }
}
