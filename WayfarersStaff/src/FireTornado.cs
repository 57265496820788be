/*
 * A fully charged staff attack spawns a game object carrying this component, which carries a
 * growing fire whirlwind forward, burns and drags hostile characters, and explodes at the end.
 * TryLaunch checks the caster and charge, sets direction, layer masks and visuals, and from then
 * on FixedUpdate drives everything. On each physics tick it moves the centre with a sphere cast,
 * redraws particles about every 1/30 s, captures and ignites characters every 0.1 s, drags
 * captured ones, and calls Finish on a wall hit or timeout. A growth value rising from 0 to 1 over
 * the lifetime scales radius, light and particle size. ShowCharge is independent and only emits a
 * brief ember ring during charging.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

internal sealed class FireTornado : MonoBehaviour
{
    /// <summary>
    /// Used both as the interval between capture pulses and as extra look-ahead distance for the
    /// wall sphere cast.
    /// </summary>
    private const float StepPeriod = 0.1f;
    private const float VisualPeriod = 1f / 30f;
    /// <summary>
    /// Caps how many characters are dragged at once; characters beyond the cap are still ignited.
    /// </summary>
    private const int CarryLimit = 18;
    /// <summary>
    /// Shared by all instances and built lazily by Theme; while it is null, no emitters are created
    /// and all particle emission is skipped.
    /// </summary>
    private static Material flameMaterial;
    private static readonly Color Hot = new Color(1.0f, 0.87f, 0.38f, 1.0f);
    private static readonly Color Outer = new Color(1.0f, 0.26f, 0.035f, 1.0f);
    private static AudioClip roar;
    private static AudioClip explosion;
    private Player caster;
    private Vector3 heading;
    private Vector3 center;
    private Vector3 origin;
    /// <summary>
    /// cover is the caller's mask plus fixed world layers, and collisionMask is the same set
    /// without piece_nonsolid, so non-solid pieces block nothing.
    /// </summary>
    private int cover;
    private int collisionMask;
    private float age;
    private float lifetime;
    private float speed;
    /// <summary>
    /// Both timers are measured against age, not real time.
    /// </summary>
    private float nextPulse;
    private float nextVisual;
    private float power;
    private ParticleSystem fire;
    private ParticleSystem sparks;
    private ParticleSystem smoke;
    private Light firelight;
    private bool finished;
    /// <summary>
    /// ignited remembers who was already burned, so later pulses do not add burning damage again;
    /// captured holds the characters being dragged.
    /// </summary>
    private readonly HashSet<Character> captured = new HashSet<Character>();
    private readonly HashSet<Character> ignited = new HashSet<Character>();
    /// <summary>
    /// Scratch lists reused on every call and cleared first.
    /// </summary>
    private readonly List<Character> nearby = new List<Character>();
    private readonly List<Character> release = new List<Character>();

    /// <summary>
    /// Fails unless the charge is at least 0.995. An almost vertical aim falls back to the player's
    /// flattened forward direction, and if that is also nearly zero nothing launches.
    /// </summary>
    internal static bool TryLaunch(Player player, Vector3 spawn, Vector3 aim, float charge, int coverMask)
    {
        if (player == null || player.IsDead() || player.IsTeleporting() || charge < 0.995f) return false;
        Vector3 horizontal = Vector3.ProjectOnPlane(aim, Vector3.up);
        if (horizontal.sqrMagnitude < 0.01f) horizontal = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
        if (horizontal.sqrMagnitude < 0.01f) return false;

        // Vertical tilt is limited: aim (0, 0.6, 0.8) flattens to (0, 0, 1), gains up 0.32 after
        // clamping, and normalizes to about (0, 0.305, 0.952).
        Vector3 blended = horizontal.normalized + Vector3.up * Mathf.Clamp(aim.y, -0.18f, 0.32f);
        Vector3 direction = blended.normalized;
        FireTornado tornado = new GameObject("Cinderwing charged fire tornado").AddComponent<FireTornado>();
        tornado.origin = tornado.center = spawn;
        tornado.transform.position = spawn;
        tornado.heading = direction;
        tornado.caster = player;
        tornado.cover = coverMask | LayerMask.GetMask("terrain", "piece", "piece_nonsolid", "static_solid", "Default");
        tornado.collisionMask = tornado.cover & ~LayerMask.GetMask("piece_nonsolid");
        // Because charge already passed the 0.995 check, power ends up between 0.995 and 1.
        tornado.power = Mathf.Clamp01(charge);
        tornado.lifetime = 2.9f;
        tornado.speed = 11f;
        tornado.BuildVisuals();

        // The clip is cached in a static after the first lookup, with the prefab sound used only
        // when the first lookup returns null.
        if (roar == null) roar = NativeMountAudio.WeaponCast("StaffFireball") ?? NativeMountAudio.FromPrefab("sfx_jotunwitch_attackblast");
        NativeMountAudio.Play(roar, spawn, "Serpent tornado launch", 4.5f, 52f, 0.86f);
        return true;
    }

    /// <summary>
    /// Emits a ring of 12 embers on a temporary object destroyed after 0.6 s. At progress 0.5 each
    /// ember moves outward at 0.95 and has size 0.225.
    /// </summary>
    internal static void ShowCharge(Vector3 origin, float progress)
    {
        Theme();
        if (flameMaterial == null) return;
        float charge = Mathf.Clamp01(progress);
        GameObject gathering = new GameObject("Serpent tornado charge embers");
        gathering.transform.position = origin;
        ParticleSystem ember = MakeEmitter(gathering.transform, "Charge sparks", 20, false, true);
        for (int i = 0; i < 12; i++)
        {
            float angle = i / 12f * Mathf.PI * 2.0f;
            Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Emit(ember, origin + radial * 0.2f, (0.45f + charge) * radial + Vector3.up * 0.78f,
                0.24f, 0.16f + 0.13f * charge, Hot);
        }
        Object.Destroy(gathering, 0.6f);
    }

    private void BuildVisuals()
    {
        Theme();
        if (flameMaterial != null)
        {
            fire = MakeEmitter(transform, "Three rotating flame ribbons", 512, false, true);
            sparks = MakeEmitter(transform, "Rising hot embers", 256, false, true);
            smoke = MakeEmitter(transform, "Rolling ash", 108, true, false);
        }

        firelight = new GameObject("Tornado firelight").AddComponent<Light>();
        firelight.transform.SetParent(transform, false);
        firelight.type = LightType.Point;
        firelight.color = new Color(1f, 0.41f, 0.09f);
        firelight.shadows = LightShadows.None;
        firelight.range = 3.3f;
        firelight.intensity = 0.8f;
    }

    /// <summary>
    /// The material is built only once; if the shader is missing, flameMaterial stays null and the
    /// lookup is repeated on the next call.
    /// </summary>
    private static void Theme()
    {
        if (flameMaterial != null) return;
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null) return;
        flameMaterial = new Material(shader) { name = "Wayfarer tornado ember plume" };
        // The callback receives r and a. Brightness falls as r grows, and the sine and cosine
        // terms in scallop vary where it reaches zero, giving a wavy edge.
        flameMaterial.mainTexture = DarkRingEffects.MakeTexture(96, (r, a) =>
        {
            float scallop = 1.0f + 0.13f * Mathf.Sin(a * 4f + r * 11f) + 0.07f * Mathf.Cos(a * 7.0f - r * 8.0f);
            return Mathf.Pow(Mathf.Clamp01(1.0f - r * scallop), 1.22f);
        });
    }

    /// <summary>
    /// Emission and shape modules are disabled, so particles appear only through explicit Emit
    /// calls. World simulation space leaves emitted particles where they were born as the tornado
    /// moves. Ash fades to grey and grows; the others fade to Outer and shrink to a quarter of
    /// their size.
    /// </summary>
    private static ParticleSystem MakeEmitter(Transform parent, string name, int cap, bool ash, bool stretched)
    {
        GameObject child = new GameObject(name);
        child.transform.SetParent(parent, false);
        ParticleSystem emitter = child.AddComponent<ParticleSystem>();
        // The system is stopped and cleared while being configured, and Play is called again at
        // the end.
        emitter.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = emitter.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = cap;
        main.playOnAwake = false;
        main.loop = true;
        ParticleSystem.EmissionModule emit = emitter.emission;
        emit.enabled = false;
        ParticleSystem.ShapeModule shape = emitter.shape;
        shape.enabled = false;

        ParticleSystem.ColorOverLifetimeModule color = emitter.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(ash ? new Color(0.25f, 0.23f, 0.22f) : Outer, 1f) },
            new[] { new GradientAlphaKey(0.86f, 0f), new GradientAlphaKey(0.44f, 0.53f), new GradientAlphaKey(0f, 1f) });
        color.color = gradient;
        ParticleSystem.SizeOverLifetimeModule size = emitter.sizeOverLifetime;
        size.enabled = true;
        size.size = ash
            ? new ParticleSystem.MinMaxCurve(1.0f, AnimationCurve.Linear(0f, 0.45f, 1f, 1f))
            : new ParticleSystem.MinMaxCurve(1.0f, AnimationCurve.Linear(0f, 1f, 1f, 0.25f));

        ParticleSystemRenderer renderer = child.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = flameMaterial;
        if (stretched)
        {
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.12f;
            renderer.lengthScale = 1.1f;
        }
        emitter.Play();
        return emitter;
    }

    private static void Emit(ParticleSystem emitter, Vector3 at, Vector3 velocity,
        float ttl, float size, Color color)
    {
        if (emitter == null) return;
        ParticleSystem.EmitParams parameters = new ParticleSystem.EmitParams
        {
            position = at, velocity = velocity, startLifetime = ttl,
            startSize = size, startColor = color, rotation = Random.Range(0f, 360f)
        };
        emitter.Emit(parameters, 1);
    }

    /// <summary>
    /// The tornado ends without exploding if the caster is gone, dead or teleporting, or is more
    /// than 95 units from the launch point.
    /// </summary>
    private void FixedUpdate()
    {
        if (finished) return;
        if (caster == null || caster.IsDead() || caster.IsTeleporting()
            || (caster.transform.position - origin).sqrMagnitude > 95f * 95f)
        {
            Finish(false);
            return;
        }

        float dt = Time.fixedDeltaTime;
        // Age is clamped to lifetime, so t is exactly 1 on the final tick.
        age = Mathf.Min(lifetime, age + dt);
        float t = Mathf.Clamp01(age / lifetime);
        float step = speed * dt;
        // The cast reaches step plus 0.1. At speed 11 with 0.02 s ticks, step is 0.22 and the cast
        // reaches 0.32, so a wall slightly beyond this step already counts as a hit. The centre
        // then stops 0.11 short of the hit point.
        bool wall = Physics.SphereCast(center + Vector3.up * 0.15f, 0.36f, heading, out RaycastHit hit,
            step + StepPeriod, collisionMask, QueryTriggerInteraction.Ignore);
        center += heading * (wall ? Mathf.Max(0f, hit.distance - 0.11f) : step);
        transform.position = center;

        if (firelight != null)
        {
            firelight.range = Mathf.Lerp(3.3f, 13f, t);
            firelight.intensity = Mathf.Lerp(0.8f, 3.2f, t) * (0.9f + 0.1f * Mathf.Sin(age * 28f));
        }

        // This runs at most once per tick: with 0.02 s ticks it fires on every second tick.
        if (age >= nextVisual)
        {
            nextVisual = age + VisualPeriod;
            Draw(t);
        }
        if (age >= nextPulse)
        {
            nextPulse = age + StepPeriod;
            CaptureAndIgnite(t);
        }
        // Dragging runs on every tick, even when no capture pulse ran.
        Drag(dt, t);

        // Finish comes after the move, so the explosion is centred where the tornado stopped.
        if (wall || age >= lifetime) Finish(true);
    }

    /// <summary>
    /// Three spiral arms 120 degrees apart each place 7 points from base (u = 0) to top (u = 1).
    /// The angle shrinks with u so the arms twist, and the whole pattern turns at 16 rad per second
    /// of age. At growth 0, the top point sits 0.65 from the axis and 1.03 above centre. Sparks
    /// appear only at steps 0, 3 and 6.
    /// </summary>
    private void Draw(float growth)
    {
        float spread = Mathf.Lerp(0.65f, 3.1f, growth);
        float height = Mathf.Lerp(1.5f, 6.5f, growth);
        for (int row = 0; row < 3; row++)
        {
            for (int step = 0; step < 7; step++)
            {
                float u = step / 6.0f;
                float angle = age * 16.0f + row * (Mathf.PI * 2.0f / 3.0f) - u * 5.2f;
                Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                Vector3 tangent = new Vector3(-radial.z, 0f, radial.x);
                float radius = spread * Mathf.Lerp(0.26f, 1.0f, u);
                Emit(fire, center + radial * radius + Vector3.up * (height * u - 0.47f),
                    tangent * (1.2f + 2.1f * growth) + Vector3.up * (0.8f + 1.1f * growth) + heading * 2.1f,
                    0.23f + 0.18f * growth, (0.32f + 1.0f * growth) * (0.7f + 0.3f * u),
                    Color.Lerp(Hot, Outer, u * 0.75f));
                if (step % 3 == 0)
                    Emit(sparks, center + radial * radius + Vector3.up * (height * u),
                        tangent * (2.6f + 1.4f * growth) + Vector3.up * 2.5f, 0.47f, 0.12f + 0.11f * growth, Hot);
            }
        }
        for (int i = 0; i < 3; i++)
            Emit(smoke, center + Random.insideUnitSphere * spread * 0.42f + Vector3.up * (height * 0.76f),
                Vector3.up * (1.2f + growth), 0.66f, 1.1f + growth * 1.3f, new Color(0.54f, 0.35f, 0.28f, 0.65f));
    }

    /// <summary>
    /// Only living, untamed non-players with health that BaseAI treats as the caster's enemies
    /// qualify; the caster itself never does.
    /// </summary>
    private bool Eligible(Character enemy)
    {
        return enemy != null && enemy != caster && !enemy.IsPlayer() && !enemy.IsTamed()
            && !enemy.IsDead() && enemy.GetHealth() > 0f && BaseAI.IsEnemy(caster, enemy);
    }

    /// <summary>
    /// The radius grows from 1.75 to 4.65. Characters behind geometry or already captured are
    /// skipped. Each one is ignited once per tornado, for 14 fire damage at the start rising to 22
    /// at full growth. Capture additionally requires room under the limit, a non-boss, and IsOwner
    /// being true.
    /// </summary>
    private void CaptureAndIgnite(float growth)
    {
        nearby.Clear();
        float radius = Mathf.Lerp(1.75f, 4.65f, growth);
        Character.GetCharactersInRange(center, radius, nearby);
        foreach (Character enemy in nearby)
        {
            if (!Eligible(enemy) || Physics.Linecast(center, enemy.GetCenterPoint(), collisionMask, QueryTriggerInteraction.Ignore)
                || captured.Contains(enemy)) continue;
            if (ignited.Add(enemy)) Ignite(enemy, 14f + 8f * growth);
            if (captured.Count < CarryLimit && !enemy.IsBoss() && enemy.IsOwner()) captured.Add(enemy);
        }
    }

    /// <summary>
    /// When IsOwner is true, the damage is added to the existing burning effect, or to a newly
    /// added one. Otherwise the same amount is sent as an ordinary fire hit. A null SEMan means
    /// nothing happens.
    /// </summary>
    private void Ignite(Character enemy, float damage)
    {
        if (enemy.IsOwner())
        {
            SEMan effects = enemy.GetSEMan();
            if (effects == null) return;
            if ((effects.GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning
                 ?? effects.AddStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning) is SE_Burning burning)
                burning.AddFireDamage(damage);
        }
        else DeliverHit(enemy, damage, 0f, 0f);
    }

    /// <summary>
    /// The hit points from the tornado centre outward, falling back to heading when the character
    /// is within 0.1 units of the centre.
    /// </summary>
    private void DeliverHit(Character enemy, float fireDamage, float blunt, float push)
    {
        Vector3 radial = enemy.GetCenterPoint() - center;
        HitData hit = new HitData
        {
            m_damage = new HitData.DamageTypes { m_fire = fireDamage, m_blunt = blunt },
            m_point = enemy.GetCenterPoint(),
            m_dir = radial.sqrMagnitude > 0.01f ? radial.normalized : heading,
            m_pushForce = push, m_dodgeable = false, m_blockable = false, m_ranged = true
        };
        hit.SetAttacker(caster);
        enemy.Damage(hit);
    }

    /// <summary>
    /// Characters are released when they become ineligible, lose ownership, move farther than limit
    /// + 2, lose line of sight, lack a Rigidbody, or would be blocked. They are collected first and
    /// removed after the loop, because a HashSet cannot change during enumeration.
    /// </summary>
    private void Drag(float dt, float growth)
    {
        release.Clear();
        float limit = Mathf.Lerp(1.75f, 4.65f, growth);
        foreach (Character enemy in captured)
        {
            if (!Eligible(enemy) || !enemy.IsOwner()
                || (enemy.GetCenterPoint() - center).sqrMagnitude > (limit + 2f) * (limit + 2f)
                || Physics.Linecast(center, enemy.GetCenterPoint(), collisionMask, QueryTriggerInteraction.Ignore))
            { release.Add(enemy); continue; }
            Rigidbody body = enemy.GetComponent<Rigidbody>();
            if (body == null) { release.Add(enemy); continue; }

            Vector3 radial = Vector3.ProjectOnPlane(body.position - center, Vector3.up);
            Vector3 spiral = Vector3.Cross(Vector3.up, radial.normalized) * 2.4f;
            // The desired motion combines forward travel at tornado speed, a pull of 3.7 per unit
            // of sideways offset, and a 2.4 swirl. With heading along z and a character 2 units
            // along x, this gives (-7.4, 0, 8.6), about 11.35, which stays under the 16 clamp.
            Vector3 desired = Vector3.ProjectOnPlane(heading, Vector3.up) * speed - radial * 3.7f + spiral;
            Vector3 movement = Vector3.ClampMagnitude(desired, 16f) * dt;
            float distance = movement.magnitude;
            if (distance < 0.001f) continue;
            // A capsule approximating the body is swept along the move. Any hit releases the
            // character instead of moving it, so dragging never pushes a body into geometry.
            float capsuleRadius = Mathf.Clamp(enemy.GetRadius() * 0.75f, 0.16f, 0.55f);
            Vector3 low = body.position + Vector3.up * (capsuleRadius + 0.08f);
            // The Max keeps the top sphere no lower than the bottom one for short characters.
            Vector3 high = body.position + Vector3.up * Mathf.Max(capsuleRadius + 0.08f, enemy.GetHeight() - capsuleRadius);
            if (Physics.CapsuleCast(low, high, capsuleRadius, movement / distance,
                    out RaycastHit blocked, distance + 0.08f, collisionMask, QueryTriggerInteraction.Ignore)) release.Add(enemy);
            else body.MovePosition(body.position + movement);
        }
        foreach (Character enemy in release) captured.Remove(enemy);
    }

    /// <summary>
    /// The finished flag makes this run only once. The explosion radius grows from 3.2 to 6.8 with
    /// age. Falloff is 1 at the centre and 0.55 at the edge, so at full power a character at the
    /// edge takes 38.5 fire and 15.4 blunt, plus the Ignite amount of 12.
    /// </summary>
    private void Finish(bool explode)
    {
        if (finished) return;
        finished = true;
        if (explode)
        {
            float radius = Mathf.Lerp(3.2f, 6.8f, age / lifetime);
            nearby.Clear();
            Character.GetCharactersInRange(center, radius, nearby);
            foreach (Character enemy in nearby)
            {
                if (!Eligible(enemy) || Physics.Linecast(center, enemy.GetCenterPoint(), collisionMask, QueryTriggerInteraction.Ignore)) continue;
                float falloff = 1f - 0.45f * Mathf.Clamp01((enemy.GetCenterPoint() - center).magnitude / radius);
                Ignite(enemy, 12f);
                DeliverHit(enemy, (48f + 22f * power) * falloff, 28f * falloff, 15f);
            }
            Boom(radius);
        }
        captured.Clear(); ignited.Clear();
        // Setting finished stops further ticks, while the object itself lives 2.2 s longer, which
        // covers the lifetimes of the particles emitted here.
        Object.Destroy(gameObject, 2.2f);
    }

    /// <summary>
    /// Emits 168 fire, 84 spark and 42 smoke particles, with vertical directions made non-negative
    /// and flattened. The light flashes brightly and is destroyed after 0.32 s.
    /// </summary>
    private void Boom(float radius)
    {
        if (explosion == null) explosion = NativeMountAudio.WeaponImpact("StaffFireball") ?? NativeMountAudio.FromPrefab("sfx_jotunwitch_attackblast");
        NativeMountAudio.Play(explosion, center, "Serpent tornado terminal fireball", 5.5f, 68f, 0.82f);
        if (firelight != null) { firelight.intensity = 6f; firelight.range = radius * 2.2f; Object.Destroy(firelight.gameObject, 0.32f); }
        for (int i = 0; i < 168; i++)
        {
            Vector3 outward = Random.onUnitSphere;
            outward.y = Mathf.Abs(outward.y) * 0.72f;
            Emit(fire, center + outward * 0.66f, outward * Random.Range(3f, radius * 1.8f),
                Random.Range(0.35f, 0.9f), Random.Range(0.55f, 2.3f), i % 4 == 0 ? Hot : Outer);
            if (i % 2 == 0) Emit(sparks, center, outward * Random.Range(7f, radius * 2.8f), 0.78f, Random.Range(0.13f, 0.31f), Hot);
            if (i % 4 == 0) Emit(smoke, center + outward, 4f * outward + Vector3.up * 2.7f, 1.35f, Random.Range(1.4f, 3.5f), new Color(0.65f, 0.37f, 0.22f));
        }
    }
}
