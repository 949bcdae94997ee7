/*
 * Draws a config text field for a comma-separated list of creature entries. Below the field it
 * offers suggestion buttons for the first entry whose name is not a known creature prefab. Names
 * come from the scene's prefabs and are cached, with a fixed list used until the scene exists. A
 * clicked suggestion replaces that entry's name, and the rejoined list is stored back in the
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace CyreRa
{
	internal static class SledAnimalsEditor
	{
		/// <summary>
		/// Gives a bare chosen name the four numbers after Prefab in the format shown under the
		/// field.
		/// </summary>
		private const string NewStats = ":8:100:1:0.8";

		private static string[] s_creatures;

		// Every Character prefab offers, when the list is loaded
		private static IEnumerable<string> Creatures()
		{
			if (s_creatures != null)
			{
				return s_creatures;
			}
			// The cache is filled only from the scene, so the fallback is returned uncached and
			// the scene is checked again on later calls.
			if (ZNetScene.instance == null)
			{
				return s_fallback;
			}
			return s_creatures = ZNetScene.instance.m_prefabs
				.Where(p => p != null && p.GetComponent<Character>() != null && p.GetComponent<Player>() == null)
				.Select(p => p.name)
				.Distinct()
				.OrderBy(n => n)
				.ToArray();
		}

		public static void Draw(ConfigEntryBase entry)
		{
			var value = (string)entry.BoxedValue;
			GUILayout.BeginVertical(GUILayout.ExpandWidth(true));

			var fresh = GUILayout.TextField(value, GUILayout.ExpandWidth(true));
			if (fresh != value) entry.BoxedValue = value = fresh;

			// The first entry with an unknown name is the one being typed, the panel suggests its prefab name
			var segments = value.Split(',');
			var names = Creatures().ToList();
			// Empty segments, such as one after a trailing comma, are skipped; for "Wol:8:100" the
			// name "Wol" is unknown and selects this index.
			var typedIndex = Array.FindIndex(segments, e => {
				var name = e.Split(':')[0].Trim();
				return name.Length > 0 && !names.Contains(name);
			});
			if (typedIndex >= 0)
			{
				var parts = segments[typedIndex].Split(':');
				var typed = parts[0].Trim();
				// Matches case-insensitively anywhere in the name, ranks prefix matches first and
				// then shorter names, and keeps at most eight.
				var matches = names
					.Where(n => n.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0)
					.OrderBy(n => n.StartsWith(typed, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
					.ThenBy(n => n.Length)
					.Take(8)
					.ToList();
				GUILayout.BeginHorizontal();
				GUILayout.Label(matches.Count > 0
					? "\"" + typed + "\" →"
					: "<color=#ff8866>No creature matches \"" + typed + "\"</color>", GUILayout.ExpandWidth(false));
				foreach (var name in matches)
				{
					if (!GUILayout.Button(name, GUILayout.ExpandWidth(false))) continue;
					parts[0] = name;
					// A name with its own numbers keeps them, a bare name gets fresh stats to edit
					segments[typedIndex] = parts.Length > 1 ? string.Join(":", parts) : name + NewStats;
					entry.BoxedValue = string.Join(",", segments);
					GUI.FocusControl(null);
				}
				GUILayout.EndHorizontal();
			}
			GUILayout.Label("<color=#aaaaaa>Prefab:Speed:Strength:Land:Water, comma separated</color>");
			GUILayout.EndVertical();
		}

		private static readonly string[] s_fallback = { "Wolf", "Hare", "Boar", "Deer", "Lox", "Neck", "Greyling", "Greydwarf", "Asksvin", "Hen", "Chicken", "Fox", "Volture", "Seeker", "Tick", "Troll", "Bjorn", "Unbjorn", "Fenring", "Ulv", "Serpent" };
	}
}
