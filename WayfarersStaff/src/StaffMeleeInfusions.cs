/*
 * Tracks short-lived staff bonuses earned by the local player's kills and applies them to that
 * player's staff melee hits. A fire kill opens a 20-second window of extra fire damage, and a
 * lightning kill arms one lightning bonus. Observe keeps a flickering point light on the player
 * while the fire staff is held, and it clears all state whenever the player is not the live local
 * single-player character. A prefix on `DoMeleeAttack` puts the current staff swing in a
 * thread-static slot. A `Character.Damage` prefix reads that slot to add damage, or hands the
 * frost staff's hit to `RimewoodBlizzard`.
 */
using System;
using HarmonyLib;
using UnityEngine;

internal static class StaffMeleeInfusions {
  /// <summary>
  /// RecordFireKill's centre message repeats this duration as literal text.
  /// </summary>
  const float FireSeconds = 20f;

  /// <summary>
  /// Only the owner receives the bonuses; SetOwner wipes everything when a different player takes
  /// over.
  /// </summary>
  static Player owner;
  /// <summary>
  /// Absolute `Time.time` deadline: a fire kill at time 100 keeps fire strikes active until 120.
  /// </summary>
  static float fireUntil;
  static bool lightningReady;
  static Light heldFireLight;

  sealed class Swing {
    internal Player Player;
    internal ItemDrop.ItemData Weapon;
    internal bool Lightning;
  }

  /// <summary>
  /// Non-null only while a qualifying staff's melee attack is running.
  /// </summary>
  [ThreadStatic] static Swing activeSwing;

  /// <summary>
  /// Outside single-player this always fails, so Observe resets the state and the record and swing
  /// methods do nothing.
  /// </summary>
  static bool IsLocal(Player player) {
    return player != null && player == Player.m_localPlayer && ZNet.IsSinglePlayer && !player.IsDead();
  }

  internal static void RecordFireKill(Player player) {
    if (!IsLocal(player)) return;
    SetOwner(player);
    fireUntil = Time.time + FireSeconds;
    player.Message(MessageHud.MessageType.Center,
        "Cinderwing ignited: 20s of fire strikes");
  }

  internal static void RecordLightningKill(Player player) {
    if (!IsLocal(player)) return;
    SetOwner(player);
    lightningReady = true;
    player.Message(MessageHud.MessageType.Center,
        "Galebreak charged: next hit crackles with lightning");
  }

  static void SetOwner(Player player) {
    // A repeat call with the same player keeps the timers and the light; a new player discards
    // both.
    if (ReferenceEquals(owner, player)) return;
    Reset();
    owner = player;
  }

  internal static void Reset() {
    owner = null;
    fireUntil = 0f;
    lightningReady = false;
    if (heldFireLight != null) UnityEngine.Object.Destroy(heldFireLight.gameObject);
    heldFireLight = null;
  }

  internal static void Observe(Player player, ItemDrop.ItemData item) {
    if (!IsLocal(player)) { Reset(); return; }
    SetOwner(player);
    bool cinder = Prefab(item) == "Blue_StaffDarkRing";
    if (!cinder) {
      if (heldFireLight != null) UnityEngine.Object.Destroy(heldFireLight.gameObject);
      heldFireLight = null;
      return;
    }
    // The light is created once and parented to the player so it follows them at this local
    // offset.
    if (heldFireLight == null) {
      var source = new GameObject("Cinderwing held firelight");
      source.transform.SetParent(player.transform, false);
      source.transform.localPosition = new Vector3(0.42f, 1.55f, 0.27f);
      heldFireLight = source.AddComponent<Light>();
      heldFireLight.type = LightType.Point;
      heldFireLight.color = new Color(1f, 0.58f, 0.29f);
      heldFireLight.range = 7.5f;
      heldFireLight.shadows = LightShadows.None;
    }
    // `PerlinNoise` stays roughly within 0 to 1, so the intensity moves between about 0.86 and
    // 0.95. The flicker advances only when Observe is called.
    heldFireLight.intensity = 0.86f + 0.09f * Mathf.PerlinNoise(Time.time * 8f, 0.2f);
  }

  [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
  static class StaffSwingScope {
    static void Prefix(Humanoid ___m_character, ItemDrop.ItemData ___m_weapon, out Swing __state) {
      // The outer slot is saved and cleared first, so an attack with any other weapon leaves no
      // stale swing behind.
      __state = activeSwing;
      activeSwing = null;
      Player player = ___m_character as Player;
      if (!IsLocal(player)) return;
      string prefab = Prefab(___m_weapon);
      if (prefab != "Blue_StaffDarkRing" && prefab != "Blue_StaffRunic" &&
          prefab != "Blue_StaffRimewood") return;
      activeSwing = new Swing {
        Player = player, Weapon = ___m_weapon,
        Lightning = ReferenceEquals(owner, player) && lightningReady
      };
    }

    static Exception Finalizer(Exception __exception, Swing __state) {
      // The finalizer also runs when the attack throws, so the outer slot is restored either way.
      activeSwing = __state;
      return __exception;
    }
  }

  [HarmonyPatch(typeof(Character), "Damage", new System.Type[] { typeof(HitData) })]
  static class StaffMeleeHit {
    static void Prefix(Character __instance, ref HitData __0) {
      Swing swing = activeSwing;
      // The bonus skips self-hits, dying targets, hits from anyone but the swinger, and targets
      // that are not enemies.
      if (swing == null || __0 == null || ReferenceEquals(__instance, swing.Player) ||
          __instance.IsDead() || __instance.GetHealth() <= 0f ||
          !ReferenceEquals(__0.GetAttacker(), swing.Player) ||
          !BaseAI.IsEnemy(swing.Player, __instance)) return;
      string prefab = Prefab(swing.Weapon);
      try {
        // The slot is cleared while the bonus is applied, so nested `Damage` calls cannot stack
        // it. The `finally` block restores the slot for the next target this swing hits.
        activeSwing = null;
        if (prefab == "Blue_StaffRimewood") {
          RimewoodBlizzard.ApplyChargedMelee(swing.Player, swing.Weapon, __instance, ref __0);
        } else if (prefab == "Blue_StaffDarkRing" && ReferenceEquals(owner, swing.Player) &&
            Time.time < fireUntil) {
          // Quality is clamped to 1–4, so fire adds 6–9; quality 3 gives +8.
          float quality = Mathf.Clamp(swing.Weapon.m_quality, 1, 4);
          __0.m_damage.m_fire += 5f + quality;
        } else if (prefab == "Blue_StaffRunic" && swing.Lightning && lightningReady) {
          // Clearing both flags means only the first enemy hit uses the charge. Quality 2 adds 8 +
          // 4 = 12 lightning.
          lightningReady = false;
          swing.Lightning = false;
          float quality = Mathf.Clamp(swing.Weapon.m_quality, 1, 4);
          __0.m_damage.m_lightning += 8f + 2f * quality;
        }
      } finally {
        activeSwing = swing;
      }
    }
  }

  static string Prefab(ItemDrop.ItemData item) {
    // Returns null when the item or its drop prefab is missing, so every prefab comparison fails.
    return item == null || item.m_dropPrefab == null ? null : item.m_dropPrefab.name;
  }
}
