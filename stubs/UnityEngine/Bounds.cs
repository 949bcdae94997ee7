// Stand-in for the Unity engine's axis-aligned box (not the real UnityEngine): only what CyreRa and its tests use.
using System;

namespace UnityEngine;

public struct Bounds
{
    private Vector3 m_center;
    private Vector3 m_extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        m_center = center;
        m_extents = size * 0.5f;
    }

    public Vector3 center
    {
        get => m_center;
        set => m_center = value;
    }

    public Vector3 size
    {
        get => m_extents * 2f;
        set => m_extents = value * 0.5f;
    }

    public Vector3 extents
    {
        get => m_extents;
        set => m_extents = value;
    }

    public Vector3 min => m_center - m_extents;

    public Vector3 max => m_center + m_extents;

    public void Encapsulate(Vector3 point)
    {
        Vector3 lo = min;
        Vector3 hi = max;
        lo = new Vector3(MathF.Min(lo.x, point.x), MathF.Min(lo.y, point.y), MathF.Min(lo.z, point.z));
        hi = new Vector3(MathF.Max(hi.x, point.x), MathF.Max(hi.y, point.y), MathF.Max(hi.z, point.z));
        m_center = (lo + hi) * 0.5f;
        m_extents = (hi - lo) * 0.5f;
    }

    public override string ToString() => $"Center: {m_center}, Extents: {m_extents}";
}
