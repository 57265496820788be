using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.InputSystem;
using HarmonyLib;

[NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
[BepInPlugin(Id, "Wayfarer's Staff", "0.6.10")]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("blue.valheim.welvivik", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class WayfarersStaff : BaseUnityPlugin
{
    private const string Id = "Blue.WayfarersStaff";
    private const string MountPlugin = "blue.valheim.welvivik";
    private const string BaseStaffPrefab = "StaffFireball";
    internal const string DarkRingPrefab = "Blue_StaffDarkRing";
    internal const string RunicPrefab = "Blue_StaffRunic";
    private const string ChargeKey = "Blue.WayfarersStaff.charges";
    private const int MaxCharges = 3;
    private const float DashSpeed = 32f, DashDistance = 20f, RecoverySeconds = .9f, RechargeSeconds = 10f;

    private static readonly HashSet<string> StaffPrefabs = new HashSet<string>();

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[]
    {
        typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool)
    })]
    private static class StaffDamageTooltip
    {
        private static void Postfix(ItemDrop.ItemData __0, int __1, float __3, ref string __result)
        {
            if (!IsStaff(__0)) return;
            __result += "\n\nAttack damage (base, per target)\nAlt + primary · Staff swing: " +
                StaffSpells.FormatDamage(__0.GetDamage(__1, __3)) + "\n" +
                StaffSpells.AttackDamageText(__0.m_dropPrefab.name, __1) +
                (__1 >= __0.m_shared.m_maxQuality
                    ? "\nAlt + secondary · Summon mount"
                    : "\nAlt + secondary · Summon unlocks at quality " + __0.m_shared.m_maxQuality);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), new Type[] { typeof(Character), typeof(bool) })]
    private static class DisableInheritedAttack
    {
        private static bool Prefix(Humanoid __instance, bool __1)
        {
            var weapon = __instance.GetCurrentWeapon();
            // Vanilla attacks run only for non-staff weapons, or for the local player's Alt +
            // primary club swing; staff casts never reach StartAttack.
            return !IsStaff(weapon) || (__instance == Player.m_localPlayer && !__1 && HasStaffModifier(weapon));
        }
    }

    [HarmonyPatch(typeof(Player), "PlayerAttackInput", typeof(float))]
    private static class StaffAttack
    {
        private static bool Prefix(Player __instance, bool ___m_attack, bool ___m_secondaryAttack,
            ref float ___m_queuedAttackTimer, ref float ___m_queuedSecondAttackTimer, EffectList ___m_dodgeEffects)
        {
            var weapon = __instance.GetCurrentWeapon();
            if (__instance != Player.m_localPlayer || !IsStaff(weapon)) return true;
            bool modified = HasStaffModifier(weapon);
            // Alt + primary hands control back to vanilla input, which leads to the club swing
            // allowed by DisableInheritedAttack, but only when no dash is armed and the player can
            // move.
            if (!___m_secondaryAttack && dashPlayer == null && CanMove(__instance))
            {
                if (modified) return true;
            }
            // Clearing both queued timers stops vanilla from replaying a buffered click after this
            // prefix returns false.
            ___m_queuedAttackTimer = 0f;
            ___m_queuedSecondAttackTimer = 0f;
            if (___m_secondaryAttack)
            {
                if (modified)
                {
                    // Alt + secondary always returns false, so it never falls through to a spell
                    // cast, even when the summon is refused.
                    if (dashPlayer == null && CanMove(__instance) && !__instance.InPlaceMode()) SummonMount(__instance, weapon);
                    return false;
                }
            }
            if ((___m_attack || ___m_secondaryAttack) && !__instance.InPlaceMode()) Cast(__instance, ___m_dodgeEffects, ___m_secondaryAttack);
            return false;
        }

        private static void Cast(Player player, EffectList effects, bool secondary)
        {
            if (!ZNet.IsSinglePlayer) { Tell(player, "Staff spells are available in solo play."); return; }
            // readyAt applies the shared 0.9 s recovery after any cast or armed dash.
            if (dashPlayer != null || Time.time < readyAt || !CanMove(player) || !player.IsOnGround() || player.InAttack() || player.IsBlocking()) return;
            var weapon = player.GetCurrentWeapon();
            bool darkRing = IsDarkRing(weapon) || weapon.m_dropPrefab.name == RunicPrefab;
            // The darkRing flag also covers the Runic staff, so both can use the secondary spell
            // from quality 3, and only they get the unlock message.
            if (secondary && (!darkRing || weapon.m_quality < 3)) { if (darkRing) Tell(player, "Secondary spell unlocks at Quality 3."); return; }
            int cost = secondary ? 2 : 1;
            int charges = Charges(player);
            // The wait is rounded up to whole seconds, e.g. 3.2 s left shows "4s".
            if (charges < cost) { Tell(player, "Need " + cost + " charge(s). Next charge in " + Mathf.CeilToInt(Mathf.Max(0f, nextChargeAt - Time.time)) + "s."); return; }
            // This only arms Windstep. The charge is spent on the first motion step in DashMotion,
            // so a blocked start costs nothing.
            if (!secondary && IsDarkRing(weapon))
            {
                Vector3 aim = player.GetLookDir();
                Vector3 direction = Vector3.ProjectOnPlane(aim, Vector3.up);
                // Looking almost straight up or down leaves a horizontal aim shorter than 0.1, so
                // the body's facing is used instead.
                if (direction.sqrMagnitude < .01f) direction = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
                direction.Normalize();
                dashPlayer = player;
                dashQuality = weapon.m_quality;
                WayfarersStaff.direction = direction;
                // Pitch sets the arc height: looking level or down gives 0.95 m, straight up gives
                // 3.5 m, and aim.y 0.5 gives about 2.2 m.
                dashLift = Mathf.Lerp(.95f, 3.5f, Mathf.Clamp01(aim.y));
                dashEffects = effects;
                dashStarted = false;
                awaitingLanding = false;
                readyAt = Time.time + RecoverySeconds;
            }
            else
            {
                string spell = StaffSpells.Cast(player, weapon.m_dropPrefab.name, weapon.m_quality, secondary);
                if (spell == null) { Tell(player, "Aim at clear ground within reach."); return; }
                readyAt = Time.time + RecoverySeconds;
                SpendCharge(player, spell, cost);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateMotion", typeof(float))]
    private static class DashMotion
    {
        private static void Postfix(Character __instance, float dt, Rigidbody ___m_body, Vector3 ___m_lastGroundNormal)
        {
            if (dt <= 0f || ___m_body == null) return;
            // Pushes run for every character with a body, before the filter to the dashing player.
            StaffSpells.UpdatePush(__instance, ___m_body, dt);
            if (__instance != dashPlayer) return;
            // Swapping away from the Cinderwing staff before the first step cancels the armed
            // dash. Once the dash has started, swapping no longer stops it.
            if (!CanMove(dashPlayer) || (!dashStarted && !IsDarkRing(dashPlayer.GetCurrentWeapon()))) { EndDash(false); return; }
            if (awaitingLanding)
            {
                if (brakeOnLandingWait)
                {
                    var v = ___m_body.linearVelocity;
                    // Only the forward part of the velocity is removed, once, so the player drops
                    // straight down instead of sliding on.
                    ___m_body.linearVelocity = v - direction * Mathf.Max(0f, Vector3.Dot(v, direction));
                    brakeOnLandingWait = false;
                }
                // Landing passes the ground normal to Finish, and EndDash(true) skips Cancel so
                // the finish is not undone.
                if (dashPlayer.IsOnGround()) { if (darkRingEffects != null) darkRingEffects.Finish(___m_lastGroundNormal); EndDash(true); return; }
                // If the player never touches ground, the dash is dropped 6 s after the move ends.
                if (Time.time >= dashEndsAt) EndDash(false);
                return;
            }
            bool start = !dashStarted;
            if (start) { dashOrigin = ___m_body.position; dashStartedAt = Time.time; }
            // Distance is measured only along the dash direction, so drifting sideways or
            // backwards does not count.
            float traveled = Mathf.Max(0f, Vector3.Dot(___m_body.position - dashOrigin, direction));
            // Each frame moves at most 32 m/s × dt, e.g. 0.64 m at dt 0.02, and never past 20 m.
            float step = Mathf.Clamp(DashDistance - traveled, 0f, DashSpeed * dt);
            float progress = Mathf.Clamp01((traveled + step) / DashDistance);
            float floor = FindFloorAhead(dashPlayer, ___m_body, direction * (step + .35f));
            // With no floor ahead, the arc stays at origin height. A floor may lower it by 2 m at
            // most.
            float surface = float.IsNegativeInfinity(floor) ? dashOrigin.y : Mathf.Max(dashOrigin.y - 2f, floor);
            // 4p(1-p) is 0 at both ends and 1 at p = 0.5, so the peak is dashLift above the
            // surface at the 10 m mark.
            float wanted = surface + dashLift * 4f * progress * (1f - progress);
            // The height change per frame is held between falling at 12 m/s and rising at 15 m/s.
            float vertical = Mathf.Clamp(wanted - ___m_body.position.y, -12f * dt, 15f * dt);
            Vector3 velocity = direction * step + Vector3.up * vertical;
            float speed = velocity.magnitude;
            // ClearDistance never returns more than the distance it is given, so ahead is the free
            // fraction of this frame's move, from 0 to 1.
            var ahead = speed > .01f ? ClearDistance(___m_body, velocity / speed, speed) / speed : 0f;
            if (start)
            {
                // The start is refused when less than 9 cm of the step is free, or less than the
                // whole step if the step is shorter than that.
                if (step * ahead < Mathf.Min(step, .09f)) { EndDash(false); Tell(dashPlayer, "Windstep blocked."); return; }
                dashStarted = true;
                SpendCharge(dashPlayer, "Windstep");
                StaffSpells.WindstepSound(dashPlayer.GetCenterPoint());
                if (dashEffects != null) dashEffects.Create(dashPlayer.transform.position, Quaternion.LookRotation(direction));
                darkRingEffects = DarkRingEffects.Begin(dashPlayer, ___m_body, dashQuality);
            }
            // velocity holds this frame's displacement, so dividing by dt turns it into m/s,
            // scaled down to the free part.
            ___m_body.linearVelocity = velocity * (ahead / dt);
            // The move ends at full distance, on any obstruction, or after 1 s, and then waits for
            // landing.
            if (progress >= .999f || ahead < .99f || Time.time - dashStartedAt > 1f) { awaitingLanding = true; brakeOnLandingWait = true; dashEndsAt = Time.time + 6f; if (darkRingEffects != null) darkRingEffects.Stop(); }
        }

        private static float FindFloorAhead(Player player, Rigidbody body, Vector3 step)
        {
            // The ray starts 1.1 m above the spot ahead and reaches 3 m down, so it finds floors
            // from 1.1 m above the feet to 1.9 m below them.
            Vector3 origin = player.transform.position + step + Vector3.up * 1.1f;
            int mask = LayerMask.GetMask("terrain", "piece", "static_solid", "Default");
            if (Physics.Raycast(origin, Vector3.down, out var hit, 3f, mask, QueryTriggerInteraction.Ignore) && hit.normal.y >= .55f)
                return hit.point.y + body.position.y - player.transform.position.y;
            return float.NegativeInfinity;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateEnvStatusEffects", typeof(float))]
    private static class ChargeRecharge
    {
        private static Player trackedPlayer;
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // A new local player resets timers, any dash and any pushes, so state never carries
            // over between characters.
            if (trackedPlayer != __instance) { trackedPlayer = __instance; nextChargeAt = 0f; readyAt = 0f; EndDash(false); StaffSpells.ClearPushes(); }
            int current = Charges(__instance);
            if (current >= MaxCharges) { nextChargeAt = 0f; return; }
            // The timer starts the first frame charges are below three.
            if (nextChargeAt <= 0f) nextChargeAt = Time.time + RechargeSeconds;
            // No charge is added while dead, but the deadline keeps passing, so one arrives on the
            // first frame after.
            if (__instance.IsDead() || Time.time < nextChargeAt) return;
            current = Mathf.Min(MaxCharges, current + 1);
            __instance.m_customData[ChargeKey] = current.ToString();
            nextChargeAt = current < MaxCharges ? Time.time + RechargeSeconds : 0f;
            Tell(__instance, "Magic recharged  " + current + "/" + MaxCharges);
        }
    }

    private static Player dashPlayer;
    private static Vector3 direction, dashOrigin;
    private static float dashLift, dashStartedAt, dashEndsAt;
    private static bool dashStarted, awaitingLanding, brakeOnLandingWait;
    private static EffectList dashEffects;
    private static float readyAt, nextChargeAt;
    private static DarkRingEffects darkRingEffects;
    private static int dashQuality;

    private void Awake()
    {
        // Every patch class in this assembly is applied here. The staff patches only act on items
        // that IsStaff accepts.
        new Harmony(Id).PatchAll(typeof(WayfarersStaff).Assembly);
        PrefabManager.OnVanillaPrefabsAvailable += RegisterStaff;
    }

    private void RegisterStaff()
    {
        // Unsubscribing makes registration run once even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterStaff;
        RegisterVariant(DarkRingPrefab, "Cinderwing Staff", "04_dark_ring");
        RegisterVariant(RunicPrefab, "Galebreak Staff", "05_single_generation");
    }

    private void RegisterVariant(string prefab, string name, string asset)
    {
        bool magic = prefab == DarkRingPrefab || prefab == RunicPrefab;
        var custom = new CustomItem(prefab, BaseStaffPrefab, new ItemConfig
        {
            Name = name,
            Description = (prefab == DarkRingPrefab
                ? "Windstep. Aim and dash up to twenty meters. Landing deals spirit damage and pushes enemies up to ten meters."
                : StaffSpells.Describe(prefab)) + (magic
                ? " Alt + primary attack swings the staff. Alt + secondary attack summons " +
                  (prefab == RunicPrefab ? "the Galebreak Raven." : "the Cinderwing Serpent.") +
                  " Mount summon and elemental tip unlock at Quality 4. Secondary spell unlocks at Quality 3."
                : "") + " Three shared charges. Recover one charge every ten seconds.",
            CraftingStation = magic ? CraftingStations.GaldrTable : CraftingStations.Forge,
            MinStationLevel = 1,
            Requirements = Materials(prefab)
        });
        var drop = custom.ItemPrefab == null ? null : custom.ItemPrefab.GetComponent<ItemDrop>();
        if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
        {
            Logger.LogError("Cannot register " + prefab + ": missing item data on " + BaseStaffPrefab);
            return;
        }

        var shared = drop.m_itemData.m_shared;
        // Quality 4 is the top level, and SummonMount and the tooltip require it for the mount.
        shared.m_maxQuality = magic ? 4 : 1;
        shared.m_useDurability = false;
        // The inherited fireball damage and eitr cost are cleared, so only values set here apply.
        shared.m_damages = default(HitData.DamageTypes);
        shared.m_damagesPerLevel = default(HitData.DamageTypes);
        shared.m_attack.m_attackEitr = 0f;
        if (magic)
        {
            var club = PrefabManager.Instance.GetPrefab("Club");
            var clubDrop = club == null ? null : club.GetComponent<ItemDrop>();
            // Returning here skips AddItem, so this staff is never registered.
            if (clubDrop == null) { Logger.LogError("Cannot register staff melee: Valheim's Club weapon is unavailable."); return; }
            ConfigureMelee(shared, clubDrop.m_itemData.m_shared);
        }
        if (asset != null)
        {
            try
            {
                StaffVisuals.Apply(custom.ItemPrefab, asset, prefab == DarkRingPrefab,
                    prefab == DarkRingPrefab || prefab == RunicPrefab);
                shared.m_icons = new[] { StaffVisuals.LoadIcon(asset) };
            }
            catch (Exception error) { Logger.LogError("Could not load " + prefab + ": " + error); return; }
        }
        if (!ItemManager.Instance.AddItem(custom)) { Logger.LogError("Registration failed for " + prefab); return; }
        // Only items registered here count as staves, and every patch is gated on this set.
        StaffPrefabs.Add(prefab);
        Logger.LogInfo("Registered " + prefab + " with " + (prefab == DarkRingPrefab ? "Windstep" : StaffSpells.NameOf(prefab)) + ".");
    }

    private static void ConfigureMelee(ItemDrop.ItemData.SharedData shared, ItemDrop.ItemData.SharedData club)
    {
        // The club attack is cloned so that changes here do not alter the club itself.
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
        // Status effects are not inherited from the club.
        shared.m_attackStatusEffect = null;
    }

    private static RequirementConfig[] Materials(string prefab)
    {
        if (prefab == DarkRingPrefab) return new[]
        {
            new RequirementConfig("Blackwood", 10, recover: true) { AmountPerLevel = 5 },
            new RequirementConfig("FlametalNew", 4, recover: true) { AmountPerLevel = 2 },
            new RequirementConfig("CelestialFeather", 3, recover: true) { AmountPerLevel = 1 },
            new RequirementConfig("SurtlingCore", 1, recover: true)
        };
        if (prefab == RunicPrefab) return new[]
        {
            new RequirementConfig("YggdrasilWood", 16, recover: true) { AmountPerLevel = 6 },
            new RequirementConfig("Eitr", 12, recover: true) { AmountPerLevel = 4 },
            new RequirementConfig("BlackCore", 1, recover: true),
            new RequirementConfig("Softtissue", 4, recover: true) { AmountPerLevel = 2 }
        };
        return new[] { new RequirementConfig("RoundLog", 8, recover: true), new RequirementConfig("Bronze", 4, recover: true), new RequirementConfig("SurtlingCore", 1, recover: true) };
    }

    private static bool IsStaff(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab != null && StaffPrefabs.Contains(item.m_dropPrefab.name);

    private static bool IsDarkRing(ItemDrop.ItemData item) =>
        item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == DarkRingPrefab;

    private static bool HasStaffModifier(ItemDrop.ItemData item)
    {
        var keyboard = Keyboard.current;
        return keyboard != null && (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed) &&
            item != null && item.m_dropPrefab != null && (item.m_dropPrefab.name == DarkRingPrefab || item.m_dropPrefab.name == RunicPrefab);
    }

    private static void SummonMount(Player player, ItemDrop.ItemData staff)
    {
        if (staff.m_quality < staff.m_shared.m_maxQuality) { Tell(player, "Upgrade this staff to Quality " + staff.m_shared.m_maxQuality + " to summon its mount."); return; }
        // The mount plugin is a soft dependency, so it is found at runtime. Its method must take
        // (Player, string) and return bool.
        if (!Chainloader.PluginInfos.TryGetValue(MountPlugin, out var info) || info.Instance == null) { Tell(player, "Install the WelviVik mounts plugin to summon this staff's mount."); return; }
        var method = AccessTools.Method(info.Instance.GetType(), "TrySummonStaffMount", new[] { typeof(Player), typeof(string) });
        if (method == null) { Tell(player, "Update the WelviVik mounts plugin to enable staff summons."); return; }
        if (!(bool)method.Invoke(info.Instance, new object[] { player, staff.m_dropPrefab.name })) Tell(player, "Stand on clear ground to summon your staff's mount.");
    }

    private static void SpendCharge(Player player, string spell, int cost = 1)
    {
        int current = Charges(player);
        int next = current - cost;
        player.m_customData[ChargeKey] = next.ToString();
        // The timer restarts if the player was full or no timer was running, and an active
        // countdown keeps its deadline.
        if (current == MaxCharges || nextChargeAt <= 0f) nextChargeAt = Time.time + RechargeSeconds;
        Tell(player, spell + "  " + next + "/" + MaxCharges);
    }

    private static int Charges(Player player)
    {
        // Missing or unparsable data counts as full charges, and stored values are held to 0–3.
        return player.m_customData.TryGetValue(ChargeKey, out var raw) && int.TryParse(raw, out var current)
            ? Mathf.Clamp(current, 0, MaxCharges) : MaxCharges;
    }

    private static bool CanMove(Player player) =>
        !player.IsDead() && !player.IsTeleporting() && !player.IsSwimming() && !player.IsAttached() &&
        !player.IsSitting() && !player.IsSleeping() && !player.InDodge() && !player.IsStaggering();

    private static void Tell(Player player, string message) => player.Message(MessageHud.MessageType.Center, message);

    internal static float ClearDistance(Rigidbody body, Vector3 heading, float distance)
    {
        float safe = distance;
        // The sweep reaches 5 cm past the move, so a wall just beyond the end still counts.
        var hits = body.SweepTestAll(heading, distance + .05f, QueryTriggerInteraction.Ignore);
        foreach (var hit in hits)
        {
            bool walkable = hit.normal.y >= .55f;
            // Floors and slopes up to about 57° are ignored, and so are surfaces that do not face
            // against the heading, since they cannot block the move.
            bool backward = Vector3.Dot(hit.normal, heading) >= -.15f;
            if (!walkable && !backward) safe = Mathf.Min(safe, Mathf.Max(0f, hit.distance - .05f));
        }
        return safe;
    }

    private static void EndDash(bool landed = false)
    {
        dashPlayer = null;
        // landed is true only after Finish has run, so the effects are cancelled only when a dash
        // ends any other way.
        if (!landed && darkRingEffects != null) darkRingEffects.Cancel();
        darkRingEffects = null;
    }
}
