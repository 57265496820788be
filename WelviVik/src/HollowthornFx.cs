/*
 * Builds the poison effects at runtime from code: particle emitters, a point light, line-drawn
 * rune strokes and one-shot sounds, using textures borrowed from the game's own prefabs. Particles
 * is the shared factory. It makes a child object with a stopped, looping, world-space sphere
 * emitter, gives it the cached poison material and an alpha-fade gradient, and returns it. Each
 * public effect then overrides speed, size, shape, colour and simulation space before playing.
 * PoisonMaterial and ApplyNativeFlame both find their source prefabs through NativePrefab. Callers
 * own the returned objects, except CoatCast, which schedules its own destruction.
 */
using UnityEngine;
using Jotunn.Managers;

internal static class HollowthornFx
{
    /// <summary>
    /// Shared by every emitter and rune stroke; it is set only once a textured material has been
    /// found.
    /// </summary>
    private static Material poisonMaterial;

    /// <summary>
    /// Returns the first textured particle material among the listed prefabs, checked in list
    /// order. A null result is not cached, so each later call searches again until a source prefab
    /// becomes available.
    /// </summary>
    private static Material PoisonMaterial()
    {
        if (poisonMaterial != null) return poisonMaterial;

        // Borrow a textured particle material from the native arrow poison effect
        // and the Blob actor prefabs already shipped by Valheim.
        var arrow = NativePrefab("ArrowPoison");
        // Each link of this chain falls back to null, and null sources are skipped in the loop
        // below.
        var item = arrow != null ? arrow.GetComponent<ItemDrop>() : null;
        var poisonArrowProjectile = item != null
            ? item.m_itemData.m_shared.m_attack.m_attackProjectile
            : null;
        foreach (var source in new[] {
            NativePrefab("vfx_poisonarrow_hit"), poisonArrowProjectile,
            NativePrefab("vfx_blob_attack"), NativePrefab("vfx_blob_hit"),
            NativePrefab("Blob")
        })
        {
            if (source == null) continue;
            foreach (var child in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var material = child.sharedMaterial;
                // The assignment stores the material in the cache and returns it in one step.
                if (material != null && material.mainTexture != null) return poisonMaterial = material;
            }
        }
        return null;
    }

    private static GameObject NativePrefab(string id)
    {
        // The live scene's prefab table comes first; Jotunn's PrefabManager is the fallback when
        // there is no scene or the id is missing from it.
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(id) : null;
        return prefab != null ? prefab : PrefabManager.Instance.GetPrefab(id);
    }

    /// <summary>
    /// Takes the first renderer whose child and material names mention flame or fire but not smoke,
    /// spark or ember. It copies that material and, if present, its texture-sheet settings, so the
    /// flipbook frames line up with the tiles. If nothing matches, the flame keeps the poison
    /// material from Particles.
    /// </summary>
    private static void ApplyNativeFlame(ParticleSystem flame)
    {
        foreach (var name in new[] { "fire_pit", "torch", "bonfire", "vfx_burning" })
        {
            var source = NativePrefab(name);
            if (source == null) continue;
            foreach (var child in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                var material = child.sharedMaterial;
                if (material == null || material.mainTexture == null) continue;
                var text = (child.name + " " + material.name).ToLowerInvariant();
                if (!text.Contains("flame") && !text.Contains("fire")) continue;
                if (text.Contains("smoke") || text.Contains("spark") || text.Contains("ember")) continue;
                flame.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
                var sourceAnimation = child.GetComponent<ParticleSystem>().textureSheetAnimation;
                if (sourceAnimation.enabled)
                {
                    var target = flame.textureSheetAnimation;
                    target.enabled = true;
                    target.mode = sourceAnimation.mode;
                    target.numTilesX = sourceAnimation.numTilesX;
                    target.numTilesY = sourceAnimation.numTilesY;
                    target.animation = sourceAnimation.animation;
                    target.frameOverTime = sourceAnimation.frameOverTime;
                    target.startFrame = sourceAnimation.startFrame;
                    target.cycleCount = sourceAnimation.cycleCount;
                    // Sprite-mode sheets keep their frames as sprites rather than tiles, so those
                    // sprites are copied one by one.
                    if (sourceAnimation.mode == ParticleSystemAnimationMode.Sprites)
                        for (int i = 0; i < sourceAnimation.spriteCount; i++)
                            target.AddSprite(sourceAnimation.GetSprite(i));
                }
                return;
            }
        }
    }

    /// <summary>
    /// Each call adds another flame, another set of sparks and another light to focus. No Play call
    /// is made here: both emitters depend on playOnAwake, which takes effect when their object is
    /// next enabled or instantiated.
    /// </summary>
    internal static void StaffFire(Transform focus)
    {
        var flame = Particles("Poisonfire flame", focus, Vector3.zero, 0.041f, 48);
        ApplyNativeFlame(flame);
        var main = flame.main;
        main.playOnAwake = true;
        // Local simulation keeps the particles attached to the moving staff instead of leaving a
        // trail behind it in world space.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = 56;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.37f, 0.68f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.53f, 0.92f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.17f, 0.30f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.27f, 0.73f, 0.18f, 0.61f), new Color(0.77f, 0.93f, 0.39f, 0.79f));
        var shape = flame.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        // A cone emits along local +Z; rotating it -90° about X turns that axis to +Y, so the
        // flame rises.
        shape.angle = 13f; shape.rotation = new Vector3(-90f, 0f, 0f);
        var velocity = flame.velocityOverLifetime;
        velocity.enabled = true; velocity.orbitalY = 2.25f;
        var sparks = Particles("Poisonfire sparks", focus, Vector3.up * 0.12f, 0.105f, 30);
        var sMain = sparks.main;
        sMain.playOnAwake = true; sMain.simulationSpace = ParticleSystemSimulationSpace.Local;
        sMain.maxParticles = 24; sMain.startLifetime = new ParticleSystem.MinMaxCurve(0.40f, 0.75f);
        sMain.startSpeed = new ParticleSystem.MinMaxCurve(0.22f, 0.45f);
        sMain.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.105f);
        sMain.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.18f, 0.72f, 0.59f, 0.65f), new Color(0.55f, 0.87f, 0.44f, 0.82f));
        var sVelocity = sparks.velocityOverLifetime;
        // The sparks orbit the opposite way to the flame's swirl (-2.6 against 2.25) and drift
        // upward at 0.5.
        sVelocity.enabled = true; sVelocity.y = 0.5f; sVelocity.orbitalY = -2.6f;
        var sRenderer = sparks.GetComponent<ParticleSystemRenderer>();
        // Stretch mode draws each spark as a streak whose length grows with both its size and its
        // speed.
        sRenderer.renderMode = ParticleSystemRenderMode.Stretch;
        sRenderer.lengthScale = 1.85f; sRenderer.velocityScale = 0.06f;

        var light = focus.gameObject.AddComponent<Light>();
        light.type = LightType.Point; light.color = new Color(0.50f, 1f, 0.34f);
        light.range = 1.05f; light.intensity = 1.1f; light.shadows = LightShadows.None;
    }

    internal static void Sound(Vector3 position, bool rain)
    {
        // `??` falls through to the second lookup when the first one returns null. Rain prefers
        // the BombOoze cast sound, while the staff cast prefers the blob attack sound.
        AudioClip clip =
            rain
                ? NativeMountAudio.WeaponCast("BombOoze") ?? NativeMountAudio.FromPrefab("sfx_blob_attack")
                : NativeMountAudio.FromPrefab("sfx_blob_attack") ?? NativeMountAudio.WeaponImpact("BombOoze");
        NativeMountAudio.Play(clip, position, rain ? "Blight Rain cast" : "Venomcoat cast", 2f, 27f, 0.45f);
    }

    private static ParticleSystem Particles(string name, Transform parent, Vector3 local, float radius, float rate)
    {
        var go = new GameObject(name); go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        // A newly added system can already be playing. Stopping it first lets callers change
        // settings such as main.duration, which Unity refuses while the system plays (CoatCast
        // relies on this).
        var system = go.AddComponent<ParticleSystem>(); system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = system.main; main.loop = true; main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 100;
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.32f, 0.57f, 0.10f, 0.48f), new Color(0.61f, 0.84f, 0.18f, 0.68f));
        // A rate of 0 gives no continuous emission, so CoatCast uses only its burst.
        var emission = system.emission; emission.rateOverTime = rate;
        var shape = system.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = radius;
        var renderer = system.GetComponent<ParticleSystemRenderer>();
        var material = PoisonMaterial();
        if (material != null) renderer.sharedMaterial = material;
        var colour = system.colorOverLifetime; colour.enabled = true;
        // The alpha starts at 0.05 at birth, peaks at 0.88 at 18% of the particle's life, is 0.46
        // at 65% and reaches 0 at death, so particles fade in and out.
        var gradient = new Gradient();
        // The particle colour supplies the per-effect green; the gradient only fades alpha.
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] {
                new GradientAlphaKey(0.05f, 0f), new GradientAlphaKey(0.88f, 0.18f),
                new GradientAlphaKey(0.46f, 0.65f), new GradientAlphaKey(0f, 1f)
            });
        colour.color = gradient;
        return system;
    }

    /// <summary>
    /// Start size scales with radius: with the rune's 0.55, sizes range from 0.385 to about 0.80.
    /// The slight negative gravity lets the mist rise slowly.
    /// </summary>
    internal static GameObject Mist(string name, Transform parent, Vector3 local, float radius, float rate)
    {
        var system = Particles(name, parent, local, radius, rate);
        var main = system.main;
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.08f, 0.25f);
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.35f);
        main.startSize = new ParticleSystem.MinMaxCurve(radius * 0.7f, radius * 1.45f);
        main.gravityModifier = -0.035f;
        system.Play(); return system.gameObject;
    }

    /// <summary>
    /// Start speed is zero, so the fall comes entirely from the world-space velocity and stays
    /// vertical however the parent is rotated. With 5.9–6.9 units/s over 0.55–0.73 s, each drop
    /// falls about 3.2 to 5.0 units. At 230 per second, at most about 168 drops are alive at once,
    /// under the 200 cap.
    /// </summary>
    internal static GameObject Rain(Transform parent, float radius)
    {
        var rain = Particles("Poison rain", parent, Vector3.down * 0.15f, radius, 230f);
        var main = rain.main; main.startSpeed = 0f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 0.73f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.075f, 0.15f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.31f, 0.72f, 0.14f, 0.72f), new Color(0.84f, 1f, 0.38f, 0.95f));
        main.maxParticles = 200; main.simulationSpace = ParticleSystemSimulationSpace.Local;
        var shape = rain.shape; shape.shapeType = ParticleSystemShapeType.Circle;
        // Unity's circle shape lies in the local XY plane; rotating it 90° about X lays it flat. A
        // radiusThickness of 1 spreads emission over the whole disc rather than just its rim.
        shape.rotation = new Vector3(90f, 0f, 0f); shape.radiusThickness = 1f;
        var velocity = rain.velocityOverLifetime; velocity.enabled = true;
        velocity.space = ParticleSystemSimulationSpace.World;
        velocity.y = new ParticleSystem.MinMaxCurve(-6.9f, -5.9f);
        velocity.x = new ParticleSystem.MinMaxCurve(-0.17f, 0.17f);
        velocity.z = new ParticleSystem.MinMaxCurve(-0.17f, 0.17f);
        var renderer = rain.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Stretch; renderer.lengthScale = 2.3f;
        renderer.velocityScale = 0.12f; rain.Play(); return rain.gameObject;
    }

    /// <summary>
    /// The cloud is a sphere emitter squashed to 20% height at 78% of the radius. The fringe is
    /// parented to the cloud, so destroying the returned object also removes the fringe.
    /// </summary>
    internal static GameObject BlightCloud(Transform parent, float radius)
    {
        var cloud = Particles("Blight cloud", parent, Vector3.zero, radius * 0.78f, 42f);
        var main = cloud.main;
        main.startSpeed = 0.12f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.85f, 1.5f);
        main.startSize = new ParticleSystem.MinMaxCurve(1.7f, 3.2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.14f, 0.31f, 0.16f, 0.68f), new Color(0.29f, 0.54f, 0.18f, 0.82f));
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        var shape = cloud.shape; shape.scale = new Vector3(1f, 0.2f, 1f);
        cloud.Play();

        // A dripping fringe just below the cloud.
        var fringe = Particles("Luminous rain fringe", cloud.transform, Vector3.down * 0.27f,
            radius * 0.76f, 27f);
        var fringeMain = fringe.main;
        fringeMain.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 1.15f);
        fringeMain.startSize = new ParticleSystem.MinMaxCurve(0.65f, 1.35f);
        fringeMain.startSpeed = 0.18f;
        fringeMain.simulationSpace = ParticleSystemSimulationSpace.Local;
        var fringeShape = fringe.shape; fringeShape.scale = new Vector3(1f, 0.17f, 1f);
        fringe.Play();
        return cloud.gameObject;
    }

    /// <summary>
    /// Particles first places the patch at parent-local zero; the world-space call then overrides
    /// that. It lifts the patch 0.26 along the surface normal and turns its local up to match the
    /// normal, so the flat emitter follows slopes.
    /// </summary>
    internal static GameObject PoisonPatch(Transform parent, Vector3 point, Vector3 normal, float radius)
    {
        var patch = Particles("Blight residue", parent, Vector3.zero, radius * 0.72f, 11f);
        patch.transform.SetPositionAndRotation(point + normal * 0.26f, Quaternion.FromToRotation(Vector3.up, normal));
        var main = patch.main; main.maxParticles = 14;
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 0.95f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.62f, 1.08f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.08f, 0.47f, 0.35f, 0.62f), new Color(0.49f, 0.82f, 0.21f, 0.77f));
        var shape = patch.shape; shape.shapeType = ParticleSystemShapeType.Circle;
        shape.rotation = new Vector3(90f, 0f, 0f);
        patch.Play(); return patch.gameObject;
    }

    /// <summary>
    /// A single burst of 30 particles at time 0 with looping off. Destroying after 1.15 s outlasts
    /// the 0.8 s duration plus the longest lifetime (0.9 s after that burst), so no particle is cut
    /// short. The velocities lift, spin and spread the ring.
    /// </summary>
    internal static void CoatCast(Transform caster)
    {
        var cast = Particles("Venomcoat cast", caster, Vector3.up * 0.35f, 0.45f, 0f);
        var main = cast.main; main.loop = false; main.duration = 0.8f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 0.9f);
        main.startSpeed = 0f; main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.4f);
        var shape = cast.shape; shape.shapeType = ParticleSystemShapeType.Circle;
        shape.rotation = new Vector3(90f, 0f, 0f);
        var emission = cast.emission;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 30) });
        var velocity = cast.velocityOverLifetime; velocity.enabled = true;
        velocity.y = 1.35f; velocity.orbitalY = 3.3f; velocity.radial = 0.55f;
        cast.Play(); Object.Destroy(cast.gameObject, 1.15f);
    }

    /// <summary>
    /// The rune is a root object with no parent, so the caller must destroy it. It sits 0.055 along
    /// the normal and is rotated so its local XZ plane follows the surface.
    /// </summary>
    internal static GameObject Rune(Vector3 point, Vector3 normal)
    {
        var root = new GameObject("Blight Rain ground rune");
        root.transform.SetPositionAndRotation(point + normal * 0.055f, Quaternion.FromToRotation(Vector3.up, normal));
        var circle = new Vector3[49];
        // 49 points stepped by π/24 run from 0 to exactly 2π, so the last point lands on the first
        // and closes the 1.04-radius circle.
        for (int i = 0; i < circle.Length; i++)
        {
            float angle = i * Mathf.PI / 24f;
            circle[i] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.04f;
        }
        Mark(root.transform, circle);
        Mark(root.transform, new[] { new Vector3(0f, 0f, -0.8f), new Vector3(0f, 0f, 0.8f) });
        Mark(root.transform, new[] { new Vector3(0f, 0f, -0.2f), new Vector3(0.48f, 0f, 0.12f), new Vector3(0f, 0f, 0.48f) });
        Mist("Rune spores", root.transform, Vector3.zero, 0.55f, 12f);
        return root;
    }

    private static void Mark(Transform root, Vector3[] points)
    {
        var go = new GameObject("Rune stroke"); go.transform.SetParent(root, false);
        // Local-space points make each stroke follow the root's position and slope rotation.
        var line = go.AddComponent<LineRenderer>(); line.useWorldSpace = false;
        line.positionCount = points.Length; line.SetPositions(points);
        line.startWidth = line.endWidth = 0.1f;
        line.startColor = line.endColor = new Color(0.53f, 0.87f, 0.12f, 0.88f);
        var material = PoisonMaterial();
        if (material != null) line.sharedMaterial = material;
    }
}
