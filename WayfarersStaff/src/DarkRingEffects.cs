/*
 * Builds a short-lived effect object for each Windstep dash: a lavender ribbon that follows the
 * staff tip, a violet wake that follows the rigidbody and, on landing, an expanding rune ring with
 * spark and mist bursts. Begin creates the object, Finish flags a pulse that the next LateUpdate
 * fires, and Stop or Cancel end the trails. Materials and the ring sprite are built once and kept
 * in static fields shared by every instance. If the shader is missing, no visuals are made, but
 * Finish still applies knockback. Scatter reuses the same particle code for standalone impact
 * particles.
 */
using System;
using System.Linq;
using UnityEngine;

/// <summary>
/// Gives the Dark Ring its own stylised ribbon and an expanding purple-rune pulse.
/// </summary>
internal sealed class DarkRingEffects : MonoBehaviour
{
    /// <summary>
    /// Name of the child transform searched for under the player; if it is absent, no ribbon is
    /// made and the opening burst sits one unit above the player's position.
    /// </summary>
    internal const string TipName = "DarkRingWindstepTip";
    private const float PulseDuration = 0.48f;
    private readonly System.Random random = new System.Random();
    private static readonly Color Violet = new Color(0.68f, 0.33f, 1.0f);
    private static readonly Color Lavender = new Color(0.92f, 0.80f, 1.0f);
    /// <summary>
    /// These static fields are filled together by PrepareMaterials, so a non-null sparkMaterial
    /// means all of them exist.
    /// </summary>
    private static Material sparkMaterial;
    private static Material vaporMaterial;
    private static Material trailMaterial;
    private static Sprite ringSprite;
    private Rigidbody body;
    private Player caster;
    /// <summary>
    /// Player position minus rigidbody position, taken at Begin, so the landing pulse is placed at
    /// the feet relative to wherever the body ends up.
    /// </summary>
    private Vector3 feetOffset;
    private Transform tip;
    private TrailRenderer trail;
    private TrailRenderer wake;
    private SpriteRenderer ring;
    private Vector3 groundNormal;
    private bool pendingPulse;
    private float pulseStart;
    private float pulseRadius;
    private int quality;
    internal static DarkRingEffects Begin(Player player, Rigidbody body, int quality)
    {
        var effect = new GameObject("Dark Ring Windstep").AddComponent<DarkRingEffects>();
        effect.caster = player;
        effect.body = body;
        effect.quality = quality;
        // Quality 4 or higher gives radius 4, quality 2 or 3 gives 3.5, and anything lower gives
        // 2.6.
        effect.pulseRadius = quality >= 4 ? 4f
            : quality >= 2 ? 3.5f : 2.6f;
        effect.feetOffset = player.transform.position - body.position;
        // Upper lifetime bound; Finish and Cancel schedule shorter destroys, and whichever comes
        // due first removes the object.
        UnityEngine.Object.Destroy(effect.gameObject, 9f);
        // Without materials the effect has no trails or burst, but Finish can still trigger the
        // pulse and knockback.
        if (!PrepareMaterials()) return effect;
        effect.wake = effect.CreateTrail("Windstep wake", body.position + Vector3.up * 0.65f, 0.33f, 0.88f,
            new Color(0.55f, 0.21f, 0.92f, 0.48f));
        // Searches the player and its active descendants, taking the first transform with the tip
        // name.
        effect.tip = player.GetComponentsInChildren<Transform>()
            .FirstOrDefault(child => child.name == TipName);
        if (effect.tip != null)
            effect.trail = effect.CreateTrail("Windstep ribbon", effect.tip.position, 0.23f,
                0.29f, Lavender);
        effect.Burst(effect.tip == null ? player.transform.position + Vector3.up : effect.tip.position,
            Vector3.up, 12, 0.35f, 1.7f);
        return effect;
    }
    /// <summary>
    /// The trail is parented to the effect so it is destroyed with it; width tapers to zero and
    /// colour fades from the start colour to transparent violet.
    /// </summary>
    private TrailRenderer CreateTrail(string name, Vector3 origin, float duration, float width, Color start)
    {
        var trailObject = new GameObject(name);
        trailObject.transform.SetParent(transform, false);
        trailObject.transform.position = origin;
        var renderer = trailObject.AddComponent<TrailRenderer>();
        renderer.sharedMaterial = trailMaterial;
        renderer.time = duration;
        renderer.minVertexDistance = 0.055f;
        renderer.startWidth = width;
        renderer.endWidth = 0;
        renderer.startColor = start;
        renderer.endColor = new Color(Violet.r, Violet.g, Violet.b, 0);
        return renderer;
    }
    internal void Finish(Vector3 normal)
    {
        // A near-zero normal falls back to world up, so the ring and knockback always get a valid
        // direction.
        groundNormal = normal.sqrMagnitude > 0.01f ? normal.normalized : Vector3.up;
        pendingPulse = true;
        // The one-second delay outlasts the 0.48 s ring pulse, and each burst removes itself after
        // 0.8 s.
        UnityEngine.Object.Destroy(gameObject, 1f);
    }
    internal void Stop()
    {
        if (trail != null) trail.emitting = false;
        if (wake != null) wake.emitting = false;
    }
    internal void Cancel()
    {
        Stop();
        UnityEngine.Object.Destroy(gameObject, 0.2f);
    }
    internal static void Scatter(Vector3 origin, Vector3 normal, Color tint, Vector3 heading,
        float lift, float particleSize)
    {
        if (!PrepareMaterials()) return;
        // This instance has no body or tip, so its LateUpdate does nothing beyond returning
        // because ring is null.
        var effect = new GameObject("Staff impact particles").AddComponent<DarkRingEffects>();
        effect.Burst(origin, normal, 36, 2f, 5.5f, false, tint, heading, lift, particleSize);
        effect.Burst(origin, normal, 14, 0.9f, 2.8f, true, tint, heading, 0.7f, particleSize * 1.5f);
        UnityEngine.Object.Destroy(effect.gameObject, 1f);
    }
    private void LateUpdate()
    {
        // Trails track their targets only while emitting; once stopped, they stay in place and
        // fade out.
        if (trail != null && trail.emitting && tip != null) trail.transform.position = tip.position;
        if (wake != null && wake.emitting && body != null)
            wake.transform.position = body.position + Vector3.up * 0.65f;
        if (pendingPulse)
        {
            pendingPulse = false;
            Stop();
            // If the rigidbody has been destroyed, the pulse is skipped entirely.
            if (body != null)
                StartPulse(body.position + feetOffset);
        }
        if (ring == null) return;
        float progress = Mathf.Clamp01((Time.time - pulseStart) / PulseDuration);
        // Quadratic ease-out: progress 0.5 gives eased 0.75, so with radius 4 the ring radius is
        // 0.45 + 3.55 × 0.75 ≈ 3.11 and its scale is about 6.23.
        float eased = 1f - (1f - progress) * (1f - progress);
        // The sprite is one world unit across, so scaling by twice the radius makes its edge reach
        // that radius.
        ring.transform.localScale = Vector3.one * (2f * Mathf.Lerp(0.45f, pulseRadius, eased));
        ring.color = new Color(Violet.r, Violet.g, Violet.b,
            Mathf.SmoothStep(0.95f, 0f, progress));
        // After destruction, ring compares equal to null, so later frames return early.
        if (progress >= 1f) UnityEngine.Object.Destroy(ring.gameObject);
    }
    private void StartPulse(Vector3 feet)
    {
        Vector3 center = feet + groundNormal * 0.1f;
        // Only the local, living, non-teleporting caster applies knockback and the impact visual;
        // other clients see only the ring and particles.
        if (caster != null && caster == Player.m_localPlayer && !caster.IsDead() &&
            !caster.IsTeleporting())
        {
            StaffSpells.Knockback(caster, center, groundNormal, pulseRadius, quality);
            SpellImpactVisual.Play(SpellImpactVisual.Shape.Spirit, center, groundNormal,
                caster.GetLookDir(), pulseRadius, Violet, 0f);
        }
        if (ringSprite == null) return;
        var indicator = new GameObject("Windstep rune ring");
        indicator.transform.SetParent(transform, false);
        // The sprite faces along its forward axis, so turning forward onto the normal lays the
        // ring flat on the surface.
        indicator.transform.SetPositionAndRotation(center,
            Quaternion.FromToRotation(Vector3.forward, groundNormal));
        ring = indicator.AddComponent<SpriteRenderer>();
        ring.sprite = ringSprite;
        pulseStart = Time.time;
        Burst(center, groundNormal, 48, 3f, 6.5f, false, null, Vector3.zero, 2.6f, 0.24f);
        Burst(center, groundNormal, 18, 1f, 3.2f, true, null, Vector3.zero, 1.7f, 1.14f);
    }
    /// <summary>
    /// Emits count particles by hand, either spaced evenly around the normal with random jitter, or
    /// fanned within ±50° of heading when a heading is given.
    /// </summary>
    private void Burst(Vector3 origin, Vector3 normal, int count, float minSpeed, float maxSpeed,
        bool mist = false, Color? palette = null, Vector3 heading = default,
        float lift = 1.7f, float particleSize = 0.14f)
    {
        var burst = new GameObject(mist ? "Windstep mist" : "Windstep sparks");
        burst.transform.SetParent(transform, false);
        burst.transform.position = origin;
        var particles = burst.AddComponent<ParticleSystem>();
        // Clears anything the new system may already hold before the settings are applied.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = particles.main;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = count;
        main.gravityModifier = mist ? 0 : 0.35f;
        var emission = particles.emission;
        // Emission and shape are off, so only the Emit calls below produce particles.
        emission.enabled = false;
        var shape = particles.shape;
        shape.enabled = false;
        var colorFade = particles.colorOverLifetime;
        colorFade.enabled = true;
        Color warm = palette ?? Violet;
        // With a palette, hot is the palette colour lightened 45% toward white; without one, warm
        // is Violet and hot is Lavender.
        Color hot = palette.HasValue ? Color.Lerp(warm, Color.white, 0.45f) : Lavender;
        Color mistColour = new Color(warm.r, warm.g, warm.b, 0.43f);
        var colourSteps = new Gradient();
        colourSteps.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(warm, 1) },
            new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
        colorFade.color = colourSteps;
        var renderSurface = burst.GetComponent<ParticleSystemRenderer>();
        renderSurface.sharedMaterial = mist ? vaporMaterial : sparkMaterial;
        if (mist)
        {
            var spread = particles.sizeOverLifetime;
            spread.enabled = true;
            // Mist particles grow from 0.34 to 1 of their start size, multiplied by 1.5.
            spread.size = new ParticleSystem.MinMaxCurve(1.5f,
                AnimationCurve.EaseInOut(0, 0.34f, 1, 1));
        }
        else
        {
            renderSurface.renderMode = ParticleSystemRenderMode.Stretch;
            renderSurface.lengthScale = 1.7f;
            renderSurface.velocityScale = 0.08f;
        }
        particles.Play();
        Quaternion turn = Quaternion.FromToRotation(Vector3.up, normal);
        for (int index = 0; index < count; index++)
        {
            // For example, count 12, index 3 and jitter 0.5 give 3.5 × 2π / 12 ≈ 1.83 radians.
            float angle = (index + Range(0, 1)) * Mathf.PI * 2 / count;
            Vector3 direction = heading.sqrMagnitude > 0.01f
                ? Quaternion.AngleAxis(Range(-50, 50), normal) * Vector3.ProjectOnPlane(heading, normal).normalized
                : turn * new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            var emitted = new ParticleSystem.EmitParams
            {
                position = origin + direction * (mist ? 0.25f : 0.07f),
                velocity = direction * Range(minSpeed, maxSpeed) + normal * Range(0.35f, mist ? 0.5f : lift),
                startLifetime = mist ? 0.62f : Range(0.22f, 0.43f),
                startSize = mist ? Mathf.Max(particleSize, 0.46f) : Range(particleSize * 0.46f, particleSize),
                startColor = mist ? mistColour : hot,
                rotation = mist ? Range(0, Mathf.PI * 2) : 0f
            };
            particles.Emit(emitted, 1);
        }
        UnityEngine.Object.Destroy(burst, 0.8f);
    }
    /// <summary>
    /// NextDouble is in [0, 1), so the result lies between min and max.
    /// </summary>
    private float Range(float min, float max) => Mathf.Lerp(min, max, (float)random.NextDouble());
    private static bool PrepareMaterials()
    {
        // A failed attempt leaves sparkMaterial null, so the next call tries again.
        if (sparkMaterial != null) return true;
        Shader unlit = Shader.Find("Sprites/Default");
        if (unlit == null) return false;
        trailMaterial = new Material(unlit);
        // Spark texture alpha falls off as (1 − r)², from 1 at the centre to 0 at the edge and in
        // the corners.
        sparkMaterial = new Material(unlit) { mainTexture = MakeTexture(32, (radius, _) =>
            Mathf.Pow(Mathf.Clamp01(1f - radius), 2f)) };
        vaporMaterial = new Material(unlit)
        {
            mainTexture = MakeTexture(96, (radius, angle) =>
            {
                // The radius is warped by angle, so the vapour puff's edge wobbles instead of
                // forming a clean circle.
                float rippled = radius * (1f + 0.16f * Mathf.Sin(angle * 5f) +
                    0.09f * Mathf.Sin(angle * 9f + radius * 8f));
                float cloud = 0.68f + 0.2f * Mathf.Sin(radius * 19f +
                    Mathf.Sin(angle * 4f) * radius) + 0.12f * Mathf.Sin(angle * 7f - radius * 20f);
                return cloud * Mathf.Pow(Mathf.Clamp01(1f - rippled), 1.25f);
            })
        };
        const int size = 256;
        var ringTexture = MakeTexture(size, (radius, angle) =>
        {
            // The ring texture has a full outer band at radius 0.965, a fainter band at 0.82 and
            // 24 spokes centred at 0.89.
            float outer = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.965f) / 0.025f);
            float inner = 0.55f * Mathf.Clamp01(1f - Mathf.Abs(radius - 0.82f) / 0.014f);
            // segment is the offset from the nearest spoke centre in spoke widths; angle 0 gives
            // Repeat(0.5, 1) − 0.5 = 0, so spokes sit every 15° starting at 0.
            float segment = Mathf.Repeat(angle * 24f / (Mathf.PI * 2f) + 0.5f, 1f) - 0.5f;
            // A spoke fades to zero 1/8 of a segment sideways, or about 0.059 radially, from its
            // centre.
            float spokes = Mathf.Clamp01(1f - Mathf.Abs(segment) * 8f - Mathf.Abs(radius - 0.89f) * 17f);
            return Mathf.Max(outer, Mathf.Max(inner, spokes));
        });
        // Pixels per unit equals the texture size, so the sprite spans exactly one world unit.
        ringSprite = Sprite.Create(ringTexture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
        return true;
    }
    internal static Texture2D MakeTexture(int size, Func<float, float, float> opacity)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Maps pixel centres to [−1, 1]; with size 32, x = 0 gives (0.5 × 2 / 32) − 1 =
                // −0.96875.
                var point = new Vector2((x + 0.5f) * 2f / size - 1f, (y + 0.5f) * 2f / size - 1f);
                float alpha = opacity(point.magnitude, Mathf.Atan2(point.y, point.x));
                // The colour is white and the callback sets only alpha; it must return 0 to 1,
                // because the cast to byte does not clamp.
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255 * alpha));
            }
        texture.SetPixels32(pixels);
        // Uploads without mipmaps and marks the texture non-readable, dropping the CPU-side pixel
        // copy.
        texture.Apply(false, true);
        return texture;
    }
}
