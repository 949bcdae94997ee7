// Stand-in for BepInEx's keyboard shortcut setting (not the real BepInEx).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration;

public struct KeyboardShortcut
{
    public static readonly KeyboardShortcut Empty = new(KeyCode.None);

    private readonly KeyCode[] m_modifiers;

    public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
    {
        MainKey = mainKey;
        // No modifiers share one empty array, so such shortcuts compare equal with Equals.
        m_modifiers = modifiers == null || modifiers.Length == 0 ? Array.Empty<KeyCode>() : (KeyCode[])modifiers.Clone();
    }

    public KeyCode MainKey { get; }

    // A default(KeyboardShortcut) has no array.
    public IEnumerable<KeyCode> Modifiers => m_modifiers ?? Array.Empty<KeyCode>();

    public bool IsDown() => Input.keysDown.Contains(MainKey) && Modifiers.All(Input.keysHeld.Contains);

    public bool IsPressed() => Input.keysHeld.Contains(MainKey) && Modifiers.All(Input.keysHeld.Contains);

    public override string ToString() => string.Join(" + ", Modifiers.Prepend(MainKey));

    public static KeyboardShortcut Deserialize(string text) => TryParse(text, out KeyboardShortcut shortcut) ? shortcut : Empty;

    // Fails on unknown key names, so the config can tell them from a deliberate "" or "None".
    internal static bool TryParse(string text, out KeyboardShortcut shortcut)
    {
        shortcut = Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }
        var keys = new List<KeyCode>();
        foreach (string part in text.Split('+'))
        {
            if (!ConfigFile.TryParseEnumName(typeof(KeyCode), part.Trim(), out object key))
            {
                return false;
            }
            keys.Add((KeyCode)key);
        }
        shortcut = new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        return true;
    }
}
