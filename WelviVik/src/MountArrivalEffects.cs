/*
 * Spawns short-lived light, particle and sound bursts at a world point, in a fire variant and a
 * non-fire variant. Telegraph and Impact each build a temporary GameObject through Create, which
 * adds this component and a point light. MakeParticles then adds a particle system that emits
 * nothing on its own, so the caller fills it by hand through Emit, one particle per Radial
 * direction around a ring. Update dims the light quadratically, and the object is destroyed 1.15 s
 * after creation whatever the flash duration. Impact also looks up and caches a sound clip on
 * first use and, when not fire, fires a RavenArc bolt from above.
 */
using System;
using UnityEngine;

internal sealed class MountArrivalEffects : MonoBehaviour
{
    /// <summary>
    /// Shared by every effect instance; it is built once, on the first MakeParticles call that
    /// finds the shader, and is not destroyed here.
    /// </summary>
    private static Material particlesMaterial;
    /// <summary>
    /// Cached by PlayArrivalSound; a failed lookup leaves it null, so the lookup runs again on the
    /// next impact.
    /// </summary>
    private static AudioClip thunderClap;
    private static AudioClip fireExplosion;
    private Light flash;
    /// <summary>
    /// age counts seconds since spawn, flashTime is the span over which the light falls to zero,
    /// and peak is its starting intensity.
    /// </summary>
    private float age, flashTime, peak;

    /// <summary>
    /// Places 38 particles on a ring of radius 2.3 with velocity 2.6 inward and 2.2 up, so they
    /// close on the point while rising; the light starts at 1.6 and fades over 0.28 s.
    /// </summary>
    internal static void Telegraph(Vector3 point, bool fire)
    {
        var effect = Create("Mount arrival warning", point, fire, 1.6f, 4.5f, 0.28f);
        var particles = effect.MakeParticles();
        for (int i = 0; i < 38; i++)
        {
            var outward = Radial(i, 38);
            // For i = 0, Radial gives (1,0,0), so the particle starts at local (2.3,0,0) and moves
            // at (-2.6,2.2,0).
            effect.Emit(particles, outward * 2.3f, -outward * 2.6f + Vector3.up * 2.2f, 0.08f, 0.33f, fire ? new Color(1f, 0.43f, 0.11f) : new Color(0.42f, 0.78f, 1f));
        }
    }

    internal static void Impact(Vector3 point, bool fire)
    {
        PlayArrivalSound(point, fire);
        if (!fire)
        {
            // The bolt starts 35 units above and 3 to the side of the point; Create returns null
            // when the Sprites/Default shader is missing, and the bolt is then skipped.
            var bolt = RavenArc.Create(point + Vector3.up * 35f + Vector3.right * 3f, false);
            if (bolt != null) { bolt.name = "WelviVik arrival thunderbolt"; bolt.FireAt(point, 2.8f); }
        }
        var effect = Create(fire ? "Cliff Glider arrival fireblast" : "WelviVik arrival sparks", point, fire, fire ? 12f : 6f, fire ? 15f : 9f, fire ? 0.62f : 0.3f);
        var particles = effect.MakeParticles();
        for (int i = 0; i < 96; i++)
        {
            var outward = Radial(i, 96);
            // Every third particle (i = 0, 3, 6, …) is pushed up at 5.2 instead of 1.4, and in the
            // fire variant it is also drawn large (0.8–2.4) as a puff among small sparks.
            bool rising = i % 3 == 0;
            var color = fire
                ? Color.Lerp(new Color(1f, 0.18f, 0.025f), new Color(1f, 0.77f, 0.34f), UnityEngine.Random.value)
                : Color.Lerp(new Color(0.22f, 0.56f, 1f), new Color(0.85f, 0.96f, 1f), UnityEngine.Random.value);
            float speed = fire ? UnityEngine.Random.Range(6f, 13f) : UnityEngine.Random.Range(4f, 9f);
            var outwardVelocity = outward * speed + Vector3.up * (rising ? 5.2f : 1.4f);
            float size = fire && rising ? UnityEngine.Random.Range(0.8f, 2.4f) : UnityEngine.Random.Range(0.065f, 0.19f);
            // The 96 particles stay under the 128-particle cap set in MakeParticles.
            effect.Emit(particles, outward * 0.35f, outwardVelocity, size, UnityEngine.Random.Range(0.35f, 0.9f), color);
        }
    }

    private static void PlayArrivalSound(Vector3 point, bool fire)
    {
        // When no clip is found, the field stays null and PlaySource returns at once, so the
        // impact is silent.
        if (fire && fireExplosion == null) fireExplosion = FindFireExplosion();
        if (!fire && thunderClap == null) thunderClap = FindThunder();
        NativeMountAudio.Play(fire ? fireExplosion : thunderClap, point, fire ? "Cliff Glider arrival explosion sound" : "WelviVik arrival thunderclap", 8f, 110f, 1f);
    }

    /// <summary>
    /// Prefers weather thunder clips; otherwise scans every prefab whose name contains "thunder"
    /// (any case) for the longest clip, then falls back to one fixed prefab, returning null when no
    /// scene is loaded.
    /// </summary>
    private static AudioClip FindThunder()
    {
        AudioClip clip = NativeMountAudio.WeatherThunder();
        if (clip != null || ZNetScene.instance == null) return clip;

        foreach (var candidate in ZNetScene.instance.GetPrefabNames())
            if (candidate.IndexOf("thunder", StringComparison.OrdinalIgnoreCase) >= 0)
                clip = NativeMountAudio.Longer(clip, NativeMountAudio.LongestClip(ZNetScene.instance.GetPrefab(candidate)));
        return clip ?? NativeMountAudio.LongestClip(ZNetScene.instance.GetPrefab("sfx_eikthyr_forwardshockwave"));
    }

    /// <summary>
    /// Follows staff item to attack projectile to spawn-on-hit object and its Aoe, returning null
    /// if the chain breaks before the projectile, and keeps the longest clip among these, using
    /// plain hit effects only as a last resort.
    /// </summary>
    private static AudioClip FindFireExplosion()
    {
        // Fireball SFX lives on the staff's projectile and AoE, not on the projectile's own start/hit effect lists.
        var scene = ZNetScene.instance;
        var staff = scene != null ? scene.GetPrefab("StaffFireball") : null;
        var item = staff != null ? staff.GetComponent<ItemDrop>() : null;
        var projectilePrefab = item != null ? item.m_itemData.m_shared.m_attack.m_attackProjectile : null;
        var projectile = projectilePrefab != null ? projectilePrefab.GetComponent<Projectile>() : null;
        if (projectile == null) return null;
        var spawned = projectile.m_spawnOnHit;
        var aoe = spawned != null ? spawned.GetComponentInChildren<Aoe>(true) : null;
        var clip = NativeMountAudio.Longer(NativeMountAudio.LongestClip(spawned), NativeMountAudio.LongestClip(projectile.m_spawnOnHitEffects));
        if (aoe != null) clip = NativeMountAudio.Longer(clip, NativeMountAudio.LongestClip(aoe.m_initiateEffect));
        return clip ?? NativeMountAudio.LongestClip(projectile.m_hitEffects);
    }

    /// <summary>
    /// power is both the light's starting intensity and its peak, radius its range, and duration
    /// its fade time; a duration above the fixed 1.15 s lifetime would be cut off before the light
    /// reaches zero.
    /// </summary>
    private static MountArrivalEffects Create(string label, Vector3 point, bool fire, float power, float radius, float duration)
    {
        var effect = new GameObject(label).AddComponent<MountArrivalEffects>();
        effect.transform.position = point;
        effect.peak = power; effect.flashTime = duration;
        effect.flash = effect.gameObject.AddComponent<Light>();
        effect.flash.type = LightType.Point; effect.flash.range = radius; effect.flash.shadows = LightShadows.None;
        effect.flash.color = fire ? new Color(1f, 0.34f, 0.06f) : new Color(0.38f, 0.7f, 1f);
        effect.flash.intensity = power;
        Destroy(effect.gameObject, 1.15f);
        return effect;
    }

    private ParticleSystem MakeParticles()
    {
        var system = gameObject.AddComponent<ParticleSystem>();
        // The main module's duration cannot be changed on a playing system, so the new system is
        // stopped and cleared first.
        system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = system.main;
        main.loop = false;
        main.duration = 1f;
        // With local space, the positions passed to Emit are offsets from the effect's origin.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.gravityModifier = 0.7f;
        main.maxParticles = 128;
        var emission = system.emission; emission.enabled = false;
        var shape = system.shape; shape.enabled = false;
        var color = system.colorOverLifetime;
        color.enabled = true;
        var gradient = new Gradient();
        // Alpha runs from 1 at birth to 0.68 at 35% of life and to 0 at death, while the colour
        // stays that given to Emit.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.68f, 0.35f), new GradientAlphaKey(0f, 1f) });
        color.color = gradient;
        if (particlesMaterial == null)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                // Builds a 16×16 white soft dot: alpha is 1 at the centre and 0 at half the width,
                // shaped by exponent 0.65; a pixel 0.25 from the centre gets (1 − 0.5)^0.65 ≈
                // 0.64.
                var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                var pixels = new Color[16 * 16];
                for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++)
                {
                    // Pixel centres range from −0.46875 to 0.46875 on each axis, so corner pixels
                    // lie beyond 0.5 and get alpha 0.
                    var centred = new Vector2((x + 0.5f) / 16f - 0.5f, (y + 0.5f) / 16f - 0.5f);
                    pixels[y * 16 + x] = new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - centred.magnitude * 2f), 0.65f));
                }
                texture.SetPixels(pixels);
                texture.Apply();
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
                particlesMaterial = new Material(shader) { mainTexture = texture };
            }
        }
        // Without the shader the renderer keeps its default material.
        if (particlesMaterial != null) system.GetComponent<ParticleSystemRenderer>().sharedMaterial = particlesMaterial;
        system.Play();
        return system;
    }

    private void Emit(ParticleSystem particles, Vector3 position, Vector3 velocity, float size, float lifetime, Color color)
    {
        particles.Emit(new ParticleSystem.EmitParams { position = position, velocity = velocity, startSize = size, startLifetime = lifetime, startColor = color }, 1);
    }

    /// <summary>
    /// Returns a unit vector in the XZ plane at an even step around the circle; index 24 of 96 is
    /// 90°, about (0,0,1).
    /// </summary>
    private static Vector3 Radial(int index, int count)
    {
        float angle = index * 2f * Mathf.PI / count;
        return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
    }

    private void Update()
    {
        age += Time.deltaTime;
        // With peak 12 and flashTime 0.62, at age 0.31 normalised is 0.5 and intensity 12 × 0.25 =
        // 3; past flashTime it stays 0 until the object is destroyed.
        float normalised = 1f - Mathf.Clamp01(age / flashTime);
        flash.intensity = peak * normalised * normalised;
    }
}
