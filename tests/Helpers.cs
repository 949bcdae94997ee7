using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace CyreRa.Tests;

// What every test starts from: the local player at the origin, rested, empty-handed and on foot, and
// the settings and objects a test changes put back afterwards.
public abstract class GameTest : IDisposable
{
    private readonly List<Action> m_undo = new();
    private readonly List<GameObject> m_spawned = new();

    protected GameTest()
    {
        Player.StopDoodadControl();
        Player.AttachStop();
        Player.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        Player.m_lookDir = Vector3.forward;
        Player.m_moveDir = Vector3.zero;
        Player.m_body.linearVelocity = Vector3.zero;
        Player.GetInventory().RemoveAll();
        Player.m_stamina = Player.m_maxStamina;
        Player.m_lastMessage = "";
        Player.m_noiseRange = 0f;
        Player.m_eitr = Player.m_maxEitr = 0f;
        ZoneSystem.instance.m_waterLevel = -30f;
        Input.keysHeld.Clear();
        Input.keysDown.Clear();
        GameFixture.ClearLog();
    }

    protected static Player Player => Player.m_localPlayer;

    // The setting takes the value until the test ends.
    protected void Set<T>(ConfigEntry<T> entry, T value)
    {
        T old = entry.Value;
        m_undo.Add(() => entry.Value = old);
        entry.Value = value;
    }

    // An object placed in the world for this test only.
    protected GameObject Spawn(GameObject prefab, Vector3 at)
    {
        return Spawned(Object.Instantiate(prefab, at, Quaternion.identity));
    }

    protected GameObject Spawn(string prefab, Vector3 at) => Spawn(ZNetScene.instance.GetPrefab(prefab), at);

    // An object the game made during this test.
    protected GameObject Spawned(GameObject go)
    {
        m_spawned.Add(go);
        return go;
    }

    // A hover log placed as the game places a piece: an instance of its hammer prefab.
    protected HoverLog PlaceLog(string variant, Vector3 at) => Spawn(HoverLogPrefabs.PrefabFor(variant), at).GetComponent<HoverLog>();

    // Fuels the log and gets on it with E, as a player does.
    protected static void Mount(HoverLog log, int fuel = 20)
    {
        Content.Give(Player, "Resin", fuel);
        log.Interact(Player, false, true);
        log.Interact(Player, false, false);
        Assert.Same(log, Player.GetDoodadController());
    }

    // The player's controls for each frame of that many seconds.
    protected static void Drive(Vector3 move, float seconds, bool run = false, bool jump = false, bool attack = false)
    {
        for (float t = 0f; t < seconds; t += Time.fixedDeltaTime)
        {
            Player.SetControls(move, attack, attack, false, false, false, false, jump, false, run, false);
            Frame.Step();
        }
    }

    protected static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    // Points the player's look from the eyes at the point.
    protected static void LookAt(Vector3 point) => Player.m_lookDir = (point - Player.transform.position - Vector3.up * 1.6f).normalized;

    // A blow from the attacker, landing where the attacker stands.
    protected static HitData Hit(Character attacker, float damage)
    {
        var hit = new HitData { m_point = attacker.transform.position };
        hit.m_damage.m_blunt = damage;
        hit.SetAttacker(attacker);
        return hit;
    }

    protected Character Boar(Vector3 at) => Spawn("Boar", at).GetComponent<Character>();

    // The settings drawer that the Configuration Manager plug-in finds on the entry.
    protected static Action<ConfigEntryBase> DrawerOf(ConfigEntryBase entry)
    {
        object attributes = entry.Description.Tags.Single();
        return (Action<ConfigEntryBase>)attributes.GetType().GetField("CustomDrawer").GetValue(attributes);
    }

    protected static ZDO ZdoOf(Component component) => component.GetComponent<ZNetView>().GetZDO();

    protected static float Fuel(HoverLog log) => ZdoOf(log).GetFloat("CyreRa_fuel".GetStableHashCode());

    public void Dispose()
    {
        Player.StopDoodadControl();
        Player.AttachStop();
        foreach (GameObject go in m_spawned)
        {
            Object.DestroyImmediate(go);
        }
        m_undo.Reverse();
        m_undo.ForEach(undo => undo());
    }
}
