// Stand-in for the Unity engine's random numbers (not the real UnityEngine): only what CyreRa and its tests use.
namespace UnityEngine;

public static class Random
{
    private static readonly System.Random rng = new();

    public static Vector3 insideUnitSphere
    {
        get
        {
            // Rejection sampling: uniform in the cube [-1, 1]^3, keep the first point inside the ball.
            while (true)
            {
                var p = new Vector3(
                    (float)(rng.NextDouble() * 2.0 - 1.0),
                    (float)(rng.NextDouble() * 2.0 - 1.0),
                    (float)(rng.NextDouble() * 2.0 - 1.0));
                if (p.sqrMagnitude <= 1f)
                {
                    return p;
                }
            }
        }
    }
}
