/*
 * Launches a copy of the game's `StaffFireball` projectile and traces fire kills back to
 * `StaffMeleeInfusions.RecordFireKill`. Harmony patches pass context through static slots. The
 * `Projectile.OnHit` patch sets `impact` while a tagged fireball resolves its hit. During that
 * window, `Character.Damage` decides once per target whether the fire part stays fire.
 * `RPC_Damage` records the caster and target, so `SE_Burning.AddFireDamage` can credit the
 * resulting burn. A kill is recorded when either the direct damage or a burn tick leaves the
 * target at zero health. Each prefix saves the previous slot value and a finalizer restores it, so
 * nested calls unwind correctly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

internal sealed class CinderwingFireball : MonoBehaviour {
  /// <summary>
  /// Holds the fireball whose `OnHit` is running, or null at any other time.
  /// </summary>
  static CinderwingFireball impact;
  /// <summary>
  /// Set only inside `RPC_Damage` for an eligible target owned locally; `BurnContribution` reads
  /// these values.
  /// </summary>
  static Player damageCaster;
  static Character damageTarget;
  static AudioClip castSound;

  Player caster;
  /// <summary>
  /// Stores one coin flip per target for each fireball, so repeat damage from the same fireball
  /// treats that target the same way.
  /// </summary>
  readonly Dictionary<Character, bool> ignition = new Dictionary<Character, bool>();

  sealed class BurnCredit { internal Player Caster; }
  /// <summary>
  /// Weak keys let burning effects be collected without being held alive by the credit table.
  /// </summary>
  static readonly ConditionalWeakTable<SE_Burning, BurnCredit> Burns =
      new ConditionalWeakTable<SE_Burning, BurnCredit>();

  /// <summary>
  /// Returns null when any link in the chain from scene to projectile is missing, and TryCast then
  /// fails.
  /// </summary>
  internal static Projectile NativeProjectile() {
    var scene = ZNetScene.instance;
    var prefab = scene != null ? scene.GetPrefab("StaffFireball") : null;
    var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
    var projectile = item != null ? item.m_itemData.m_shared.m_attack.m_attackProjectile : null;
    return projectile != null ? projectile.GetComponent<Projectile>() : null;
  }

  internal static bool TryCast(Player player, int quality) {
    if (player == null || player.IsDead() || player.IsTeleporting()) return false;
    var projectile = NativeProjectile();
    if (projectile == null) return false;
    var direction = player.GetLookDir().normalized;
    if (direction.sqrMagnitude < 0.01f) direction = player.transform.forward;
    var origin = player.GetEyePoint();
    var shot = UnityEngine.Object.Instantiate(projectile.gameObject, origin,
        Quaternion.LookRotation(direction)).GetComponent<Projectile>();
    shot.gameObject.AddComponent<CinderwingFireball>().caster = player;
    // Quality 1–4 maps to 0–3. Quality 4 gives 42 + 24 = 66 fire and 8 + 6 = 14 blunt damage.
    int tier = Mathf.Clamp(quality, 1, 4) - 1;
    var hit = new HitData {
      m_damage = new HitData.DamageTypes { m_fire = 42f + tier * 8f, m_blunt = 8f + tier * 2f },
      m_point = origin, m_dir = direction, m_pushForce = 8f,
      m_dodgeable = true, m_blockable = true, m_ranged = true
    };
    hit.SetAttacker(player);
    shot.Setup(player, direction * 28f, 0f, hit, null, null);
    // The cast sound is resolved once and cached; the fallback prefab is used when the weapon has
    // no cast sound.
    if (castSound == null) {
      castSound = NativeMountAudio.WeaponCast("StaffFireball")
          ?? NativeMountAudio.FromPrefab("sfx_jotunwitch_attackblast");
    }
    NativeMountAudio.Play(castSound, origin, "Cinderwing staff fireball", 4.5f, 55f, 0.93f);
    return true;
  }

  static bool IsEligible(Player player, Character target) {
    return player != null && target != null && !player.IsDead() && !player.IsTeleporting() &&
        target != player && !target.IsPlayer() && !target.IsTamed() && !target.IsDead() &&
        target.GetHealth() > 0f && BaseAI.IsEnemy(player, target);
  }

  [HarmonyPatch(typeof(Projectile), "OnHit")]
  static class ProjectileImpact {
    static void Prefix(Projectile __instance, out CinderwingFireball __state) {
      // Other projectiles set the slot to null, so only tagged fireballs enable ignition.
      __state = impact; impact = __instance.GetComponent<CinderwingFireball>();
    }
    static Exception Finalizer(Exception __exception, CinderwingFireball __state) {
      impact = __state; return __exception;
    }
  }

  [HarmonyPatch(typeof(Character), "Damage", new System.Type[] { typeof(HitData) })]
  static class Ignition {
    static void Prefix(Character __instance, ref HitData __0) {
      if (impact == null || !IsEligible(impact.caster, __instance) ||
          !ReferenceEquals(__0.GetAttacker(), impact.caster) || __0.m_damage.m_fire <= 0f) return;
      // The first hit on a target flips a 50% coin. True leaves the fire damage intact, so a burn
      // can start.
      if (!impact.ignition.TryGetValue(__instance, out bool ignitePart)) {
        ignitePart = UnityEngine.Random.value < 0.5f;
        impact.ignition.Add(__instance, ignitePart);
      }
      if (ignitePart) return;
      // The hit is cloned before editing, so the shared `HitData` passed by reference stays
      // unchanged. Fire of 66 becomes 66 generic damage and 0 fire.
      __0 = __0.Clone();
      __0.m_damage.m_damage += __0.m_damage.m_fire;
      __0.m_damage.m_fire = 0f;
    }
  }

  [HarmonyPatch(typeof(Character), "RPC_Damage", new System.Type[] { typeof(long), typeof(HitData) })]
  static class DirectDamageCredit {
    struct DamageScope { internal Player Caster; internal Player PreviousCaster; internal Character PreviousTarget; }
    static void Prefix(Character __instance, HitData __1, out DamageScope __state) {
      __state = new DamageScope { PreviousCaster = damageCaster, PreviousTarget = damageTarget };
      damageCaster = null; damageTarget = null;
      if (impact == null || !IsEligible(impact.caster, __instance) ||
          !ReferenceEquals(__1.GetAttacker(), impact.caster) || !__instance.IsOwner()) return;
      damageCaster = __state.Caster = impact.caster; damageTarget = __instance;
    }
    static void Postfix(Character __instance, DamageScope __state) {
      // Any eligible hit that leaves health at or below zero counts as a fire kill.
      if (__state.Caster != null && __instance.GetHealth() <= 0f)
        StaffMeleeInfusions.RecordFireKill(__state.Caster);
    }
    static Exception Finalizer(Exception __exception, DamageScope __state) {
      damageCaster = __state.PreviousCaster; damageTarget = __state.PreviousTarget;
      return __exception;
    }
  }

  [HarmonyPatch(typeof(SE_Burning), "AddFireDamage", new System.Type[] { typeof(float) })]
  static class BurnContribution {
    static void Prefix(float ___m_fireDamageLeft, out float __state) {
      __state = ___m_fireDamageLeft;
    }

    static void Postfix(SE_Burning __instance, bool __result, float ___m_fireDamageLeft,
        Character ___m_character, float __state) {
      // The callback acts only when the call succeeded and the fire still to be dealt grew.
      if (!__result || ___m_fireDamageLeft <= __state) return;
      Burns.TryGetValue(__instance, out BurnCredit previous);
      Player caster = ReferenceEquals(damageTarget, ___m_character) ? damageCaster : null;
      // Credit goes to the caster when the burn was empty before, or was already credited to this
      // same caster. A burn fed by mixed sources loses its credit. Remove comes before Add because
      // `ConditionalWeakTable.Add` throws on an existing key.
      bool owned = caster != null && (__state <= 0.001f ||
          (previous != null && ReferenceEquals(previous.Caster, caster)));
      Burns.Remove(__instance);
      if (owned) Burns.Add(__instance, new BurnCredit { Caster = caster });
    }
  }

  [HarmonyPatch(typeof(SE_Burning), "UpdateStatusEffect", new System.Type[] { typeof(float) })]
  static class BurnDeathCredit {
    static void Prefix(SE_Burning __instance, Character ___m_character,
        float ___m_spiritDamageLeft, out Player __state) {
      __state = null;
      // Credit applies only when no spirit damage remains in the burn.
      if (___m_spiritDamageLeft <= 0.001f && Burns.TryGetValue(__instance, out BurnCredit burn) &&
          IsEligible(burn.Caster, ___m_character)) __state = burn.Caster;
    }

    static void Postfix(SE_Burning __instance, Character ___m_character, Player __state) {
      if (__state == null || ___m_character == null || ___m_character.GetHealth() > 0f) return;
      // The credit is removed so a burn records at most one kill.
      Burns.Remove(__instance);
      StaffMeleeInfusions.RecordFireKill(__state);
    }
  }
}
