// The host's part, and no more: loads CyreRa through the stand-in loader into the stand-in game,
// wakes the game and shows the hover logs on the hammer. What the plug-in logs is printed as it goes.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CyreRa;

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
