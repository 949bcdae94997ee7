/*
 * Sets up the plugin when the mod loader starts it: Awake binds the shared settings to the
 * plugin's config file and keeps each entry in a static field, so other code can read current
 * values through the class without holding a plugin reference. Between binding the shared settings
 * and letting each log variant bind its own, a stored balance stamp decides which settings get
 * rewritten, and four static flags carry that decision while the variants bind. Afterwards the
 * flags are cleared and the stamp is raised. Any setting change triggers a refresh of the build
 * pieces, Harmony patches are applied only after every shared entry exists, and three small
 * lookups turn enums into fixed strings.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyreRa;

/// <summary>
/// Tag object passed in a ConfigDescription; it carries a drawer delegate that a settings UI can
/// call to draw an entry in place of its default control.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    /// <summary>
    /// Receives the entry being drawn; null leaves the entry with the UI's ordinary control.
    /// </summary>
    public Action<ConfigEntryBase>? CustomDrawer;
}

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
public class CyreRaPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id at the end of Awake, so the patches are registered
    /// under the same id as the plugin.
    /// </summary>
    internal const string PluginGUID = "com.landenex.cyrera";
    internal const string PluginName = "CyreRa";
    internal const string PluginVersion = "1.23.0";

    /// <summary>
    /// Set first thing in Awake; the static reload drawer needs it to reach this plugin's Config,
    /// so that drawer must not run before Awake.
    /// </summary>
    private static CyreRaPlugin instance = null!;
    /// <summary>
    /// Assigned from the loader-provided Logger before any binding, so the rebalance message later
    /// in Awake can already use it.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Log = null!;

    // Riding.
    internal static ConfigEntry<SteeringMode> Steering = null!;
    /// <summary>
    /// All of these statics stay null until Awake assigns them, so reading .Value on any of them
    /// earlier throws.
    /// </summary>
    internal static ConfigEntry<RiderPose> Pose = null!;
    internal static ConfigEntry<bool> BossGate = null!;
    internal static ConfigEntry<float> SeatHeight = null!;
    internal static ConfigEntry<bool> MountedCombat = null!;
    internal static ConfigEntry<bool> Disguise = null!;
    internal static ConfigEntry<bool> FishDisguise = null!;
    internal static ConfigEntry<CombatStance> Stance = null!;
    internal static ConfigEntry<bool> PitchControl = null!;
    /// <summary>
    /// Range 0 to 20 degrees; by its description 0 switches the sway and bob off entirely.
    /// </summary>
    internal static ConfigEntry<float> FishWiggle = null!;
    internal static ConfigEntry<KeyboardShortcut> FreeLookKey = null!;
    internal static ConfigEntry<float> MaxPitch = null!;
    internal static ConfigEntry<float> RidingReach = null!;
    /// <summary>
    /// A share of the full hover height, clamped to 0.1–1, so the resting height is always a
    /// fraction of it and never above it.
    /// </summary>
    internal static ConfigEntry<float> RestHoverHeight = null!;
    /// <summary>
    /// Range 0 to 3 seconds; 0 means a passenger is held only while actually touching the deck.
    /// </summary>
    internal static ConfigEntry<float> PassengerGrip = null!;
    internal static ConfigEntry<ModelStyle> Model = null!;

    // Effects: hover glow and the per-wood particle trail.
    internal static ConfigEntry<bool> Glow = null!;
    internal static ConfigEntry<bool> Trails = null!;
    /// <summary>
    /// These two multipliers are clamped by their ranges, so opacity can go up to double and
    /// density never falls below a tenth.
    /// </summary>
    internal static ConfigEntry<float> TrailOpacity = null!;
    internal static ConfigEntry<float> TrailDensity = null!;

    // Balance.
    internal static ConfigEntry<float> BoostStamina = null!;
    /// <summary>
    /// Both stamina costs are clamped to 0–50, and 0 means no cost at all.
    /// </summary>
    internal static ConfigEntry<float> HopStamina = null!;
    internal static ConfigEntry<float> DeepWaterDepth = null!;
    internal static ConfigEntry<float> AimPenaltyPerSpeed = null!;

    // Fuel, and how much eitr helps hold the log up.
    internal static ConfigEntry<string> FuelItem = null!;
    /// <summary>
    /// The range starts at 1, so a capacity of zero cannot be stored.
    /// </summary>
    internal static ConfigEntry<int> FuelCapacity = null!;
    /// <summary>
    /// 0 is allowed and, by its description, turns fuel off rather than making a log unable to fly.
    /// </summary>
    internal static ConfigEntry<float> FuelPerMinute = null!;
    /// <summary>
    /// Bound under the Balance section even though it sits beside the fuel fields, so it shows with
    /// the balance settings.
    /// </summary>
    internal static ConfigEntry<float> EitrPerSecond = null!;
    /// <summary>
    /// Clamped to 0–1, so eitr can only lower the stamina drain, never raise it; 0 removes the
    /// drain while eitr helps.
    /// </summary>
    internal static ConfigEntry<float> EitrStaminaFactor = null!;
    internal static ConfigEntry<KeyboardShortcut> TakeFuelKey = null!;

    // Lifetime fuel: consumables that never run out (Core Wood and later).
    internal static ConfigEntry<string> CoreFuelItem = null!;
    internal static ConfigEntry<bool> DrainWhenStill = null!;
    internal static ConfigEntry<bool> NoMetal = null!;
    /// <summary>
    /// Clamped to 1–10 while fish are described as caught at 1 to 5, so values from 6 upward exceed
    /// the stated catch range.
    /// </summary>
    internal static ConfigEntry<int> FishQuality = null!;
    /// <summary>
    /// Performance share at exactly full load, clamped to 0.1–1; 1 means weight up to capacity has
    /// no effect.
    /// </summary>
    internal static ConfigEntry<float> LoadAtCapacity = null!;
    /// <summary>
    /// Extra loss per 100% over capacity; with the defaults the description's figure works out as
    /// 0.7 − 1.2 × 0.5 = 0.1, the 10% it quotes.
    /// </summary>
    internal static ConfigEntry<float> OverloadFalloff = null!;

    // The rider's animations.
    internal static ConfigEntry<CrouchAction> Crouch = null!;

    /// <summary>
    /// Off by default; when on it only adds log output and does not change behaviour.
    /// </summary>
    internal static ConfigEntry<bool> SyncDebug = null!;

    // Sled teams.
    internal static ConfigEntry<KeyboardShortcut> HitchKey = null!;
    /// <summary>
    /// A comma-separated list of colon-separated fields, edited through a custom drawer instead of
    /// a plain text box.
    /// </summary>
    internal static ConfigEntry<string> SledAnimals = null!;
    internal static ConfigEntry<KeyboardShortcut> UnhitchKey = null!;
    internal static ConfigEntry<string> HareFood = null!;
    /// <summary>
    /// Fractions per star: at 0.08 a two-star animal gets 16% more speed.
    /// </summary>
    internal static ConfigEntry<float> StarSpeedBonus = null!;
    internal static ConfigEntry<float> StarStrengthBonus = null!;
    internal static ConfigEntry<float> TeamDamage = null!;
    internal static ConfigEntry<float> FeedHeal = null!;
    internal static ConfigEntry<float> TeamRegen = null!;

    // Creature noise: how attractive a moving log is to wildlife.
    internal static ConfigEntry<float> NoiseAtRest = null!;
    internal static ConfigEntry<float> NoiseAtSpeed = null!;

    // Wear and damage: crashes, rams, and repairs.
    internal static ConfigEntry<bool> WearEnabled = null!;
    internal static ConfigEntry<float> CrashWear = null!;
    internal static ConfigEntry<float> RamWear = null!;
    internal static ConfigEntry<float> RepairPerItem = null!;
    internal static ConfigEntry<bool> RamBuildings = null!;
    /// <summary>
    /// Rebalance flags, true only for configs whose stamp is below each threshold; Awake clears all
    /// four again before it returns.
    /// </summary>
    internal static bool ResetSpeeds;
    internal static bool ResetRecipes;
    internal static bool ResetLoads;
    internal static bool ResetV5;
    /// <summary>
    /// Stamp value that counts as fully up to date; stamps below it trigger the rewrites in Awake.
    /// </summary>
    const int CurrentBalanceVersion = 6;
    internal static ConfigEntry<bool> RamFriendlies = null!;

    /// <summary>
    /// Straddle and Surf both fall to the default arm, so they share the same attach animation. The
    /// value is recomputed on every read, so it follows Pose as soon as it changes.
    /// </summary>
    internal static string AttachAnimation => Pose.Value switch
    {
        RiderPose.SideSaddle => "attach_chair",
        RiderPose.LieDown => "attach_bed",
        _ => "attach_lox",
    };

    /// <summary>
    /// Any value outside the seven listed bosses falls to the default arm rather than throwing.
    /// </summary>
    internal static string BossKey(Boss boss) => boss switch
    {
        Boss.Eikthyr => "defeated_eikthyr",
        Boss.TheElder => "defeated_gdking",
        Boss.Bonemass => "defeated_bonemass",
        Boss.Moder => "defeated_dragon",
        Boss.Yagluth => "defeated_goblinking",
        Boss.TheQueen => "defeated_queen",
        Boss.Fader => "defeated_fader",
        _ => "",
    };

    /// <summary>
    /// Workbench is the fallback, so any station without its own arm is treated as the workbench.
    /// </summary>
    internal static string StationPrefab(Station station) => station switch
    {
        Station.Forge => "forge",
        Station.Stonecutter => "piece_stonecutter",
        Station.ArtisanTable => "piece_artisanstation",
        Station.GaldrTable => "piece_magetable",
        Station.BlackForge => "blackforge",
        _ => "piece_workbench",
    };

    /// <summary>
    /// Order matters here: logging first, then shared entries, then the stamp-driven rewrites
    /// around the per-variant binding, then the change hook, then patches.
    /// </summary>
    private void Awake()
    {
        instance = this;
        Log = Logger;

        // Bind returns the value already stored in the file when one exists; the default given
        // here is used only when the key is missing.
        Steering = Config.Bind("1 - Riding", "Steering", SteeringMode.Camera,
            "Camera: the log turns toward where you look (like the Lox) and A/D strafe. Keys: A/D turn the log and the camera is free.");
        Pose = Config.Bind("1 - Riding", "Riding Pose", RiderPose.Surf,
            "How you ride. Straddle: astride like the Lox saddle. SideSaddle: sitting sideways, like a chair. Surf: standing on it like a surfboard. LieDown: flat on your back. Takes effect next time you get on.");
        // Entries with an AcceptableValueRange are clamped into that range, so out-of-range hand
        // edits in the file do not survive loading.
        SeatHeight = Config.Bind("1 - Riding", "Seat Height", 0.25f,
            new ConfigDescription("How far above the log's centre the rider sits, in metres. Only affects logs that load after you change it.", new AcceptableValueRange<float>(-0.5f, 1.5f)));
        MountedCombat = Config.Bind("1 - Riding", "Mounted Combat", true,
            "Attack, use bows and block while riding. Off: attacking gets you off the log, like on the Lox.");
        Disguise = Config.Bind("1 - Riding", "Vanilla Disguise", true,
            "Saves hover logs as a vanilla fallen-tree log, so players without the mod see a tree log floating along with the rider (they can't ride or chop it). Modded players still see the real log. Applies to logs as they load.");
        FishDisguise = Config.Bind("1 - Riding", "Fish Show As Fish", true,
            "With Vanilla Disguise on, fish logs show to players without the mod as their vanilla fish (at the fish's normal size) instead of a tree log. Risk: a player without the mod who ends up owning a parked fish log can pick it up, which deletes it. Off shows them as tree logs, which can't be picked up. Applies to logs as they load.");
        Crouch = Config.Bind("1 - Riding", "Crouch Action", CrouchAction.Lower,
            "What holding Crouch (Ctrl) does while riding. Lower: the log sinks right down and creeps along, for squeezing under things and into portals. Brake: stops hard.");
        Stance = Config.Bind("1 - Riding", "Combat Stance", CombatStance.Stand,
            "Stand: the rider stands up on the log to attack, draw a bow or block, then sits back down. Seated (experimental): stays seated while fighting; if attacks don't animate or land this way, switch back to Stand.");
        PitchControl = Config.Bind("1 - Riding", "Pitch With Look", true,
            "Looking up tips the log's nose up so it rides higher at speed and clears rising ground; looking down dips it to ride lower and dive faster.");
        FishWiggle = Config.Bind("1 - Riding", "Fish Swim Wiggle", 7f,
            new ConfigDescription("Fish logs swim rather than steer: they turn toward where you look lazily and dive and climb with your look more than wood does. Their model bobs gently and its tail sways by up to this many degrees (the rider and camera stay steady). 0 turns the sway and bob off.", new AcceptableValueRange<float>(0f, 20f)));
        FreeLookKey = Config.Bind("1 - Riding", "Free Look Key", new KeyboardShortcut(KeyCode.LeftAlt),
            "With camera steering, hold this to look around without turning the log. Standing still, you can always look around freely.");
        RestHoverHeight = Config.Bind("1 - Riding", "Hover Height At Rest", 0.4f,
            new ConfigDescription("Logs hover at their full Hover Height only while moving. Standing still or parked, they sink to this share of it (and rise back to full height by half of top speed), so enemies can reach you while you sit there. 1 keeps the full height at any speed. Never lower than 0.25 m.", new AcceptableValueRange<float>(0.1f, 1f)));
        PassengerGrip = Config.Bind("1 - Riding", "Passenger Grip", 0.6f,
            new ConfigDescription("Players standing on someone else's log stay stuck to the deck when a bump lifts them off it, for up to this many seconds, as long as they're still over the deck. Jumping or walking off the edge lets go. 0 = only while touching the deck. Each passenger's own setting applies.", new AcceptableValueRange<float>(0f, 3f)));
        RidingReach = Config.Bind("1 - Riding", "Extra Reach While Riding", 2f,
            new ConfigDescription("How much further than on foot (5 m) you can reach doors, portals, signs and chests while riding, in metres. You sit or stand higher and further back on a log than when you walk up to them.", new AcceptableValueRange<float>(0f, 5f)));
        MaxPitch = Config.Bind("1 - Riding", "Max Pitch", 20f,
            new ConfigDescription("How far the nose tips up or down, in degrees.", new AcceptableValueRange<float>(0f, 45f)));
        Model = Config.Bind("1 - Riding", "Model", ModelStyle.RawWood,
            "RawWood: just the raw wood log, and you sit on the wood. Saddle (experimental): the raw log with a leather Lox saddle strapped on. Mixed: the raw log with a little plank cut from that wood's build piece as a seat. BuildPiece: the build piece laid flat (the original look). Takes effect after a restart.");
        Glow = Config.Bind("1 - Riding", "Hover Glow", true,
            "A soft light under each log, coloured by its wood. Takes effect for logs that load after you change it.");
        Trails = Config.Bind("1 - Riding", "Trails", true,
            "The particle trail each log leaves (dust, sparks, embers, poison cloud). Off hides them; the Ancient Bark poison cloud still hurts. Takes effect for logs that load after you change it.");
        TrailOpacity = Config.Bind("1 - Riding", "Trail Opacity", 1f,
            new ConfigDescription("Multiplies how see-through trails are. Lower is fainter. Takes effect for logs that load after you change it.", new AcceptableValueRange<float>(0f, 2f)));
        TrailDensity = Config.Bind("1 - Riding", "Trail Density", 1.4f,
            new ConfigDescription("Multiplies how many particles trails leave per metre. Takes effect for logs that load after you change it.", new AcceptableValueRange<float>(0.1f, 5f)));

        // The section names carry number prefixes that sort them in the file, and Balance and Fuel
        // entries are interleaved here, so bind order does not match section order.
        BoostStamina = Config.Bind("3 - Balance", "Boost Stamina Per Second", 6f,
            new ConfigDescription("Stamina boosting (Run) drains per second. You can't boost with an empty stamina bar. 0 makes boosting free.", new AcceptableValueRange<float>(0f, 50f)));
        HopStamina = Config.Bind("3 - Balance", "Hop Stamina", 8f,
            new ConfigDescription("Stamina each hop costs. You can't hop with too little stamina. 0 makes hopping free.", new AcceptableValueRange<float>(0f, 50f)));
        DeepWaterDepth = Config.Bind("3 - Balance", "Deep Water Depth", 4f,
            new ConfigDescription("Water deeper than this (metres from surface to sea bed) counts as deep: the log sinks to skim the surface and slows to its Deep Water Speed.", new AcceptableValueRange<float>(0.5f, 100f)));
        AimPenaltyPerSpeed = Config.Bind("3 - Balance", "Aim Penalty Per Speed", 0.6f,
            new ConfigDescription("Extra projectile spread, in degrees, for every metre per second the log is moving, on top of each log's own Aim Penalty.", new AcceptableValueRange<float>(0f, 5f)));

        // Stored as free text: nothing here checks that the name matches a real item.
        FuelItem = Config.Bind("4 - Fuel", "Fuel Item", "Resin",
            "The item logs burn to stay up (the game's item name). Add it with Shift+E on a log, or use it on the log from your hotbar.");
        FuelCapacity = Config.Bind("4 - Fuel", "Fuel Capacity", 20,
            new ConfigDescription("How much fuel a log holds.", new AcceptableValueRange<int>(1, 200)));
        FuelPerMinute = Config.Bind("4 - Fuel", "Fuel Per Minute", 1f,
            new ConfigDescription("Fuel burned per minute of riding. A parked log burns nothing. Out of fuel, a log won't lift off, and one running dry mid-ride sputters along low and slow. 0 turns fuel off.",
                new AcceptableValueRange<float>(0f, 20f)));
        EitrPerSecond = Config.Bind("3 - Balance", "Eitr Per Second", 0.5f,
            new ConfigDescription("If you have eitr, riding draws this much per second to help hold the log steady, and your stamina drain drops (see Stamina Drain With Eitr). 0 turns this off.",
                new AcceptableValueRange<float>(0f, 10f)));
        EitrStaminaFactor = Config.Bind("3 - Balance", "Stamina Drain With Eitr", 0.25f,
            new ConfigDescription("While eitr is helping, riding stamina drain is multiplied by this.", new AcceptableValueRange<float>(0f, 1f)));
        TakeFuelKey = Config.Bind("4 - Fuel", "Take Out Fuel Key", new KeyboardShortcut(KeyCode.R),
            "Press while looking at a log to take the fuel out of it (into your inventory, or onto the ground if there's no room).");
        CoreFuelItem = Config.Bind("4 - Fuel", "Lifetime Fuel Item", "SurtlingCore",
            "Logs with Lifetime Fuel on (Core Wood and later, and the fish) take one of these (the game's item name) with Shift+E and never need fuel again. It drops back out when the log is taken down.");
        DrainWhenStill = Config.Bind("3 - Balance", "Stamina Drain When Still", false,
            "Off: sitting still on a log costs no stamina, so it recovers. On: balancing costs stamina the whole ride, moving or not (sleds are always restful).");
        NoMetal = Config.Bind("3 - Balance", "No Ore Or Metal", false,
            "Logs refuse to carry anything you couldn't take through a portal (ore, metal bars, eggs...): you can't get on carrying it, and picking it up mid-ride throws you off.");
        BossGate = Config.Bind("3 - Balance", "Require Boss Kills", false,
            "On: each log only shows up in the build menu once its Required Boss has been defeated, on top of its crafting station.");
        FishQuality = Config.Bind("3 - Balance", "Fish Quality Required", 5,
            new ConfigDescription("Lowest level (quality) the fish in a fish log's recipe can be. Fish are caught at levels 1 to 5; 5 is the rarest. 1 takes any fish.", new AcceptableValueRange<int>(1, 10)));
        LoadAtCapacity = Config.Bind("3 - Balance", "Performance At Load Capacity", 0.7f,
            new ConfigDescription("How well a log flies carrying exactly its Load Capacity, as a share of empty: top speed, acceleration, turning and hop height, with hover height dropping more gently. Lighter loads ease back towards full performance in a straight line. 1 makes weight not matter up to capacity.", new AcceptableValueRange<float>(0.1f, 1f)));
        OverloadFalloff = Config.Bind("3 - Balance", "Overload Falloff", 1.2f,
            new ConfigDescription("Performance lost for every 100% over Load Capacity (on top of the above), so overloading bites much harder: at the defaults, 50% over capacity leaves 10%. It never stops a log entirely.", new AcceptableValueRange<float>(0f, 5f)));
        NoiseAtRest = Config.Bind("3 - Balance", "Noise At Rest", 8f,
            new ConfigDescription("How far away, in metres, creatures can hear a log idling, before each log's own Noise multiplier. 0 makes logs silent.", new AcceptableValueRange<float>(0f, 100f)));
        NoiseAtSpeed = Config.Bind("3 - Balance", "Noise At Top Speed", 35f,
            new ConfigDescription("How far away creatures can hear a log at top speed, before each log's own Noise multiplier. A running player is heard from about 30 m.", new AcceptableValueRange<float>(0f, 200f)));

        WearEnabled = Config.Bind("5 - Wear", "Wear", true,
            "Logs wear out from crashes and rams. A worn-out log is wrecked: it drops where it is and stays there until it's fully repaired with its own wood (Shift+E; each log's Repair Item). Off: logs never wear.");
        CrashWear = Config.Bind("5 - Wear", "Crash Wear", 1f,
            new ConfigDescription("Multiplies the wear from hitting trees, rocks and walls (harder hits wear more).", new AcceptableValueRange<float>(0f, 10f)));
        RamWear = Config.Bind("5 - Wear", "Ram Wear", 1f,
            new ConfigDescription("Multiplies the wear from ramming things (a twentieth of the ram's damage).", new AcceptableValueRange<float>(0f, 10f)));
        RepairPerItem = Config.Bind("5 - Wear", "Repair Per Item", 10f,
            new ConfigDescription("Wear each repair item fixes.", new AcceptableValueRange<float>(1f, 1000f)));
        HitchKey = Config.Bind("6 - Sled", "Hitch Key", new KeyboardShortcut(KeyCode.H),
            "Press while looking at a sled (nobody on it) to hitch the nearest animal that can pull it: a tamed wolf within 6 m, or a hare dragged within 3 m (harpoon it in).");
        UnhitchKey = Config.Bind("6 - Sled", "Unhitch Key", new KeyboardShortcut(KeyCode.U),
            "Press while looking at a sled (nobody on it) to unhitch the last animal hitched and let it go.");
        // Default is two animals, each with the five fields Prefab:Speed:Strength:Land:Water; the
        // custom drawer replaces the plain text box for this entry.
        SledAnimals = Config.Bind("6 - Sled", "Team Animals", "Wolf:8.5:180:1:0.6,Hare:10.5:60:1.1:0.4",
            new ConfigDescription("Which creatures can pull a sled, as Prefab:Speed:Strength:Land:Water. Speed (m/s) is the animal's share of the sled's top speed (the team's average; a lone animal manages 80%). Strength adds to how much weight the sled pulls (your carry weight plus its cargo) before slowing, like Load Capacity on the logs. Land and Water multiply its speed on land and over water (1 = no change, 0.6 = 40% slower, 1.2 = 20% faster); leave them off for 1. Tamable creatures must be tamed first. The editor suggests creature names as you type.",
                null, new ConfigurationManagerAttributes { CustomDrawer = SledAnimalsEditor.Draw }));
        // A stored value exactly equal to this two-field string is swapped for the current
        // five-field default; any other custom list, even one missing the Land and Water fields,
        // is kept as it is.
        if (SledAnimals.Value == "Wolf:8.5:180,Hare:10.5:60") SledAnimals.Value = (string)SledAnimals.DefaultValue;
        HareFood = Config.Bind("6 - Sled", "Food For Untamable Animals", "Carrot,Turnip,Blueberries,Raspberry,Cloudberry",
            "What hares (and other animals that have no tamed diet) eat when you feed them. Tamed animals eat what they eat in the game.");
        StarSpeedBonus = Config.Bind("6 - Sled", "Speed Per Star", 0.08f,
            new ConfigDescription("Extra speed each star gives an animal (0.08 = 8%).", new AcceptableValueRange<float>(0f, 1f)));
        StarStrengthBonus = Config.Bind("6 - Sled", "Strength Per Star", 0.35f,
            new ConfigDescription("Extra pulling strength each star gives an animal.", new AcceptableValueRange<float>(0f, 3f)));
        TeamDamage = Config.Bind("6 - Sled", "Team Damage", 0.5f,
            new ConfigDescription("Multiplies the knocks (crashes, rams) the team takes, shared between the animals pulling. An animal at 0 is exhausted and stops pulling until fed; it never dies in harness.", new AcceptableValueRange<float>(0f, 5f)));
        FeedHeal = Config.Bind("6 - Sled", "Feed Heal", 0.35f,
            new ConfigDescription("Share of an animal's health each food item restores (Shift+E with its food).", new AcceptableValueRange<float>(0.01f, 1f)));
        TeamRegen = Config.Bind("6 - Sled", "Rest Heal Per Minute", 5f,
            new ConfigDescription("Percent of health the team recovers per minute while the sled stands still.", new AcceptableValueRange<float>(0f, 100f)));
        SyncDebug = Config.Bind("9 - Debug", "Sync Debug", false,
            "Logs, every two seconds for each log near you, how often its network updates arrive, the longest gap between them, and how far the log you see is from the latest update. Turn on for both the rider and a watcher when hunting multiplayer desync, then share both LogOutput.log files.");
        RamBuildings = Config.Bind("2 - Ramming", "Ram Damages Buildings", false,
            "Ramming logs (Core Wood, Ashwood, Ancient Bark) also damage build pieces they hit. Off by default so a bad landing can't knock a hole in your base.");
        RamFriendlies = Config.Bind("2 - Ramming", "Ram Damages Players And Tames", false,
            "Ramming logs also damage other players and tamed creatures they hit.");

        // A missing stamp reads as 0, so a brand-new config file is treated like the lowest stamp
        // and gets every reset.
        var stamp = Config.Bind("Internal", "Balance Version", 0,
            "Used by the mod to update old settings after a rebalance. Leave it alone.");
        // Each flag is true when the stamp is below its threshold. Worked example: stamp 3 gives
        // ResetSpeeds false, ResetRecipes false, ResetLoads true and ResetV5 true; stamp 6 or
        // higher gives all four false.
        ResetSpeeds = stamp.Value < 2;
        ResetRecipes = stamp.Value < 3;
        ResetLoads = stamp.Value < 4;
        ResetV5 = stamp.Value < 5;
        // Shared settings are rewritten directly here, while the flags are left for the variant
        // binding that follows.
        if (ResetV5) Pose.Value = RiderPose.Surf;
        // Checked against the stamp itself rather than a flag, so a config at stamp 5, where all
        // four flags are false, still has BuildPiece switched to RawWood.
        if (stamp.Value < 6 && Model.Value == ModelStyle.BuildPiece) Model.Value = ModelStyle.RawWood;
        // Runs while the reset flags still hold their computed values; once the block below runs
        // they are false again for any code that reads them later.
        foreach (HoverLogVariant v in HoverLogVariant.All)
            v.BindConfig(Config);
        // A stamp above the current version is left alone and nothing is rewritten, since every
        // threshold check above is false for it.
        if (stamp.Value < CurrentBalanceVersion)
        {
            // Clearing here means the rewrites happen once: the stamp saved next stops them on the
            // following start, and the flags stop them for the rest of this run.
            ResetSpeeds = ResetRecipes = ResetLoads = ResetV5 = false;
            stamp.Value = CurrentBalanceVersion;
            Log.LogInfo("Settings changed by a rebalance (log speeds, wood log recipes, load capacities, plank seat model) reset to this version's defaults.");
        }

        // The bool value itself is never read; the entry exists only so the custom drawer can show
        // a button in the settings UI.
        Config.Bind("1 - Riding", "Reload Config From Disk", false,
            new ConfigDescription("Click to reload this plugin's settings from the .cfg file on disk immediately, without restarting Valheim - for after hand-editing the file.", null,
                new ConfigurationManagerAttributes { CustomDrawer = DrawReloadConfigButton }));
        // Fires for a change to any entry in this file, not only the log settings, and the sender
        // and event arguments are ignored.
        Config.SettingChanged += (_, _) => HoverLogPrefabs.RefreshPieces();

        // Comes after every shared entry is bound, so patched game code that reads these statics
        // never meets a null entry.
        new Harmony(PluginGUID).PatchAll(Assembly.GetExecutingAssembly());
    }

    /// <summary>
    /// Static because it is handed over as a delegate; it reaches the config through the stored
    /// instance.
    /// </summary>
    private static void DrawReloadConfigButton(ConfigEntryBase _)
    {
        // Immediate-mode GUI: Button returns true only in the frame the click happens, so the
        // reload runs once per click.
        if (GUILayout.Button("Reload now"))
        {
            // Re-reads the .cfg file into the existing entries, so the static fields above keep
            // pointing at the same entry objects with updated values.
            instance.Config.Reload();
            Log.LogInfo("Config reloaded from disk.");
        }
    }
}
