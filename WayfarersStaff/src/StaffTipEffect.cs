/*
 * Adds an elemental glow to a staff's tip and, for frost staffs, a crown of ice that grows while
 * the attack charges. A Harmony postfix on VisEquipment.UpdateVisuals runs after each visual
 * refresh. It finds the StaffTipEffect under the right-hand and back items and passes it a lit
 * flag from item quality and a primed flag from RimewoodBlizzard for the local player's current
 * weapon. SetLit and SetPrimed build their objects the first time they are switched on, then
 * toggle them, and keep the component enabled only while either flag is set, so LateUpdate runs
 * only then. LateUpdate scales the crown from the charge progress and animates the light flicker,
 * the halo's facing and the lightning arcs.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Light emitted by the visible masterwork tip. Cinder uses a warm ember halo
/// with soft flame movement; Sparkwood uses a cool, sparse electric halo. The
/// geometry lives on the equipped staff instance.
/// </summary>
internal sealed class StaffTipEffect : MonoBehaviour
{
    /// <summary>
    /// These assets are static, so every staff instance shares them; each is created the first time
    /// it is needed and never rebuilt.
    /// </summary>
    private static Sprite haloSprite;
    private static Material arcMaterial;
    private static Material emberMaterial;

    private SpriteRenderer halo;
    private Light spill;
    private LineRenderer[] arcs;
    private ParticleSystem flame;
    private ParticleSystem snow;
    private Transform shard;
    private Light shardGlow;
    private ParticleSystem shardSnow;
    /// <summary>
    /// The primed and lit flags together decide whether this component stays enabled; each setter
    /// returns early when its flag is unchanged.
    /// </summary>
    private bool primed;
    private static Mesh shardMesh;
    private static Material shardMaterial;
    /// <summary>
    /// Until Time.time passes this value, LateUpdate keeps the current arc shapes, which limits how
    /// often the lightning is redrawn.
    /// </summary>
    private float nextArc;
    private bool lit;

    [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
    private static class EquipmentGlow
    {
        /// <summary>
        /// Harmony fills the triple-underscore parameters from the VisEquipment private fields of
        /// the same names, so these names must match the game's fields exactly.
        /// </summary>
        private static void Postfix(
            VisEquipment __instance,
            GameObject ___m_rightItemInstance,
            GameObject ___m_rightBackItemInstance,
            int ___m_currentRightItemQuality,
            int ___m_currentRightBackItemQuality)
        {
            Player player = Player.m_localPlayer;
            bool local = player != null && player.GetVisEquipment() == __instance;
            // Only the local player's own equipment can be primed, and only the right-hand item
            // receives it; the back item always gets false, so a stowed frost staff never shows
            // the crown.
            bool primed = local && RimewoodBlizzard.IsPrimed(player, player.GetCurrentWeapon());
            ApplyQuality(___m_rightItemInstance, ___m_currentRightItemQuality, primed);
            ApplyQuality(___m_rightBackItemInstance, ___m_currentRightBackItemQuality, false);
        }

        private static void ApplyQuality(GameObject item, int quality, bool primed)
        {
            if (item == null)
            {
                return;
            }

            // The true argument includes inactive children, so the effect is found even while its
            // object is hidden.
            StaffTipEffect effect = item.GetComponentInChildren<StaffTipEffect>(true);
            if (effect == null)
            {
                return;
            }

            // The glow starts at quality 4: a quality 3 staff passes false, and quality 4 or above
            // passes true.
            effect.SetLit(quality >= 4);
            effect.SetPrimed(primed);
        }
    }

    /// <summary>Light mirrors the elemental projectile: electric or cinder.</summary>
    public bool Lightning;

    public bool Frost;
    /// <summary>
    /// Runs once per instance, on the first SetLit(true), and reads Frost and Lightning only then,
    /// so both must be set before the staff first lights.
    /// </summary>
    private void CreateEffects()
    {
        if (haloSprite == null)
        {
            // The lambda gives 1 at radius 0, falls as the cube of (1 - radius) and reaches 0 at
            // radius 1 and beyond; for example, radius 0.5 gives 0.125.
            Texture2D texture = DarkRingEffects.MakeTexture(64, (radius, angle) =>
                Mathf.Pow(Mathf.Clamp01(1f - radius), 3f));
            // A 64-pixel texture at 64 pixels per unit makes a sprite one unit wide, which the
            // 0.58 scale above shrinks to about 0.58 units.
            haloSprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 64f);
        }

        GameObject glow = new GameObject("Elemental tip halo");
        glow.transform.SetParent(transform, false);
        glow.transform.localScale = Vector3.one * 0.58f;
        halo = glow.AddComponent<SpriteRenderer>();
        halo.sprite = haloSprite;

        spill = GetComponent<Light>() ?? gameObject.AddComponent<Light>();
        spill.type = LightType.Point;
        spill.range = 1.6f;
        spill.intensity = 0.7f;
        spill.shadows = LightShadows.None;
        // Frost is checked first, so a staff with both flags set gets the frost colour and snow,
        // and no arcs.
        spill.color = Frost
            ? new Color(0.62f, 0.85f, 1f)
            : Lightning ? new Color(0.26f, 0.65f, 1f) : new Color(1f, 0.33f, 0.06f);
        // The halo takes the light's colour with alpha 0.78.
        halo.color = new Color(spill.color.r, spill.color.g, spill.color.b, 0.78f);
        if (Frost)
        {
            snow = RimewoodBlizzard.CreateSnow(transform, 0.17f, 14f, false);
        }
        else if (Lightning)
        {
            CreateArcs();
        }
        else
        {
            CreateFlame();
        }
    }

    private void CreateArcs()
    {
        // The arc and ember materials are copies of the sprite renderer's material; each is made
        // once and shared by all staffs.
        if (arcMaterial == null) arcMaterial = new Material(halo.sharedMaterial);
        arcs = new LineRenderer[3];
        for (int i = 0; i < arcs.Length; i++)
        {
            GameObject arc = new GameObject("Staff lightning arc");
            arc.transform.SetParent(transform, false);
            LineRenderer line = arc.AddComponent<LineRenderer>();
            line.sharedMaterial = arcMaterial;
            line.useWorldSpace = false;
            // Each arc has six points, which LateUpdate sets in local space starting at the tip.
            line.positionCount = 6;
            line.startWidth = 0.023f;
            line.endWidth = 0.006f;
            line.startColor = new Color(0.77f, 0.93f, 1f);
            line.endColor = new Color(0.19f, 0.56f, 1f, 0.26f);
            arcs[i] = line;
        }
    }

    private void CreateFlame()
    {
        GameObject embers = new GameObject("Staff fire embers");
        embers.transform.SetParent(transform, false);
        flame = embers.AddComponent<ParticleSystem>();
        // Stopping and clearing here keeps the new system silent until SetLit plays it.
        flame.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = flame.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.075f, 0.19f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.13f, 0.035f), new Color(1f, 0.7f, 0.19f));
        // Negative gravity makes the embers rise, and world simulation space leaves them behind as
        // the staff moves.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.24f);
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 36;
        var shape = flame.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.075f;
        var emission = flame.emission;
        // At 38 per second with 0.2–0.5 s lifetimes, about 8 to 19 embers are alive at once, below
        // the cap of 36.
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(38f);

        var color = flame.colorOverLifetime;
        color.enabled = true;
        Gradient gradient = new Gradient();
        // White at birth leaves the start colour unchanged; over each ember's life the tint moves
        // toward orange and the ember fades to transparent.
        gradient.SetKeys(new[]
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(new Color(1f, 0.5f, 0.15f), 1f)
        }, new[]
        {
            new GradientAlphaKey(0.95f, 0f),
            new GradientAlphaKey(0f, 1f)
        });
        color.color = gradient;
        if (emberMaterial == null)
        {
            // Giving the embers the halo's soft texture makes each particle a round glow.
            emberMaterial = new Material(halo.sharedMaterial)
            {
                mainTexture = haloSprite.texture
            };
        }
        flame.GetComponent<ParticleSystemRenderer>().sharedMaterial = emberMaterial;
    }
    /// <summary>
    /// The early return keeps halo non-null whenever the toggles below run: the first call that
    /// gets past it has active true and creates the effects, and a false call only gets past it
    /// after a true one.
    /// </summary>
    private void SetLit(bool active)
    {
        if (lit == active)
        {
            return;
        }

        lit = active;
        enabled = active || primed;
        if (active && halo == null)
        {
            CreateEffects();
        }

        halo.enabled = active;
        spill.enabled = active;
        if (arcs != null)
        {
            foreach (LineRenderer arc in arcs)
            {
                arc.enabled = active;
            }
        }

        if (flame != null)
        {
            if (active) flame.Play();
            else flame.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        if (snow != null)
        {
            if (active) snow.Play();
            else snow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }
    }

    /// <summary>
    /// Only frost staffs react. Each change resets the crown to zero scale, turns the glow off and
    /// clears the snow, so a new charge grows from nothing and a released one vanishes.
    /// </summary>
    private void SetPrimed(bool active)
    {
        if (!Frost || primed == active)
        {
            return;
        }

        primed = active;
        enabled = lit || primed;
        if (active && shard == null)
        {
            CreateShard();
        }
        // CreateShard returns without a crown when no shader is found; priming then shows nothing,
        // and a later priming tries again because shardMaterial is still null.
        if (shard == null)
        {
            return;
        }

        shard.localScale = Vector3.zero;
        shardGlow.enabled = false;
        shardSnow.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        shard.gameObject.SetActive(active);
    }

    private void CreateShard()
    {
        // The shader is chosen in this order: Standard if supported, then the legacy transparent
        // specular shader, then Sprites/Default, then the shader of a MeshRenderer on this object
        // or a parent.
        if (shardMaterial == null)
        {
            MeshRenderer shaft = GetComponentInParent<MeshRenderer>();
            Shader shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported)
            {
                shader = Shader.Find("Legacy Shaders/Transparent/Specular")
                    ?? Shader.Find("Sprites/Default");
            }
            if (shader == null && shaft != null && shaft.sharedMaterial != null)
            {
                shader = shaft.sharedMaterial.shader;
            }
            if (shader == null) return;
            shardMaterial = new Material(shader)
            {
                name = "Translucent Frost Lance ice",
                color = Color.white
            };
            shardMaterial.mainTexture = CrystalTexture();
            // These settings switch a Standard-shader material to premultiplied-alpha blending
            // (One, OneMinusSrcAlpha) with depth writes off, drawn in the transparent queue. The
            // keywords must match the blend factors.
            shardMaterial.SetOverrideTag("RenderType", "Transparent");
            shardMaterial.SetFloat("_Mode", 3f);
            shardMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            shardMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            shardMaterial.SetInt("_ZWrite", 0);
            shardMaterial.DisableKeyword("_ALPHATEST_ON");
            shardMaterial.DisableKeyword("_ALPHABLEND_ON");
            shardMaterial.EnableKeyword("_ALPHAPREMULTIPLY_ON");
            shardMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            shardMaterial.SetFloat("_Glossiness", 0.86f);
            shardMaterial.SetFloat("_Metallic", 0.07f);
            shardMaterial.EnableKeyword("_EMISSION");
            shardMaterial.SetColor("_EmissionColor", new Color(0.014f, 0.04f, 0.058f));
        }
        if (shardMesh == null) shardMesh = BuildCrystalCrown();

        shard = new GameObject("Frost Lance ice crown").transform;
        shard.SetParent(transform, false);
        shard.gameObject.AddComponent<MeshFilter>().sharedMesh = shardMesh;
        shard.gameObject.AddComponent<MeshRenderer>().sharedMaterial = shardMaterial;

        GameObject glow = new GameObject("Frost Lance charged glow");
        glow.transform.SetParent(shard, false);
        // The glow is a child of the crown, so its 0.44 offset and the snow parented to it shrink
        // and grow with the crown's scale.
        glow.transform.localPosition = Vector3.up * 0.44f;
        shardGlow = glow.AddComponent<Light>();
        shardGlow.type = LightType.Point;
        shardGlow.color = new Color(0.36f, 0.79f, 1f);
        shardGlow.range = 2.9f;
        shardGlow.shadows = LightShadows.None;

        shardSnow = RimewoodBlizzard.CreateSnow(glow.transform, 0.32f, 42f, false);
    }

    private static Texture2D CrystalTexture()
    {
        // Mipmaps are requested here, and trilinear filtering blends between them at a distance.
        Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, true);
        texture.name = "Frost Lance ice veins";
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Trilinear;
        Color[] pixels = new Color[65536];
        for (int row = 0; row < 256; row++)
        {
            for (int column = 0; column < 256; column++)
            {
                float u = column / 255f;
                float v = row / 255f;
                // The code uses three Perlin layers at different frequencies; broad and cell also
                // make up warp, which bends the stripes below.
                float broad = Mathf.PerlinNoise(u * 8f + v * 2f, v * 3.3f);
                float cell = Mathf.PerlinNoise(u * 57f + 9f, v * 32f);
                float seam = Mathf.PerlinNoise(u * 13f + v * 9f, v * 8f + 2f);
                float warp = 0.08f * broad + 0.03f * cell;
                // 1 - |sin| peaks at 1 where the sine crosses zero, and raising it to the 20th or
                // 28th power narrows those peaks into thin diagonal veins.
                float diagonalDark = Mathf.Pow(1f - Mathf.Abs(Mathf.Sin((u + warp - v * 0.23f) * 39f)), 20f);
                float diagonalBright = Mathf.Pow(1f - Mathf.Abs(Mathf.Sin((u - warp * 1.8f + v * 0.42f) * 53f)), 28f)
                    * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.54f, 0.79f, seam));
                float bubble = Mathf.Pow(cell, 6f) * 0.72f;
                // Lightness is clamped to 0–1 and then mapped to colour: 0 gives (0.25, 0.62,
                // 0.86, 0.43) and 1 gives (0.97, 0.98, 1.0, 0.92), so lighter veins are also more
                // opaque.
                float lightness = Mathf.Clamp01(0.56f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.48f, 0.82f, broad))
                    + diagonalDark * 0.37f + diagonalBright * 0.36f + bubble + 0.20f * Mathf.Pow(v, 7f));
                pixels[row * 256 + column] = new Color(
                    0.25f + 0.72f * lightness,
                    0.62f + 0.36f * lightness,
                    0.86f + 0.14f * lightness,
                    0.43f + 0.49f * lightness);
            }
        }
        texture.SetPixels(pixels);
        // Apply(true, true) rebuilds the mipmaps and makes the texture unreadable, so its pixels
        // can't be read or edited afterwards.
        texture.Apply(true, true);
        return texture;
    }

    /// <summary>
    /// The crown is one central 7-sided crystal, a ring of nine 6-sided crystals and twelve smaller
    /// 5-sided ones. Each crystal adds 24 × sides vertices, so the total is 168 + 9 × 144 + 12 ×
    /// 120 = 2904.
    /// </summary>
    private static Mesh BuildCrystalCrown()
    {
        List<Vector3> positions = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        AddCrystal(positions, uvs, new Vector3(0f, -0.035f, 0f), new Vector3(0.12f, 1f, 0.06f), 1.37f, 0.23f, 0.21f, 7);

        for (int i = 0; i < 9; i++)
        {
            // i % 3 gives three root heights and i % 4 varies tilt and width; for example, i = 2
            // roots the crystal 0.215 up.
            float angle = i * 2.399963f;
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            float lean = .66f + .34f * Mathf.Abs(Mathf.Sin(i * 1.237f + 0.34f));
            Vector3 root = outward * (0.095f + 0.038f * Mathf.Sin(i * 2.7f))
                + Vector3.up * (0.015f + 0.1f * (i % 3));
            AddCrystal(
                positions,
                uvs,
                root,
                Vector3.up + outward * (0.45f + 0.14f * (i % 4)),
                lean,
                0.105f + 0.018f * (i % 4),
                angle,
                6);
        }

        for (int i = 0; i < 12; i++)
        {
            float angle = i * 2.399963f + .64f;
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // The outward part of the heading is 0.85–1.17 here, against 0.45–0.87 for the middle
            // ring, so these smaller crystals lean further out.
            AddCrystal(
                positions,
                uvs,
                outward * (0.11f + 0.016f * (i % 4)) + Vector3.up * (0.02f + 0.037f * (i % 3)),
                outward * (0.85f + 0.16f * (i % 3)) + Vector3.up,
                0.29f + 0.041f * (i % 6),
                0.047f + 0.009f * (i % 4),
                angle,
                5);
        }

        // Each triangle has its own three vertices, so index i is simply i. RecalculateNormals
        // then gives every facet a flat normal, which produces the cut look. The 2904 vertices fit
        // within the 65535 limit of the default 16-bit index format.
        int[] triangles = new int[positions.Count];
        for (int i = 0; i < triangles.Length; i++) triangles[i] = i;
        Mesh mesh = new Mesh
        {
            name = "Frost Lance faceted ice crown",
            vertices = positions.ToArray(),
            triangles = triangles,
            uv = uvs.ToArray(),
        };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void AddCrystal(
        List<Vector3> vertices,
        List<Vector2> uv,
        Vector3 root,
        Vector3 heading,
        float height,
        float width,
        float seed,
        int sides)
    {
        // Each crystal is built along local up, then rotated onto heading and moved to root in
        // AddIceVertex.
        Quaternion rotation = Quaternion.FromToRotation(Vector3.up, heading.normalized);
        Vector3[,] ring = new Vector3[4, sides];
        // There are four rings. Heights are fractions of height and radii are multiples of width:
        // the crystal is narrow at the base, widest at 19% of its height and tapers toward the
        // top. Depth is squashed by 0.82, and each tier shifts in x by 1.3% of height, which makes
        // the crystal lean.
        float[] level = { 0.03f, 0.19f, 0.55f, 0.81f };
        float[] radius = { 0.48f, 1f, 0.91f, 0.65f };
        for (int tier = 0; tier < 4; tier++)
        {
            for (int corner = 0; corner < sides; corner++)
            {
                float angle = corner * Mathf.PI * 2f / sides + seed + tier * 0.043f;
                float distance = width * radius[tier]
                    * (1f + 0.19f * Mathf.Sin(seed + corner * 3.87f));
                float y = height * (level[tier] + 0.033f * Mathf.Sin(corner * 2.45f + seed));
                ring[tier, corner] = new Vector3(
                    Mathf.Cos(angle) * distance + height * tier * .013f,
                    y,
                    Mathf.Sin(angle) * distance * 0.82f);
            }
        }
        // The tip sits slightly off the axis.
        Vector3 tip = new Vector3(height * 0.091f, height, -height * 0.04f);
        for (int corner = 0; corner < sides; corner++)
        {
            // The modulo wraps the last corner back to the first, which closes the ring.
            int next = (corner + 1) % sides;
            // Each corner gets one base triangle from the origin, two triangles per band across
            // three bands and one triangle to the tip, so 8 triangles per corner; for example, 7
            // sides give 56 triangles.
            AddIceFace(vertices, uv, rotation, root, Vector3.zero, ring[0, corner], ring[0, next], height, width, corner, seed);
            for (int tier = 0; tier < 3; tier++)
            {
                AddIceFace(vertices, uv, rotation, root, ring[tier, corner], ring[tier + 1, corner], ring[tier, next], height, width, corner, seed);
                AddIceFace(vertices, uv, rotation, root, ring[tier + 1, corner], ring[tier + 1, next], ring[tier, next], height, width, corner, seed);
            }
            AddIceFace(vertices, uv, rotation, root, ring[3, corner], tip, ring[3, next], height, width, corner, seed);
        }
    }

    private static void AddIceFace(
        List<Vector3> vertices,
        List<Vector2> uv,
        Quaternion rotation,
        Vector3 root,
        Vector3 a,
        Vector3 b,
        Vector3 c,
        float height,
        float width,
        int facet,
        float seed)
    {
        AddIceVertex(vertices, uv, rotation, root, a, height, width, facet, seed);
        AddIceVertex(vertices, uv, rotation, root, b, height, width, facet, seed);
        AddIceVertex(vertices, uv, rotation, root, c, height, width, facet, seed);
    }

    private static void AddIceVertex(
        List<Vector3> vertices,
        List<Vector2> uv,
        Quaternion rotation,
        Vector3 root,
        Vector3 local,
        float height,
        float width,
        int facet,
        float seed)
    {
        vertices.Add(root + rotation * local);
        // UVs come from the unrotated local position, so the texture follows each crystal's own
        // axis whatever its heading. v runs from 0.04 at the base to 0.96 at the tip; for example,
        // a point at 0.55 of the height gets 0.546. Each facet's u is shifted by a sine, and both
        // values are clamped.
        float u = 0.5f + (local.x * .24f + local.z * .19f) / width + 0.13f * Mathf.Sin(facet + seed);
        float v = 0.04f + 0.92f * local.y / height;
        uv.Add(new Vector2(Mathf.Clamp01(u), Mathf.Clamp01(v)));
    }
    private void LateUpdate()
    {
        if (primed && shard != null)
        {
            // Progress is read from the local player, which matches primed being set only for that
            // player.
            float progress = RimewoodBlizzard.CrystalProgress(Player.m_localPlayer);
            float eased = Mathf.SmoothStep(0f, 1f, progress);
            // Height follows progress^0.8 and so grows ahead of width. At progress 0.5 the width
            // is 0.51 and the height about 0.58, before the melt factor.
            shard.localScale = new Vector3(
                Mathf.Lerp(0.02f, 1f, eased),
                Mathf.Lerp(0.02f, 1f, Mathf.Pow(progress, 0.8f)),
                Mathf.Lerp(0.02f, 1f, eased));
            // The scale is rebuilt from progress every frame, so this multiplication does not
            // compound.
            shard.localScale = shard.localScale * RimewoodBlizzard.CrystalMeltFactor;
            if (progress >= 1f)
            {
                shardGlow.enabled = true;
                // The intensity pulses between 0.46 and 0.90.
                shardGlow.intensity = .68f + .22f * Mathf.Sin(Time.time * 4f);
                if (!shardSnow.isPlaying)
                {
                    shardSnow.Play();
                }
            }
        }

        // A primed but unlit frost staff stops here.
        if (!lit)
        {
            return;
        }

        // Sampling Perlin noise along time gives a smooth flicker, faster for lightning. Intensity
        // spans 0.45–1.05 for lightning and 0.45–0.85 for the other elements.
        float shimmer = Mathf.PerlinNoise(Time.time * (Lightning ? 17f : 8f), 0.35f);
        spill.intensity = Mathf.Lerp(0.45f, Lightning ? 1.05f : 0.85f, shimmer);

        if (Camera.main != null)
        {
            // Copying the camera's rotation keeps the halo sprite facing the view.
            halo.transform.rotation = Camera.main.transform.rotation;
        }

        if (arcs == null || Time.time < nextArc)
        {
            return;
        }

        // Arcs are redrawn about 15 times a second, so the bolts jump rather than glide.
        nextArc = Time.time + 0.065f;
        for (int bolt = 0; bolt < arcs.Length; bolt++)
        {
            // The 2.094 offset spaces the three bolts about a third of a turn apart, and they
            // sweep around at 12 radians per second.
            float angle = Time.time * 12f + bolt * 2.094f;
            Vector3 direction = new Vector3(
                Mathf.Cos(angle), Mathf.Sin(angle * 1.4f) * 0.55f, Mathf.Sin(angle));
            // Each bolt is 0.22 to 0.41 long, following the shimmer.
            float extent = 0.22f + 0.19f * shimmer;
            arcs[bolt].SetPosition(0, Vector3.zero);
            for (int point = 1; point < 6; point++)
            {
                float progress = point / 5f;
                // The jitter flips sign on alternate points to make a zigzag, with a vertical
                // amplitude of at most 0.055.
                float jitter = (point % 2 == 0 ? -1f : 1f) * 0.055f * Mathf.Sin(angle * 1.7f + point);
                arcs[bolt].SetPosition(point, direction * (extent * progress) + Vector3.up * jitter);
            }
        }
    }
}
