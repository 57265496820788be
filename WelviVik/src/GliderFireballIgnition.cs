/*
 * Gives fire damage from a rider's projectile a one-time coin flip per target: about half the
 * enemies take the fire as fire, and the rest have it moved into plain damage. Harmony wraps
 * Projectile.OnHit so that the static current field points at the hitting projectile's component
 * for the duration of the hit. A prefix on Character.Damage reads that field. The finalizer
 * restores the previous value even if OnHit throws, so nested hits unwind in order.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

internal sealed class GliderFireballIgnition : MonoBehaviour
{
    internal Player Rider;
    private static GliderFireballIgnition current;
    /// <summary>
    /// Remembers each character's roll for this projectile, so repeated hits from the same
    /// projectile give the same outcome.
    /// </summary>
    private readonly Dictionary<Character, bool> rolls = new Dictionary<Character, bool>();

    internal static void Patch(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(Projectile), "OnHit"),
            prefix: new HarmonyMethod(typeof(GliderFireballIgnition), nameof(EnterImpact)),
            finalizer: new HarmonyMethod(typeof(GliderFireballIgnition), nameof(ExitImpact)));
        harmony.Patch(
            AccessTools.Method(typeof(Character), nameof(Character.Damage)),
            prefix: new HarmonyMethod(typeof(GliderFireballIgnition), nameof(RollIgnition)));
    }

    private static void EnterImpact(Projectile __instance, out GliderFireballIgnition __state)
    {
        __state = current;
        current = __instance.GetComponent<GliderFireballIgnition>();
    }

    private static Exception ExitImpact(Exception __exception, GliderFireballIgnition __state)
    {
        current = __state;
        return __exception;
    }

    private static void RollIgnition(Character __instance, ref HitData __0)
    {
        // A roll is only considered for hits that carry fire, come from this projectile's rider,
        // and land on an enemy of the rider.
        if (current == null || current.Rider == null || __0.m_damage.m_fire <= 0f
            || __0.GetAttacker() != current.Rider
            || !BaseAI.IsEnemy(current.Rider, __instance))
        {
            return;
        }
        if (!current.rolls.TryGetValue(__instance, out bool burns))
        {
            burns = UnityEngine.Random.value < 0.5f;
            current.rolls.Add(__instance, burns);
        }
        if (burns) return;
        __0 = __0.Clone();
        // For example, 42 fire with no plain damage becomes 42 plain damage with no fire, so the
        // total is unchanged.
        __0.m_damage.m_damage += __0.m_damage.m_fire;
        __0.m_damage.m_fire = 0f;
    }
}
