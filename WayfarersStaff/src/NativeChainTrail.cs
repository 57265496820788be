/*
 * Plays chain-lightning trails and a rising lightning cage by borrowing particle systems from a
 * game prefab instead of drawing its own shapes. Play and PlayCage look up a source prefab once,
 * cache it in a static field, create a host object and start a coroutine on it. Each coroutine
 * first runs PrepareParticles, which clones the source and strips it to bare particle systems over
 * several frames. If the strip fails, the host is destroyed and emitters stays null. Run then
 * walks the polyline legs at a fixed speed, and RunCage pulses rising ribs until windup plus
 * duration. Both place the staged clone and burst its emitters through Emit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Display reuses Valheim's own chain-lightning particle sheets rather than synthetic trail shapes.
internal sealed class NativeChainTrail : MonoBehaviour
{
    /// <summary>
    /// TravelSpeed is the speed of the trail front in units per second, and SparkSpacing is the
    /// path distance between bursts, so at 42 units/s a burst falls due about every 0.011 s.
    /// </summary>
    const float TravelSpeed = 42f, SparkSpacing = .46f;
    /// <summary>
    /// Shared by every trail and searched again whenever it is null, so a failed lookup is retried
    /// on a later call.
    /// </summary>
    static GameObject source;
    GameObject staged;
    ParticleSystem[] emitters;
    internal string SourceName { get; private set; }

    internal static void Play(List<List<Vector3>> legs)
    {
        if (source == null) source = FindSource();
        // Nothing is created without a source or without legs; legs that hold no segment still get
        // a host, which Run destroys after its short delay.
        if (source == null || legs.Count == 0) return;
        var owner = new GameObject("Chain Lightning trail").AddComponent<NativeChainTrail>();
        owner.SourceName = source.name;
        owner.StartCoroutine(owner.Run(legs));
    }

    // Storm Cage receives the same staged native particle bursts as the retargeting chain.
    internal static GameObject PlayCage(Vector3 center, Vector3 normal, float radius, float windup, float duration)
    {
        if (source == null) source = FindSource();
        if (source == null) return null;
        var owner = new GameObject("Storm Cage native lightning").AddComponent<NativeChainTrail>();
        owner.SourceName = source.name;
        owner.StartCoroutine(owner.RunCage(center, normal, radius, windup, duration));
        // Returns the host object, or null when no particle source could be found.
        return owner.gameObject;
    }

    static GameObject FindSource()
    {
        var scene = ZNetScene.instance;
        if (scene == null) return null;
        // Prefer the chain-lightning spread effect, then the staff's projectile and its hit effects,
        // then a few known lightning prefabs.
        var spread = scene.GetPrefab("fx_chainlightning_spread");
        if (HasParticles(spread)) return spread;
        var staff = scene.GetPrefab("StaffLightning");
        var item = staff == null ? null : staff.GetComponent<ItemDrop>();
        var weaponProjectile = item == null ? null : item.m_itemData.m_shared.m_attack.m_attackProjectile;
        if (HasParticles(weaponProjectile)) return weaponProjectile;
        // Hit effects are checked before spawn-on-hit effects, and the first prefab with a
        // particle renderer wins.
        var data = weaponProjectile == null ? null : weaponProjectile.GetComponent<Projectile>();
        if (data != null)
            foreach (var list in new[] { data.m_hitEffects, data.m_spawnOnHitEffects })
                if (list?.m_effectPrefabs != null)
                    foreach (var effect in list.m_effectPrefabs)
                        if (HasParticles(effect.m_prefab)) return effect.m_prefab;
        foreach (var name in new[] { "fx_chainlightning_hit", "fx_lightningstaffprojectile_hit", "fx_Lightning", "vfx_Lightning", "fx_eikthyr_forwardshockwave" })
        {
            var prefab = scene.GetPrefab(name);
            if (HasParticles(prefab)) return prefab;
        }
        return null;
    }

    static bool HasParticles(GameObject prefab)
    {
        // The true argument also counts renderers on inactive children.
        return prefab != null && prefab.GetComponentInChildren<ParticleSystemRenderer>(true) != null;
    }

    void Emit(Vector3 position, Vector3 direction, int count)
    {
        // When the direction is within about 18° of vertical (|dot| > .95), forward is used as the
        // up hint, because LookRotation cannot resolve a forward that is parallel to up.
        staged.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction, Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > .95f ? Vector3.forward : Vector3.up));
        // Emitters whose objects are inactive in the hierarchy are skipped.
        foreach (var emitter in emitters) if (emitter.gameObject.activeInHierarchy) emitter.Emit(count);
    }

    // Clone the source under an inactive display host and strip its scripts and every other
    // component but the particle systems and their renderers, so no cloned source emits on its own.
    IEnumerator PrepareParticles()
    {
        // The host stays inactive during the strip so the clone's particle systems do not start
        // playing on their own.
        staged = new GameObject("Native lightning particles");
        staged.transform.SetParent(transform, false);
        staged.SetActive(false);
        var display = Object.Instantiate(source, staged.transform, false);
        display.transform.localPosition = Vector3.zero;
        display.transform.localRotation = Quaternion.identity;
        display.SetActive(true);
        foreach (var behaviour in display.GetComponentsInChildren<MonoBehaviour>(true)) Destroy(behaviour);
        // Destroy takes effect at the end of the frame, so this yield removes the scripts before
        // the remaining components are stripped.
        yield return null;
        foreach (var component in display.GetComponentsInChildren<Component>(true))
            if (!(component is Transform) && !(component is ParticleSystem) && !(component is ParticleSystemRenderer)) Destroy(component);
        var emitters = new List<ParticleSystem>();
        foreach (var emitter in display.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = emitter.main;
            main.playOnAwake = false;
            main.loop = true;
            // World space keeps particles where they were emitted when the staged object moves to
            // the next burst position.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeedMultiplier *= .28f;
            main.startSizeMultiplier *= .55f;
            // These are mobile hits; longer sparks read as persistent debris rather than a retarget.
            main.startLifetime = .28f;
            main.maxParticles = 150;
            var emission = emitter.emission;
            // With emission off, particles appear only through explicit Emit calls; the looping,
            // playing system just simulates them.
            emission.enabled = false;
            var collision = emitter.collision;
            collision.enabled = false;
            var trigger = emitter.trigger;
            trigger.enabled = false;
            // From the spread effect keep only its Lightning and Sparks emitters; other sources keep all.
            if (source.name != "fx_chainlightning_spread" || emitter.name == "Lightning" || emitter.name == "Sparks") emitters.Add(emitter);
        }
        this.emitters = emitters.ToArray();
        yield return null;
        // This check runs once the deferred destroys have taken effect; if any other component
        // survived, the whole host is dropped and emitters is nulled so the caller stops.
        foreach (var component in display.GetComponentsInChildren<Component>(true))
            if (!(component is Transform) && !(component is ParticleSystem) && !(component is ParticleSystemRenderer))
            {
                Destroy(gameObject); this.emitters = null; yield break;
            }
        staged.SetActive(true);
        // Play(false) skips children, since every kept emitter is in the list and is started on
        // its own.
        foreach (var emitter in this.emitters)
            if (emitter.gameObject.activeInHierarchy) emitter.Play(false);
    }

    IEnumerator Run(List<List<Vector3>> legs)
    {
        yield return PrepareParticles();
        if (emitters == null) yield break;
        // due is the path distance of the next burst across all legs, and elapsed is the path
        // distance at the start of the current segment.
        float due = 0;
        float elapsed = 0;
        float started = Time.time;
        foreach (var leg in legs)
            for (int node = 1; node < leg.Count; node++)
            {
                var a = leg[node - 1];
                var direction = leg[node] - a;
                var length = direction.magnitude;
                // Near-zero segments are skipped to avoid dividing by their length.
                if (length < .001f) continue;
                direction /= length;
                // Example: with elapsed 0 and a segment of length 1, bursts land at 0, .46 and
                // .92, and due ends at 1.38. The next segment therefore gets its first burst .38
                // into it.
                while (due <= elapsed + length)
                {
                    while ((Time.time - started) * TravelSpeed < due) yield return null;
                    Emit(a + direction * (due - elapsed), direction, 2);
                    due += SparkSpacing;
                }
                elapsed += length;
            }
        // The delay lets the last sparks, which live .28 s, finish.
        Destroy(gameObject, .45f);
    }

    // Rotating ribs of upward, slightly inward jets form the cage, rising as the windup closes.
    IEnumerator RunCage(Vector3 center, Vector3 normal, float radius, float windup, float duration)
    {
        // The clock starts before preparation, so the frames spent preparing count against the
        // windup.
        float started = Time.time;
        yield return PrepareParticles();
        if (emitters == null) yield break;
        var tangent = Vector3.ProjectOnPlane(Vector3.forward, normal).normalized;
        for (int pulse = 0; Time.time - started < windup + duration; pulse++)
        {
            // closure rises smoothly from .15 to 1 as the windup elapses, which scales how high
            // the bands reach.
            var closure = Mathf.SmoothStep(.15f, 1f, Mathf.InverseLerp(0, windup, Time.time - started));
            for (int rib = 0; rib < 4; rib++)
            {
                // Four ribs sit 90° apart, and the whole set turns 23° with each pulse.
                var bearing = Quaternion.AngleAxis(pulse * 23f + rib * 90f, normal) * tangent;
                for (int band = 0; band < 4; band++)
                {
                    float z = band / 3f;
                    // The bands sit at z = 0, ⅓, ⅔ and 1. The radius narrows with z² from radius
                    // to .45·radius, and the height runs from .1 up to 3.0·closure. Example: at
                    // full closure the top band sits at .45·radius and 3.0 units up.
                    var wall = center + bearing * (radius * Mathf.Lerp(1f, .45f, z * z)) + normal * (.1f + z * 2.9f * closure);
                    // Jets point along the normal, tilted inward by .28 of the rib bearing.
                    Emit(wall, (normal - bearing * .28f).normalized, 1);
                }
            }
            // A pulse every .07 s gives about 14 per second.
            yield return new WaitForSeconds(.07f);
        }
        Destroy(gameObject, .35f);
    }
}
