/*
 * Runs a single Blight Rain cloud for its caster. Aim picks a walkable ground point, Begin places
 * the cloud above it, and Update moves the cloud toward the nearest exposed hostile each frame,
 * pulses poison on those beneath it and lays ground patches along its path. After 20 seconds the
 * cloud stops, but the object lives on until the trail has no patches left. Poison builds hits
 * tagged with a marker variant, and ApplyImmediatePoison rewrites Character.RPC_Damage so tagged
 * hits move their poison amount into direct damage. A cloud can be redirected once while raining,
 * and Cancel ends everything, with OnDestroy tearing down the trail.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

/// <summary>A flying cloud tracking a nearby exposed enemy.</summary>
internal sealed class HollowthornRain : MonoBehaviour
{
    /// <summary>
    /// Internal so the staff tooltip can quote the radius, pulse interval and trail duration.
    /// </summary>
    internal const float Radius = 5f, TrailRadius = 1.4f, TrailDuration = 6f,
        PulseInterval = 1.75f;
    private const float Height = 4f, SearchRadius = 12f, TravelSpeed = 6f,
        RedirectSpeed = 10f, RedirectHold = 0.9f, MaxDrop = 6f,
        FirstPulseDelay = 0.45f, TrailSpacing = 0.9f;
    /// <summary>
    /// Marker written into HitData.m_variant so RoutePoison can tell this component's hits apart
    /// from all others.
    /// </summary>
    private const short PoisonPulseHit = -32655;
    /// <summary>
    /// Same layer mask as the ground poison patches, so aiming, line of sight and trail sampling
    /// all test against one set of surfaces.
    /// </summary>
    private static readonly int Ground = HollowthornGroundPoison.Ground;
    /// <summary>
    /// Reused buffer for Acquire and Pulse, cleared before each fill.
    /// </summary>
    private readonly List<Character> nearby = new List<Character>();
    /// <summary>
    /// Characters already hit by a pulse of this cloud; the first hit deals opening damage and
    /// later ones deal sustained damage.
    /// </summary>
    private readonly HashSet<Character> rainHit = new HashSet<Character>();
    private Player owner;
    private int openingDamage, sustainedDamage, trailDamage;
    private float started, nextSearch, nextPulse;
    private Vector3 lastTrailSample;
    private Character target;
    private bool redirected, redirecting;
    private Vector3 redirectGoal;
    private GameObject rune, cloudVisual, rainVisual;
    private HollowthornGroundPoison trail;
    private Predicate<Character> cloudCovers;
    internal bool IsRaining { get; private set; }

    /// <summary>
    /// One redirect per cloud, and only while it is raining.
    /// </summary>
    internal bool CanRedirect { get { return IsRaining && !redirected; } }

    /// <summary>
    /// Casts 20m along the view ray, and a slope counts as ground only when normal.y is at least
    /// 0.5 (60 degrees or less). A steep hit fails outright. With no hit, it drops a 10m ray from
    /// 12m ahead and 2m up and accepts the point only if the eye can see it.
    /// </summary>
    internal static bool Aim(Player player, out Vector3 point, out Vector3 normal)
    {
        Vector3 eye = player.GetEyePoint(), look = player.GetLookDir();
        if (Physics.Raycast(eye, look, out RaycastHit hit, 20f, Ground,
            QueryTriggerInteraction.Ignore))
        {
            if (hit.normal.y >= .5f)
            {
                point = hit.point;
                normal = hit.normal;
                return true;
            }
            point = Vector3.zero;
            normal = Vector3.up;
            return false;
        }
        // Looking almost straight up or down leaves a near-zero horizontal vector, so the body's
        // forward direction is used instead.
        Vector3 flat = Vector3.ProjectOnPlane(look, Vector3.up);
        if (flat.sqrMagnitude < .01f) flat = player.transform.forward;
        Vector3 from = player.transform.position + flat.normalized * SearchRadius +
            Vector3.up * 2f;
        if (Physics.Raycast(from, Vector3.down, out hit, 10f, Ground,
                QueryTriggerInteraction.Ignore) &&
            hit.normal.y >= .5f &&
            !Physics.Linecast(eye, hit.point + Vector3.up * .25f, Ground,
                QueryTriggerInteraction.Ignore))
        {
            point = hit.point;
            normal = hit.normal;
            return true;
        }
        point = Vector3.zero;
        normal = Vector3.up;
        return false;
    }

    /// <summary>
    /// Needs a point from Aim; damage values come from the staff's quality tables, and the first
    /// pulse waits 0.45s after the cast.
    /// </summary>
    internal void Begin(Player caster, int quality, Vector3 point, Vector3 normal)
    {
        owner = caster;
        openingDamage = HollowthornStaff.RainOpeningDamage(quality);
        sustainedDamage = HollowthornStaff.RainSustainedDamage(quality);
        trailDamage = HollowthornStaff.RainTrailDamage(quality);
        started = Time.time;
        nextPulse = started + FirstPulseDelay;
        IsRaining = true;
        transform.position = point + Vector3.up * Height;
        lastTrailSample = transform.position;
        SetRune(point, normal);
        cloudVisual = HollowthornFx.BlightCloud(transform, Radius);
        rainVisual = HollowthornFx.Rain(transform, Radius);
        trail = new HollowthornGroundPoison("Blight Rain ground trail",
            TrailRadius, TrailDuration);
        // Captured once so the trail and Covers query the live cloud without allocating a new
        // delegate each frame.
        cloudCovers = delegate(Character enemy) { return IsRaining && UnderRain(enemy); };
        trail.Add(point, normal);
        HollowthornFx.Sound(point, true);
    }

    /// <summary>
    /// Refuses when the cloud cannot redirect, when the goal is within 1.5m (2.25 is 1.5 squared),
    /// or when ground blocks the straight path. Accepting clears the target so the cloud flies to
    /// the goal instead of chasing.
    /// </summary>
    internal bool Redirect(Vector3 point, Vector3 normal)
    {
        Vector3 goal = point + Vector3.up * Height;
        if (!CanRedirect || (goal - transform.position).sqrMagnitude < 2.25f ||
            Physics.Linecast(transform.position, goal, Ground,
                QueryTriggerInteraction.Ignore)) return false;
        redirected = redirecting = true;
        redirectGoal = goal;
        target = null;
        SetRune(point, normal);
        HollowthornFx.Sound(point, true);
        return true;
    }

    /// <summary>
    /// Only one rune exists at a time, and each one removes itself after 2.8s.
    /// </summary>
    private void SetRune(Vector3 point, Vector3 normal)
    {
        if (rune != null) Destroy(rune);
        rune = HollowthornFx.Rune(point, normal);
        Destroy(rune, 2.8f);
    }

    private bool Exposed(Character c)
    {
        if (!BatCombat.Hostile(owner, c)) return false;
        return !Physics.Linecast(transform.position, c.GetCenterPoint(), Ground,
            QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Searches around the ground point below the cloud. Starting best at 144 (12 squared) means a
    /// foe exactly at the 12m edge is skipped, and the nearest exposed one wins.
    /// </summary>
    private void Acquire()
    {
        Vector3 center = transform.position - Vector3.up * Height;
        nearby.Clear();
        Character.GetCharactersInRange(center, SearchRadius, nearby);
        float best = SearchRadius * SearchRadius;
        target = null;
        foreach (Character c in nearby)
        {
            if (!Exposed(c)) continue;
            float d = (c.transform.position - center).sqrMagnitude;
            if (d >= best) continue;
            target = c;
            best = d;
        }
    }

    /// <summary>
    /// The cloud lives only for a local, living, non-teleporting owner. The trail keeps ticking
    /// after the rain ends, and the object cancels itself once the rain has stopped and no patches
    /// remain.
    /// </summary>
    private void Update()
    {
        if (owner == null || owner != Player.m_localPlayer || owner.IsDead() ||
            owner.IsTeleporting())
        {
            Cancel();
            return;
        }
        if (IsRaining) UpdateCloud();
        trail.Update(owner, trailDamage, cloudCovers);
        if (!IsRaining && !trail.HasPatches) Cancel();
    }

    private void UpdateCloud()
    {
        // MoveCloud returns false either on arrival or when blocked. Either way the redirect ends,
        // and target search pauses 0.9s so the cloud stays at its new spot.
        if (redirecting)
        {
            bool moving = MoveCloud(redirectGoal, RedirectSpeed);
            if (!moving)
            {
                redirecting = false;
                nextSearch = Time.time + RedirectHold;
            }
        }
        else
        {
            // Retargets every 0.25s instead of every frame; a target that has died leaves the
            // cloud where it is.
            if (Time.time >= nextSearch)
            {
                Acquire();
                nextSearch = Time.time + .25f;
            }
            if (target != null && !target.IsDead())
            {
                Vector3 goal = target.transform.position + Vector3.up * Height;
                MoveCloud(goal, TravelSpeed);
            }
        }
        float end = started + 20f;
        if (Time.time <= end) LayTrail();
        // Catch-up loop, so a long frame still fires every pulse that fell due. Pulses land at
        // 0.45, 2.2, 3.95 and so on, up to 19.7s, which makes 12 in all; none fires after the 20s
        // end.
        while (nextPulse <= Mathf.Min(Time.time, end))
        {
            Pulse();
            nextPulse += PulseInterval;
        }
        // Once this runs, IsRaining is false and Update stops calling UpdateCloud, so the visuals
        // are destroyed only once.
        if (Time.time >= end)
        {
            IsRaining = false;
            Destroy(cloudVisual);
            Destroy(rainVisual);
        }
    }

    /// <summary>
    /// A blocked step leaves the cloud in place and reports false. Otherwise it reports true while
    /// the cloud is still more than 0.1m from the goal.
    /// </summary>
    private bool MoveCloud(Vector3 goal, float speed)
    {
        Vector3 next = Vector3.MoveTowards(transform.position, goal, Time.deltaTime *
            speed);
        if (Physics.Linecast(transform.position, next, Ground,
            QueryTriggerInteraction.Ignore)) return false;
        transform.position = next;
        return (next - goal).sqrMagnitude > .01f;
    }

    /// <summary>
    /// Drops samples every 0.9m along the path. Moving 2m in a frame yields steps at 0.9 and 1.8,
    /// and the 0.2 left over waits for the next frame. A sample that finds no walkable ground
    /// within 6m still advances but adds no patch.
    /// </summary>
    private void LayTrail()
    {
        Vector3 now = transform.position;
        float spacing = TrailSpacing;
        if ((now - lastTrailSample).sqrMagnitude < spacing * spacing)
        {
            // A cloud that has barely moved refreshes the patch near the ground point under its
            // last sample instead of stacking new ones.
            trail.RefreshLastNear(lastTrailSample - Vector3.up * Height);
            return;
        }
        while ((now - lastTrailSample).sqrMagnitude >= spacing * spacing)
        {
            lastTrailSample = Vector3.MoveTowards(lastTrailSample, now, spacing);
            if (Physics.Raycast(lastTrailSample, Vector3.down, out RaycastHit hit,
                    MaxDrop, Ground, QueryTriggerInteraction.Ignore) &&
                hit.normal.y >= .5f)
            {
                trail.Add(hit.point, hit.normal);
            }
        }
    }

    /// <summary>
    /// Enabled turns false in Cancel, so a cancelled but not yet destroyed cloud covers nothing.
    /// </summary>
    internal bool Covers(Character enemy)
    {
        return enabled &&
            (cloudCovers(enemy) || trail.Covers(enemy.transform.position));
    }

    /// <summary>
    /// Gathers within 11m (Radius plus 6) of the ground point below the cloud, then UnderRain
    /// narrows this to the 5m column.
    /// </summary>
    private void Pulse()
    {
        Vector3 center = transform.position;
        nearby.Clear();
        Character.GetCharactersInRange(center - Vector3.up * Height, Radius + 6f,
            nearby);
        foreach (Character c in nearby)
        {
            if (!BatCombat.Hostile(owner, c) || !UnderRain(c)) continue;
            Poison(owner, c, rainHit.Add(c) ? openingDamage : sustainedDamage);
        }
    }

    /// <summary>
    /// Rejects foes whose feet are above the cloud or whose center is more than 6m below it, then
    /// tests horizontal distance against the radius. It finishes with a vertical linecast from
    /// cloud height down to the center, so a roof between them blocks the rain.
    /// </summary>
    private bool UnderRain(Character enemy)
    {
        Vector3 cloud = transform.position;
        Vector3 center = enemy.GetCenterPoint();
        if (enemy.transform.position.y > cloud.y ||
            center.y < cloud.y - Height - 2f) return false;
        if ((new Vector2(center.x - cloud.x, center.z - cloud.z)).sqrMagnitude >
            Radius * Radius) return false;
        center.y = Mathf.Min(center.y, cloud.y);
        Vector3 top = new Vector3(center.x, cloud.y, center.z);
        return !Physics.Linecast(top, center, Ground, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Not dodgeable or blockable. The marker variant makes the patched RPC_Damage apply the amount
    /// as direct damage.
    /// </summary>
    internal static void Poison(Player attacker, Character enemy, float amount)
    {
        HitData hit = new HitData
        {
            m_point = enemy.GetCenterPoint(),
            m_dir = Vector3.down,
            m_dodgeable = false,
            m_blockable = false,
            m_variant = PoisonPulseHit,
            m_damage = new HitData.DamageTypes { m_poison = amount }
        };
        hit.SetAttacker(attacker);
        enemy.Damage(hit);
    }

    /// <summary>
    /// Called from inside RPC_Damage on each read of m_poison. For marked hits it adds the value to
    /// m_damage and hides the poison by returning 0; other hits pass through unchanged.
    /// </summary>
    private static float RoutePoison(float poison, HitData hit)
    {
        if (hit.m_variant == PoisonPulseHit) { hit.m_damage.m_damage += poison; return 0f; }
        return poison;
    }

    internal void Cancel()
    {
        enabled = false;
        if (rune != null) Destroy(rune);
        Destroy(gameObject);
    }

    /// <summary>
    /// The trail is created in Begin, so an object destroyed before Begin has nothing to clean up.
    /// </summary>
    private void OnDestroy() { if (trail != null) trail.Destroy(); }

    /// <summary>
    /// Harmony transpiler for Character.RPC_Damage. After each by-value load of m_poison it pushes
    /// argument 2 (the second declared parameter, since index 0 is the instance) as the HitData and
    /// calls RoutePoison. The returned float takes the loaded value's place on the stack.
    /// </summary>
    internal static IEnumerable<CodeInstruction> ApplyImmediatePoison(
        IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo poison = AccessTools.Field(typeof(HitData.DamageTypes), "m_poison");
        MethodInfo route = AccessTools.Method(typeof(HollowthornRain), "RoutePoison");
        foreach (CodeInstruction instruction in instructions)
        {
            yield return instruction;
            if (!instruction.LoadsField(poison, false)) continue;
            yield return new CodeInstruction(OpCodes.Ldarg_2);
            yield return new CodeInstruction(OpCodes.Call, route);
        }
    }
}
