/*
 * Harmony patches that hook a ridable HoverLog piece into the game's object database, scene,
 * player controls, combat and building checks. Scene and database startup build and register the
 * log prefabs. While riding, control input is rewritten, and static flags carry state from a
 * prefix to later patched calls. These calls include the bow draw and IsAttached, projectile
 * accuracy, and the rider's hits passing through the log. Fish variants can require fish of a
 * minimum quality, which is enforced both in the build check and when materials are consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyreRa {
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class ObjectDBAwakePatch {
        static void Postfix(ObjectDB __instance) {
            // Runs after vanilla Awake, so the database instance passed in is already set up.
            HoverLogPrefabs.Build(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class ZNetSceneAwakePatch {
        static void Postfix(ZNetScene __instance) {
            // Registration happens after vanilla Awake, and then the walk and run speeds of four
            // animals are logged for reference, skipping any whose prefab or Character component
            // is absent.
            HoverLogPrefabs.RegisterWithZNetScene();

            foreach (string animal in new[] { "Hare", "Lox", "Deer", "Wolf" }) {
                var character = __instance.GetPrefab(animal)?.GetComponent<Character>();
                if (character == null) continue;
                CyreRaPlugin.Log.LogInfo(
                    $"{animal}: walk {character.m_walkSpeed:0.#}, run {character.m_runSpeed:0.#} m/s");
            }
        }
    }

    // While riding, Jump queues a hop and crouch is dropped. With mounted combat on, attack input is
    // held back from the controls and restored on the character afterwards.
    [HarmonyPatch(typeof(Player), "SetControls")]
    static class RidingControlsPatch {
        /// <summary>
        /// Seconds that the standing combat pose lasts after the last combat input or action.
        /// </summary>
        const float CombatStanceLinger = 1f;
        /// <summary>
        /// Time stamp that InCombat and Postfix compare against Time.time; zero means no combat
        /// window.
        /// </summary>
        static float s_combatUntil;
        /// <summary>
        /// Last pose written to the animator, so SetStanding only writes when it changes.
        /// </summary>
        static bool s_standing;

        internal static bool InCombat => Time.time < s_combatUntil;

        static void Prefix(Player __instance,
            ref bool jump, ref bool crouch,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            bool blockHold, out HeldAttacks __state) {
            // Default state has Active false, which tells Postfix that no attack input was
            // captured.
            __state = default;
            if (__instance.GetDoodadController() is not HoverLog log) return;

            if (jump) {
                log.QueueHop();
                jump = false;
            }
            // Crouch is cleared on every call while riding, whatever the mounted combat setting.
            crouch = false;

            if (CyreRaPlugin.MountedCombat.Value) {
                __state = new HeldAttacks {
                    Active = true,
                    Attack = attack, AttackHold = attackHold,
                    Secondary = secondaryAttack, SecondaryHold = secondaryAttackHold,
                    Block = blockHold
                };
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            }
        }

        /// <summary>
        /// Runs after vanilla SetControls has seen the cleared attack flags, then writes the
        /// captured values straight onto the player fields.
        /// </summary>
        static void Postfix(Player __instance, HeldAttacks __state) {
            if (__instance.GetDoodadController() is not HoverLog) return;

            bool surf = CyreRaPlugin.Pose.Value == RiderPose.Surf;
            if (!__state.Active) {
                SetStanding(__instance, surf);
                return;
            }
            __instance.m_attack = __state.Attack;
            __instance.m_attackHold = __state.AttackHold;
            __instance.m_secondaryAttack = __state.Secondary;
            __instance.m_secondaryAttackHold = __state.SecondaryHold;
            // Input, a running attack or a bow draw each push the window forward. For example,
            // attacking at time 10 gives s_combatUntil 11, and the window ends at 11 unless more
            // input arrives.
            if (__state.Attack || __state.AttackHold || __state.Secondary || __state.SecondaryHold
                || __state.Block || __instance.InAttack() || __instance.IsDrawingBow()) {
                s_combatUntil = Time.time + CombatStanceLinger;
            }
            // Surf pose always stands; otherwise the rider stands only with the Stand stance and
            // inside the combat window.
            SetStanding(__instance,
                surf || (CyreRaPlugin.Stance.Value == CombatStance.Stand && Time.time < s_combatUntil));
        }

        static void SetStanding(Player player, bool standing) {
            // When the player has no attach animation, s_standing is left unchanged, so a later
            // call tries again.
            if (standing == s_standing || string.IsNullOrEmpty(player.m_attachAnimation)) return;
            s_standing = standing;
            // The animation bool is the inverse of standing: false while standing, true while
            // seated.
            player.m_zanim.SetBool(player.m_attachAnimation, !standing);
        }

        /// <summary>
        /// After this, a SetStanding(false) call is skipped as unchanged, because s_standing is
        /// already false.
        /// </summary>
        internal static void ResetStance() {
            s_standing = false;
            s_combatUntil = 0f;
        }

        /// <summary>
        /// Carries the Prefix snapshot to Postfix through Harmony's __state.
        /// </summary>
        internal struct HeldAttacks {
            public bool Active, Attack, AttackHold, Secondary, SecondaryHold, Block;
        }
    }

    // During the bow draw update of a mounted rider, IsAttached reports false so the bow can be drawn.
    [HarmonyPatch(typeof(Player), "UpdateAttackBowDraw")]
    static class BowDrawWhileRidingPatch {
        /// <summary>
        /// Read by the IsAttached patch; true only between this prefix and its finalizer.
        /// </summary>
        internal static bool InBowDraw;

        static void Prefix(Player __instance) {
            InBowDraw = CyreRaPlugin.MountedCombat.Value && __instance.GetDoodadController() is HoverLog;
        }

        /// <summary>
        /// A finalizer runs even when the patched method throws, so the flag cannot stay set.
        /// </summary>
        static void Finalizer() {
            InBowDraw = false;
        }
    }

    [HarmonyPatch(typeof(Player), "IsAttached")]
    static class IsAttachedDuringBowDrawPatch {
        static bool Prefix(ref bool __result) {
            // Outside a mounted bow draw, vanilla IsAttached runs unchanged.
            if (!BowDrawWhileRidingPatch.InBowDraw) return true;
            __result = false;
            return false;
        }
    }

    // Shots fired from a log spread more, by the variant's penalty plus a share of the log's speed.
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    static class AimWhileRidingPatch {
        /// <summary>
        /// State holds the original accuracy values so the finalizer can put them back.
        /// </summary>
        static void Prefix(Attack __instance, out (bool mounted, float acc, float min) __state) {
            __state = default;
            if (__instance.m_character is not Player player || player.GetDoodadController() is not HoverLog log) return;
            // For example, a variant penalty of 2, speed 5 and 0.5 per speed add 2 + 2.5 = 4.5 to
            // both accuracy fields.
            float penalty = log.Variant.AimPenaltyCfg.Value + log.Speed * CyreRaPlugin.AimPenaltyPerSpeed.Value;
            __state = (true, __instance.m_projectileAccuracy, __instance.m_projectileAccuracyMin);
            __instance.m_projectileAccuracy += penalty;
            __instance.m_projectileAccuracyMin += penalty;
        }

        /// <summary>
        /// Restores only when Prefix changed the values, and does so even if the burst throws.
        /// </summary>
        static void Finalizer(Attack __instance, (bool mounted, float acc, float min) __state) {
            if (!__state.mounted) return;
            __instance.m_projectileAccuracy = __state.acc;
            __instance.m_projectileAccuracyMin = __state.min;
        }
    }

    [HarmonyPatch(typeof(Character), "CanMove")]
    static class SeatedCombatPatch {
        /// <summary>
        /// With the Seated stance and mounted combat on, the local player on a log reports it can
        /// move unless staggering. All other characters and cases fall through to vanilla.
        /// </summary>
        static bool Prefix(Character __instance, ref bool __result) {
            if (CyreRaPlugin.Stance.Value != CombatStance.Seated || !CyreRaPlugin.MountedCombat.Value) return true;
            if (__instance != Player.m_localPlayer) return true;
            if (Player.m_localPlayer.GetDoodadController() is not HoverLog) return true;
            if (__instance.IsStaggering()) return true;
            __result = true;
            return false;
        }
    }

    // The rider's own melee hits and projectiles pass through the log being ridden.
    [HarmonyPatch]
    static class RiderAttacksPassThroughLogPatch {
        /// <summary>
        /// Methods that cannot be found are skipped, and the same prefix and finalizer apply to
        /// every method found.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods() {
            foreach (var method in new[] {
                AccessTools.Method(typeof(Attack), "DoMeleeAttack"),
                AccessTools.Method(typeof(Attack), "FireProjectileBurst"),
                AccessTools.Method(typeof(Projectile), "FixedUpdate"),
                AccessTools.Method(typeof(Projectile), "Update")
            }) if (method != null) yield return method;
        }

        static void Prefix(out HoverLog __state) {
            // Whatever log is returned is handed to the finalizer, which ends the pass-through
            // when it is not null, even if the method throws.
            __state = HoverLog.BeginRiderPassThrough();
        }

        static void Finalizer(HoverLog __state) {
            __state?.EndRiderPassThrough();
        }
    }

    internal static class FishQuality {
        /// <summary>
        /// Returns the requirement for a fish variant's wood item, but only when the given array is
        /// that variant's piece resources by reference. Returns null when the required quality is 1
        /// or less, or when nothing matches.
        /// </summary>
        public static Piece.Requirement FishRequirement(Piece.Requirement[] requirements) {
            if (CyreRaPlugin.FishQuality.Value <= 1) return null;
            foreach (var variant in HoverLogVariant.All) {
                if (!variant.IsFish) continue;
                var prefab = HoverLogPrefabs.PrefabFor(variant.Key);
                if (prefab == null || prefab.GetComponent<Piece>().m_resources != requirements) continue;
                foreach (var requirement in requirements) {
                    if (requirement.m_resItem != null && requirement.m_resItem.name == variant.WoodItem) return requirement;
                }
            }
            return null;
        }

        // Counts only items at or above the required fish quality.
        public static int Count(Inventory inventory, string name) {
            int count = 0;
            foreach (var item in inventory.GetAllItems()) {
                if (item.m_shared.m_name == name && item.m_quality >= CyreRaPlugin.FishQuality.Value) count += item.m_stack;
            }
            return count;
        }

        // Lowest allowed quality first.
        public static void Remove(Inventory inventory, string name, int amount) {
            // Walks qualities from the configured minimum up to 10. For example, with minimum 2,
            // amount 5, three fish at quality 2 and four at quality 3, it takes 3 and then 2.
            for (int quality = CyreRaPlugin.FishQuality.Value; quality <= 10 && amount > 0; ++quality) {
                int take = Mathf.Min(amount, inventory.CountItems(name, quality));
                if (take <= 0) continue;
                inventory.RemoveItem(name, take, quality);
                amount -= take;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
    static class FishQualityRequirementPatch {
        /// <summary>
        /// Time of the last station level message, so the message repeats at most once every 5
        /// seconds.
        /// </summary>
        static float s_lastLevelHint;

        /// <summary>
        /// Only ever turns a true result into false; vanilla's false is never overridden.
        /// </summary>
        static void Postfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result) {
            if (__result && piece.GetComponent<HoverLog>() is { } log) {
                var variant = HoverLogVariant.Get(log.m_variant);
                if (variant != null) {
                    if (!variant.Unlocked(__instance)) {
                        __result = false;
                        return;
                    }
                    // The station level check applies only to CanBuild without the no-cost cheat,
                    // for pieces with a station and a required level above 1.
                    if (mode == Player.RequirementMode.CanBuild && !__instance.NoCostCheat()
                        && piece.m_craftingStation != null && variant.StationLevelCfg.Value > 1) {
                        var station = CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, __instance.transform.position);
                        if (station == null || station.GetLevel() < variant.StationLevelCfg.Value) {
                            if (Time.time - s_lastLevelHint > 5f) {
                                s_lastLevelHint = Time.time;
                                __instance.Message(MessageHud.MessageType.TopLeft,
                                    Localization.instance.Localize($"Needs a level {variant.StationLevelCfg.Value} {piece.m_craftingStation.m_name}"));
                            }
                            __result = false;
                            return;
                        }
                    }
                }
            }

            // The fish quality check applies to any piece whose resource array matches a fish
            // variant, not only when the piece carries a HoverLog.
            if (!__result || mode != Player.RequirementMode.CanBuild || __instance.NoCostCheat()) return;
            var requirement = FishQuality.FishRequirement(piece.m_resources);
            if (requirement == null) return;
            // Only fish at or above the configured quality count toward the required amount.
            if (FishQuality.Count(__instance.GetInventory(), requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount) __result = false;
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    static class FishQualityConsumePatch {
        static bool Prefix(Player __instance, Piece.Requirement[] requirements, int itemQuality) {
            // Non-negative item quality and pieces without a fish requirement use vanilla
            // consumption.
            if (itemQuality >= 0) return true;
            var fish = FishQuality.FishRequirement(requirements);
            if (fish == null) return true;

            var inventory = __instance.GetInventory();
            foreach (var requirement in requirements) {
                // Requirements with no item or a non-positive amount take nothing. The fish is
                // removed lowest allowed quality first, and other materials are removed at any
                // quality.
                if (requirement.m_resItem == null || requirement.m_amount <= 0) continue;
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                if (requirement == fish) FishQuality.Remove(inventory, name, requirement.m_amount);
                else inventory.RemoveItem(name, requirement.m_amount);
            }
            // Skips vanilla so the materials are not removed a second time.
            return false;
        }
    }

    // While vanilla checks whether a log may be removed, its station is swapped for the workbench.
    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    static class RemoveLogAtWorkbenchPatch {
        static void Prefix(Piece piece, out CraftingStation __state) {
            // The original station is recorded before any swap, and it is null when the piece is
            // null.
            __state = piece?.m_craftingStation;
            if (piece == null || piece.GetComponent<HoverLog>() == null) return;
            var workbench = ZNetScene.instance?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
            // If the workbench prefab is unavailable, the piece keeps its own station.
            if (workbench == null) return;
            piece.m_craftingStation = workbench;
        }

        static void Postfix(Piece piece, CraftingStation __state) {
            // The state is the station the piece had, even none, so putting it back is harmless
            // when nothing was swapped.
            if (piece != null) piece.m_craftingStation = __state;
        }
    }
}
