/*
 * Drives the mount's attacks each frame from mouse input: a left-click melee strike and a
 * right-click ranged attack that differs by mount form. Step is the per-frame entry. It ticks the
 * shared timers and schedules a strike that lands 0.22 s after the click. It then either hands off
 * to the fireball path for the cliff-glider form or runs a hold-to-charge lightning beam, whose
 * charge also drives CameraBlend and the mouth glow. Targets are found by a cone-and-cylinder
 * search with a line-of-sight check and are damaged through Character.Damage. Audio clips are
 * loaded lazily into static fields shared by every instance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

internal sealed class RavenCombat
{
    /// <summary>
    /// Releasing before 22% of this duration (about 0.46 s) fires nothing.
    /// </summary>
    internal const float ChargeDuration = 2.1f;
    private const float Range = 35f;
    private static AudioClip peckSnap;
    private static AudioClip peckHit;
    private static AudioClip biteSnap;
    private static AudioClip biteHit;
    private static AudioClip lightningCast;
    private static AudioClip fireballCast;
    /// <summary>
    /// Layers that block line of sight and cut the beam short.
    /// </summary>
    private readonly int obstacleMask;
    /// <summary>
    /// Reused buffer for range queries, cleared on every search.
    /// </summary>
    private readonly List<Character> enemies = new List<Character>();
    /// <summary>
    /// Countdown until a started peck applies its damage.
    /// </summary>
    private float peckContact;
    private float chargeTime;
    /// <summary>
    /// Afterglow that jumps to 1 on firing and fades at 5.5 per second, so it lasts about 0.18 s.
    /// </summary>
    private float discharge;
    private float cooldown;
    /// <summary>
    /// Delay between a right-click and the fireball spawning; while it is positive, new pecks are
    /// blocked.
    /// </summary>
    private float fireWindup;
    private bool charging;
    private RavenArc chargeArc;
    /// <summary>
    /// The mouse that started the charge, so the release is read from the same device.
    /// </summary>
    private Mouse chargeMouse;

    internal float CameraBlend { get; private set; }
    internal string LastNativeEffect { get; private set; }
    internal Projectile LastFireball { get; private set; }

    internal RavenCombat(int obstacleMask) { this.obstacleMask = obstacleMask; }

    internal void Step(RavenModel model, Player rider, Vector3 aim, float dt, bool airborne = false)
    {
        Mouse mouse = Mouse.current;
        cooldown = Mathf.Max(0f, cooldown - dt);
        discharge = Mathf.MoveTowards(discharge, 0f, dt * 5.5f);
        // A peck only starts when no charge or fireball windup is active and the model accepts it.
        if (mouse != null && mouse.leftButton.wasPressedThisFrame && !charging && fireWindup <= 0f && model.BeginPeck())
        {
            peckContact = 0.22f;
        }
        if (peckContact > 0f)
        {
            peckContact -= dt;
            // Strike runs once, on the frame the countdown crosses zero.
            if (peckContact <= 0f) Strike(model, rider, airborne);
        }
        if (model.IsCliffGlider)
        {
            StepFireball(model, rider, aim, mouse, dt, airborne);
            return;
        }
        // A new charge needs the cooldown spent and no peck pending.
        if (mouse != null && mouse.rightButton.wasPressedThisFrame && cooldown <= 0f && peckContact <= 0f)
        {
            charging = true;
            chargeMouse = mouse;
            chargeTime = 0f;
            chargeArc = RavenArc.Create(model.Mouth, true);
        }
        if (charging)
        {
            chargeTime = Mathf.Min(ChargeDuration, chargeTime + dt);
            if (chargeArc != null) chargeArc.ChargeAt(model.Mouth, chargeTime / ChargeDuration);
            // A device that has been removed counts as a release.
            bool held = chargeMouse != null && chargeMouse.added && chargeMouse.rightButton.isPressed;
            if (!held)
            {
                // For example, holding for 1.05 s gives 0.5 and fires a half-strength beam with a
                // 0.75 s cooldown, while holding for 0.3 s gives about 0.14 and is discarded.
                float release = chargeTime / ChargeDuration;
                // Passing false keeps CameraBlend, so the camera eases back below instead of
                // snapping.
                CancelCharge(false);
                if (release >= 0.22f)
                {
                    Fire(model, rider, aim, release);
                    discharge = 1f;
                    cooldown = 0.75f;
                }
            }
        }
        float targetBlend = charging ? Mathf.SmoothStep(0f, 1f, chargeTime / ChargeDuration) : 0f;
        // After charging ends, the blend drops by 3.4 per second, returning from full in about 0.3
        // s.
        CameraBlend = charging ? targetBlend : Mathf.MoveTowards(CameraBlend, 0f, dt * 3.4f);
        // Mouth charge starts at 0.35 as soon as charging begins and reaches 1 at full charge.
        model.SetMouthCharge(charging ? 0.35f + 0.65f * targetBlend : 0f, discharge);
    }

    /// <summary>
    /// Ends any charge or pending fireball windup and destroys the charge arc. A windup dropped
    /// here never fires, but its cooldown keeps running.
    /// </summary>
    internal void CancelCharge(bool resetCamera = true)
    {
        charging = false;
        fireWindup = 0f;
        chargeMouse = null;
        if (resetCamera) CameraBlend = 0f;
        if (chargeArc != null) UnityEngine.Object.Destroy(chargeArc.gameObject);
        chargeArc = null;
    }

    private void StepFireball(RavenModel model, Player rider, Vector3 aim, Mouse mouse, float dt, bool airborne)
    {
        // The windup and the 1.25 s cooldown both start at the click, so the cooldown counts from
        // the click, not from the shot.
        if (mouse != null && mouse.rightButton.wasPressedThisFrame && cooldown <= 0f && peckContact <= 0f)
        {
            fireWindup = 0.18f;
            cooldown = 1.25f;
        }
        if (fireWindup > 0f)
        {
            fireWindup -= dt;
            if (fireWindup <= 0f)
            {
                ShootFireball(model, rider, aim, airborne);
                discharge = 1f;
            }
        }
        // During windup the glow rises toward 0.85 as the remaining time falls (with 0.09 s left
        // it is 0.425); otherwise only discharge shows.
        model.SetMouthCharge(0f, Mathf.Max(discharge, 0.85f * (1f - fireWindup / 0.18f) * (fireWindup > 0f ? 1f : 0f)));
    }

    /// <summary>
    /// Borrows the projectile prefab from the StaffFireball item's attack and spawns it at the
    /// mouth. It attaches the ignition roll, and the growth component when airborne. It then
    /// launches the projectile at 28 units per second with its own HitData.
    /// </summary>
    private void ShootFireball(RavenModel model, Player rider, Vector3 aim, bool airborne)
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject weapon = scene != null ? scene.GetPrefab("StaffFireball") : null;
        ItemDrop item = weapon != null ? weapon.GetComponent<ItemDrop>() : null;
        GameObject projectilePrefab = item != null ? item.m_itemData.m_shared.m_attack.m_attackProjectile : null;
        if (projectilePrefab == null || projectilePrefab.GetComponent<Projectile>() == null)
        {
            rider.Message(MessageHud.MessageType.Center, "Valheim's Staff of Embers projectile is unavailable.", 0, null);
            return;
        }
        Vector3 direction = aim.sqrMagnitude > 0.01f ? aim.normalized : model.Root.forward;
        Vector3 origin = model.Mouth;
        Camera view = Camera.main;
        // When the camera looks almost along the shot (within about 11.5 degrees), the shot is
        // re-aimed from the mouth to whatever the camera ray hits within 55 units. This corrects
        // for the mouth being offset from the eye.
        if (view != null && Vector3.Dot(view.transform.forward, direction) > 0.98f)
        {
            Vector3 eye = view.transform.position;
            int mask = obstacleMask | LayerMask.GetMask("character", "character_net");
            Vector3 target = Physics.Raycast(eye, direction, out RaycastHit sight, 55f, mask, QueryTriggerInteraction.Ignore)
                ? sight.point
                : eye + direction * 55f;
            Vector3 towardTarget = target - origin;
            // The correction is kept only if the new target lies more than 0.5 units ahead along
            // the original direction.
            if (Vector3.Dot(towardTarget, direction) > 0.5f) direction = towardTarget.normalized;
        }
        LastFireball = UnityEngine.Object.Instantiate(
            projectilePrefab,
            origin,
            Quaternion.LookRotation(direction)).GetComponent<Projectile>();
        LastFireball.gameObject.AddComponent<GliderFireballIgnition>().Rider = rider;
        if (airborne) LastFireball.gameObject.AddComponent<GliderFireballGrowth>().Begin();
        HitData hit = new HitData();
        hit.m_damage.m_fire = 42f;
        hit.m_damage.m_blunt = 8f;
        hit.m_point = origin;
        hit.m_dir = direction;
        hit.m_pushForce = 8f;
        hit.m_dodgeable = true;
        hit.m_blockable = true;
        hit.SetAttacker(rider);
        LastFireball.Setup(rider, direction * 28f, 0f, hit, null, null);
        // The clip is cached on first use; the fallback is tried only when the first lookup gives
        // null.
        if (fireballCast == null)
        {
            fireballCast = NativeMountAudio.WeaponCast("StaffFireball")
                ?? NativeMountAudio.FromPrefab("sfx_jotunwitch_attackblast");
        }
        NativeMountAudio.Play(
            fireballCast,
            origin,
            "Cliff Glider fireball cast sound",
            4.5f,
            55f,
            0.93f);
        LastNativeEffect = projectilePrefab.name;
    }

    private void Strike(RavenModel model, Player rider, bool airborne)
    {
        Vector3 origin = model.Mouth;
        // Off the ground the strike goes straight ahead; on the ground it angles downward.
        Vector3 direction = airborne ? model.Root.forward : (model.Root.forward - Vector3.up * 0.45f).normalized;
        bool bite = model.IsCliffGlider;
        if (bite && biteSnap == null) biteSnap = NativeMountAudio.FromPrefab("sfx_lox_attack_bite");
        if (!bite && peckSnap == null) peckSnap = NativeMountAudio.WeaponCast("KnifeFlint") ?? NativeMountAudio.WeaponCast("SpearFlint");
        // The snap sound plays whether or not anything is hit.
        NativeMountAudio.Play(
            bite ? biteSnap : peckSnap,
            origin,
            bite ? "Cliff Glider bite sound" : "WelviVik peck sound",
            4f,
            34f,
            0.85f);
        // The glider reaches 3.8 units and a peck reaches 3.5. The cone value 0.34 is about 70
        // degrees off the heading, and targets must lie within 1.6 units of the line.
        Character target = FindTarget(rider, origin, direction, bite ? 3.8f : 3.5f, 0.34f, 1.6f);
        if (target != null)
        {
            Damage(
                rider,
                target,
                direction,
                bite ? new HitData.DamageTypes { m_pierce = 36f, m_slash = 10f }
                     : new HitData.DamageTypes { m_pierce = 28f, m_slash = 12f },
                bite ? 9f : 7f);
            if (bite && biteHit == null) biteHit = NativeMountAudio.FromPrefab("sfx_leech_attack_hit");
            if (!bite && peckHit == null) peckHit = NativeMountAudio.WeaponImpact("SpearFlint");
            NativeMountAudio.Play(
                bite ? biteHit : peckHit,
                target.GetCenterPoint(),
                bite ? "Cliff Glider bite impact sound" : "WelviVik peck impact sound",
                4f,
                30f,
                0.78f);
        }
    }

    private void Fire(RavenModel model, Player rider, Vector3 aim, float charge)
    {
        Vector3 origin = model.Mouth;
        Vector3 direction = aim.normalized;
        // A near-zero aim normalizes to zero, which triggers the fallback to the model's facing.
        if (direction.sqrMagnitude < 0.01f) direction = model.Root.forward;
        // For example, charge 0.5 gives a 27-unit beam and 53 lightning damage; a wall hit
        // shortens the beam to the wall's distance.
        float beamRange = Mathf.Lerp(19f, Range, charge);
        if (Physics.Raycast(origin, direction, out RaycastHit wall, beamRange, obstacleMask, QueryTriggerInteraction.Ignore))
        {
            beamRange = wall.distance;
        }
        // A narrow cone of cos 0.93, about 22 degrees, with a 1.35 radius.
        Character target = FindTarget(rider, origin, direction, beamRange, 0.93f, 1.35f);
        // With no target, the arc and the impact effect go to the beam's end point.
        Vector3 impact = target != null ? target.GetCenterPoint() : origin + direction * beamRange;
        if (target != null)
        {
            Damage(rider, target, direction, new HitData.DamageTypes { m_lightning = Mathf.Lerp(22f, 84f, charge) }, 10f);
        }
        RavenArc fired = RavenArc.Create(origin, false);
        if (fired != null) fired.FireAt(impact, charge);
        if (lightningCast == null)
        {
            lightningCast = NativeMountAudio.WeatherThunder()
                ?? NativeMountAudio.FromPrefab("sfx_jotunwitch_attackblast");
        }
        NativeMountAudio.PlayThunderAttack(
            lightningCast,
            origin,
            "WelviVik lightning cast sound",
            Mathf.Lerp(0.7f, 0.9f, charge));
        LastNativeEffect = PlayImpact(impact);
    }

    /// <summary>
    /// Returns the nearest eligible enemy, measured by distance along the heading rather than
    /// straight-line distance. Candidates come from a sphere of range plus radius; each must be
    /// alive, an enemy of the rider, ahead, inside the cone, within radius of the line, and not
    /// blocked by an obstacle. heading must be unit length for these distances to be in world
    /// units.
    /// </summary>
    private Character FindTarget(Player rider, Vector3 origin, Vector3 heading, float range, float cone, float radius)
    {
        // A beam blocked almost at the mouth gives a range too short to search, so it finds
        // nothing.
        if (range < 0.25f) return null;
        enemies.Clear();
        Character.GetCharactersInRange(origin, range + radius, enemies);
        Character best = null;
        float bestDistance = range;
        foreach (Character character in enemies)
        {
            if (character == rider || character.IsDead() || !BaseAI.IsEnemy(rider, character)) continue;
            Vector3 point = character.GetCenterPoint();
            Vector3 offset = point - origin;
            float along = Vector3.Dot(offset, heading);
            // bestDistance shrinks as closer targets are found, so later candidates must beat the
            // current best.
            if (along <= 0f || along > bestDistance) continue;
            if (Vector3.Dot(offset.normalized, heading) < cone) continue;
            // Perpendicular distance from the line, compared squared to avoid a square root.
            if ((offset - heading * along).sqrMagnitude > radius * radius) continue;
            if (Physics.Linecast(origin, point, obstacleMask, QueryTriggerInteraction.Ignore)) continue;
            best = character;
            bestDistance = along;
        }
        return best;
    }

    /// <summary>
    /// Builds a dodgeable, blockable hit at the target's centre, credited to the attacker.
    /// </summary>
    private static void Damage(Player attacker, Character target, Vector3 direction, HitData.DamageTypes damage, float push)
    {
        HitData hit = new HitData();
        hit.m_damage = damage;
        hit.m_point = target.GetCenterPoint();
        hit.m_dir = direction;
        hit.m_pushForce = push;
        hit.m_dodgeable = true;
        hit.m_blockable = true;
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    /// <summary>
    /// Spawns the first usable lightning effect: first the named list in order, then any fx_, vfx_
    /// or sfx_ prefab whose name contains lightning. Returns the spawned prefab's name, or null
    /// when there is no scene or no match.
    /// </summary>
    private static string PlayImpact(Vector3 point)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return null;
        string[] preferred =
        {
            "fx_chainlightning_hit", "fx_lightningstaffprojectile_hit",
            "fx_Lightning", "vfx_Lightning", "fx_eikthyr_forwardshockwave"
        };
        foreach (string name in preferred)
        {
            GameObject effect = scene.GetPrefab(name);
            if (IsEffect(effect))
            {
                UnityEngine.Object.Instantiate(effect, point, Quaternion.identity);
                return name;
            }
        }
        foreach (string name in scene.GetPrefabNames())
        {
            if ((name.StartsWith("fx_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("vfx_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase))
                && name.IndexOf("lightning", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                GameObject effect = scene.GetPrefab(name);
                if (IsEffect(effect))
                {
                    UnityEngine.Object.Instantiate(effect, point, Quaternion.identity);
                    return name;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Rejects prefabs with projectile, area-damage or character components, so only prefabs
    /// without them are spawned as impact visuals.
    /// </summary>
    private static bool IsEffect(GameObject prefab)
    {
        return prefab != null
            && prefab.GetComponentInChildren<Projectile>(true) == null
            && prefab.GetComponentInChildren<Aoe>(true) == null
            && prefab.GetComponentInChildren<Character>(true) == null;
    }
}
