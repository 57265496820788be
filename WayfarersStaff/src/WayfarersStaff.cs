/*
 * Adds three staff items cloned from the base fire staff once the game's own prefabs exist, and
 * records each one that registers in StaffPrefabs, which every patch checks to recognise a staff.
 * Harmony patches take over attack input. Plain presses cast spells, Alt + primary falls through
 * to a club-style melee swing, and Alt + secondary summons a mount through an optional plugin
 * found by reflection. Charges live as a string in the player's custom data. A postfix on
 * environment updates refills them, and a postfix on motion drives the Windstep dash by setting
 * rigidbody velocity each frame. Static fields shared by these patches hold the cooldown, the
 * recharge timer and at most one active dash, and are reset when the local player object changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Jotunn's NotEnforced level lets clients with and without this plugin join the same session.
/// </summary>
[NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency(MountPlugin, BepInDependency.DependencyFlags.SoftDependency)]
[BepInPlugin(Id, "Wayfarer's Staff", "0.6.12")]
public sealed partial class WayfarersStaff : BaseUnityPlugin {
    private const string Id = "Blue.WayfarersStaff";
    private const string MountPlugin = "blue.valheim.welvivik";
    private const string BaseStaffPrefab = "StaffFireball";
    internal const string DarkRingPrefab = "Blue_StaffDarkRing";
    internal const string RunicPrefab = "Blue_StaffRunic";
    internal const string RimewoodPrefab = "Blue_StaffRimewood";
    /// <summary>
    /// Filled only after ItemManager accepts an item, so a variant whose registration failed is
    /// never treated as a staff by the patches below.
    /// </summary>
    private static readonly HashSet<string> StaffPrefabs = new HashSet<string>();
    /// <summary>
    /// Charges are stored under this key as a decimal string; a missing or unparsable value reads
    /// as full.
    /// </summary>
    private const string ChargeKey = "Blue.WayfarersStaff.charges";
    private const int MaxCharges = 3;
    /// <summary>
    /// At 32 units per second the 20-unit dash needs about 0.63 s; DashMotion also stops the flight
    /// after 1 s.
    /// </summary>
    private const float DashSpeed = 32f;
    private const float DashDistance = 20f;
    /// <summary>
    /// Minimum gap between casts, enforced through readyAt.
    /// </summary>
    private const float RecoverySeconds = .9f;
    private const float RechargeSeconds = 10f;
    /// <summary>
    /// PatchAll applies every nested HarmonyPatch class in this assembly. Item registration waits
    /// for the vanilla prefabs event because the base staff and the Club must already exist.
    /// </summary>
    private void Awake() {
        var harmony = new Harmony(Id);
        harmony.PatchAll(typeof(WayfarersStaff).Assembly);
        CinderwingMounted.Install(harmony, Logger);
        PrefabManager.OnVanillaPrefabsAvailable += RegisterStaff;
    }
    private void RegisterStaff() {
        // Unsubscribes first so the variants are registered only once even if the event fires
        // again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterStaff;
        RegisterVariant(DarkRingPrefab, "Cinderwing Staff", "04_dark_ring");
        RegisterVariant(RunicPrefab, "Galebreak Staff", "05_single_generation");
        RegisterVariant(RimewoodPrefab, "Rimewood Staff", "06_ice_wrapped");
    }
    /// <summary>
    /// Builds the item from the base staff prefab, then rewrites its shared data. Every failure
    /// path logs and returns before AddItem, so a half-configured staff is never added or listed in
    /// StaffPrefabs.
    /// </summary>
    private void RegisterVariant(string prefab, string name, string asset) {
        var rimewood = prefab == RimewoodPrefab;
        var spellStaff = prefab == DarkRingPrefab || prefab == RunicPrefab || rimewood;
        var item = new CustomItem(prefab, BaseStaffPrefab, new ItemConfig {
            Name = name,
            Description = (prefab == DarkRingPrefab
                ? "Windstep leaves a three-second fire trail. At Quality 3, middle mouse casts Cinderwing Fireball; fireball kills ignite melee strikes for 20 seconds."
                : rimewood
                    ? "Frost Lance grows an ice crown. Once charged, gain 18 armor, deal frost on staff melee and move 20% slower. Slam within 15 seconds of full charge, or detonate on the next landed staff melee hit. Unused ice melts at 20 seconds. Flurry launches a blizzard forward. Enemies inside move 90% slower and take frost damage every second. The slow lasts 10 seconds after leaving."
                    : StaffSpells.Describe(prefab))
                + (spellStaff ? " Alt + primary attack swings the staff. Alt + secondary attack summons " + (rimewood ? "the Rimeback Gryphon." : prefab == RunicPrefab ? "the Galebreak Raven." : "the Cinderwing Serpent.") + " Mount summon and elemental tip unlock at Quality 4." + (rimewood ? "" : " Secondary spell unlocks at Quality 3.") : "")
                + " Three shared charges. Recover one charge every ten seconds.",
            CraftingStation = spellStaff ? CraftingStations.GaldrTable : CraftingStations.Forge,
            MinStationLevel = 1,
            Requirements = Materials(prefab)
        });
        // ItemPrefab can be null when cloning fails, so each hop is checked before shared data is
        // touched.
        var itemDrop = item.ItemPrefab == null ? null : item.ItemPrefab.GetComponent<ItemDrop>();
        if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null) {
            Logger.LogError("Cannot register " + prefab + ": missing item data on " + BaseStaffPrefab);
            return;
        }
        var shared = itemDrop.m_itemData.m_shared;
        // Spell staves get four quality levels. Quality 3 unlocks the secondary spell in Cast and
        // quality 4 the summon in SummonMount.
        shared.m_maxQuality = spellStaff ? 4 : 1;
        shared.m_useDurability = false;
        // Clears the inherited fireball damage and eitr cost. ConfigureMelee then sets fresh melee
        // values for spell staves.
        shared.m_damages = default(HitData.DamageTypes);
        shared.m_damagesPerLevel = default(HitData.DamageTypes);
        shared.m_attack.m_attackEitr = 0;
        if (spellStaff) {
            var clubPrefab = PrefabManager.Instance.GetPrefab("Club");
            var clubDrop = clubPrefab == null ? null : clubPrefab.GetComponent<ItemDrop>();
            // Returning here skips AddItem, so a missing Club leaves this variant unregistered.
            if (clubDrop == null) {
                Logger.LogError("Cannot register staff melee: Valheim's Club weapon is unavailable.");
                return;
            }
            ConfigureMelee(shared, clubDrop.m_itemData.m_shared);
            if (rimewood) RimewoodBlizzard.ConfigureSlam(shared);
        }
        if (asset != null) {
            // Any exception while applying visuals or loading the icon is logged and aborts
            // registration for this variant.
            try {
                StaffVisuals.Apply(item.ItemPrefab, asset, prefab == DarkRingPrefab, spellStaff, rimewood);
                shared.m_icons = new[] { StaffVisuals.LoadIcon(asset) };
            } catch (System.Exception exception) {
                Logger.LogError("Could not load " + prefab + ": " + exception); return;
            }
        }
        if (!ItemManager.Instance.AddItem(item)) {
            Logger.LogError("Registration failed for " + prefab);
            return;
        }
        StaffPrefabs.Add(prefab);
        Logger.LogInfo("Registered " + prefab + " with " + (rimewood ? "Frost Lance and Flurry" : prefab == DarkRingPrefab ? "Windstep" : StaffSpells.NameOf(prefab)) + ".");
    }
    /// <summary>
    /// Takes the attack, animation and effects from the Club so the staff swings like one. It
    /// changes only the result of Clone, not the club's own attack object. Melee is 16 blunt plus 3
    /// per quality level, trained with the Clubs skill, with no status effect on hit.
    /// </summary>
    private static void ConfigureMelee(ItemDrop.ItemData.SharedData shared, ItemDrop.ItemData.SharedData club) {
        shared.m_attack = club.m_attack.Clone();
        shared.m_attack.m_attackRange = 2.4f;
        shared.m_attack.m_attackStamina = 7f;
        shared.m_attack.m_attackEitr = 0f;
        shared.m_damages = new HitData.DamageTypes { m_blunt = 16f };
        shared.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 3f };
        shared.m_skillType = Skills.SkillType.Clubs;
        shared.m_animationState = club.m_animationState;
        shared.m_attackForce = club.m_attackForce;
        shared.m_hitEffect = club.m_hitEffect;
        shared.m_hitTerrainEffect = club.m_hitTerrainEffect;
        shared.m_startEffect = club.m_startEffect;
        shared.m_triggerEffect = club.m_triggerEffect;
        shared.m_trailStartEffect = club.m_trailStartEffect;
        shared.m_attackStatusEffect = null;
    }
    /// <summary>
    /// Returns the recipe for a prefab. Where AmountPerLevel is set it overrides the zero per-level
    /// argument, giving the upgrade cost; for example the Cinderwing staff takes 10 Blackwood to
    /// craft and 5 for each upgrade. Any other prefab name gets the plain Forge recipe at the end.
    /// </summary>
    private static RequirementConfig[] Materials(string prefab) {
        if (prefab == DarkRingPrefab) return new[] {
            new RequirementConfig("Blackwood", 10, 0, true) { AmountPerLevel = 5 },
            new RequirementConfig("FlametalNew", 4, 0, true) { AmountPerLevel = 2 },
            new RequirementConfig("CelestialFeather", 3, 0, true) { AmountPerLevel = 1 },
            new RequirementConfig("SurtlingCore", 1, 0, true) };
        if (prefab == RunicPrefab) return new[] {
            new RequirementConfig("YggdrasilWood", 16, 0, true) { AmountPerLevel = 6 },
            new RequirementConfig("Eitr", 12, 0, true) { AmountPerLevel = 4 },
            new RequirementConfig("BlackCore", 1, 0, true),
            new RequirementConfig("Softtissue", 4, 0, true) { AmountPerLevel = 2 } };
        if (prefab == RimewoodPrefab) return new[] {
            new RequirementConfig("ElderBark", 12, 0, true) { AmountPerLevel = 4 },
            new RequirementConfig("Eitr", 8, 0, true) { AmountPerLevel = 3 },
            new RequirementConfig("FreezeGland", 6, 0, true) { AmountPerLevel = 2 },
            new RequirementConfig("Crystal", 1, 0, true) };
        return new[] {
            new RequirementConfig("RoundLog", 8, 0, true),
            new RequirementConfig("Bronze", 4, 0, true),
            new RequirementConfig("SurtlingCore", 1, 0, true)
        };
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] {
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
    })]
    private static class StaffDamageTooltip {
        // Runs after every item tooltip but changes only staves. __1 is the quality shown and is
        // compared with m_maxQuality; __3 is passed on to GetDamage. On a quality 3 staff with
        // maximum 4 the last line reads "Summon unlocks at quality 4".
        private static void Postfix(ItemDrop.ItemData __0, int __1, float __3, ref string __result) {
            if (!IsStaff(__0)) return;
            __result += "\n\nAttack damage (base, per target)\nAlt + primary · Staff swing: " + StaffSpells.FormatDamage(__0.GetDamage(__1, __3)) + "\n" + (__0.m_dropPrefab.name == RimewoodPrefab ? RimewoodBlizzard.DamageText(__1) : StaffSpells.AttackDamageText(__0.m_dropPrefab.name, __1)) + (__1 >= __0.m_shared.m_maxQuality ? "\nAlt + secondary · Summon mount" : "\nAlt + secondary · Summon unlocks at quality " + __0.m_shared.m_maxQuality);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), typeof(Character), typeof(bool))]
    private static class DisableInheritedAttack {
        /// <summary>
        /// Returning false skips the game's StartAttack; __1 is the secondary-attack flag.
        /// Non-staff weapons pass through. Other characters holding a staff never start the
        /// inherited attack. The local player's primary attack with Alt held runs as melee.
        /// Everything else is blocked, except a Rimewood secondary attack while StartingSlam is
        /// set, which returns __1 and so allows only the secondary attack.
        /// </summary>
        private static bool Prefix(Humanoid __instance, bool __1) {
            var item = __instance.GetCurrentWeapon();
            if (!IsStaff(item)) return true;
            if (__instance != Player.m_localPlayer) return false;
            if (!__1 && HasStaffModifier(item)) return true;
            return RimewoodBlizzard.StartingSlam && IsRimewood(item) ? __1 : false;
        }
    }

    [HarmonyPatch(typeof(Player), "PlayerAttackInput", typeof(float))]
    private static class StaffAttack {
        /// <summary>
        /// The triple-underscore parameters are the player's private attack flags and queue timers,
        /// read and written through Harmony field injection.
        /// </summary>
        private static bool Prefix(Player __instance, bool ___m_attack, bool ___m_secondaryAttack, ref float ___m_queuedAttackTimer, ref float ___m_queuedSecondAttackTimer) {
            var item = __instance.GetCurrentWeapon();
            if (__instance != Player.m_localPlayer) return true;
            RimewoodBlizzard.ObserveEquipment(__instance, item);
            if (!IsStaff(item)) return true;
            var modified = HasStaffModifier(item);
            // Alt + primary while not dashing returns to the game so StartAttack runs the melee
            // swing that DisableInheritedAttack lets through.
            if (!___m_secondaryAttack && dashPlayer == null && CanMove(__instance) && modified) return true;
            // Clears buffered presses so a spell press is not replayed later as a queued weapon
            // attack.
            ___m_queuedAttackTimer = 0f;
            ___m_queuedSecondAttackTimer = 0f;
            // Alt + secondary is always consumed here; it summons only when no dash is active, the
            // player can move and is not in build mode.
            if (___m_secondaryAttack && modified) {
                if (dashPlayer == null && CanMove(__instance) && !__instance.InPlaceMode()) SummonMount(__instance, item);
                return false;
            }
            if ((___m_attack || ___m_secondaryAttack) && !__instance.InPlaceMode()) Cast(__instance, ___m_secondaryAttack);
            return false;
        }
        /// <summary>
        /// Each rejection either shows a message or returns silently. Charges are spent and the
        /// cooldown set only on success, except Windstep, which sets the cooldown here but spends
        /// its charge in DashMotion once the first step is clear.
        /// </summary>
        private static void Cast(Player player, bool secondary) {
            if (!ZNet.IsSinglePlayer) { Tell(player, "Staff spells are available in solo play."); return; }
            // Silent gate: no casting mid-dash, during cooldown, airborne, attacking, blocking or
            // when CanMove fails.
            if (dashPlayer != null || Time.time < readyAt || !CanMove(player) || !player.IsOnGround() || player.InAttack() || player.IsBlocking()) return;
            var item = player.GetCurrentWeapon();
            if (IsRimewood(item)) {
                // A primed Rimewood primary slams instead of casting. It spends no charge here and
                // sets the cooldown only if TrySlam succeeds.
                if (!secondary && RimewoodBlizzard.IsPrimed(player, item)) {
                    if (RimewoodBlizzard.TrySlam(player, item)) readyAt = Time.time + RecoverySeconds;
                    return;
                }
                if (Charges(player) == 0) { Tell(player, "Need 1 charge. Next charge in " + Mathf.CeilToInt(Mathf.Max(0f, nextChargeAt - Time.time)) + "s."); return; }
                if (secondary) RimewoodBlizzard.Launch(player, item.m_quality);
                else RimewoodBlizzard.Prime(player, item);
                readyAt = Time.time + RecoverySeconds;
                SpendCharge(player, secondary ? "Flurry" : "Frost Lance primed", 1);
                return;
            }
            // Only the Cinderwing and Galebreak staves have a secondary spell, and only from
            // quality 3. Other staves ignore secondary presses without a message.
            var hasSecondary = IsDarkRing(item) || item.m_dropPrefab.name == RunicPrefab;
            if (secondary && (!hasSecondary || item.m_quality < 3)) { if (hasSecondary) Tell(player, "Secondary spell unlocks at Quality 3."); return; }
            var cost = secondary ? 2 : 1;
            // Example: one charge left and a secondary cast costing 2, with 3.2 s to the next
            // charge, shows "Need 2 charge(s). Next charge in 4s." because the wait is rounded up.
            if (Charges(player) < cost) { Tell(player, "Need " + cost + " charge(s). Next charge in " + Mathf.CeilToInt(Mathf.Max(0f, nextChargeAt - Time.time)) + "s."); return; }
            string name;
            if (!secondary && IsDarkRing(item)) {
                // The dash direction is the look direction flattened onto the ground. When the
                // look is almost vertical (horizontal length under 0.1) the body's facing is used
                // instead.
                var direction = player.GetLookDir();
                var look = Vector3.ProjectOnPlane(direction, Vector3.up);
                if (look.sqrMagnitude < .01f) look = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
                look.Normalize();
                dashPlayer = player;
                dashQuality = item.m_quality;
                dashDirection = look;
                // Arc height comes from how far up the player looks: level or downward gives 0.95,
                // straight up 3.5, and a look with y = 0.5 gives about 2.23.
                dashLift = Mathf.Lerp(.95f, 3.5f, Mathf.Clamp01(direction.y));
                dashStarted = false;
                awaitingLanding = false;
                readyAt = Time.time + RecoverySeconds;
                return;
            }
            // A null name means the spell could not be placed, so no charge is spent and no
            // cooldown starts.
            name = IsDarkRing(item) ? CinderwingFireball.TryCast(player, item.m_quality) ? "Cinderwing Fireball" : null : StaffSpells.Cast(player, item.m_dropPrefab.name, item.m_quality, secondary);
            if (name == null) { Tell(player, "Aim at clear ground within reach."); return; }
            readyAt = Time.time + RecoverySeconds;
            SpendCharge(player, name, cost);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion), typeof(float))]
    private static class DashMotion {
        /// <summary>
        /// Runs for every character's motion update. Pushes from StaffSpells are applied to all of
        /// them, and the dash logic only to dashPlayer.
        /// </summary>
        private static void Postfix(Character __instance, float dt, Rigidbody ___m_body, Vector3 ___m_lastGroundNormal) {
            if (dt <= 0f || ___m_body == null) return;
            StaffSpells.UpdatePush(__instance, ___m_body, dt);
            if (__instance != dashPlayer) return;
            // Before the first step, unequipping the Cinderwing staff cancels the dash; once it
            // has started, switching weapons does not.
            if (!CanMove(dashPlayer) || (!dashStarted && !IsDarkRing(dashPlayer.GetCurrentWeapon()))) { EndDash(); return; }
            if (awaitingLanding) {
                // Removes only the forward part of the velocity along the dash direction, once, so
                // the player falls rather than coasting on after the flight.
                if (brakeOnLandingWait) {
                    var velocity = ___m_body.linearVelocity;
                    ___m_body.linearVelocity = velocity - dashDirection * Mathf.Max(0f, Vector3.Dot(velocity, dashDirection));
                    brakeOnLandingWait = false;
                }
                // Landing hands the ground normal to the effects and ends with landed = true so
                // they finish instead of being cancelled. Without ground within 6 s the dash is
                // abandoned.
                if (dashPlayer.IsOnGround()) {
                    if (darkRingEffects != null) darkRingEffects.Finish(___m_lastGroundNormal);
                    EndDash(true);
                } else if (Time.time >= dashEndsAt) EndDash();
                return;
            }
            if (!dashStarted) { dashOrigin = ___m_body.position; dashStartedAt = Time.time; }
            // Distance is measured along the dash direction from the first-frame origin. The step
            // is capped by the remaining distance and by speed times dt: with dt 0.02 and 19.8
            // travelled, advance is min(0.2, 0.64) = 0.2 and progress reaches 1.
            var traveled = Mathf.Max(0f, Vector3.Dot(___m_body.position - dashOrigin, dashDirection));
            var advance = Mathf.Clamp(DashDistance - traveled, 0f, DashSpeed * dt);
            var progress = Mathf.Clamp01((traveled + advance) / DashDistance);
            var floorY = FindFloorAhead(dashPlayer, ___m_body, dashDirection * (advance + .35f));
            // With no floor found the arc keeps the origin height. Otherwise it follows the floor
            // but never drops more than 2 units below the origin.
            var floorTarget = float.IsNegativeInfinity(floorY) ? dashOrigin.y : Mathf.Max(dashOrigin.y - 2f, floorY);
            // 4p(1 - p) is 0 at both ends and 1 at p = 0.5, so the body peaks dashLift above the
            // floor target halfway along.
            var liftTarget = floorTarget + dashLift * 4f * progress * (1f - progress);
            // Vertical correction is limited to 12 units per second down and 15 up, so a floor
            // change ahead cannot snap the body.
            var verticalStep = Mathf.Clamp(liftTarget - ___m_body.position.y, -12f * dt, 15f * dt);
            var move = dashDirection * advance + Vector3.up * verticalStep;
            var moveLength = move.magnitude;
            // Fraction of this frame's move that is free of walls, from 0 to 1.
            var clear = moveLength > .01f ? ClearDistance(___m_body, move / moveLength, moveLength) / moveLength : 0f;
            if (!dashStarted) {
                // Example: advance 0.64 with clear 0.1 gives 0.064, below 0.09, so the dash is
                // refused before any charge or effect is spent.
                if (advance * clear < Mathf.Min(advance, .09f)) { Tell(dashPlayer, "Windstep blocked."); EndDash(); return; }
                dashStarted = true;
                SpendCharge(dashPlayer, "Windstep", 1);
                StaffSpells.WindstepSound(dashPlayer.GetCenterPoint(), false);
                darkRingEffects = DarkRingEffects.Begin(dashPlayer, ___m_body, dashQuality);
            }
            // Velocity is set so that over dt the body covers exactly the clear part of the move.
            ___m_body.linearVelocity = move * (clear / dt);
            // Flight ends on reaching the full distance, on any obstruction (clear below 0.99), or
            // after 1 s, and then waits for landing.
            if (progress >= .999f || clear < .99f || Time.time - dashStartedAt > 1f) {
                awaitingLanding = true;
                brakeOnLandingWait = true;
                dashEndsAt = Time.time + 6f;
                if (darkRingEffects != null) darkRingEffects.Stop();
            }
        }

        /// <summary>
        /// Casts a ray 3 units down from 1.1 above the player's position shifted by step, so floors
        /// from 1.1 above to 1.9 below are found. Surfaces with a normal y below 0.55 count as no
        /// floor. The hit height is shifted by the body-to-transform offset so it matches the
        /// rigidbody's position.
        /// </summary>
        private static float FindFloorAhead(Player player, Rigidbody body, Vector3 step) {
            var origin = player.transform.position + step + Vector3.up * 1.1f;
            var mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            if (Physics.Raycast(origin, Vector3.down, out var hit, 3f, mask, QueryTriggerInteraction.Ignore) && hit.normal.y >= .55f)
                return hit.point.y + body.position.y - player.transform.position.y;
            return float.NegativeInfinity;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects", typeof(float))]
    private static class ChargeRecharge {
        private static Player trackedPlayer;
        /// <summary>
        /// The environment-effect update is used as a per-frame tick for the local player only.
        /// </summary>
        private static void Postfix(Player __instance) {
            if (__instance != Player.m_localPlayer) return;
            // A new player object resets the cooldown, the recharge timer, any dash and the other
            // spell subsystems.
            if (trackedPlayer != __instance) { trackedPlayer = __instance; nextChargeAt = 0f; readyAt = 0f; EndDash(); StaffSpells.ClearPushes(); RimewoodBlizzard.Reset(); StaffMeleeInfusions.Reset(); }
            RimewoodBlizzard.ObserveEquipment(__instance, __instance.GetCurrentWeapon());
            RimewoodBlizzard.PruneTicks();
            StaffMeleeInfusions.Observe(__instance, __instance.GetCurrentWeapon());
            var charges = Charges(__instance);
            // At full charges the timer is cleared; a timer value of 0 or less means none is
            // running, and one is started on the first frame below full.
            if (charges == MaxCharges) { nextChargeAt = 0f; return; }
            if (nextChargeAt <= 0f) nextChargeAt = Time.time + RechargeSeconds;
            // No charge is gained while dead.
            if (__instance.IsDead() || Time.time < nextChargeAt) return;
            charges++;
            __instance.m_customData[ChargeKey] = charges.ToString();
            // Example: at 1 charge when the timer expires at t = 100 the count becomes 2 and the
            // next charge is due at t = 110; reaching 3 clears the timer.
            nextChargeAt = charges < MaxCharges ? Time.time + RechargeSeconds : 0f;
            Tell(__instance, "Magic recharged  " + charges + "/" + MaxCharges);
        }
    }

    private static bool IsStaff(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null && StaffPrefabs.Contains(item.m_dropPrefab.name);
    private static bool IsDarkRing(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == DarkRingPrefab;
    private static bool IsRimewood(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == RimewoodPrefab;
    public static void ApplyRimeSlow(Character target, float seconds) => RimewoodBlizzard.ApplySlow(target, seconds);
    /// <summary>
    /// Reads either Alt key straight from the Input System keyboard. With no keyboard, or an item
    /// that is not one of the three staves, it returns false.
    /// </summary>
    private static bool HasStaffModifier(ItemDrop.ItemData item) {
        var keyboard = Keyboard.current;
        return keyboard != null && (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed) && item != null && item.m_dropPrefab != null && (item.m_dropPrefab.name == DarkRingPrefab || item.m_dropPrefab.name == RunicPrefab || IsRimewood(item));
    }
    /// <summary>
    /// Requires maximum quality, then looks up the optional plugin in the Chainloader and calls its
    /// TrySummonStaffMount(Player, string) by reflection with the staff's prefab name. A true
    /// result on the Rimewood staff also clears its primed state.
    /// </summary>
    private static void SummonMount(Player player, ItemDrop.ItemData staff) {
        if (staff.m_quality < staff.m_shared.m_maxQuality) {
            Tell(player, "Upgrade this staff to Quality " + staff.m_shared.m_maxQuality + " to summon its mount.");
            return;
        }
        PluginInfo info;
        if (!Chainloader.PluginInfos.TryGetValue(MountPlugin, out info) || info.Instance == null) {
            Tell(player, "Install the WelviVik mounts plugin to summon this staff's mount.");
            return;
        }
        var method = AccessTools.Method(info.Instance.GetType(), "TrySummonStaffMount", new[] { typeof(Player), typeof(string) });
        if (method == null) { Tell(player, "Update the WelviVik mounts plugin to enable staff summons."); return; }
        if ((bool)method.Invoke(info.Instance, new object[] { player, staff.m_dropPrefab.name })) {
            if (IsRimewood(staff)) RimewoodBlizzard.ClearPrime();
        }
        else Tell(player, "Stand on clear ground to summon your staff's mount.");
    }
    /// <summary>
    /// Missing or unparsable data reads as MaxCharges, so a character starts full. Stored values
    /// are clamped: "7" reads as 3 and "-2" as 0.
    /// </summary>
    private static int Charges(Player player) {
        string value;
        int charges;
        return player.m_customData.TryGetValue(ChargeKey, out value) && int.TryParse(value, out charges) ? Mathf.Clamp(charges, 0, MaxCharges) : MaxCharges;
    }
    /// <summary>
    /// Restarts the recharge timer only when spending from full or when none is running. Otherwise
    /// the current countdown continues: spending at 2 charges with 4 s left keeps the 4 s.
    /// </summary>
    private static void SpendCharge(Player player, string spell, int cost = 1) {
        var previous = Charges(player);
        var remaining = previous - cost;
        player.m_customData[ChargeKey] = remaining.ToString();
        if (previous == MaxCharges || nextChargeAt <= 0f) nextChargeAt = Time.time + RechargeSeconds;
        Tell(player, spell + "  " + remaining + "/" + MaxCharges);
    }
    private static bool CanMove(Player player) => !player.IsDead() && !player.IsTeleporting() && !player.IsSwimming() && !player.IsAttached() && !player.IsSitting() && !player.IsSleeping() && !player.InDodge() && !player.IsStaggering();
    private static void Tell(Player player, string message) => player.Message(MessageHud.MessageType.Center, message);
    /// <summary>
    /// Sweeps the rigidbody's colliders along the heading, with 0.05 extra. Only wall-like hits
    /// block: a normal y below 0.55 facing against the movement (dot below -0.15). Floors and
    /// glancing surfaces are ignored. A wall at 0.3 on a 0.64 move gives 0.25 after the 0.05
    /// margin.
    /// </summary>
    internal static float ClearDistance(Rigidbody body, Vector3 heading, float distance) {
        var clear = distance;
        foreach (var hit in body.SweepTestAll(heading, distance + .05f, QueryTriggerInteraction.Ignore))
            if (hit.normal.y < .55f && Vector3.Dot(hit.normal, heading) < -.15f)
                clear = Mathf.Min(clear, Mathf.Max(0f, hit.distance - .05f));
        return clear;
    }
    /// <summary>
    /// State of the single active dash, shared by Cast, DashMotion and EndDash; a null dashPlayer
    /// means no dash.
    /// </summary>
    private static Player dashPlayer;
    private static Vector3 dashDirection, dashOrigin;
    private static float dashLift;
    private static float dashStartedAt, dashEndsAt;
    private static bool dashStarted, awaitingLanding, brakeOnLandingWait;
    private static float readyAt, nextChargeAt;
    private static DarkRingEffects darkRingEffects;
    private static int dashQuality;
    /// <summary>
    /// Clears the dash. Unless the player landed, where Finish has already run, the effects are
    /// cancelled.
    /// </summary>
    private static void EndDash(bool landed = false) {
        dashPlayer = null;
        if (!landed && darkRingEffects != null) darkRingEffects.Cancel();
        darkRingEffects = null;
    }
}
