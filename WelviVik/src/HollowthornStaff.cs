/*
 * Defines the Hollowthorn weapon item and its Venomcoat status effect, and steers the player's
 * attack input into staff casts. Initialize patches attack input, item tooltips and RPC_Damage,
 * and it registers the item once vanilla prefabs exist. The Input prefix turns primary into
 * Venomcoat, secondary or middle mouse into Blight Rain, and alt with those into a club swing or a
 * mount summon. Cast checks quality, a shared cooldown and charges that are read and spent by
 * reflection on another plugin. Static state holds the one active cloud, the cached reflection
 * members and a hint throttle, and Shutdown releases it.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>A fork weapon delegating Venomcoat and Blight Rain to Wayfarer's Staff.</summary>
internal static class HollowthornStaff
{
    internal const string Id = "Blue_StaffHollowthorn", CoatId = "Blue_HollowthornVenomcoat";
    internal const float Duration = 20f;
    /// <summary>
    /// Mount plugin used only for the alt + secondary bat summon.
    /// </summary>
    private static WelviVik mounts;
    private static HollowthornCoat coat;
    /// <summary>
    /// At most one cloud is tracked; a new cast cancels the previous one, trail included.
    /// </summary>
    private static HollowthornRain activeRain;
    /// <summary>
    /// Bound lazily by BindCharges and cleared by Shutdown.
    /// </summary>
    private static MethodInfo charges, spend;
    private static FieldInfo ready;
    private static float nextHint;
    /// <summary>
    /// Secondary-attack state from the previous input call, used to detect a fresh press.
    /// </summary>
    private static bool secondaryHeld;

    /// <summary>
    /// Quality is clamped to 1..4, so armor runs from 12 at quality 1 to 24 at quality 4.
    /// </summary>
    internal static int Armor(int quality) { return 8 + 4 * Mathf.Clamp(quality, 1, 4); }
    /// <summary>
    /// Clamped like Armor: 10 poison at quality 1 up to 22 at quality 4.
    /// </summary>
    internal static int Poison(int quality) { return 6 + 4 * Mathf.Clamp(quality, 1, 4); }
    internal static int CoatTrailDamage(int quality) { return 2 * Mathf.Clamp(quality, 1, 4); }
    internal static int RainOpeningDamage(int quality)
    {
        return quality < 4 ? 30 : 38;
    }
    internal static int RainSustainedDamage(int quality)
    {
        return quality < 4 ? 16 : 20;
    }
    internal static int RainTrailDamage(int quality)
    {
        return quality < 4 ? 12 : 16;
    }
    /// <summary>
    /// Unity's overloaded null check also makes a destroyed cloud report false here.
    /// </summary>
    internal static bool RainCovers(Character enemy)
    {
        return activeRain != null && activeRain.Covers(enemy);
    }

    /// <summary>
    /// Register is hooked to the vanilla-prefab event because it clones a vanilla prefab and copies
    /// fields from one.
    /// </summary>
    internal static void Initialize(Harmony harmony, WelviVik mountPlugin)
    {
        mounts = mountPlugin;
        PrefabManager.OnVanillaPrefabsAvailable += Register;
        // A prefix that returns false skips the game's own attack input for that frame.
        harmony.Patch(AccessTools.Method(typeof(Player), "PlayerAttackInput",
            new[] { typeof(float) }), prefix: new HarmonyMethod(typeof(HollowthornStaff),
            "Input"));
        harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip",
            new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
                typeof(int), typeof(bool) }), postfix: new HarmonyMethod(typeof(HollowthornStaff),
            "Tooltip"));
        harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
            transpiler: new HarmonyMethod(typeof(HollowthornRain),
                "ApplyImmediatePoison"));
    }

    /// <summary>
    /// Unsubscribes first, so registration runs once even if the event fires again.
    /// </summary>
    private static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        CustomItem fork = new CustomItem(Id, "StaffFireball", new ItemConfig
        {
            Name = "Hollowthorn Staff",
            Description = "A fork of swamp wood that carries poison into armor and weapons. Call a rain cloud over a rune to hunt nearby foes.",
            CraftingStation = CraftingStations.GaldrTable, MinStationLevel = 1,
            Requirements = new[]
            {
                new RequirementConfig("ElderBark", 12, 0, true) { AmountPerLevel = 4 },
                new RequirementConfig("Guck", 6, 0, true) { AmountPerLevel = 2 },
                new RequirementConfig("Ooze", 8, 0, true) { AmountPerLevel = 3 },
                new RequirementConfig("Eitr", 6, 0, true) { AmountPerLevel = 2 }
            }
        });
        // The item comes from the fireball staff prefab, but its attacks, skill and effects are
        // copied from the club, so its plain swing is a club hit. Blunt is 16 plus 3 per level,
        // which matches the tooltip's staff swing line.
        ItemDrop.ItemData.SharedData target = fork.ItemPrefab
            .GetComponent<ItemDrop>().m_itemData.m_shared;
        ItemDrop.ItemData.SharedData vanilla = PrefabManager.Instance.GetPrefab("Club")
            .GetComponent<ItemDrop>().m_itemData.m_shared;
        target.m_maxQuality = 4; target.m_useDurability = false;
        target.m_attack = vanilla.m_attack.Clone();
        target.m_secondaryAttack = vanilla.m_secondaryAttack.Clone();
        target.m_attack.m_attackRange = 2.4f;
        target.m_attack.m_attackStamina = 7f;
        target.m_attack.m_attackEitr = 0f;
        target.m_damages = new HitData.DamageTypes { m_blunt = 16f };
        target.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = 3f };
        target.m_skillType = Skills.SkillType.Clubs;
        target.m_animationState = vanilla.m_animationState;
        target.m_attackForce = vanilla.m_attackForce;
        target.m_hitEffect = vanilla.m_hitEffect;
        target.m_hitTerrainEffect = vanilla.m_hitTerrainEffect;
        target.m_startEffect = vanilla.m_startEffect;
        target.m_triggerEffect = vanilla.m_triggerEffect;
        target.m_trailStartEffect = vanilla.m_trailStartEffect;
        target.m_attackStatusEffect = null; target.m_icons = new[] { HollowthornVisual.Apply(fork.ItemPrefab) };
        if (!ItemManager.Instance.AddItem(fork)) throw new InvalidOperationException("Cannot register Hollowthorn Staff.");
        coat = ScriptableObject.CreateInstance<HollowthornCoat>();
        coat.name = CoatId;
        coat.m_name = "Venomcoat";
        coat.m_icon = target.m_icons[0];
        coat.m_tooltip = "Extra armor and poison on weapon hits. You can switch weapons while coated.";
        coat.m_ttl = Duration;
        if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(coat, false)))
        {
            throw new InvalidOperationException("Cannot register Venomcoat.");
        }
    }

    /// <summary>
    /// Matching by drop prefab name identifies the staff whatever its quality or custom name.
    /// </summary>
    private static bool IsStaff(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null &&
            item.m_dropPrefab.name == Id;
    }

    /// <summary>
    /// Harmony fills __0 and __1 by position, so they are GetTooltip's item and quality arguments;
    /// text is appended only for this staff.
    /// </summary>
    private static void Tooltip(ItemDrop.ItemData __0, int __1, ref string __result)
    {
        if (!IsStaff(__0)) return;
        int level = Mathf.Clamp(__1, 1, 4);
        __result += "\n\nPrimary · Venomcoat (1 charge, " + Duration + "s): up to +" +
            Armor(level) + " armor and +" + Poison(level) + " poison on weapon hits. Walking leaves poison for 4s that deals up to " + CoatTrailDamage(level) + " poison every 2s. Strength uses your average health and stamina percentages when cast. Switching weapons keeps the coating." +
            (level < 3 ? "\nMiddle mouse · Blight Rain unlocks at quality 3." :
            "\nMiddle mouse · Blight Rain (2 charges, 20s): " + RainOpeningDamage(level) + " base poison on the first hit per enemy, then " + RainSustainedDamage(level) + " every " + HollowthornRain.PulseInterval.ToString("0.##") + "s in a " + HollowthornRain.Radius + "m radius. The cloud follows a nearby enemy. Tap again to redirect it once for free. It leaves a " + HollowthornRain.TrailDuration + "s trail that deals " + RainTrailDamage(level) + " base poison every " + HollowthornGroundPoison.Interval + "s.") +
            "\nAlt + primary · Staff swing: " + (16 + 3 * (level - 1)) + " blunt." +
            (level < 4 ? "\nAlt + secondary · Bat summon unlocks at quality 4." : "\nAlt + secondary · Summon your bat.") +
            "\nThree shared staff charges. Regain one every " + (Duration / 2f) + "s.";
    }

    /// <summary>
    /// Runs only for the local player. The held-secondary state updates before the weapon check, so
    /// a press made while switching to the staff is not later mistaken for a fresh one.
    /// </summary>
    private static bool Input(Player __instance, bool ___m_attack, bool ___m_secondaryAttack,
        ref float ___m_queuedAttackTimer, ref float ___m_queuedSecondAttackTimer)
    {
        Player player = __instance;
        ItemDrop.ItemData item = player.GetCurrentWeapon();
        if (player != Player.m_localPlayer) return true;
        // True only on the first frame the secondary attack is held; holding it down does not
        // recast.
        bool fresh = ___m_secondaryAttack && !secondaryHeld;
        secondaryHeld = ___m_secondaryAttack;
        if (!IsStaff(item)) return true;
        Keyboard keyboard = Keyboard.current;
        bool alt = keyboard != null && (keyboard.leftAltKey.isPressed ||
            keyboard.rightAltKey.isPressed);
        bool middle = fresh || (Mouse.current != null && Mouse.current.middleButton.wasPressedThisFrame);
        // Alt with primary and no middle input falls through to the game, which performs the club
        // swing.
        if (alt && !middle) return true;
        // Clearing queued timers stops the game from replaying a buffered attack after the staff
        // has handled the input.
        ___m_queuedAttackTimer = ___m_queuedSecondAttackTimer = 0f;
        // Any blocking state, or anything other than single-player, swallows the input without
        // casting.
        if ((!___m_attack && !middle) || player.IsAttached() || player.IsDead() ||
            player.IsTeleporting() || player.InPlaceMode() || player.IsBlocking() ||
            player.InDodge() || player.IsStaggering() || player.IsSitting() ||
            player.IsSleeping() || player.InAttack() || !ZNet.IsSinglePlayer) return false;
        if (alt)
        {
            if (item.m_quality < 4) Hint(player, "Upgrade Hollowthorn to quality 4 to summon your bat.");
            else if (!mounts.TrySummonStaffMount(player, Id)) Hint(player, "Your bat needs clear ground or deep water nearby.");
            return false;
        }
        // Casting needs solid footing; in the air the input is still consumed.
        if (player.IsOnGround()) Cast(player, item, middle);
        return false;
    }

    /// <summary>
    /// Reuses the cache only when all three members are bound, so a partial bind is retried on the
    /// next call. Charges and SpendCharge are called, and readyAt read, as statics with a null
    /// target.
    /// </summary>
    private static bool BindCharges()
    {
        if (spend != null && ready != null && charges != null) return true;
        PluginInfo plugin;
        if (!Chainloader.PluginInfos.TryGetValue("Blue.WayfarersStaff", out plugin) ||
            plugin.Instance == null) return false;
        Type type = plugin.Instance.GetType();
        charges = AccessTools.Method(type, "Charges");
        ready = AccessTools.Field(type, "readyAt");
        spend = AccessTools.Method(type, "SpendCharge");
        return charges != null && ready != null && spend != null;
    }

    /// <summary>
    /// Messages are throttled to one per 0.8s so a held button does not spam the screen.
    /// </summary>
    private static void Hint(Player p, string text)
    {
        if (Time.time < nextHint) return;
        nextHint = Time.time + .8f;
        p.Message(MessageHud.MessageType.Center, text);
    }

    /// <summary>
    /// Checks run in a fixed order: the quality gate for rain, binding, the shared cooldown, then
    /// the redirect path. Only after those come the charge check, the effect and the spend. Rain
    /// needs two charges and Venomcoat one.
    /// </summary>
    internal static bool Cast(Player player, ItemDrop.ItemData staff, bool rain)
    {
        int quality = staff.m_quality;
        if (rain && quality < 3)
        {
            Hint(player, "Blight Rain unlocks at quality 3.");
            return false;
        }
        if (!BindCharges()) { Hint(player, "Wayfarer's Staff is required to cast."); return false; }
        if (Time.time < (float)ready.GetValue(null)) return false;
        // Redirecting a live cloud costs no charge and sets no cooldown, because it returns before
        // the spend.
        if (rain && activeRain != null && activeRain.IsRaining)
        {
            if (!activeRain.CanRedirect)
            {
                Hint(player, "The cloud has already been redirected.");
                return false;
            }
            if (!HollowthornRain.Aim(player, out Vector3 point, out Vector3 normal) ||
                !activeRain.Redirect(point, normal))
            {
                Hint(player, "Aim at another patch of open ground to move the storm.");
                return false;
            }
            Hint(player, "Storm redirected.");
            return true;
        }
        int need = rain ? 2 : 1;
        if ((int)charges.Invoke(null, new object[] { player }) < need)
        {
            Hint(player, "Need " + need + " staff charge(s).");
            return false;
        }
        if (rain)
        {
            if (!HollowthornRain.Aim(player, out Vector3 point, out Vector3 normal))
            {
                Hint(player, "Aim at clear ground within 20 metres.");
                return false;
            }
            // A previous cloud that has stopped raining but still has a trail is cancelled here,
            // trail included.
            if (activeRain != null) activeRain.Cancel();
            activeRain = new GameObject("Blight Rain").AddComponent<HollowthornRain>();
            activeRain.Begin(player, quality, point, normal);
        }
        else
        {
            // Strength is the mean of clamped health and stamina fractions; at 80% health and 40%
            // stamina it is 0.6.
            float skill = (Mathf.Clamp01(player.GetHealthPercentage()) +
                Mathf.Clamp01(player.GetStaminaPercentage())) * .5f;
            SEMan seMan = player.GetSEMan();
            seMan.AddStatusEffect(coat, true, quality, skill);
            // Charges are spent only if the effect actually landed as a HollowthornCoat.
            if (!(seMan.GetStatusEffect(coat) is HollowthornCoat)) return false;
            HollowthornFx.Sound(player.GetCenterPoint(), false);
            HollowthornFx.CoatCast(player.transform);
        }
        // Sets the shared 0.9s cooldown before spending, so the next cast through the other plugin
        // also waits.
        ready.SetValue(null, Time.time + .9f);
        spend.Invoke(null, new object[] { player, rain ? "Blight Rain" : "Venomcoat", need });
        return true;
    }

    internal static void Shutdown()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        if (activeRain != null) activeRain.Cancel();
        mounts = null; charges = null; ready = null; spend = null;
    }
}
