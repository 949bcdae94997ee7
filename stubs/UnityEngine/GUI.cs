// Stand-in for the Unity engine's immediate-mode GUI (not the real UnityEngine), as the settings
// drawers use it: the host's side types into the text field and clicks buttons by caption, and
// reads back what was drawn. Layout does nothing.
using System.Collections.Generic;

namespace UnityEngine;

public sealed class GUILayoutOption
{
}

public static class GUILayout
{
    // Set by the host's side before a drawer runs.
    public static string typedText;
    public static string clickedButton;
    // Filled by the drawer.
    public static readonly List<string> labels = new();
    public static readonly List<string> buttons = new();

    public static GUILayoutOption ExpandWidth(bool expand) => new();

    public static void BeginVertical(params GUILayoutOption[] options)
    {
    }

    public static void EndVertical()
    {
    }

    public static void BeginHorizontal(params GUILayoutOption[] options)
    {
    }

    public static void EndHorizontal()
    {
    }

    public static string TextField(string text, params GUILayoutOption[] options) => typedText ?? text;

    public static void Label(string text, params GUILayoutOption[] options) => labels.Add(text);

    public static bool Button(string text, params GUILayoutOption[] options)
    {
        buttons.Add(text);
        return text == clickedButton;
    }
}

public static class GUI
{
    public static void FocusControl(string name)
    {
        // There is no keyboard focus to move.
    }
}
