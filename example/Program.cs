// The host's part, and no more: loads CyreRa through the stand-in loader into the stand-in game,
// wakes the game, shows the hover logs on the hammer and takes a ride. What the plug-in logs is
// printed as it goes.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CyreRa;
using UnityEngine;
using Object = UnityEngine.Object;

Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "cyrera-example", "config");
Console.WriteLine($"Config folder: {Paths.ConfigPath}");
Chainloader.LoadPlugin(typeof(CyreRaPlugin));
Player player = Content.Create();

Console.WriteLine();
Console.WriteLine("On the hammer:");
foreach (Piece piece in ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
    .Select(p => p.GetComponent<Piece>()).Where(p => p.GetComponent<HoverLog>() != null))
{
    string cost = string.Join(", ", piece.m_resources.Select(r => $"{r.m_amount} {r.m_resItem.name}"));
    Console.WriteLine($"  {piece.m_name}: {cost} at the {piece.m_craftingStation.m_name}");
}

// A ride: a Hover Log placed in front of the player, fuelled with Shift+E, E to get on, two seconds
// forward.
HoverLog log = Object.Instantiate(HoverLogPrefabs.PrefabFor("Wood"), new Vector3(0f, 0.4f, 2f), Quaternion.identity).GetComponent<HoverLog>();
Content.Give(player, "Resin", 20);
log.Interact(player, false, true);
log.Interact(player, false, false);
Console.WriteLine();
Console.WriteLine($"{player.m_lastMessage}; riding: {player.GetDoodadController() is HoverLog}");
for (int frame = 1; frame <= 100; frame++)
{
    player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false);
    Frame.Step();
    if (frame % 25 == 0)
    {
        Console.WriteLine($"  {frame * Time.fixedDeltaTime:0.00} s: {log.Speed:0.0} m/s at {log.transform.position}");
    }
}
Console.WriteLine();
Console.WriteLine(log.GetHoverText());
