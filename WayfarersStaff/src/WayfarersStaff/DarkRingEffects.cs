/*
 * Builds the visuals of a dash entirely from code-generated materials. Begin spawns a host object
 * that owns a wake trail, an optional staff-tip ribbon and a world-space flame particle system,
 * and each LateUpdate moves the trails with the rigidbody and lays flames at fixed spacing. Finish
 * only flags a landing: the next LateUpdate lays the final flames, stops the trails and starts the
 * expanding ring pulse, adding knockback when the caster is the local player. Cancel ends the dash
 * with no pulse, and Scatter reuses the burst code on a bare host for impact particles. The static
 * materials and ring sprite are built once by PrepareMaterials and stay null if the sprite shader
 * cannot be found.
 */
using System;
using UnityEngine;

internal sealed class DarkRingEffects : MonoBehaviour {
    /// <summary>
    /// Name of the child transform searched under the player to anchor the ribbon; if no child
    /// matches, no ribbon is drawn and the opening burst starts one metre above the player.
    /// </summary>
    internal const string TipName = "DarkRingWindstepTip";
    private const float PulseDuration = 0.48f;
    private const float FlameLifetime = 3f;
    private const float FlameSpacing = 0.46f;
    private static readonly Color Ember = new Color(1f, 0.30f, 0.055f);
    private static readonly Color Gold = new Color(1f, 0.82f, 0.34f);
    private static Material sparkMaterial;
    private static Material vaporMaterial;
    private static Material trailMaterial;
    private static Sprite ringSprite;
    /// <summary>
    /// Per-instance generator behind Range, so every jittered value in emitted particles comes from
    /// here.
    /// </summary>
    private readonly System.Random random = new System.Random();
    private Rigidbody body;
    private Player caster;
    /// <summary>
    /// Player position minus rigidbody position at Begin; adding it back to body.position finds the
    /// feet in later frames from the rigidbody alone.
    /// </summary>
    private Vector3 feetOffset;
    private Transform tip;
    private TrailRenderer trail, wake;
    private ParticleSystem flames;
    private SpriteRenderer ring;
    /// <summary>
    /// lastFlame is where the most recent flame cluster was laid, and it advances in whole
    /// FlameSpacing steps toward the feet.
    /// </summary>
    private Vector3 groundNormal, lastFlame;
    /// <summary>
    /// followFlames gates SampleFlames; pendingPulse is set by Finish and consumed exactly once in
    /// LateUpdate.
    /// </summary>
    private bool followFlames, pendingPulse;
    private float pulseStart, pulseRadius;
    private int quality;

    internal static DarkRingEffects Begin(Player player, Rigidbody body,
        int quality) {
        DarkRingEffects effects = new GameObject("Dark Ring Windstep")
            .AddComponent<DarkRingEffects>();
        effects.caster = player;
        effects.body = body;
        effects.quality = quality;
        // Pulse size by quality: 4 or more gives 4, 2 or 3 gives 3.5, anything lower gives 2.6.
        effects.pulseRadius = quality >= 4 ? 4f : quality >= 2 ? 3.5f : 2.6f;
        effects.feetOffset = player.transform.position - body.position;
        // Fallback lifetime of 11 seconds, so a dash that never reaches Finish or Cancel still
        // removes its host.
        UnityEngine.Object.Destroy(effects.gameObject, FlameLifetime + 8f);
        // Without the shared materials, the instance is returned bare; the null checks in Stop,
        // LateUpdate, SampleFlames and EmitFlame let later calls run on it without effect.
        if (!PrepareMaterials()) return effects;

        effects.wake = effects.CreateTrail("Windstep wake",
            body.position + Vector3.up * 0.65f, 3f, 0.45f,
            new Color(1f, 0.35f, 0.08f, 0.46f));
        // Array.Find yields null when no child has the tip name.
        effects.tip = Array.Find(player.GetComponentsInChildren<Transform>(),
            child => child.name == TipName);
        if (effects.tip != null)
            effects.trail = effects.CreateTrail("Windstep ribbon",
                effects.tip.position, 0.32f, 0.16f, Gold);
        effects.flames = effects.CreateFlames();
        // Seeding lastFlame at the starting feet position, raised 0.18, makes the first
        // SampleFlames measure distance from where the dash began.
        effects.lastFlame = body.position + effects.feetOffset +
            Vector3.up * 0.18f;
        effects.followFlames = true;
        effects.EmitFlame(effects.lastFlame);
        effects.Burst(effects.tip == null
                ? player.transform.position + Vector3.up
                : effects.tip.position, Vector3.up, 12, 0.35f, 1.7f);
        return effects;
    }

    /// <summary>
    /// Trails are parented to the host so they die with it; width tapers to zero and colour fades
    /// to transparent ember along the tail.
    /// </summary>
    private TrailRenderer CreateTrail(string name, Vector3 origin,
        float duration, float width, Color start) {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.position = origin;
        TrailRenderer result = go.AddComponent<TrailRenderer>();
        result.sharedMaterial = trailMaterial;
        result.time = duration;
        result.minVertexDistance = 0.055f;
        result.startWidth = width;
        result.endWidth = 0f;
        result.startColor = start;
        result.endColor = new Color(Ember.r, Ember.g, Ember.b, 0f);
        return result;
    }

    /// <summary>
    /// Near-zero normals (length at most 0.1) fall back to world up. Work is deferred to LateUpdate
    /// so the last flame sampling runs before the pulse, and the 3.2 second lifetime lets the 3
    /// second flames finish.
    /// </summary>
    internal void Finish(Vector3 normal) {
        groundNormal = normal.sqrMagnitude > 0.01f
            ? normal.normalized : Vector3.up;
        pendingPulse = true;
        UnityEngine.Object.Destroy(gameObject, FlameLifetime + 0.2f);
    }

    /// <summary>
    /// Existing trail points keep fading over each trail's time; LateUpdate also stops moving a
    /// trail once it is no longer emitting.
    /// </summary>
    internal void Stop() {
        if (trail != null) trail.emitting = false;
        if (wake != null) wake.emitting = false;
    }

    /// <summary>
    /// Unlike Finish, this sets no pulse and lays no final flame at the feet.
    /// </summary>
    internal void Cancel() {
        Stop();
        followFlames = false;
        UnityEngine.Object.Destroy(gameObject, FlameLifetime + 0.2f);
    }

    /// <summary>
    /// Static entry point that still needs an instance, since Burst uses the instance's Range and
    /// parents its systems to the host. It fires 36 sparks plus 14 larger mist puffs at 1.5 times
    /// the particle size, and the host outlives the bursts' own 0.8 second lifetime.
    /// </summary>
    internal static void Scatter(Vector3 origin, Vector3 normal, Color tint,
        Vector3 heading, float lift, float particleSize) {
        if (!PrepareMaterials()) return;
        DarkRingEffects effects = new GameObject(
            "Staff impact particles").AddComponent<DarkRingEffects>();
        effects.Burst(origin, normal, 36, 2f, 5.5f, false, tint, heading,
            lift, particleSize);
        effects.Burst(origin, normal, 14, .9f, 2.8f, true, tint, heading,
            .7f, particleSize * 1.5f);
        UnityEngine.Object.Destroy(effects.gameObject, 1f);
    }

    /// <summary>
    /// Emission and shape are disabled so particles appear only through EmitFlame's explicit Emit
    /// calls. With each call adding 4 particles that live 3 seconds, the 480 cap is reached after
    /// 120 calls within that window.
    /// </summary>
    private ParticleSystem CreateFlames() {
        GameObject go = new GameObject("Windstep three-second flame trail");
        go.transform.SetParent(transform, false);
        ParticleSystem result = go.AddComponent<ParticleSystem>();
        // AddComponent leaves the new system playing, so it is stopped and cleared before the
        // modules are configured and restarted with Play at the end.
        result.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = result.main;
        main.playOnAwake = false;
        main.loop = true;
        main.maxParticles = 480;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.gravityModifier = 0f;
        var emission = result.emission;
        emission.enabled = false;
        var shape = result.shape;
        shape.enabled = false;
        var color = result.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new Gradient();
        gradient.SetKeys(new GradientColorKey[] {
            new GradientColorKey(Gold, 0f),
            new GradientColorKey(Ember, .4f),
            new GradientColorKey(new Color(.48f, .06f, .015f), 1f)
        }, new GradientAlphaKey[] {
            new GradientAlphaKey(.92f, 0f),
            new GradientAlphaKey(.7f, .36f),
            new GradientAlphaKey(.2f, .79f),
            new GradientAlphaKey(0f, 1f)
        });
        color.color = gradient;
        var size = result.sizeOverLifetime;
        size.enabled = true;
        // Particles shrink smoothly to 14 percent of their start size over their life.
        size.size = new ParticleSystem.MinMaxCurve(1f,
            AnimationCurve.EaseInOut(0f, 1f, 1f, .14f));

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        // Prefers the game's own fire material and falls back to the generated vapor texture.
        renderer.sharedMaterial = NativeFlameMaterial() ?? vaporMaterial;
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.lengthScale = 1.45f;
        renderer.velocityScale = .12f;
        result.Play();
        return result;
    }

    /// <summary>
    /// Borrows the shared material of the first particle renderer, inactive ones included, whose
    /// object name contains "fire" or "flame" in any case. It returns null when there is no
    /// projectile or no match.
    /// </summary>
    private static Material NativeFlameMaterial() {
        Projectile source = CinderwingFireball.NativeProjectile();
        if (source == null) return null;
        foreach (ParticleSystemRenderer renderer in
                source.GetComponentsInChildren<ParticleSystemRenderer>(true)) {
            string name = renderer.gameObject.name.ToLowerInvariant();
            if ((name.Contains("fire") || name.Contains("flame")) &&
                    renderer.sharedMaterial != null)
                return renderer.sharedMaterial;
        }
        return null;
    }

    /// <summary>
    /// Each call lays four particles jittered up to 0.17 sideways and 0.2 upward, drifting slowly
    /// up. A white start colour leaves the lifetime gradient as the only tint.
    /// </summary>
    private void EmitFlame(Vector3 at) {
        if (flames == null) return;
        for (int n = 0; n < 4; n++) {
            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams {
                position = at + new Vector3(Range(-.17f, .17f),
                    Range(0f, .2f), Range(-.17f, .17f)),
                velocity = new Vector3(Range(-.12f, .12f), Range(.23f, .62f),
                    Range(-.12f, .12f)),
                startLifetime = FlameLifetime,
                startSize = Range(.32f, .84f),
                startColor = Color.white,
                rotation = Range(-30f, 30f)
            };
            flames.Emit(emit, 1);
        }
    }

    /// <summary>
    /// Example: feet 1.0 from lastFlame with spacing 0.46 gives count 2, so flames land at 0.46 and
    /// 0.92 and the remaining 0.08 carries into the next frame. A jump over 8 is treated as a
    /// teleport, and lastFlame snaps to the feet without filling the gap.
    /// </summary>
    private void SampleFlames(bool final) {
        if (!followFlames || body == null) return;
        Vector3 feet = body.position + feetOffset + Vector3.up * 0.18f;
        Vector3 between = feet - lastFlame;
        float distance = between.magnitude;
        if (distance > 8f) lastFlame = feet;
        else if (distance >= FlameSpacing) {
            int count = Mathf.FloorToInt(distance / FlameSpacing);
            Vector3 step = between / distance * FlameSpacing;
            for (int n = 0; n < count; n++) {
                lastFlame += step;
                EmitFlame(lastFlame);
            }
        }
        if (final) {
            // The final call adds a cluster at the feet when more than about 0.055 remains
            // uncovered, then stops sampling for good.
            if ((feet - lastFlame).sqrMagnitude > 0.003f)
                EmitFlame(feet);
            followFlames = false;
        }
    }

    /// <summary>
    /// Running after movement keeps the trail heads on the current tip and body positions. Flames
    /// are sampled with the final flag before the pulse starts, so the landing spot gets its
    /// cluster first.
    /// </summary>
    private void LateUpdate() {
        if (trail != null && trail.emitting && tip != null)
            trail.transform.position = tip.position;
        if (wake != null && wake.emitting && body != null)
            wake.transform.position = body.position + Vector3.up * .65f;
        SampleFlames(pendingPulse);
        if (pendingPulse) {
            pendingPulse = false;
            Stop();
            if (body != null) StartPulse(body.position + feetOffset);
        }
        if (ring == null) return;
        // t runs 0 to 1 over 0.48 seconds and eases out. At t = 0.5, eased is 0.75, and with
        // radius 3.5 the half-scale is 0.45 + 3.05 × 0.75 ≈ 2.74.
        float t = Mathf.Clamp01((Time.time - pulseStart) / PulseDuration);
        float eased = 1f - (1f - t) * (1f - t);
        // The sprite is one unit wide, so a scale of twice the wanted radius puts its outer edge
        // at that radius.
        ring.transform.localScale = Vector3.one *
            (2f * Mathf.Lerp(.45f, pulseRadius, eased));
        ring.color = new Color(Ember.r, Ember.g, Ember.b,
            Mathf.SmoothStep(.95f, 0f, t));
        // Once the ring is destroyed, the null check above skips the animation on later frames.
        if (t >= 1f) Destroy(ring.gameObject);
    }

    /// <summary>
    /// Knockback and the impact visual only run where the caster is the local player, alive and not
    /// teleporting; the ring and bursts show on every client.
    /// </summary>
    private void StartPulse(Vector3 feet) {
        Vector3 origin = feet + groundNormal * .1f;
        if (caster != null && caster == Player.m_localPlayer &&
                !caster.IsDead() && !caster.IsTeleporting()) {
            StaffSpells.Knockback(caster, origin, groundNormal,
                pulseRadius, quality);
            SpellImpactVisual.Play(SpellImpactVisual.Shape.Cinder, origin,
                groundNormal, caster.GetLookDir(), pulseRadius, Ember, 0f);
        }
        // The sprite is missing only when PrepareMaterials failed, and then neither ring nor
        // bursts are drawn.
        if (ringSprite == null) return;
        GameObject go = new GameObject("Windstep fire ring");
        go.transform.SetParent(transform, false);
        // A sprite faces along its local forward axis, so this rotation lays the ring flat on the
        // surface the dash landed on.
        go.transform.SetPositionAndRotation(origin,
            Quaternion.FromToRotation(Vector3.forward, groundNormal));
        ring = go.AddComponent<SpriteRenderer>();
        ring.sprite = ringSprite;
        pulseStart = Time.time;
        Burst(origin, groundNormal, 48, 3f, 6.5f, false, null,
            default(Vector3), 2.6f, 0.24f);
        Burst(origin, groundNormal, 18, 1f, 3.2f, true, null,
            default(Vector3), 1.7f, 1.14f);
    }

    /// <summary>
    /// Fires a one-shot system whose particles are all emitted here. With a heading, particles
    /// spread within ±50° of it, flattened onto the surface; without one, each takes its own
    /// jittered slice of a circle, 30° apart when count is 12.
    /// </summary>
    private void Burst(Vector3 origin, Vector3 normal, int count,
        float minSpeed, float maxSpeed, bool mist = false, Color? palette =
            null, Vector3 heading = default(Vector3),
        float lift = 1.7f, float particleSize = 0.14f) {
        GameObject go = new GameObject(mist ? "Windstep mist"
            : "Windstep sparks");
        go.transform.SetParent(transform, false);
        go.transform.position = origin;
        ParticleSystem result = go.AddComponent<ParticleSystem>();
        result.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = result.main;
        main.loop = false;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = count;
        main.gravityModifier = mist ? 0f : 0.35f;
        var emission = result.emission;
        emission.enabled = false;
        var shape = result.shape;
        shape.enabled = false;
        var color = result.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new Gradient();
        // With no palette, particles use ember and gold; with a tint, the hot colour is that tint
        // moved 45 percent toward white.
        Color ash = palette ?? Ember;
        Color hot = palette.HasValue
            ? Color.Lerp(ash, Color.white, .45f) : Gold;
        Color vapor = new Color(ash.r, ash.g, ash.b, .43f);
        gradient.SetKeys(new GradientColorKey[] {
            new GradientColorKey(Color.white, 0f), new GradientColorKey(ash, 1f)
        }, new GradientAlphaKey[] {
            new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f)
        });
        color.color = gradient;

        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = mist ? vaporMaterial : sparkMaterial;
        if (mist) {
            var size = result.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1.5f,
                AnimationCurve.EaseInOut(0f, .34f, 1f, 1f));
        } else {
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.lengthScale = 1.7f;
            renderer.velocityScale = .08f;
        }
        result.Play();

        // Rotates local up onto the normal, so the circle of directions lies in the surface plane.
        Quaternion frame = Quaternion.FromToRotation(Vector3.up, normal);
        for (int n = 0; n < count; n++) {
            float angle = (n + Range(0f, 1f)) * Mathf.PI * 2f / count;
            Vector3 radial = heading.sqrMagnitude > .01f
                ? Quaternion.AngleAxis(Range(-50f, 50f), normal) *
                  Vector3.ProjectOnPlane(heading, normal).normalized
                : frame * new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams {
                position = origin + radial * (mist ? .25f : .07f),
                velocity = radial * Range(minSpeed, maxSpeed) +
                    normal * Range(.35f, mist ? .5f : lift),
                startLifetime = mist ? .62f : Range(.22f, .43f),
                startSize = mist ? Mathf.Max(particleSize, .46f)
                                 : Range(particleSize * .46f, particleSize),
                startColor = mist ? vapor : hot,
                rotation = mist ? Range(0f, 6.2831855f) : 0f
            };
            result.Emit(emit, 1);
        }
        // 0.8 seconds outlasts the longest particle life here, 0.62 for mist.
        UnityEngine.Object.Destroy(go, .8f);
    }

    /// <summary>
    /// Uniform value from min up to max, drawn from the instance generator.
    /// </summary>
    private float Range(float min, float max) =>
        Mathf.Lerp(min, max, (float)random.NextDouble());

    /// <summary>
    /// sparkMaterial doubles as the built-once flag, because all four assets are created together
    /// once the shader is found.
    /// </summary>
    private static bool PrepareMaterials() {
        if (sparkMaterial != null) return true;
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null) return false;
        trailMaterial = new Material(shader);
        sparkMaterial = new Material(shader);
        // Alpha falls off as (1 - r)², so it is 0.25 halfway out and zero at and beyond the edge
        // circle.
        sparkMaterial.mainTexture = MakeTexture(32, (radius, angle) =>
            Mathf.Pow(Mathf.Clamp01(1f - radius), 2f));
        vaporMaterial = new Material(shader);
        vaporMaterial.mainTexture = MakeTexture(96, (radius, angle) => {
            float distorted = radius * (1f + .16f * Mathf.Sin(angle * 5f) +
                .09f * Mathf.Sin(angle * 9f + radius * 8f));
            float wispy = .68f + .2f * Mathf.Sin(radius * 19f +
                Mathf.Sin(angle * 4f) * radius) +
                .12f * Mathf.Sin(angle * 7f - radius * 20f);
            return wispy * Mathf.Pow(Mathf.Clamp01(1f - distorted), 1.25f);
        });
        // Combines a thin bright rim, a fainter inner band at 0.55 strength and 24 radial streaks.
        // Each pixel keeps whichever of the three is brightest.
        Texture2D ringTexture = MakeTexture(256, (radius, angle) => {
            float rim = Mathf.Clamp01(1f - Mathf.Abs(radius - .965f) / .025f);
            float inner = .55f *
                Mathf.Clamp01(1f - Mathf.Abs(radius - .82f) / .014f);
            // Maps each 15° sector to one unit and wraps it to -0.5..0.5, giving the pixel's
            // offset from the nearest streak centre.
            float radial = Mathf.Repeat(angle * 24f / (Mathf.PI * 2f) + .5f,
                1f) - .5f;
            float streak = Mathf.Clamp01(1f - Mathf.Abs(radial) * 8f -
                Mathf.Abs(radius - .89f) * 17f);
            return Mathf.Max(rim, inner, streak);
        });
        // 256 pixels at 256 per unit makes the sprite one world unit across, centred on its pivot.
        ringSprite = Sprite.Create(ringTexture, new Rect(0, 0, 256, 256),
            new Vector2(.5f, .5f), 256f);
        return true;
    }

    /// <summary>
    /// Samples pixel centres mapped to -1..1; for size 32, pixel 0 sits at -0.96875. Each pixel is
    /// passed its distance from the centre and its Atan2 angle, and the returned opacity sets only
    /// the alpha of an otherwise white pixel.
    /// </summary>
    internal static Texture2D MakeTexture(int size,
        Func<float, float, float> opacity) {
        Texture2D texture = new Texture2D(size, size,
            TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        Color32[] colors = new Color32[size * size];
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++) {
            Vector2 p = new Vector2((x + .5f) * 2f / size - 1f,
                (y + .5f) * 2f / size - 1f);
            float alpha = opacity(p.magnitude,
                Mathf.Atan2(p.y, p.x));
            colors[y * size + x] = new Color32(255, 255, 255,
                (byte)Mathf.RoundToInt(255f * alpha));
        }
        texture.SetPixels32(colors);
        // No mipmaps are recalculated, and the CPU copy is released, so the texture cannot be read
        // or edited after this.
        texture.Apply(false, true);
        return texture;
    }
}
