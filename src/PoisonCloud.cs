/*
 * Constant radius and lifetime values for a poison cloud.
 */
namespace CyreRa
{
	internal static class PoisonCloud
	{
		public const float Lifetime = 4f;
		public const float Radius = 2f;
	}
}
