// Stand-in for the Unity engine's input (not the real UnityEngine): the keys the host's side holds
// down, and the ones it pressed this frame (cleared when the frame ends).
using System.Collections.Generic;

namespace UnityEngine;

public enum KeyCode
{
    None,
    H,
    R,
    U,
    LeftAlt,
    LeftControl
}

public static class Input
{
    public static readonly HashSet<KeyCode> keysHeld = new();
    public static readonly HashSet<KeyCode> keysDown = new();
}
