/*
 * Defines the set of rideable hover-log kinds and turns each kind's built-in defaults into live
 * config entries. The static constructor fills All once with one fully initialised instance per
 * kind. Get looks a kind up by key. BindConfig binds that kind's entries in a section named after
 * it, then overwrites some entries with defaults when the plugin's reset flags are set. Unlocked
 * and Describe read the bound entries rather than the raw fields, so BindConfig must run on a
 * variant before either is called; until then the *Cfg fields are null and reading them throws.
 */
namespace CyreRa;

using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

/// <summary>
/// One kind of hover log. They all ride the same way; they differ in wood, speed, handling,
/// how far they hover, how steep a slope they'll take, how much they carry, how much wear
/// they take, and how they're fuelled and repaired. Most of the numbers are also config
/// entries: metres, m/s, degrees, stamina and damage as noted on each entry, everything else
/// dimensionless or a multiplier.
/// </summary>
public class HoverLogVariant
{
    /// <summary>
    /// Filled once by the static constructor, in the order the kinds are listed there, and Get
    /// scans it in that order. Only the reference is readonly, so the list itself can still be
    /// changed. Every key in the shown list is distinct, which keeps Get and PrefabName
    /// unambiguous.
    /// </summary>
    public static readonly List<HoverLogVariant> All;

    /// <summary>
    /// Lookup key for Get and the suffix of PrefabName, and BindConfig compares it with "RoundLog"
    /// for one reset. It need not match WoodItem: the sled's key is "Sled" but its wood is
    /// "FineWood".
    /// </summary>
    public readonly string Key;
    /// <summary>
    /// BindConfig builds the config section name from this. Renaming a kind binds its entries under
    /// a different section, so values saved under the old section are not read back.
    /// </summary>
    public readonly string Name;
    /// <summary>
    /// Describe shows only the first sentence, the text up to and including the period of the first
    /// ". ".
    /// </summary>
    public readonly string Description;

    /// <summary>Item that repairs this log's wear; null falls back to its wood. Shown in config.</summary>
    public string RepairItem;

    /// <summary>The game item the log is made of; it also decides IsFish and CoreFuel.</summary>
    public string WoodItem = "Wood";

    /// <summary>Default build cost, as Item:Amount pairs separated by commas.</summary>
    public string Recipe = "";

    /// <summary>Candidate prefab names for the log's look, in order of preference.</summary>
    public string[] TemplateHints = System.Array.Empty<string>();

    /// <summary>Bark/colour tweak on top of the wood's own material.</summary>
    public Color Tint = Color.white;

    /// <summary>Pulled by a team rather than ridden alone.</summary>
    public bool Sled;

    // Physics tuning.
    public float Length = 2.6f;
    /// <summary>
    /// BindConfig binds no entry for this, so the value set on each variant is the only source
    /// shown here.
    /// </summary>
    public float Thickness = 1f;
    /// <summary>
    /// Like Thickness, this has no config entry. The listed kinds range from 35 for the fine log to
    /// 250 for the battering log.
    /// </summary>
    public float Mass = 60f;
    /// <summary>Extra projectile spread while riding, in degrees.</summary>
    public float AimPenalty;
    /// <summary>Stamina a rider spends per second just to balance.</summary>
    public float RideStamina;

    /// <summary>Top speed on the ground, metres per second.</summary>
    public float MaxSpeed;
    /// <summary>Multiplier on top of MaxSpeed while holding Run.</summary>
    public float Boost;
    /// <summary>How quickly it reaches its top speed, metres per second per second.</summary>
    public float Acceleration;
    /// <summary>How fast it turns, degrees per second.</summary>
    public float TurnSpeed;
    /// <summary>
    /// BindConfig binds no config entry for this, and Describe does not show it. The listed kinds
    /// set it between 5 and 12.
    /// </summary>
    public float Grip;
    /// <summary>How high above ground, or above water, it floats at, in metres.</summary>
    public float HoverHeight;
    /// <summary>How high a hop (Jump key) lifts it above its hover height, in metres. 0 turns hopping off.</summary>
    public float HopHeight;
    /// <summary>Hops you can make in mid-air before touching down again.</summary>
    public int AirHops = 0;
    /// <summary>Gravity multiplier well above its hover height: lower glides further.</summary>
    public float FallGravity;
    /// <summary>Hitting a tree, rock or wall this hard, in metres per second of speed lost in the impact, throws the rider off. 0 never throws.</summary>
    public float CrashSpeed;
    /// <summary>Sinks to skim the water over deep water, and its top speed is multiplied by this. 1 means deep water doesn't matter; above 1 it's faster at sea than on land.</summary>
    public float DeepWaterSpeed;
    /// <summary>Steepest slope it'll drive up, in degrees; steeper ground stops it.</summary>
    public float MaxClimb;
    /// <summary>Inventory weight it carries before it really struggles (see 3 - Balance).</summary>
    public float LoadCapacity;
    /// <summary>Wear the log can take before it's too battered to fly (see 5 - Wear).</summary>
    public float Durability;
    /// <summary>A multiplier on how far away creatures hear a ride (see 3 - Balance's noise settings).</summary>
    public float Noise;
    /// <summary>Poison dealt to each creature caught in the trailing cloud of a poison log, at most once a second.</summary>
    public float PoisonCloud = 0f;
    /// <summary>What the trail behind the log is made of.</summary>
    public TrailFx Fx;
    /// <summary>Colour of the glow that travels with the log.</summary>
    public Color Glow = Color.white;
    /// <summary>Metres the glow reaches into the dark around the log.</summary>
    public float GlowRange = 3.5f;
    /// <summary>Brightness of that same glow.</summary>
    public float GlowIntensity = 1.6f;

    /// <summary>Boss that has to be beaten first when the boss gate is on; "None" needs no boss.</summary>
    public Boss Boss;
    /// <summary>
    /// Default crafting station. BindConfig seeds StationCfg from it, and after that the config
    /// entry is what gets read.
    /// </summary>
    public Station Station;
    /// <summary>Level the station needs to build this log.</summary>
    public int StationLevel = 1;

    // Strike behaviour when the log is rammed into things. Damage 0 turns it off.
    public float RamDamage = 0f;
    /// <summary>Trees and logs fall (0 = never, 1 = one hit at full speed).</summary>
    public float RamChop = 0f;
    /// <summary>Rocks and deposits drop a strike at a time (0 = never, 1 = one hit at full speed).</summary>
    public float RamPickaxe = 0f;
    /// <summary>
    /// No config entry exists for this. Describe only checks whether it is above zero and, if so,
    /// adds "burns" to the ram text.
    /// </summary>
    public float RamFire = 0f;
    /// <summary>
    /// No config entry exists for this. Describe adds "chills" to the ram text when it is above
    /// zero.
    /// </summary>
    public float RamFrost = 0f;
    /// <summary>
    /// No config entry exists for this. Describe adds "poisons" to the ram text when it is above
    /// zero. It is separate from PoisonCloud, which is the trailing cloud.
    /// </summary>
    public float RamPoison = 0f;
    /// <summary>
    /// Has no config entry, and Describe never mentions it.
    /// </summary>
    public float RamPush = 0f;
    /// <summary>Pickaxe/hatchet tier a strike counts as.</summary>
    public int RamToolTier;
    /// <summary>How much of its speed it keeps having rammed into something solid.</summary>
    public float RamKeepSpeed;

    // Bound config keys, for the Describe() summary. Set in BindConfig.
    public ConfigEntry<bool> Enabled;
    /// <summary>
    /// Seeded from Recipe. When ResetRecipes is set, BindConfig overwrites it for every non-fish
    /// kind.
    /// </summary>
    public ConfigEntry<string> RecipeCfg;
    public ConfigEntry<Station> StationCfg;
    public ConfigEntry<int> StationLevelCfg;
    public ConfigEntry<Boss> RequiredBossCfg;
    /// <summary>
    /// This entry, and the float and int entries after it that carry ranges, are bound with
    /// AcceptableValueRange. BepInEx clamps their values into those ranges.
    /// </summary>
    public ConfigEntry<float> AimPenaltyCfg;
    public ConfigEntry<float> RideStaminaCfg;
    public ConfigEntry<float> MaxSpeedCfg;
    public ConfigEntry<float> BoostCfg;
    public ConfigEntry<float> AccelerationCfg;
    public ConfigEntry<float> TurnSpeedCfg;
    public ConfigEntry<float> HoverHeightCfg;
    public ConfigEntry<float> HopHeightCfg;
    public ConfigEntry<int> AirHopsCfg;
    public ConfigEntry<float> FallGravityCfg;
    public ConfigEntry<float> CrashSpeedCfg;
    public ConfigEntry<float> DeepWaterSpeedCfg;
    public ConfigEntry<float> MaxClimbCfg;
    public ConfigEntry<float> LoadCapacityCfg;
    public ConfigEntry<float> DurabilityCfg;
    public ConfigEntry<string> RepairItemCfg;
    /// <summary>
    /// Describe does not read this. Its default comes from CoreFuel and is forced off for sleds.
    /// </summary>
    public ConfigEntry<bool> CoreFuelCfg;
    public ConfigEntry<float> NoiseCfg;
    public ConfigEntry<float> RamDamageCfg;
    /// <summary>
    /// Bound only for kinds whose Fx is Poison; for every other kind it stays null. That is why
    /// Describe null-checks it, unlike the other entries.
    /// </summary>
    public ConfigEntry<float> PoisonCloudCfg;

    /// <summary>
    /// Private, so instances come only from the static constructor's list. Every other setting
    /// keeps its field default unless an object initializer there sets it.
    /// </summary>
    private HoverLogVariant(string key, string name, string description)
    {
        Key = key;
        Name = name;
        Description = description;
    }

    /// <summary>
    /// Runs once, before the first use of All or any other static member, so the list exists before
    /// Get can search it.
    /// </summary>
    static HoverLogVariant()
    {
        // Any field an entry leaves unset keeps its declared default. For example, AirHops stays
        // 0, RamDamage stays 0, GlowRange stays 3.5 and RepairItem stays null. Only the anglerfish
        // entry overrides the glow's range and intensity (14 and 2.2).
        All = new List<HoverLogVariant>
        {
            new HoverLogVariant("Wood", "Hover Log", "A plain log that floats a little above the ground. Steady and forgiving, but crash into a tree or rock and you're off.")
            {
                // Worked case for the first entry. WoodItem is "Wood", so IsFish is false and
                // CoreFuel is false, which means Lifetime Fuel defaults off. RepairItem is unset,
                // so the Repair Item entry defaults to "Wood". With the boss gate on, Describe
                // lists "station level 2, beat Eikthyr".
                WoodItem = "Wood", Station = Station.Workbench, StationLevel = 2, Boss = Boss.Eikthyr,
                Recipe = "Wood:50,Resin:20,TrophyDeer:4,DeerHide:10",
                TemplateHints = new[] { "wood_pole2", "wood_pole", "wood_beam" },
                Length = 2.6f, Thickness = 1f, Mass = 60f, AimPenalty = 4f, RideStamina = 1.5f,
                MaxSpeed = 7f, Boost = 1.3f, Acceleration = 9f, TurnSpeed = 120f, Grip = 8f,
                HoverHeight = 0.9f, HopHeight = 3f, FallGravity = 1f, CrashSpeed = 7f, DeepWaterSpeed = 0.35f,
                MaxClimb = 30f, LoadCapacity = 210f, Durability = 100f, Noise = 1f,
                Fx = TrailFx.Motes, Glow = new Color(1f, 0.8f, 0.45f),
            },
            new HoverLogVariant("FineWood", "Fine Hover Log", "Light, quick and twitchy. Turns on a coin, but a hard knock throws you off.")
            {
                WoodItem = "FineWood", Station = Station.Forge, StationLevel = 2, Boss = Boss.TheElder,
                Recipe = "FineWood:50,Resin:30,AncientSeed:5,TrollHide:3",
                TemplateHints = new[] { "darkwood_pole", "darkwood_pole4", "darkwood_beam" },
                Length = 2.3f, Thickness = 0.8f, Mass = 35f, AimPenalty = 6f, RideStamina = 3.5f,
                MaxSpeed = 9f, Boost = 1.45f, Acceleration = 16f, TurnSpeed = 170f, Grip = 12f,
                HoverHeight = 0.8f, HopHeight = 3.5f, FallGravity = 1f, CrashSpeed = 6f, DeepWaterSpeed = 0.35f,
                MaxClimb = 35f, LoadCapacity = 130f, Durability = 60f, Noise = 0.8f,
                Fx = TrailFx.Motes, Glow = new Color(0.75f, 0.9f, 1f),
            },
            new HoverLogVariant("RoundLog", "Core Wood Battering Log", "Bulky and slow to get going, but nothing knocks you off it. Rams creatures and fells trees in its way.")
            {
                WoodItem = "RoundLog", Station = Station.Forge, StationLevel = 3, Boss = Boss.TheElder,
                Recipe = "RoundLog:60,Resin:30,AncientSeed:5,TrollHide:5",
                TemplateHints = new[] { "wood_pole_log_4", "wood_pole_log", "wood_log_45", "wood_log_26" },
                Length = 3.6f, Thickness = 1.5f, Mass = 250f, AimPenalty = 2f, RideStamina = 0.8f,
                MaxSpeed = 5.5f, Boost = 1.3f, Acceleration = 6f, TurnSpeed = 65f, Grip = 5f,
                HoverHeight = 0.7f, HopHeight = 2f, FallGravity = 1.3f, CrashSpeed = 0f, DeepWaterSpeed = 0.25f,
                MaxClimb = 32f, LoadCapacity = 490f, Durability = 300f, Noise = 1.6f,
                Fx = TrailFx.Dust, Glow = new Color(1f, 0.6f, 0.3f),
                RamDamage = 90f, RamChop = 1f, RamPickaxe = 0.55f, RamPush = 60f, RamToolTier = 2, RamKeepSpeed = 0.85f,
            },
            new HoverLogVariant("ElderBark", "Ancient Bark Hover Log", "Rides high enough to clear swamp roots and shallow water. It trails a poison cloud that sickens creatures caught in it, and its bark poisons whatever it rams.")
            {
                WoodItem = "ElderBark", Station = Station.Forge, StationLevel = 4, Boss = Boss.Bonemass,
                Recipe = "ElderBark:60,Resin:30,WitheredBone:6,Guck:10",
                TemplateHints = new[] { "wood_pole_log_4", "wood_pole_log" },
                Tint = new Color(0.55f, 0.6f, 0.45f),
                Length = 2.8f, Thickness = 1.15f, Mass = 90f, AimPenalty = 4f, RideStamina = 1.5f,
                MaxSpeed = 7f, Boost = 1.35f, Acceleration = 8f, TurnSpeed = 105f, Grip = 6f,
                HoverHeight = 1.7f, HopHeight = 3f, FallGravity = 0.8f, CrashSpeed = 8f, DeepWaterSpeed = 0.6f,
                MaxClimb = 30f, LoadCapacity = 350f, Durability = 150f, Noise = 0.9f,
                Fx = TrailFx.Poison, Glow = new Color(0.5f, 1f, 0.35f),
                PoisonCloud = 8f, RamDamage = 10f, RamPoison = 3f, RamPush = 20f,
            },
            new HoverLogVariant("YggdrasilWood", "Yggdrasil Hover Log", "Floats and hops highest, can hop again in mid-air, and glides gently down from cliffs, trailing sparks of light.")
            {
                WoodItem = "YggdrasilWood", Station = Station.GaldrTable, StationLevel = 2, Boss = Boss.TheQueen,
                Recipe = "YggdrasilWood:50,Resin:30,DvergrKeyFragment:4,Sap:10",
                TemplateHints = new[] { "yggdrasil_wood_beam", "Yggdrasil_wood_beam", "yggdrasil_wood_pole", "Yggdrasil_wood_pole" },
                Tint = new Color(0.8f, 0.9f, 1.15f),
                Length = 2.8f, Thickness = 1f, Mass = 50f, AimPenalty = 3f, RideStamina = 1.2f,
                MaxSpeed = 9f, Boost = 1.45f, Acceleration = 10f, TurnSpeed = 130f, Grip = 7f,
                HoverHeight = 2.4f, HopHeight = 5f, AirHops = 2, FallGravity = 0.3f, CrashSpeed = 7f, DeepWaterSpeed = 0.45f,
                MaxClimb = 40f, LoadCapacity = 140f, Durability = 120f, Noise = 0.5f,
                Fx = TrailFx.Sparkles, Glow = new Color(0.45f, 0.75f, 1f),
            },
            new HoverLogVariant("Blackwood", "Ashwood Hover Log", "The fastest log there is (just), and it runs hot: it trails embers and anything it rams catches fire.")
            {
                WoodItem = "Blackwood", Station = Station.BlackForge, StationLevel = 2, Boss = Boss.Fader,
                Recipe = "Blackwood:60,Resin:30,BellFragment:3",
                TemplateHints = new[] { "ashwood_pole", "ashwood_beam", "blackwood_pole", "blackwood_beam" },
                Tint = new Color(0.55f, 0.45f, 0.42f),
                Length = 2.7f, Thickness = 1f, Mass = 70f, AimPenalty = 6f, RideStamina = 2f,
                MaxSpeed = 9.5f, Boost = 1.45f, Acceleration = 13f, TurnSpeed = 125f, Grip = 9f,
                HoverHeight = 1f, HopHeight = 3.5f, FallGravity = 1f, CrashSpeed = 9f, DeepWaterSpeed = 0.35f,
                MaxClimb = 35f, LoadCapacity = 180f, Durability = 150f, Noise = 1.2f,
                Fx = TrailFx.Embers, Glow = new Color(1f, 0.45f, 0.15f),
                RamDamage = 15f, RamFire = 25f, RamPush = 30f,
            },
            new HoverLogVariant("Frostwood", "Timberwood Hover Log", "Cut from the frozen trees of the Deep North. Sure-footed on snow and steep ice, floats high and glides far, trailing frost; anything it rams is chilled and slowed.")
            {
                WoodItem = "Frostwood", Station = Station.BlackForge, StationLevel = 3, Boss = Boss.Fader,
                Recipe = "Frostwood:60,Resin:30,FrostCore:3,Ice:10",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Tint = new Color(0.85f, 0.95f, 1.1f),
                Length = 2.9f, Thickness = 1.1f, Mass = 80f, AimPenalty = 3f, RideStamina = 1.3f,
                MaxSpeed = 9.5f, Boost = 1.45f, Acceleration = 12f, TurnSpeed = 130f, Grip = 11f,
                HoverHeight = 1.5f, HopHeight = 4f, AirHops = 1, FallGravity = 0.6f, CrashSpeed = 9f, DeepWaterSpeed = 0.5f,
                MaxClimb = 42f, LoadCapacity = 240f, Durability = 200f, Noise = 0.7f,
                Fx = TrailFx.Sparkles, Glow = new Color(0.6f, 0.85f, 1f),
                RamDamage = 15f, RamFrost = 25f, RamPush = 30f,
            },
            new HoverLogVariant("Sled", "Hover Sled", "A floating sled pulled by a team of two: tamed wolves, or hares harpooned and dragged into harness. Cart-sized chest, a passenger seat, and no stamina cost while it stands still.")
            {
                Sled = true,
                WoodItem = "FineWood", Station = Station.Forge, StationLevel = 2, Boss = Boss.TheElder,
                Recipe = "FineWood:30,Resin:20,DeerHide:10,BronzeNails:30",
                TemplateHints = new[] { "wood_floor", "wood_floor_1x1" },
                Length = 3f, Thickness = 2.4f, Mass = 120f, AimPenalty = 2f, RideStamina = 1f,
                MaxSpeed = 8f, Boost = 1.25f, Acceleration = 8f, TurnSpeed = 90f, Grip = 9f,
                HoverHeight = 0.8f, HopHeight = 1.5f, FallGravity = 1.1f, CrashSpeed = 9f, DeepWaterSpeed = 0.5f,
                MaxClimb = 30f, LoadCapacity = 200f, Durability = 200f, Noise = 1.2f,
                Fx = TrailFx.Dust, Glow = new Color(0.9f, 0.85f, 0.7f),
            },
            new HoverLogVariant("Fish1", "Hover Perch", "A top-level perch, enchanted. The friendliest fish to learn on: steady, light on stamina, and quick over rivers and the sea.")
            {
                WoodItem = "Fish1", Station = Station.Workbench, StationLevel = 2, Boss = Boss.Eikthyr,
                RepairItem = "FishRaw",
                Recipe = "Fish1:1,Resin:10,TrophyDeer:2",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2.3f, Thickness = 0.95f, Mass = 50f, AimPenalty = 3f, RideStamina = 0.6f,
                MaxSpeed = 7.5f, Boost = 1.35f, Acceleration = 10f, TurnSpeed = 130f, Grip = 8f,
                HoverHeight = 0.9f, HopHeight = 3f, FallGravity = 1f, CrashSpeed = 7f, DeepWaterSpeed = 1.6f,
                MaxClimb = 30f, LoadCapacity = 180f, Durability = 90f, Noise = 0.8f,
                Fx = TrailFx.Motes, Glow = new Color(0.8f, 1f, 0.5f),
            },
            new HoverLogVariant("Fish2", "Hover Pike", "A top-level pike, made for the open sea: much faster than a longship over deep water, though slower on land. Long crossings still test your stamina.")
            {
                WoodItem = "Fish2", Station = Station.Forge, StationLevel = 2, Boss = Boss.TheElder,
                RepairItem = "FishRaw",
                Recipe = "Fish2:1,Resin:10,SerpentScale:5",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2.6f, Thickness = 1f, Mass = 60f, AimPenalty = 4f, RideStamina = 0.6f,
                MaxSpeed = 6f, Boost = 1.35f, Acceleration = 9f, TurnSpeed = 120f, Grip = 7f,
                HoverHeight = 0.7f, HopHeight = 3f, FallGravity = 1f, CrashSpeed = 7f, DeepWaterSpeed = 2.2f,
                MaxClimb = 25f, LoadCapacity = 210f, Durability = 110f, Noise = 0.7f,
                Fx = TrailFx.Motes, Glow = new Color(0.35f, 0.8f, 1f),
            },
            new HoverLogVariant("Fish3", "Hover Tuna", "A top-level tuna: the fastest thing on the open sea, and tireless. Out of the water it's a heavy, sluggish lump.")
            {
                WoodItem = "Fish3", Station = Station.Forge, StationLevel = 5, Boss = Boss.Moder,
                RepairItem = "FishRaw",
                Recipe = "Fish3:1,Resin:10,SerpentScale:5",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2.8f, Thickness = 1.2f, Mass = 90f, AimPenalty = 4f, RideStamina = 0.5f,
                MaxSpeed = 5f, Boost = 1.35f, Acceleration = 9f, TurnSpeed = 100f, Grip = 7f,
                HoverHeight = 0.6f, HopHeight = 2.5f, FallGravity = 1.1f, CrashSpeed = 8f, DeepWaterSpeed = 2.7f,
                MaxClimb = 20f, LoadCapacity = 280f, Durability = 140f, Noise = 0.8f,
                Fx = TrailFx.Motes, Glow = new Color(0.3f, 0.55f, 1f),
            },
            new HoverLogVariant("Fish4_cave", "Hover Tetra", "A top-level tetra from the mountain caves. Sure-footed on steep, icy slopes and quick to hop, trailing a glitter of frost.")
            {
                WoodItem = "Fish4_cave", Station = Station.Forge, StationLevel = 5, Boss = Boss.Moder,
                RepairItem = "FishRaw",
                Recipe = "Fish4_cave:1,Resin:10,FreezeGland:5",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2.1f, Thickness = 0.85f, Mass = 40f, AimPenalty = 3f, RideStamina = 0.9f,
                MaxSpeed = 8f, Boost = 1.4f, Acceleration = 12f, TurnSpeed = 150f, Grip = 10f,
                HoverHeight = 1.1f, HopHeight = 4f, AirHops = 1, FallGravity = 0.8f, CrashSpeed = 7f, DeepWaterSpeed = 0.9f,
                MaxClimb = 45f, LoadCapacity = 140f, Durability = 100f, Noise = 0.6f,
                Fx = TrailFx.Sparkles, Glow = new Color(0.6f, 0.9f, 1f),
            },
            new HoverLogVariant("Fish5", "Hover Trollfish", "A top-level trollfish from the swamp: tough, heavy-shouldered and hard to knock off. Rides high over roots and leeches and bowls creatures over.")
            {
                WoodItem = "Fish5", Station = Station.Forge, StationLevel = 4, Boss = Boss.Bonemass,
                RepairItem = "FishRaw",
                Recipe = "Fish5:1,Resin:10,WitheredBone:3",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2.8f, Thickness = 1.3f, Mass = 150f, AimPenalty = 3f, RideStamina = 0.8f,
                MaxSpeed = 6.5f, Boost = 1.3f, Acceleration = 7f, TurnSpeed = 95f, Grip = 7f,
                HoverHeight = 1.6f, HopHeight = 2.5f, FallGravity = 1.1f, CrashSpeed = 0f, DeepWaterSpeed = 1.4f,
                MaxClimb = 26f, LoadCapacity = 420f, Durability = 250f, Noise = 1.3f,
                Fx = TrailFx.Dust, Glow = new Color(0.55f, 0.8f, 0.4f),
                RamDamage = 30f, RamPush = 50f,
            },
            new HoverLogVariant("Fish6", "Hover Herring", "A top-level giant herring: quiet, agile and quick both on the sea and along misty shores. A scout's fish.")
            {
                WoodItem = "Fish6", Station = Station.GaldrTable, StationLevel = 2, Boss = Boss.TheQueen,
                RepairItem = "FishRaw",
                Recipe = "Fish6:1,Resin:10,DvergrKeyFragment:1",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2.5f, Thickness = 0.9f, Mass = 45f, AimPenalty = 4f, RideStamina = 0.9f,
                MaxSpeed = 8.5f, Boost = 1.45f, Acceleration = 14f, TurnSpeed = 170f, Grip = 11f,
                HoverHeight = 1f, HopHeight = 3.5f, FallGravity = 0.8f, CrashSpeed = 7f, DeepWaterSpeed = 1.8f,
                MaxClimb = 33f, LoadCapacity = 140f, Durability = 90f, Noise = 0.4f,
                Fx = TrailFx.Motes, Glow = new Color(0.7f, 0.85f, 1f),
            },
            new HoverLogVariant("Fish7", "Hover Grouper", "A top-level grouper: a broad, sturdy sea cruiser that hauls heavy loads across the water and shoves aside whatever it hits.")
            {
                WoodItem = "Fish7", Station = Station.ArtisanTable, StationLevel = 1, Boss = Boss.Yagluth,
                RepairItem = "FishRaw",
                Recipe = "Fish7:1,Resin:10,GoblinTotem:2",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2.9f, Thickness = 1.35f, Mass = 130f, AimPenalty = 3f, RideStamina = 0.7f,
                MaxSpeed = 6f, Boost = 1.3f, Acceleration = 7f, TurnSpeed = 95f, Grip = 7f,
                HoverHeight = 0.9f, HopHeight = 2.5f, FallGravity = 1.1f, CrashSpeed = 10f, DeepWaterSpeed = 2.1f,
                MaxClimb = 24f, LoadCapacity = 420f, Durability = 220f, Noise = 1.1f,
                Fx = TrailFx.Motes, Glow = new Color(0.9f, 0.75f, 0.5f),
                RamDamage = 25f, RamPush = 60f,
            },
            new HoverLogVariant("Fish8", "Hover Coral Cod", "A top-level coral cod: smooth and steady, the best fish to shoot from, and swift at sea.")
            {
                WoodItem = "Fish8", Station = Station.ArtisanTable, StationLevel = 1, Boss = Boss.Yagluth,
                RepairItem = "FishRaw",
                Recipe = "Fish8:1,Resin:10,GoblinTotem:2",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2.5f, Thickness = 1.05f, Mass = 70f, AimPenalty = 1f, RideStamina = 0.7f,
                MaxSpeed = 7f, Boost = 1.35f, Acceleration = 10f, TurnSpeed = 125f, Grip = 9f,
                HoverHeight = 1f, HopHeight = 3f, FallGravity = 1f, CrashSpeed = 8f, DeepWaterSpeed = 2f,
                MaxClimb = 30f, LoadCapacity = 210f, Durability = 130f, Noise = 0.8f,
                Fx = TrailFx.Motes, Glow = new Color(1f, 0.55f, 0.45f),
            },
            new HoverLogVariant("Fish9", "Hover Anglerfish", "A top-level anglerfish whose lure lights the way: a bright lamp for night rides and dark mist, and quiet with it.")
            {
                WoodItem = "Fish9", Station = Station.GaldrTable, StationLevel = 2, Boss = Boss.TheQueen,
                RepairItem = "FishRaw",
                Recipe = "Fish9:1,Resin:10,DvergrKeyFragment:1",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2.4f, Thickness = 1.15f, Mass = 70f, AimPenalty = 3f, RideStamina = 0.8f,
                MaxSpeed = 7.5f, Boost = 1.4f, Acceleration = 10f, TurnSpeed = 130f, Grip = 8f,
                HoverHeight = 1.3f, HopHeight = 3.5f, FallGravity = 0.7f, CrashSpeed = 7f, DeepWaterSpeed = 1.8f,
                MaxClimb = 32f, LoadCapacity = 180f, Durability = 120f, Noise = 0.5f,
                Fx = TrailFx.Sparkles, Glow = new Color(0.55f, 1f, 0.85f),
                GlowRange = 14f, GlowIntensity = 2.2f,
            },
            new HoverLogVariant("Fish10", "Hover Salmon", "A top-level northern salmon: born to leap. Hops high, leaps again in mid-air, and runs fast through icy northern seas.")
            {
                WoodItem = "Fish10", Station = Station.BlackForge, StationLevel = 2, Boss = Boss.Fader,
                RepairItem = "FishRaw",
                Recipe = "Fish10:1,Resin:10,BellFragment:1",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2.5f, Thickness = 0.95f, Mass = 55f, AimPenalty = 4f, RideStamina = 0.9f,
                MaxSpeed = 8.5f, Boost = 1.45f, Acceleration = 12f, TurnSpeed = 140f, Grip = 9f,
                HoverHeight = 1.2f, HopHeight = 5f, AirHops = 1, FallGravity = 0.7f, CrashSpeed = 8f, DeepWaterSpeed = 2.1f,
                MaxClimb = 36f, LoadCapacity = 180f, Durability = 130f, Noise = 0.7f,
                Fx = TrailFx.Sparkles, Glow = new Color(1f, 0.6f, 0.5f),
            },
            new HoverLogVariant("Fish11", "Hover Magmafish", "A top-level magmafish, still smouldering: trails embers, sets what it rams on fire, and runs fast across the Ashlands.")
            {
                WoodItem = "Fish11", Station = Station.BlackForge, StationLevel = 2, Boss = Boss.Fader,
                RepairItem = "FishRaw",
                Recipe = "Fish11:1,Resin:10,BellFragment:1",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2.5f, Thickness = 1f, Mass = 70f, AimPenalty = 4f, RideStamina = 1f,
                MaxSpeed = 9f, Boost = 1.45f, Acceleration = 12f, TurnSpeed = 130f, Grip = 9f,
                HoverHeight = 1.1f, HopHeight = 3.5f, FallGravity = 1f, CrashSpeed = 9f, DeepWaterSpeed = 1.5f,
                MaxClimb = 35f, LoadCapacity = 180f, Durability = 150f, Noise = 1f,
                Fx = TrailFx.Embers, Glow = new Color(1f, 0.4f, 0.1f),
                RamDamage = 15f, RamFire = 30f, RamPush = 30f,
            },
            new HoverLogVariant("Fish12", "Hover Pufferfish", "A top-level pufferfish, puffed up and prickly: anything it rams is poisoned, and it trails a toxic cloud.")
            {
                WoodItem = "Fish12", Station = Station.Forge, StationLevel = 5, Boss = Boss.Moder,
                RepairItem = "FishRaw",
                Recipe = "Fish12:1,Resin:10,SerpentScale:5",
                TemplateHints = new[] { "wood_pole2", "wood_pole" },
                Length = 2f, Thickness = 1.4f, Mass = 60f, AimPenalty = 4f, RideStamina = 0.8f,
                MaxSpeed = 7f, Boost = 1.35f, Acceleration = 9f, TurnSpeed = 120f, Grip = 8f,
                HoverHeight = 1.2f, HopHeight = 3f, FallGravity = 0.8f, CrashSpeed = 8f, DeepWaterSpeed = 1.8f,
                MaxClimb = 30f, LoadCapacity = 180f, Durability = 120f, Noise = 0.8f,
                Fx = TrailFx.Poison, Glow = new Color(0.9f, 1f, 0.4f),
                PoisonCloud = 6f, RamDamage = 10f, RamPoison = 20f, RamPush = 25f,
            },
        };
    }

    /// <summary>The variant with this key, or null if there is none.</summary>
    public static HoverLogVariant Get(string key)
    {
        // Linear scan that returns the first variant whose key matches. With around twenty
        // entries, the cost is small.
        foreach (HoverLogVariant variant in All)
        {
            // String == compares ordinally and is case-sensitive, so "wood" does not find "Wood".
            // A null key matches nothing and returns null rather than throwing.
            if (variant.Key == key)
                return variant;
        }
        // Callers must handle null, which is returned for an unknown or misspelled key.
        return null;
    }

    /// <summary>Whether the log is made from a fish.</summary>
    public bool IsFish => WoodItem.StartsWith("Fish");

    /// <summary>
    /// For example, Key "Fish4_cave" gives "CyreRa_HoverLog_Fish4_cave". Because keys are distinct,
    /// so are the prefab names.
    /// </summary>
    public string PrefabName => "CyreRa_HoverLog_" + Key;

    /// <summary>Default for the Lifetime Fuel setting: fish and the rarer woods.</summary>
    public bool CoreFuel => IsFish || WoodItem == "RoundLog" || WoodItem == "ElderBark" || WoodItem == "YggdrasilWood" || WoodItem == "Blackwood" || WoodItem == "Frostwood";

    /// <summary>Whether the player may build this log: always when the boss gate is off, no
    /// boss is needed or the player has no-cost on; otherwise once the boss's global key or
    /// the player's own key is set.</summary>
    public bool Unlocked(Player player)
    {
        // Reads the configured boss, not the Boss field, so a changed Required Boss setting takes
        // effect. This also means BindConfig must already have run.
        string gate = CyreRaPlugin.BossKey(RequiredBossCfg.Value);
        // Any one of the three cases returns true right away, before the world key or the player's
        // own key is looked up. The first is the gate switched off, the second an empty key from
        // BossKey, and the third the no-cost cheat.
        if (!CyreRaPlugin.BossGate.Value || gate.Length == 0 || player.NoCostCheat())
            return true;
        // ZoneSystem.instance is null-checked because it may not exist yet. When it is missing,
        // the check moves on to the player's own unique key instead of failing.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(gate))
            return true;
        // The last chance to pass: a key recorded on this player, even if the world-wide key is
        // not set.
        return player.HaveUniqueKey(gate);
    }

    /// <summary>Rider-facing summary for the hover text and the in-game help, from the current
    /// config values.</summary>
    public string Describe()
    {
        // Wraps a label in a Unity rich-text colour tag, so the result is meant for UI text that
        // renders rich text.
        string Label(string label) => "<color=orange>" + label + "</color>";

        // Looks for a period followed by a space, so a final period with nothing after it does not
        // count as a break.
        int dot = Description.IndexOf(". ");
        // For the plain log, dot lands on the period after "ground", and body becomes "A plain log
        // that floats a little above the ground." with a newline. If there is no ". ", dot is -1
        // and the whole description is kept. The dot > 0 test also sends a match at index 0 to the
        // whole-text branch.
        string body = (dot > 0 ? Description.Substring(0, dot + 1) : Description) + "\n";

        // Collects the requirements, which are joined into a single "Needs" line.
        var needs = new List<string>();
        // Level 1 is the lowest the config allows, so only higher levels are worth showing.
        if (StationLevelCfg.Value > 1)
            needs.Add($"station level {StationLevelCfg.Value}");
        // The boss is shown only while the gate is on, which matches when Unlocked enforces it.
        if (CyreRaPlugin.BossGate.Value && RequiredBossCfg.Value != Boss.None)
        {
            // Two bosses get a spaced name. Every other enum value is shown by its own name, for
            // example "Bonemass".
            string requiredBoss = RequiredBossCfg.Value switch
            {
                Boss.TheElder => "The Elder",
                Boss.TheQueen => "The Queen",
                _ => RequiredBossCfg.Value.ToString(),
            };
            needs.Add("beat " + requiredBoss);
        }
        // Only fish kinds add this, and only when the fish-quality setting is above 1. For
        // example, a setting of 3 adds "a level 3 fish".
        if (IsFish && CyreRaPlugin.FishQuality.Value > 1)
            needs.Add($"a level {CyreRaPlugin.FishQuality.Value} fish");
        // If there is no requirement, the Needs line and its blank line before it are left out
        // entirely.
        if (needs.Count > 0)
            body += "\n" + Label("Needs") + " " + string.Join(", ", needs);

        // Sleds return early with fixed team and carry text, so none of the speed, hover, rider,
        // load or ram lines below are built for them.
        if (Sled)
        {
            body += "\n" + Label("Team") + " 2 tamed wolves (strong) or harpooned hares (fast); stars make them better";
            body += "\n" + Label("Carries") + " a cart-sized chest and a passenger; the team's strength sets the load";
            // The "0.#" format drops a trailing zero: 1 shows as "1" and 1.5 as "1.5".
            body += $"\n{Label("Rider")} {RideStaminaCfg.Value:0.#} stamina/s while moving, none standing still";
            return body;
        }
        // For the Yggdrasil log, HopHeight 5 and AirHops 2 give "hop 5 m +2 air". With no air hops
        // the suffix is dropped, and with a hop height of 0 it reads "no hop".
        string hop = HopHeightCfg.Value > 0f
            ? $"hop {HopHeightCfg.Value:0.#} m" + (AirHopsCfg.Value > 0 ? $" +{AirHopsCfg.Value} air" : "")
            : "no hop";
        // For the pike, this reads "Speed 6 m/s (x1.35), sea 220%, turns 120°/s". The sea
        // percentage is DeepWaterSpeed times 100, rounded.
        body += $"\n{Label("Speed")} {MaxSpeedCfg.Value:0.#} m/s (x{BoostCfg.Value:0.##}), sea {DeepWaterSpeedCfg.Value * 100f:0}%, turns {TurnSpeedCfg.Value:0}°/s";
        // "glides" appears only when fall gravity is below 0.75. That holds for the Yggdrasil log
        // (0.3), the timberwood log (0.6) and the 0.7 fish, but not for 0.8.
        body += $"\n{Label("Hover")} {HoverHeightCfg.Value:0.#} m, {hop}, climbs {MaxClimbCfg.Value:0}°" + (FallGravityCfg.Value < 0.75f ? ", glides" : "");
        // A stamina value of 0 reads "no stamina", and a crash speed of 0 reads "never thrown".
        // The battering log and the trollfish both have crash speed 0.
        body += $"\n{Label("Rider")} " + (RideStaminaCfg.Value > 0f ? $"{RideStaminaCfg.Value:0.#} stamina/s" : "no stamina") +
            ", " + (CrashSpeedCfg.Value > 0f ? $"thrown at {CrashSpeedCfg.Value:0.#} m/s" : "never thrown") +
            $", aim +{AimPenaltyCfg.Value:0.#}°";
        // Noise gets a word only outside the band from 0.75 to 1.25. The battering log (1.6) reads
        // "loud", the Yggdrasil log (0.5) reads "quiet", and 1.0 adds nothing. Durability is shown
        // only while wear is enabled.
        body += $"\n{Label("Carries")} {LoadCapacityCfg.Value:0}" +
            (CyreRaPlugin.WearEnabled.Value ? $", durability {DurabilityCfg.Value:0}" : "") +
            (NoiseCfg.Value < 0.75f ? ", quiet" : NoiseCfg.Value > 1.25f ? ", loud" : "");
        // Holds the ram and poison-cloud parts, which are joined with semicolons into a single
        // "Special" line.
        var special = new List<string>();
        // Whether the ram text appears at all depends on the configured damage. The effect words
        // that follow come from the fields, which have no config entries.
        if (RamDamageCfg.Value > 0f)
        {
            // For the battering log this grows to "ram 90, fells trees, mines rock and ore".
            string s = $"ram {RamDamageCfg.Value:0}";
            if (RamChop > 0f) s += ", fells trees";
            if (RamPickaxe > 0f) s += ", mines rock and ore";
            if (RamPoison > 0f) s += ", poisons";
            if (RamFire > 0f) s += ", burns";
            if (RamFrost > 0f) s += ", chills";
            special.Add(s);
        }
        // The null check covers kinds that never had this entry bound. For the pufferfish the
        // Special line reads "ram 10, poisons; poison cloud 6".
        if (PoisonCloudCfg != null && PoisonCloudCfg.Value > 0f)
            special.Add($"poison cloud {PoisonCloudCfg.Value:0}");
        if (special.Count > 0)
            body += $"\n{Label("Special")} " + string.Join("; ", special);
        // Each section added above starts with "\n", so the result has no trailing newline.
        return body;
    }

    /// <summary>Binds the config keys for this log and puts back the defaults that a reset
    /// flag asks for.</summary>
    public void BindConfig(ConfigFile config)
    {
        // The sled, for example, gets the section "Log - Hover Sled".
        string section = "Log - " + Name;
        // Unlike the other entries, this default is the same for every kind and does not come from
        // a field.
        Enabled = config.Bind(section, "Buildable", true,
            "Shows this log in the hammer's build menu. Logs already built stay rideable either way. Takes effect after a restart.");
        // The variant's own Recipe string is the default. Once the file holds a value, the file
        // value is what gets read.
        RecipeCfg = config.Bind(section, "Recipe", Recipe,
            "What it costs to build, as Item:Amount pairs separated by commas, using the game's item names (for example Wood, Resin, TrophyDeer, AncientSeed, WitheredBone, DvergrKeyFragment, BellFragment). Unknown items are skipped with a warning in the log.");
        StationCfg = config.Bind(section, "Crafting Station", Station, "The crafting station it has to be built near.");
        // The range keeps the level between 1 and 10 whatever is written in the file.
        StationLevelCfg = config.Bind(section, "Crafting Station Level", StationLevel, new ConfigDescription(
            "The level that station needs (upgraded with its extensions, like the Forge's bellows and anvils) to build this log.",
            new AcceptableValueRange<int>(1, 10)));
        // The default is the Boss field. Unlocked and Describe both read this entry, not the
        // field.
        RequiredBossCfg = config.Bind(section, "Required Boss", Boss,
            "The boss that has to be defeated first, when Require Boss Kills (3 - Balance) is on. None: no boss needed.");
        // The aim penalty is capped at 45 degrees.
        AimPenaltyCfg = config.Bind(section, "Aim Penalty", AimPenalty,
            new ConfigDescription("Extra spread, in degrees, on arrows and other projectiles fired from this log, even standing still. Speed adds more on top (see Aim Penalty Per Speed).",
            new AcceptableValueRange<float>(0f, 45f)));
        // A value of 0 is allowed here, and Describe then shows "no stamina".
        RideStaminaCfg = config.Bind(section, "Riding Stamina Per Second", RideStamina,
            new ConfigDescription("Stamina it takes to keep your balance, drained the whole time you ride (and stamina doesn't regenerate meanwhile). When it runs out you lose your grip and fall off. 0 makes riding free.",
            new AcceptableValueRange<float>(0f, 20f)));
        // The lower bound of 1 keeps the top speed positive.
        MaxSpeedCfg = config.Bind(section, "Top Speed", MaxSpeed,
            new ConfigDescription("Top speed in metres per second without boost. A running player does about 7, a ridden Lox a little more. Heavy loads lower it (see Load Capacity).",
            new AcceptableValueRange<float>(1f, 60f)));
        // The lower bound of 1 means boost can never slow the log down.
        BoostCfg = config.Bind(section, "Boost Multiplier", Boost,
            new ConfigDescription("Top speed multiplier while holding Run (Shift).",
            new AcceptableValueRange<float>(1f, 4f)));
        AccelerationCfg = config.Bind(section, "Acceleration", Acceleration,
            new ConfigDescription("How quickly it speeds up, in metres per second per second.",
            new AcceptableValueRange<float>(0.5f, 60f)));
        TurnSpeedCfg = config.Bind(section, "Turn Speed", TurnSpeed,
            new ConfigDescription("How fast it turns, in degrees per second.",
            new AcceptableValueRange<float>(10f, 720f)));
        // A hover height of at least 0.2 m keeps the log from being configured to sit flush with
        // the ground.
        HoverHeightCfg = config.Bind(section, "Hover Height", HoverHeight,
            new ConfigDescription("How high it floats above ground or water, in metres.",
            new AcceptableValueRange<float>(0.2f, 10f)));
        // Zero is in range, so hopping can be switched off.
        HopHeightCfg = config.Bind(section, "Hop Height", HopHeight,
            new ConfigDescription("How high a hop (Jump key) lifts the log above its hover height, in metres. 0 turns hopping off.",
            new AcceptableValueRange<float>(0f, 20f)));
        // Allows up to five mid-air hops.
        AirHopsCfg = config.Bind(section, "Air Hops", AirHops,
            new ConfigDescription("Extra hops you can make in mid-air before touching down again.",
            new AcceptableValueRange<int>(0, 5)));
        // The lower bound of 0.05 keeps fall gravity above zero.
        FallGravityCfg = config.Bind(section, "Fall Gravity", FallGravity,
            new ConfigDescription("Gravity multiplier when it's well above its hover height, like after driving off a cliff. Lower glides further.",
            new AcceptableValueRange<float>(0.05f, 3f)));
        // Zero is in range and means the rider is never thrown.
        CrashSpeedCfg = config.Bind(section, "Crash Speed", CrashSpeed,
            new ConfigDescription("Hitting a tree, rock or wall this hard (speed lost in the impact, metres per second) throws you off. 0 means it never throws you.",
            new AcceptableValueRange<float>(0f, 50f)));
        // The bound of 3 is above the largest listed default, the tuna's 2.7.
        DeepWaterSpeedCfg = config.Bind(section, "Deep Water Speed", DeepWaterSpeed,
            new ConfigDescription("Over deep water the log sinks to skim the surface and its top speed is multiplied by this. 1 makes deep water no different from land; above 1 it is faster at sea (the Hover Pike).",
            new AcceptableValueRange<float>(0.05f, 3f)));
        // Climb angle is limited to between 5 and 80 degrees.
        MaxClimbCfg = config.Bind(section, "Max Climb Angle", MaxClimb,
            new ConfigDescription("Steepest slope, in degrees, the log can drive up. Steeper ground stops it (hop over it or go round), and the nose never tips further than this.",
            new AcceptableValueRange<float>(5f, 80f)));
        // This range is wide, from 10 to 5000.
        LoadCapacityCfg = config.Bind(section, "Load Capacity", LoadCapacity,
            new ConfigDescription("The inventory weight (your carry weight, gear included) where it starts to really struggle. Every bit of weight slows it, lowers it and dulls its handling a little; past this it gets bad fast (see Performance At Load Capacity and Overload Falloff under 3 - Balance).",
            new AcceptableValueRange<float>(10f, 5000f)));
        // The minimum of 1 keeps durability above zero.
        DurabilityCfg = config.Bind(section, "Durability", Durability,
            new ConfigDescription("How much wear (crashes, rams, riding) it takes before it's too battered to fly. See 5 - Wear.",
            new AcceptableValueRange<float>(1f, 5000f)));
        // Fish kinds default to "FishRaw", while the woods default to their own wood. For example,
        // the sled's default is "FineWood".
        RepairItemCfg = config.Bind(section, "Repair Item", RepairItem ?? WoodItem,
            "What repairs it (the game's item name): Shift+E on a worn log uses these before adding fuel. Each fixes Repair Per Item wear (see 5 - Wear).");
        // The battering log and every fish default to on. The plain log, the fine log and the sled
        // default to off.
        CoreFuelCfg = config.Bind(section, "Lifetime Fuel", CoreFuel && !Sled,
            "On: one Lifetime Fuel Item (a Surtling core, see 4 - Fuel) fuels it for good.");
        // A noise value of 0 is allowed.
        NoiseCfg = config.Bind(section, "Noise", Noise,
            new ConfigDescription("Multiplies how far away creatures hear you riding it (see Noise settings under 3 - Balance).",
                new AcceptableValueRange<float>(0f, 5f)));
        // Put back the defaults the reset flags ask for.
        if (CyreRaPlugin.ResetV5 && Key == "RoundLog")
        {
            // Setting Value after Bind replaces whatever was loaded from the file. It needs the
            // entry to be bound already, and here it applies only to the battering log.
            AccelerationCfg.Value = Acceleration;
            // This is part of the same battering-log-only reset, putting back the default climb
            // angle.
            MaxClimbCfg.Value = MaxClimb;
        }
        // Unlike the ResetV5 block, this applies to every kind.
        if (CyreRaPlugin.ResetLoads)
            LoadCapacityCfg.Value = LoadCapacity;
        // Fish recipes are kept as they are when the reset flag is set, while every other kind
        // gets its default back.
        if (CyreRaPlugin.ResetRecipes && !IsFish)
            RecipeCfg.Value = Recipe;
        // Top speed and boost are reset together for every kind.
        if (CyreRaPlugin.ResetSpeeds)
        {
            // Puts back the default top speed.
            MaxSpeedCfg.Value = MaxSpeed;
            // Puts back the default boost multiplier.
            BoostCfg.Value = Boost;
        }
        // This entry is bound after the reset block above. Its own ResetV5 reset therefore follows
        // separately, once the entry exists.
        RamDamageCfg = config.Bind(section, "Ram Damage", RamDamage,
            new ConfigDescription("Damage dealt at full speed to what the log runs into. Scales down at lower speeds. 0 turns ramming off.",
                new AcceptableValueRange<float>(0f, 500f)));
        if (CyreRaPlugin.ResetV5 && Key == "RoundLog")
        {
            // Only the battering log gets its default of 90 put back.
            RamDamageCfg.Value = RamDamage;
        }
        // Only logs that trail a poison cloud get this entry.
        if (Fx == TrailFx.Poison)
        {
            // Only the ancient bark log and the pufferfish use the poison trail. Every other kind
            // skips this bind and keeps PoisonCloudCfg null.
            PoisonCloudCfg = config.Bind(section, "Poison Cloud Damage", PoisonCloud,
                new ConfigDescription("Poison dealt to each creature caught in the trailing cloud, at most once a second. 0 keeps the cloud just for looks.",
                new AcceptableValueRange<float>(0f, 100f)));
        }
    }
}
