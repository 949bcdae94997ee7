/*
 * Declares the option sets for steering, crafting stations, bosses, model styles, crouch actions,
 * combat stance, rider pose and trail effects.
 */
namespace CyreRa
{
	public enum SteeringMode
	{
		Camera,
		Keys
	}
	public enum Station
	{
		Workbench,
		Forge,
		Stonecutter,
		ArtisanTable,
		GaldrTable,
		BlackForge
	}
	public enum Boss
	{
		/// <summary>
		/// None is listed first, so it is the default value of a Boss field.
		/// </summary>
		None,
		Eikthyr,
		TheElder,
		Bonemass,
		Moder,
		Yagluth,
		TheQueen,
		Fader
	}
	public enum ModelStyle
	{
		Mixed,
		RawWood,
		BuildPiece,
		Saddle
	}
	public enum CrouchAction
	{
		Lower,
		Brake
	}
	public enum CombatStance
	{
		Stand,
		Seated
	}
	public enum RiderPose
	{
		Straddle,
		SideSaddle,
		Surf,
		LieDown
	}
	// What the trail emits
	public enum TrailFx
	{
		Motes,
		Dust,
		Poison,
		Sparkles,
		Embers
	}
}
