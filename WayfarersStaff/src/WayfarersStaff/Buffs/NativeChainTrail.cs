/*
 * Plays spell lightning by cloning a game prefab that has particles, stripping the clone down to
 * its particle systems, and firing sparks from it by hand at moving positions. Play treats a set
 * of point lists as one continuous path and releases sparks at fixed spacing as a front moving at
 * fixed speed reaches them. PlayCage adds a flattened fog ring and pulses turning spokes of sparks
 * that rise as the charge builds. Both wait for PrepareParticles, which fills emitters for Emit to
 * read; a null emitters array means preparation gave up, and the effect stops. The chosen prefab
 * is cached in a static field shared by all instances.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// Moves Valheim's own lightning particle system through the cast route.
/// Each instance is stripped down to its particle systems before the sparks are
/// emitted along the route.
/// </summary>
internal sealed class NativeChainTrail : MonoBehaviour
{
    /// <summary>
    /// Front speed in world units per second; Run holds each spark back until elapsed time times
    /// this reaches the spark's path distance.
    /// </summary>
    const float TravelSpeed = 42f;
    /// <summary>
    /// Path distance between sparks: a 2-unit path gets sparks at 0, .46, .92, 1.38 and 1.84.
    /// </summary>
    const float SparkSpacing = .46f;
    /// <summary>
    /// Cached result of FindSource for all instances; a failed search leaves it null, so the next
    /// call searches again.
    /// </summary>
    static GameObject source;
    GameObject staged;
    /// <summary>
    /// Set by PrepareParticles and left null when it gives up, which is what the coroutines check.
    /// </summary>
    ParticleSystem[] emitters;

    internal string SourceName
    {
        get;
        private set;
    }

    /// <summary>
    /// Each inner list is one leg, and legs are walked back to back as one path. Nothing is shown
    /// when no source prefab is found or legs is empty.
    /// </summary>
    internal static void Play(List<List<Vector3>> legs)
    {
        if (source == null)
            source = FindSource();
        if (source == null || legs.Count == 0)
            return;

        var trail = new GameObject("Chain Lightning trail").AddComponent<NativeChainTrail>();
        trail.SourceName = source.name;
        trail.StartCoroutine(trail.Run(legs));
    }

    static Material cageFog;

    /// <summary>
    /// Fog is added even when no lightning prefab is found. The object is destroyed 1.45 seconds
    /// after windup plus duration, which gives fog and sparks time to fade.
    /// </summary>
    internal static GameObject PlayCage(Vector3 center, Vector3 normal, float radius, float windup, float duration)
    {
        if (source == null)
            source = FindSource();

        var cage = new GameObject("Storm Cage lightning and fog").AddComponent<NativeChainTrail>();
        cage.transform.SetPositionAndRotation(center, Quaternion.FromToRotation(Vector3.up, normal));
        cage.CreateCageFog(radius, windup + duration);
        if (source != null)
        {
            cage.SourceName = source.name;
            cage.StartCoroutine(cage.RunCage(center, normal, radius, windup, duration));
        }
        Destroy(cage.gameObject, windup + duration + 1.45f);
        return cage.gameObject;
    }

    /// <summary>
    /// The fog material and its texture are built once and shared by all cages; if neither shader
    /// is found, no fog is made.
    /// </summary>
    void CreateCageFog(float radius, float activeTime)
    {
        if (cageFog == null)
        {
            var shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default");
            if (shader == null)
                return;

            // The falloff squares an ellipse that is narrower along y, so x .5, y 0 gives
            // (1 - .25) squared, about .56, which Perlin noise then scales to between 40 and 100
            // percent.
            var texture = DarkRingEffects.MakeTexture(64, (distance, angle) =>
            {
                var x = distance * Mathf.Cos(angle);
                var y = distance * Mathf.Sin(angle);
                var falloff = Mathf.Pow(Mathf.Clamp01(1f - x * x - y * y * 1.45f), 2f);
                var noise = Mathf.PerlinNoise(8.1f + x * 3.4f, 11.3f + y * 4.2f);
                return falloff * Mathf.Lerp(.4f, 1f, noise);
            });
            cageFog = new Material(shader) { name = "Storm Cage fog material", mainTexture = texture };
        }

        var fog = new GameObject("Storm Cage low rolling fog");
        fog.transform.SetParent(transform, false);
        fog.transform.localPosition = Vector3.up * .5f;

        var particles = fog.AddComponent<ParticleSystem>();
        // A newly added system can already be playing, and duration may only be set while it is
        // stopped, so it is stopped and cleared first.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.loop = false;
        main.duration = activeTime;
        main.startLifetime = new ParticleSystem.MinMaxCurve(.85f, 1.4f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(.1f, .7f);
        // Largest start size is three quarters of the radius, capped at 2.9: radius 2 gives 1.15
        // to 1.5, and radius 4 hits the cap.
        main.startSize = new ParticleSystem.MinMaxCurve(1.15f, Mathf.Min(2.9f, radius * .75f));
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(.23f, .45f, .57f, .26f),
            new Color(.7f, .88f, .97f, .46f));
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = 96;

        var shape = particles.shape;
        // A sphere squashed to 14 percent height at 72 percent of the cage radius spreads the fog
        // as a low disc inside the cage.
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = radius * .72f;
        shape.scale = new Vector3(1f, .14f, 1f);

        var emission = particles.emission;
        // The burst of 12 fills the ring at once, then 35 per second keep it up within the
        // 96-particle cap.
        emission.rateOverTime = 35f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 12) });

        var velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        velocity.x = new ParticleSystem.MinMaxCurve(-.25f, .45f);
        velocity.y = new ParticleSystem.MinMaxCurve(.06f, .26f);
        velocity.z = new ParticleSystem.MinMaxCurve(-.28f, .45f);

        var size = particles.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.Linear(0f, .56f, 1f, 1f));
        // Alpha rises over the first 19 percent of life, eases to .66 by 68 percent and ends at
        // zero, so puffs neither pop in nor pop out.
        var gradient = new Gradient();
        gradient.SetKeys(new[]
        {
            new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)
        }, new[]
        {
            new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .19f),
            new GradientAlphaKey(.66f, .68f), new GradientAlphaKey(0f, 1f)
        });
        var color = particles.colorOverLifetime;
        color.enabled = true;
        color.color = gradient;

        var renderer = particles.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = cageFog;
        // Limits each puff to 35 percent of the viewport, so close-up fog does not fill the view.
        renderer.maxParticleSize = .35f;
        particles.Play();
    }

    /// <summary>
    /// Returns the first candidate with a particle renderer anywhere beneath it, inactive children
    /// included. It returns null when no scene is loaded or nothing matches.
    /// </summary>
    static GameObject FindSource()
    {
        if (ZNetScene.instance == null)
            return null;

        // The Chain Lightning spread prefab takes priority over looser lightning prefabs.
        var prefab = ZNetScene.instance.GetPrefab("fx_chainlightning_spread");
        if (HasParticles(prefab))
            return prefab;

        // Otherwise derive the vanilla staff bolt from the live StaffLightning
        // item before falling back to generic FX.
        var weapon = ZNetScene.instance.GetPrefab("StaffLightning");
        var item = weapon == null ? null : weapon.GetComponent<ItemDrop>();
        var projectile = item == null ? null : item.m_itemData.m_shared.m_attack.m_attackProjectile;
        if (HasParticles(projectile))
            return projectile;

        // Next come the hit and spawn-on-hit effect lists of the staff's projectile, in that
        // order.
        var direct = projectile == null ? null : projectile.GetComponent<Projectile>();
        if (direct != null)
            foreach (var list in new[] { direct.m_hitEffects, direct.m_spawnOnHitEffects })
                if (list?.m_effectPrefabs != null)
                    foreach (var effect in list.m_effectPrefabs)
                        if (HasParticles(effect.m_prefab))
                            return effect.m_prefab;

        string[] names =
        {
            "fx_chainlightning_hit", "fx_lightningstaffprojectile_hit",
            "fx_Lightning", "vfx_Lightning", "fx_eikthyr_forwardshockwave"
        };
        foreach (var name in names)
        {
            var effect = ZNetScene.instance.GetPrefab(name);
            if (HasParticles(effect))
                return effect;
        }
        return null;
    }

    static bool HasParticles(GameObject prefab) =>
        prefab != null && prefab.GetComponentInChildren<ParticleSystemRenderer>(true) != null;

    /// <summary>
    /// With world simulation, particles stay where they were fired. When direction is within about
    /// 18 degrees of vertical (dot above .95), forward replaces up as the roll hint, because
    /// LookRotation has no stable roll when the two are parallel.
    /// </summary>
    void Emit(Vector3 position, Vector3 direction, int count)
    {
        staged.transform.SetPositionAndRotation(position,
            Quaternion.LookRotation(direction,
                Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > .95f
                    ? Vector3.forward : Vector3.up));
        foreach (var emitter in emitters)
            if (emitter.gameObject.activeInHierarchy)
                emitter.Emit(count);
    }

    /// <summary>
    /// The clone is parented under an inactive holder so its scripts never run. On leftover
    /// components, this whole object is destroyed and emitters stays null.
    /// </summary>
    IEnumerator PrepareParticles()
    {
        staged = new GameObject("Native lightning particles");
        staged.transform.SetParent(transform, false);
        staged.SetActive(false);
        var copy = Instantiate(source, staged.transform, false);
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        copy.SetActive(true);

        // The copy sits under an inactive parent, so its scripts never wake;
        // remove them before anything else.
        foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
            Destroy(behaviour);
        // Destroy only takes effect at the end of the frame, so scripts go first and the remaining
        // components wait a frame.
        yield return null;

        foreach (var component in copy.GetComponentsInChildren<Component>(true))
        {
            if (component is Transform || component is ParticleSystem || component is ParticleSystemRenderer)
                continue;
            Destroy(component);
        }

        var active = new List<ParticleSystem>();
        foreach (var particles in copy.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = particles.main;
            main.playOnAwake = false;
            // Looping keeps each system alive for the whole effect; emission is switched off
            // below, so only Emit adds particles.
            main.loop = true;
            // World space lets the sparks stay where the moving emitter left them.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeedMultiplier *= .28f;
            main.startSizeMultiplier *= .55f;
            main.startLifetime = .28f;
            main.maxParticles = 150;

            var emission = particles.emission;
            emission.enabled = false;
            var collision = particles.collision;
            collision.enabled = false;
            var trigger = particles.trigger;
            trigger.enabled = false;

            // For the spread prefab only its Lightning and Sparks systems emit.
            if (source.name != "fx_chainlightning_spread" ||
                particles.name == "Lightning" || particles.name == "Sparks")
                active.Add(particles);
        }
        emitters = active.ToArray();
        // A second frame passes so the destroys above have happened before the check.
        yield return null;

        // If anything but particles survived, give up on this effect.
        foreach (var component in copy.GetComponentsInChildren<Component>(true))
        {
            if (component is Transform || component is ParticleSystem || component is ParticleSystemRenderer)
                continue;
            Destroy(gameObject);
            emitters = null;
            yield break;
        }

        // Each chosen system is played on its own rather than recursively, which leaves the
        // skipped spread-prefab systems idle.
        staged.SetActive(true);
        // Play once the staged hierarchy is active.
        foreach (var particles in emitters)
            if (particles.gameObject.activeInHierarchy)
                particles.Play(false);
    }

    /// <summary>
    /// distance is the path position of the next spark, and emitted is the total length of finished
    /// segments. A spark's offset in the current segment is their difference, so spacing carries
    /// across segment and leg ends.
    /// </summary>
    IEnumerator Run(List<List<Vector3>> legs)
    {
        yield return PrepareParticles();
        if (emitters == null)
            yield break;

        float distance = 0, emitted = 0;
        float start = Time.time;
        foreach (var leg in legs)
        {
            // Example: for segments of length 1 then 2, sparks fall at 0, .46 and .92 on the
            // first, and 1.38 lands .38 into the second; at 42 units per second that spark waits
            // about .033 seconds.
            for (int j = 1; j < leg.Count; j++)
            {
                var from = leg[j - 1];
                var delta = leg[j] - from;
                float length = delta.magnitude;
                // Near-zero segments are skipped before dividing by their length.
                if (length < .001f)
                    continue;

                delta /= length;
                for (; distance <= emitted + length; distance += SparkSpacing)
                {
                    // One frame can release several sparks when the front has passed more than
                    // one.
                    while ((Time.time - start) * TravelSpeed < distance)
                        yield return null;
                    Emit(from + delta * (distance - emitted), delta, 2);
                }
                emitted += length;
            }
        }
        // The .45-second delay outlasts the .28-second spark life.
        Destroy(gameObject, .45f);
    }

    /// <summary>
    /// Preparation time counts against windup plus duration. The object itself is removed by the
    /// timer set in PlayCage.
    /// </summary>
    IEnumerator RunCage(Vector3 center, Vector3 normal, float radius,
        float windup, float duration)
    {
        float start = Time.time;
        yield return PrepareParticles();
        if (emitters == null)
            yield break;

        // Each pulse turns the four spokes, spaced 90 degrees apart, another 23 degrees about the
        // normal from this fixed in-plane reference.
        var around = Vector3.ProjectOnPlane(Vector3.forward, normal).normalized;
        for (int pulse = 0; Time.time - start < windup + duration; pulse++)
        {
            // Native lightning grows taller as the storm charges.
            float height = Mathf.SmoothStep(.15f, 1f,
                Mathf.InverseLerp(0f, windup, Time.time - start));
            for (int spoke = 0; spoke < 4; spoke++)
            {
                var outward = Quaternion.AngleAxis(pulse * 23f + spoke * 90f,
                    normal) * around;
                for (int segment = 0; segment < 4; segment++)
                {
                    // along runs 0, 1/3, 2/3, 1. Example: radius 4 after windup puts the top spark
                    // 1.8 out and 3.0 up.
                    float along = segment / 3f;
                    var point = center + outward *
                        (radius * Mathf.Lerp(1f, .45f, along * along)) +
                        normal * (.1f + along * 2.9f * height);
                    // Sparks are aimed along the normal, tilted slightly inward.
                    Emit(point, (normal - outward * .28f).normalized, 1);
                }
            }
            yield return new WaitForSeconds(.07f);
        }
    }
}
