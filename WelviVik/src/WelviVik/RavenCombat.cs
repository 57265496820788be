/*
 * Runs the melee and special attacks of a ridden mount and changes how a fireball from the cliff
 * glider behaves in flight. The rider code calls RavenCombat.Step once per frame with the mount
 * model, rider, aim vector and frame time. Step sends bat models to BatCombat and otherwise
 * updates the shared cooldown, discharge glow, pending peck, lightning charge, fireball windup and
 * ice breath state. The ice breath state lives across frames in breathingModel, breathStream and
 * breathContacts until StopIceBreath clears it. ShootFireball attaches GliderFireballIgnition,
 * whose Harmony hooks around Projectile.OnHit and Character.Damage decide per enemy whether fire
 * damage stays fire, and attaches GliderFireballGrowth on airborne shots to scale the fireball as
 * it travels.
 */
using Brisarex.Valheim.Mount;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Per-rider combat state machine: one instance keeps its timers and contacts between Step calls,
/// while the audio clips are static and shared by all instances.
/// </summary>
internal sealed class RavenCombat
{
    /// <summary>
    /// Seconds to reach full lightning charge; charge fraction is chargeTime divided by this.
    /// </summary>
    internal const float ChargeDuration = 2.1f;
    /// <summary>
    /// Maximum reach in metres of a full lightning bolt and of the ice breath aim raycast.
    /// </summary>
    private const float Range = 35f;
    /// <summary>
    /// Loaded lazily on first use and then reused, so each lookup and fallback runs at most until
    /// it yields a clip.
    /// </summary>
    private static AudioClip peckSnap, peckHit, biteSnap, biteHit,
        lightningCast, fireballCast, rakeSound, rakeImpact;
    /// <summary>
    /// Breath damage per second at full power; BreathPowerIntegral scales it down over a long
    /// breath.
    /// </summary>
    private const float BreathDamagePerSecond = 52f;
    private const float BreathStaminaPerSecond = 22f;
    /// <summary>
    /// Stamina (before the stamina rate multiplier) the rider needs to start breathing.
    /// </summary>
    private const float BreathMinimumStamina = 4f;
    /// <summary>
    /// Breath damage is held per target and dealt once at least this many seconds of contact have
    /// built up.
    /// </summary>
    private const float BreathDamageBatch = 0.1f;
    private const float BreathFullPowerSeconds = 1f;
    private const float BreathMinimumPowerAt = 4f;
    private const float BreathMinimumPower = 0.4f;
    private const float BreathSlowContact = 0.5f;
    private const float BreathFreezeHealthFraction = 0.18f;
    private const float BreathFreezeSeconds = 3f;

    /// <summary>
    /// Scratch list reused by BreatheIce and FindTarget; each clears it before filling it.
    /// </summary>
    private readonly List<Character> enemies = new List<Character>();
    /// <summary>
    /// Per-target breath bookkeeping for the current breath only; cleared when the breath stops.
    /// </summary>
    private readonly Dictionary<Character, BreathContact> breathContacts =
        new Dictionary<Character, BreathContact>();
    private readonly int obstacleMask;
    private readonly BatCombat batCombat;
    /// <summary>
    /// Non-zero while a peck is pending and waiting for the model to reach its contact frame; the
    /// value only acts as a flag and blocks specials from starting.
    /// </summary>
    private float peckContact;
    private float chargeTime, discharge, cooldown, fireWindup;
    private bool charging;
    private RavenArc chargeArc;
    private Mouse chargeMouse;
    private RavenModel breathingModel;
    private GryphonBreathStream breathStream;
    private Mouse breathMouse;
    private float breathTime;

    /// <summary>
    /// Mutable struct stored by value in breathContacts, so any change must be written back to the
    /// dictionary.
    /// </summary>
    struct BreathContact
    {
        /// <summary>
        /// Breath time at the end of the last frame this target was inside the cone; a gap resets
        /// Consecutive.
        /// </summary>
        internal float LastSeen;
        internal float Consecutive;
        internal float Pending;
        internal float PendingDamage;
        internal float DamageDealt;
        internal Vector3 Direction;
        internal bool Slowed, FrozeTarget;
    }
    /// <summary>
    /// 0 to 1 blend driven by the lightning charge, eased back to 0 after release.
    /// </summary>
    internal float CameraBlend { get; private set; }
    internal string LastNativeEffect { get; private set; }
    internal Projectile LastFireball { get; private set; }

    /// <summary>
    /// The same obstacle mask is shared with BatCombat and every line-of-sight test here.
    /// </summary>
    internal RavenCombat(int obstacleMask)
    {
        this.obstacleMask = obstacleMask;
        batCombat = new BatCombat(obstacleMask);
    }

    internal void Step(
        RavenModel model, Player rider, Vector3 aim, float dt, bool airborne = false)
    {
        // Mouse may be null when no mouse is present; every input check below guards for that.
        Mouse mouse = Mouse.current;
        // Bats return before the cooldown and glow timers are updated, so those stay frozen while
        // the model is a bat.
        if (model.IsBat)
        {
            if (mouse != null && mouse.leftButton.wasPressedThisFrame)
                batCombat.TryEcho(model, rider);
            if (mouse != null && mouse.rightButton.wasPressedThisFrame)
                batCombat.TrySpit(model, rider, MouthAim(model, aim, 40f));
            return;
        }
        cooldown = Mathf.Max(0f, cooldown - dt);
        // Glow decays at 5.5 per second, so a full discharge of 1 fades out in about 0.18 s.
        discharge = Mathf.MoveTowards(discharge, 0f, dt * 5.5f);
        // A peck may start only when no lightning charge, ice breath or fireball windup is active
        // and the model accepts it.
        if (mouse != null && mouse.leftButton.wasPressedThisFrame && !charging
            && breathingModel == null && fireWindup <= 0f && model.BeginPeck()) peckContact = 0.22f;
        // Damage lands on the model's contact frame rather than on the click.
        if (peckContact > 0f && model.MeleeAtContact)
        {
            peckContact = 0f;
            Strike(model, rider, airborne);
        }
        // Gryphons and cliff gliders each return early, skipping the lightning charge, camera
        // blend and mouth glow code below.
        if (model.IsGryphon)
        {
            StepIceBreath(model, rider, aim, mouse, dt);
            return;
        }
        if (model.IsCliffGlider)
        {
            StepQuickSpecial(model, rider, aim, mouse, dt, airborne);
            return;
        }
        // Charging needs the cooldown to have run out and no peck pending.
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
            // Releasing the button, losing the tracked mouse device or having none ends the
            // charge.
            if (chargeMouse == null || !chargeMouse.added || !chargeMouse.rightButton.isPressed)
            {
                float charge = chargeTime / ChargeDuration;
                // CameraBlend is left as is so the code below can ease it out instead of snapping.
                CancelCharge(false);
                // The charge must reach 0.22, that is 0.22 × 2.1 ≈ 0.46 s of holding; shorter taps
                // fire nothing and set no cooldown.
                if (charge >= .22f)
                {
                    Fire(model, rider, aim, charge);
                    discharge = 1f;
                    cooldown = 0.75f;
                }
            }
        }
        // SmoothStep eases the camera in; after release it decays at 3.4 per second, about 0.3 s
        // from full.
        float blend = charging
            ? Mathf.SmoothStep(0f, 1f, chargeTime / ChargeDuration) : 0f;
        CameraBlend = charging
            ? blend : Mathf.MoveTowards(CameraBlend, 0f, dt * 3.4f);
        // Mouth glow starts at 0.35 and reaches 1 at full charge, e.g. a half charge gives blend
        // 0.5 and glow 0.675.
        model.SetMouthCharge(charging ? .35f + .65f * blend : 0f, discharge);
    }

    /// <summary>
    /// Abandons every special in progress: an active breath stops with a null rider, so pending
    /// breath damage is dropped, and clearing fireWindup keeps a queued fireball from launching.
    /// </summary>
    internal void CancelCharge(bool resetCamera = true)
    {
        StopIceBreath(null);
        charging = false;
        fireWindup = 0f;
        chargeMouse = null;
        if (resetCamera) CameraBlend = 0f;
        if (chargeArc != null) UnityEngine.Object.Destroy(chargeArc.gameObject);
        chargeArc = null;
    }

    /// <summary>
    /// Cliff glider special: a right click starts a 0.18 s windup and sets a 1.25 s cooldown at
    /// once; the fireball launches on the frame the windup crosses zero.
    /// </summary>
    private void StepQuickSpecial(RavenModel model, Player rider, Vector3 aim, Mouse mouse, float dt, bool airborne)
    {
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
        // During windup the glow rises from 0 to 0.85 as the windup runs out; at other times only
        // the decaying discharge shows.
        model.SetMouthCharge(0f,
            Mathf.Max(discharge, 0.85f * (1f - fireWindup / 0.18f) * (fireWindup > 0f ? 1f : 0f)));
    }

    /// <summary>
    /// Reuses the game's Staff of Embers projectile; if any step of the lookup fails the rider is
    /// told and nothing fires, though the cooldown from the click still applies.
    /// </summary>
    private void ShootFireball(RavenModel model, Player rider, Vector3 aim, bool airborne)
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject prefab = scene != null ? scene.GetPrefab("StaffFireball") : null;
        ItemDrop staff = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        GameObject projectilePrefab = staff != null ? staff.m_itemData.m_shared.m_attack.m_attackProjectile : null;
        if (projectilePrefab == null || projectilePrefab.GetComponent<Projectile>() == null)
        { rider.Message(MessageHud.MessageType.Center, "Valheim's Staff of Embers projectile is unavailable."); return; }
        Vector3 origin = model.Mouth;
        Vector3 heading = MouthAim(model, aim, 55f);
        // LastFireball keeps the newest projectile; Ignition needs its Rider set, and Growth is
        // added only for shots fired while airborne.
        LastFireball = UnityEngine.Object.Instantiate(projectilePrefab, origin, Quaternion.LookRotation(heading)).GetComponent<Projectile>();
        LastFireball.gameObject.AddComponent<GliderFireballIgnition>().Rider = rider;
        if (airborne) LastFireball.gameObject.AddComponent<GliderFireballGrowth>().Begin();
        // Base hit of 42 fire and 8 blunt; GliderFireballIgnition may later turn the fire part
        // into plain damage per enemy.
        HitData hit = new HitData { m_damage = { m_fire = 42f, m_blunt = 8f }, m_point = origin, m_dir = heading, m_pushForce = 8f, m_dodgeable = true, m_blockable = true };
        hit.SetAttacker(rider);
        // heading × 28 is handed to the projectile as its launch vector.
        LastFireball.Setup(rider, heading * 28f, 0f, hit, null, null);
        if (fireballCast == null) fireballCast = NativeMountAudio.WeaponCast("StaffFireball")
            ?? NativeMountAudio.FromPrefab("sfx_jotunwitch_attackblast");
        NativeMountAudio.Play(
            fireballCast, origin, "Cliff Glider fireball cast sound", 4.5f, 55f, 0.93f);
        LastNativeEffect = projectilePrefab.name;
    }

    // Native aiming is camera-driven. Keep the dragon's head on the crosshair
    // without ever swinging a close target behind its neck.
    private Vector3 MouthAim(RavenModel model, Vector3 aim, float range)
    {
        // A near-zero aim falls back to the mount's forward direction. Correction applies only
        // when the aim is within about 11 degrees of the camera's view (dot above 0.98).
        Vector3 heading = aim.sqrMagnitude > .01f ? aim.normalized : model.Root.forward;
        Camera camera = Camera.main;
        if (camera == null || Vector3.Dot(camera.transform.forward, heading) <= .98f)
            return heading;
        Vector3 eye = camera.transform.position;
        int mask = obstacleMask | LayerMask.GetMask("character", "character_net");
        // The camera ray also hits characters, so the head turns toward the creature under the
        // crosshair or, on a miss, a point at the full range.
        Vector3 target = Physics.Raycast(
                eye, heading, out RaycastHit hit, range, mask, QueryTriggerInteraction.Ignore)
            ? hit.point : eye + heading * range;
        Vector3 mouthHeading = target - model.Mouth;
        // Since heading is unit length, the dot is the target's distance ahead of the mouth along
        // the aim; targets within 0.5 m keep the raw heading.
        return Vector3.Dot(mouthHeading, heading) > .5f ? mouthHeading.normalized : heading;
    }

    /// <summary>
    /// Gryphon special: holding the right button sprays ice while stamina lasts, and each frame's
    /// breath time is spent on stamina, effects and damage.
    /// </summary>
    private void StepIceBreath(
        RavenModel model, Player rider, Vector3 aim,
        Mouse mouse, float dt)
    {
        // A stamina rate of zero or less removes both the start check and the drain limit.
        float rate = Mathf.Max(0f, Game.m_staminaRate);
        // Requiring isPressed as well as wasPressedThisFrame keeps a press already released in the
        // same frame from starting a breath.
        if (breathingModel == null && mouse != null && mouse.rightButton.wasPressedThisFrame
            && mouse.rightButton.isPressed && cooldown <= 0f && peckContact <= 0f)
        {
            // At a rate of 1 the rider needs 4 stamina to begin.
            if (rate > 0f && !rider.HaveStamina(BreathMinimumStamina * rate))
            {
                rider.Message(MessageHud.MessageType.Center,
                    "Not enough stamina for ice breath.");
                return;
            }
            breathingModel = model;
            breathMouse = mouse;
            breathTime = 0f;
            breathStream = GryphonBreathStream.Create(model.Mouth);
            LastNativeEffect = "Rimeback ice breath";
        }
        if (breathingModel != null)
        {
            // Seconds of breath the current stamina pays for, e.g. 44 stamina at rate 1 gives 44 /
            // 22 = 2 s.
            float availableSeconds = rate > 0f
                ? rider.GetStamina() / (BreathStaminaPerSecond * rate)
                : float.PositiveInfinity;
            if (breathMouse == null || !breathMouse.added || !breathMouse.rightButton.isPressed
                || availableSeconds <= 0.0001f)
                StopIceBreath(rider);
            else
            {
                // On the last affordable frame only the remaining seconds are spent, so damage and
                // drain stay in step with stamina.
                float seconds = Mathf.Min(dt, availableSeconds);
                rider.UseStamina(seconds * BreathStaminaPerSecond);
                Vector3 start = model.Mouth;
                Vector3 direction = MouthAim(model, aim, Range);
                model.SetBreathAim(direction);
                model.SetMouthCharge(0f, 1f);
                breathStream.Spray(start, direction, obstacleMask, seconds);
                // BreatheIce reads breathTime before it is advanced, so this frame covers the span
                // from breathTime to breathTime + seconds.
                BreatheIce(rider, start, direction, seconds);
                breathTime += seconds;
                // Returning here skips the final SetMouthCharge, which would overwrite the full
                // glow set above.
                if (availableSeconds > seconds + 0.0001f) return;
                StopIceBreath(rider);
            }
        }
        model.SetMouthCharge(0f, discharge);
    }

    /// <summary>
    /// Ends a breath: a non-null rider flushes each live target's held damage (which can still
    /// freeze it), and a null rider discards that damage.
    /// </summary>
    private void StopIceBreath(Player rider)
    {
        if (breathingModel == null) return;
        breathingModel.SetBreathAim(Vector3.zero);
        breathingModel = null;
        breathMouse = null;
        if (breathStream != null) breathStream.Finish();
        breathStream = null;
        if (rider != null)
        {
            foreach (KeyValuePair<Character, BreathContact> entry in breathContacts)
            {
                BreathContact contact = entry.Value;
                if (entry.Key != null && !entry.Key.IsDead() && contact.Pending > .0001f)
                    DealBreathDamage(rider, entry.Key, ref contact);
            }
        }
        breathContacts.Clear();
        // Cooldown becomes at least 3 s, and the glow drops to 0.55 so it fades out from there.
        cooldown = Mathf.Max(cooldown, 3f);
        discharge = .55f;
    }

    /// <summary>
    /// Gathers enemies inside a 17 m cone in front of the mouth with clear line of sight, adds this
    /// frame's share of damage to each target's contact, and applies slows.
    /// </summary>
    private void BreatheIce(Player rider, Vector3 start, Vector3 direction, float elapsed)
    {
        enemies.Clear();
        // Damage is the power curve integrated over this frame, e.g. 0.02 s at age 2.5 s (power
        // 0.7) gives about 52 × 0.7 × 0.02 ≈ 0.73.
        float appliedDamage = BreathDamagePerSecond * (
            BreathPowerIntegral(breathTime + elapsed) - BreathPowerIntegral(breathTime));
        Character.GetCharactersInRange(start, 18f, enemies);
        foreach (Character candidate in enemies)
        {
            if (candidate == null || candidate == rider || candidate.IsDead()
                || !BaseAI.IsEnemy(rider, candidate)) continue;
            Vector3 center = candidate.GetCenterPoint();
            Vector3 to = center - start;
            // 289 is 17 squared, and a dot of 0.926 is a cone of about 22 degrees either side of
            // the breath direction.
            if (to.sqrMagnitude > 289f || Vector3.Dot(to.normalized, direction) < .926f
                || Physics.Linecast(start, center, obstacleMask, QueryTriggerInteraction.Ignore))
                continue;
            // Targets seen for the first time get an all-default contact.
            breathContacts.TryGetValue(candidate, out BreathContact contact);
            // Consecutive survives only if the target was inside the cone on the previous frame; a
            // gap resets it without touching Slowed or DamageDealt.
            if (breathTime - contact.LastSeen > .0001f) contact.Consecutive = 0f;
            contact.LastSeen = breathTime + elapsed;
            contact.Consecutive += elapsed;
            contact.Pending += elapsed;
            contact.PendingDamage += appliedDamage;
            contact.Direction = direction;
            // Damage arrives in batches of at least 0.1 s, e.g. every sixth frame at 60 fps,
            // instead of a tiny hit every frame.
            if (contact.Pending >= BreathDamageBatch)
                DealBreathDamage(rider, candidate, ref contact);
            // The slow is tried once a target has had 0.5 s of unbroken contact; Slowed keeps what
            // ApplySlow returned, so a failed attempt is tried again later.
            if (!contact.Slowed && contact.Consecutive + .0001f >= BreathSlowContact
                && !candidate.IsDead())
                contact.Slowed = GryphonFrostVisual.ApplySlow(
                    candidate, 5f);
            breathContacts[candidate] = contact;
        }
    }

    /// <summary>
    /// Deals the held frost damage, counts the health actually lost rather than the damage sent,
    /// and freezes the target once per breath when that total reaches 18% of max health.
    /// </summary>
    private static void DealBreathDamage(
        Player rider, Character enemy, ref BreathContact contact)
    {
        float healthBefore = enemy.GetHealth();
        Damage(rider, enemy, contact.Direction,
            new HitData.DamageTypes { m_frost = contact.PendingDamage }, 0f);
        contact.Pending = 0f;
        contact.PendingDamage = 0f;
        // E.g. a 200 max health target freezes once 36 health has been taken by this breath.
        contact.DamageDealt += Mathf.Max(0f, healthBefore - enemy.GetHealth());
        if (contact.FrozeTarget || enemy.IsDead() || enemy.GetHealth() <= 0f
            || contact.DamageDealt < enemy.GetMaxHealth() * BreathFreezeHealthFraction)
            return;
        contact.FrozeTarget = true;
        GryphonFreeze.Apply(enemy, BreathFreezeSeconds);
    }

    /// <summary>
    /// Integral over time of breath power: full power for the first second, falling linearly to 0.4
    /// at 4 s, then steady at 0.4.
    /// </summary>
    private static float BreathPowerIntegral(float age)
    {
        float ramp = Mathf.Clamp(age - BreathFullPowerSeconds, 0f,
            BreathMinimumPowerAt - BreathFullPowerSeconds);
        float tail = Mathf.Max(0f, age - BreathMinimumPowerAt);
        // E.g. age 4 gives 1 + 3 − 0.6 × 9 / 6 = 3.1, which is 1 s at full power plus 3 s
        // averaging 0.7.
        return Mathf.Min(age, BreathFullPowerSeconds) + ramp
            - (1f - BreathMinimumPower) * ramp * ramp
                / (2f * (BreathMinimumPowerAt - BreathFullPowerSeconds))
            + BreathMinimumPower * tail;
    }

    /// <summary>
    /// Gryphons rake; the others pick between the cliff glider bite and the raven peck for sound,
    /// reach and damage.
    /// </summary>
    private void Strike(RavenModel model, Player rider, bool airborne)
    {
        if (model.IsGryphon)
        {
            Rake(model, rider, airborne);
            return;
        }
        Vector3 origin = model.Mouth;
        // On the ground the strike tilts downward to reach creatures below the mount.
        Vector3 heading = airborne
            ? model.Root.forward : (model.Root.forward - Vector3.up * .45f).normalized;
        bool bite = model.IsCliffGlider;
        if (bite && biteSnap == null)
            biteSnap = NativeMountAudio.FromPrefab("sfx_lox_attack_bite");
        if (!bite && peckSnap == null)
            peckSnap = NativeMountAudio.WeaponCast("KnifeFlint")
                ?? NativeMountAudio.WeaponCast("SpearFlint");
        NativeMountAudio.Play(bite ? biteSnap : peckSnap, origin,
            bite ? "Cliff Glider bite sound" : "WelviVik peck sound",
            4f, 34f, .85f);
        Character target = FindTarget(
            rider, origin, heading, bite ? 3.8f : 3.5f, .34f, 1.6f);
        if (target != null)
        {
            Damage(rider, target, heading,
                bite ? new HitData.DamageTypes { m_pierce = 36f, m_slash = 10f }
                    : new HitData.DamageTypes { m_pierce = 28f, m_slash = 12f }, bite ? 9f : 7f);
            if (bite && biteHit == null)
                biteHit = NativeMountAudio.FromPrefab("sfx_leech_attack_hit");
            if (!bite && peckHit == null)
                peckHit = NativeMountAudio.WeaponImpact("SpearFlint");
            NativeMountAudio.Play(bite ? biteHit : peckHit, target.GetCenterPoint(),
                bite ? "Cliff Glider bite impact sound"
                    : "WelviVik peck impact sound", 4f, 30f, .78f);
        }
    }

    private void Rake(RavenModel model, Player rider, bool airborne)
    {
        // Origin is the claw position, 0.52 m ahead of the body and 0.15 m to its right, not the
        // mouth.
        Vector3 origin = model.Root.position + .52f * model.Root.forward
            + .15f * model.Root.right;
        Vector3 heading = airborne
            ? model.Root.forward
            : (model.Root.forward - .25f * Vector3.up).normalized;
        if (rakeSound == null)
            rakeSound = NativeMountAudio.WeaponCast("KnifeFlint");
        NativeMountAudio.Play(
            rakeSound, origin, "Rimeback rake sound", 4f, 32f, .9f);
        Character target = FindTarget(
            rider, origin, heading, 3.8f, .35f, 1.85f);
        if (target == null) return;
        Damage(rider, target, heading,
            new HitData.DamageTypes { m_slash = 34f, m_pierce = 10f }, 7f);
        if (rakeImpact == null)
            rakeImpact = NativeMountAudio.FromPrefab("sfx_wolf_attack_hit")
                ?? NativeMountAudio.WeaponImpact("KnifeFlint");
        NativeMountAudio.Play(
            rakeImpact, target.GetCenterPoint(),
            "Rimeback rake impact sound", 4f, 32f, .85f);
    }

    /// <summary>
    /// Lightning bolt: reach and damage both scale with charge, e.g. charge 0.5 reaches 27 m and
    /// deals 53 lightning damage.
    /// </summary>
    private void Fire(RavenModel model, Player rider, Vector3 aim, float charge)
    {
        Vector3 origin = model.Mouth;
        Vector3 heading = aim.normalized;
        if (heading.sqrMagnitude < .01f) heading = model.Root.forward;
        float range = Mathf.Lerp(19f, Range, charge);
        // Terrain or structures in the way shorten the reach to the hit distance.
        if (Physics.Raycast(origin, heading, out RaycastHit hit, range,
            obstacleMask, QueryTriggerInteraction.Ignore)) range = hit.distance;
        Character target = FindTarget(
            rider, origin, heading, range, .93f, 1.35f);
        // The arc ends on the target if one is hit and otherwise at the end of the reach.
        Vector3 end = target != null
            ? target.GetCenterPoint() : origin + heading * range;
        if (target != null)
            Damage(rider, target, heading,
                new HitData.DamageTypes
                { m_lightning = Mathf.Lerp(22f, 84f, charge) }, 10f);
        RavenArc arc = RavenArc.Create(origin, false);
        if (arc != null) arc.FireAt(end, charge);
        if (lightningCast == null)
            lightningCast = NativeMountAudio.WeatherThunder()
                ?? NativeMountAudio.FromPrefab("sfx_jotunwitch_attackblast");
        NativeMountAudio.PlayThunderAttack(lightningCast, origin,
           "WelviVik lightning cast sound", Mathf.Lerp(.7f, .9f, charge));
        // Records which impact effect was spawned, or null if none was found.
        LastNativeEffect = PlayImpact(end);
    }


    /// <summary>
    /// Returns the enemy nearest along the heading that lies ahead within range, inside the dot
    /// cone, within radius of the ray and in clear line of sight.
    /// </summary>
    private Character FindTarget(Player rider, Vector3 origin, Vector3 heading,
        float range, float cone, float radius)
    {
        // A reach under 0.25 m, e.g. from a wall right at the mouth, finds nothing.
        if (range < .25f) return null;
        enemies.Clear();
        // The search sphere adds radius so enemies near the far end of the ray are still gathered.
        Character.GetCharactersInRange(origin, range + radius, enemies);
        Character best = null;
        float bestDistance = range;
        foreach (Character candidate in enemies)
        {
            if (candidate == rider || candidate.IsDead()
                || !BaseAI.IsEnemy(rider, candidate)) continue;
            Vector3 point = candidate.GetCenterPoint();
            Vector3 to = point - origin;
            float along = Vector3.Dot(to, heading);
            // bestDistance starts at range and shrinks with each accepted target, so later
            // candidates must be closer along the ray.
            if (along <= 0f || along > bestDistance) continue;
            if (Vector3.Dot(to.normalized, heading) < cone
                || (to - heading * along).sqrMagnitude > radius * radius
                || Physics.Linecast(origin, point,
                    obstacleMask, QueryTriggerInteraction.Ignore))
                continue;
            best = candidate;
            bestDistance = along;
        }
        return best;
    }

    private static void Damage(
        Player attacker, Character target, Vector3 direction,
        HitData.DamageTypes damage, float push)
    {
        // Damage is applied at the target's center point, with the given direction and push.
        HitData hit = new HitData
        {
            m_damage = damage, m_point = target.GetCenterPoint(),
            m_dir = direction, m_pushForce = push,
            m_dodgeable = true, m_blockable = true
        };
        hit.SetAttacker(attacker);
        target.Damage(hit);
    }

    /// <summary>
    /// Spawns a lightning impact effect: first the listed prefabs in order, then any fx_, vfx_ or
    /// sfx_ prefab whose name contains "lightning".
    /// </summary>
    private static string PlayImpact(Vector3 point)
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return null;
        string[] known = new[] {
            "fx_chainlightning_hit", "fx_lightningstaffprojectile_hit",
            "fx_Lightning", "vfx_Lightning", "fx_eikthyr_forwardshockwave"
        };
        foreach (string name in known)
        {
            GameObject prefab = scene.GetPrefab(name);
            if (!IsEffect(prefab)) continue;
            UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
            return name;
        }
        foreach (string name in scene.GetPrefabNames())
        {
            if (!name.StartsWith("fx_", System.StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("vfx_", System.StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith("sfx_", System.StringComparison.OrdinalIgnoreCase)) continue;
            if (name.IndexOf("lightning", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                GameObject prefab = scene.GetPrefab(name);
                if (!IsEffect(prefab)) continue;
                UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
                return name;
            }
        }
        // Null when the scene is missing or no usable effect exists.
        return null;
    }

    /// <summary>
    /// Rejects prefabs carrying projectiles, area effects or characters, so spawning one adds only
    /// visuals or sound.
    /// </summary>
    private static bool IsEffect(GameObject prefab)
    {
        return prefab != null
            && prefab.GetComponentInChildren<Projectile>(true) == null
            && prefab.GetComponentInChildren<Aoe>(true) == null
            && prefab.GetComponentInChildren<Character>(true) == null;
    }
}

// Each enemy a glider fireball hits gets one 50% ignition roll; a failed roll
// turns the hit's fire damage into plain damage.
internal sealed class GliderFireballIgnition : MonoBehaviour
{
    internal Player Rider;
    private readonly Dictionary<Character, bool> rolls =
        new Dictionary<Character, bool>();
    private static GliderFireballIgnition current;

    /// <summary>
    /// Ignition rolls only happen once this method has applied both hooks.
    /// </summary>
    internal static void Patch(HarmonyLib.Harmony harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(Projectile), "OnHit"),
            prefix: new HarmonyMethod(typeof(GliderFireballIgnition), "EnterImpact"),
            finalizer: new HarmonyMethod(typeof(GliderFireballIgnition), "ExitImpact"));
        harmony.Patch(
            AccessTools.Method(typeof(Character), "Damage"),
            prefix: new HarmonyMethod(typeof(GliderFireballIgnition), "RollIgnition"));
    }

    private static void EnterImpact(
        Projectile __instance, out GliderFireballIgnition __state)
    {
        // The previous value is stored in __state so nested OnHit calls restore the outer
        // projectile afterwards.
        __state = current;
        current = __instance.GetComponent<GliderFireballIgnition>();
    }

    /// <summary>
    /// The finalizer restores current even if OnHit throws, then passes the exception through
    /// unchanged.
    /// </summary>
    private static System.Exception ExitImpact(
        System.Exception __exception, GliderFireballIgnition __state)
    {
        current = __state;
        return __exception;
    }

    /// <summary>
    /// Runs before Character.Damage; only hits from the rider that carry fire damage to an enemy,
    /// during a glider fireball's OnHit, are affected.
    /// </summary>
    private static void RollIgnition(
        Character __instance, ref HitData __0)
    {
        if (current == null || current.Rider == null
            || __0.m_damage.m_fire <= 0f
            || __0.GetAttacker() != current.Rider
            || !BaseAI.IsEnemy(current.Rider, __instance)) return;
        // Rolls are kept per fireball, so repeat hits on one enemy from the same fireball reuse
        // the first result.
        if (!current.rolls.TryGetValue(__instance, out bool ignite))
        {
            ignite = Random.value < .5f;
            current.rolls.Add(__instance, ignite);
        }
        // A failed roll moves all fire damage into generic damage on a cloned HitData, which
        // replaces the argument passed on to Damage.
        if (ignite) return;
        __0 = __0.Clone();
        __0.m_damage.m_damage += __0.m_damage.m_fire;
        __0.m_damage.m_fire = 0f;
    }
}

/// <summary>
/// Grows an airborne fireball from 0.8 to 4 times its prefab scale over its first few metres of
/// flight and thins its world-space trail.
/// </summary>
internal sealed class GliderFireballGrowth : MonoBehaviour
{
    private const float StartScale = .8f;
    private const float FullScale = 4f;
    private const float StartDistance = 2.6f;
    private const float FullDistance = 6.2f;

    private Vector3 launchPosition, nativeScale;
    /// <summary>
    /// Only ever increases, so the fireball never shrinks even if it moves back toward its launch
    /// point.
    /// </summary>
    private float furthestDistance;

    /// <summary>
    /// Must run right after the fireball is placed, since the launch point and prefab scale are
    /// taken from the current transform.
    /// </summary>
    internal void Begin()
    {
        launchPosition = transform.position;
        nativeScale = transform.localScale;
        transform.localScale = nativeScale * StartScale;
        foreach (ParticleSystem particles
            in GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particles.main;
            // Local-space particles scale with the growing transform; world-space ones form the
            // trail and are shortened, shrunk, dimmed and thinned instead.
            if (main.simulationSpace != ParticleSystemSimulationSpace.World)
            {
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                continue;
            }
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startLifetimeMultiplier *= .12f;
            main.startSizeMultiplier *= .7f;
            main.startColor = DimTrail(main.startColor);
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverDistanceMultiplier *= .45f;
            emission.rateOverTimeMultiplier *= .55f;
        }
    }

    // A MinMaxGradient's color/gradient accessors return a copy.
    // Write each replacement back to its original tint mode.
    private static ParticleSystem.MinMaxGradient DimTrail(
        ParticleSystem.MinMaxGradient tint)
    {
        switch (tint.mode)
        {
            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(
                    DimTrail(tint.colorMin), DimTrail(tint.colorMax));
            case ParticleSystemGradientMode.TwoGradients:
                return new ParticleSystem.MinMaxGradient(
                    DimTrail(tint.gradientMin), DimTrail(tint.gradientMax));
            // Gradient and RandomColor both wrap one gradient; the mode is set again because the
            // constructor alone does not keep it.
            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                return new ParticleSystem.MinMaxGradient(
                    DimTrail(tint.gradient)) { mode = tint.mode };
            default:
                return new ParticleSystem.MinMaxGradient(DimTrail(tint.color));
        }
    }

    // The key arrays are copies: mutate them, then replace the Gradient as one value.
    private static Gradient DimTrail(Gradient tint)
    {
        GradientColorKey[] colors = tint.colorKeys;
        GradientAlphaKey[] alphas = tint.alphaKeys;
        for (int i = 0; i < colors.Length; i++)
            colors[i].color = DimTrail(colors[i].color);
        for (int i = 0; i < alphas.Length; i++)
            alphas[i].alpha *= .48f;
        // The new Gradient copies the blend mode of the source before the dimmed keys are set.
        Gradient result = new Gradient { mode = tint.mode };
        result.SetKeys(colors, alphas);
        return result;
    }

    /// <summary>
    /// Darkens RGB to 58% and cuts alpha to 48%.
    /// </summary>
    private static Color DimTrail(Color tint)
    {
        return new Color(tint.r * .58f, tint.g * .58f, tint.b * .58f, tint.a * .48f);
    }

    /// <summary>
    /// Scale holds at 0.8× for the first 2.6 m and reaches 4× at 6.2 m, e.g. at 4.4 m the fraction
    /// is 0.5 and the scale 2.4×.
    /// </summary>
    private void LateUpdate()
    {
        furthestDistance = Mathf.Max(
            furthestDistance, Vector3.Distance(launchPosition, transform.position));
        float progress = Mathf.InverseLerp(StartDistance, FullDistance, furthestDistance);
        transform.localScale = nativeScale
            * Mathf.SmoothStep(StartScale, FullScale, progress);
        // Once full size is reached the component disables itself and the scale stays fixed.
        if (progress >= 1f) enabled = false;
    }
}
