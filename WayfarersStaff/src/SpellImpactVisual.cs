/*
 * Spawns a short-lived impact effect made of line strokes, a point-light flash and a
 * SpellFragments child, oriented to a surface and a heading. Play creates and orients the object,
 * Build picks a per-shape routine that queues strokes through Add, and LateUpdate replays every
 * stroke from the time since Play: each one grows, rises or falls, twists and fades within its own
 * delay and lifetime window. Each stroke is drawn twice, as a narrow bright core and a wide dim
 * halo over the same points. Layout jitter uses an unseeded generator, so strokes vary between
 * casts, and the object is destroyed on a fixed timer.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Spell-sized lines that draw themselves, then fade away. Each effect has its own geometry
/// rather than one circle being recoloured for every attack.
/// </summary>
internal sealed class SpellImpactVisual : MonoBehaviour
{
    /// <summary>
    /// StormCage has no case in Build, so it gets only the flash and the fragments.
    /// </summary>
    internal enum Shape
    {
        Cinder,
        Storm,
        Bone,
        Root,
        Rune,
        Spirit,
        StormCage,
        EmberRift
    }

    /// <summary>
    /// Created lazily and shared by every stroke of every effect; the additive particle shader is
    /// preferred, with the sprite shader as a fallback.
    /// </summary>
    private static Material material;
    private readonly List<Stroke> strokes = new List<Stroke>();
    /// <summary>
    /// Unseeded, so Between gives different jitter on each cast, unlike the per-shape seed in
    /// SpellFragments.
    /// </summary>
    private readonly System.Random random = new System.Random();
    private float began;
    private Light flash;
    /// <summary>
    /// Set to the windup, so the flash peaks at impact rather than at cast.
    /// </summary>
    private float flashDelay;
    private float flashRange;

    internal static GameObject Play(
        Shape shape, Vector3 origin, Vector3 normal, Vector3 heading,
        float radius, Color tint, float windup = 0)
    {
        // Returns null when neither shader exists, so callers must allow for a null result.
        if (!PrepareMaterial()) return null;

        SpellImpactVisual visual = new GameObject(shape + " spell choreography")
            .AddComponent<SpellImpactVisual>();
        // The heading is flattened onto the surface plane; when it is zero or nearly parallel to
        // the normal, world forward projected onto the plane is used instead.
        Vector3 forward = Vector3.ProjectOnPlane(heading, normal).normalized;
        if (forward.sqrMagnitude < .01f) forward = Vector3.ProjectOnPlane(Vector3.forward, normal).normalized;
        // Local +z follows the heading and +y the normal; all stroke and fragment geometry is
        // written in this local frame.
        visual.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(forward, normal));
        visual.began = Time.time;
        visual.Build(shape, radius, tint, windup);
        SpellFragments.Add(visual.transform, shape, radius, tint, windup);
        // The 1.65 s tail outlasts every stroke and fragment built here; the latest, bone and root
        // fragments, end by about 1.13 s, because their delay ignores windup.
        Destroy(visual.gameObject, windup + 1.65f);
        return visual.gameObject;
    }

    private static bool PrepareMaterial()
    {
        if (material == null)
        {
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Sprites/Default");
            if (shader == null) return false;
            material = new Material(shader) { name = "Wayfarer spell light" };
        }
        return true;
    }

    private void Build(Shape shape, float radius, Color tint, float windup)
    {
        flash = gameObject.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = tint;
        flash.shadows = LightShadows.None;
        flashRange = radius * 1.8f;
        flashDelay = windup;
        flash.range = flashRange;
        // Stays dark until LateUpdate drives the flash.
        flash.intensity = 0;

        switch (shape)
        {
            case Shape.EmberRift: EmberRift(radius, tint, windup); break;
            case Shape.Cinder: Cinder(radius, tint, windup); break;
            case Shape.Storm: Storm(radius, tint); break;
            case Shape.Bone: Bone(radius, tint); break;
            case Shape.Root: Roots(radius, tint); break;
            case Shape.Rune: Rune(radius, tint, windup); break;
            case Shape.Spirit: Spirit(radius, tint); break;
        }
    }

    private void EmberRift(float radius, Color tint, float windup)
    {
        // Seven spirals 360/7 degrees apart; each sweeps 240 degrees while shrinking to 13% of the
        // radius and climbing to 3.1, forming a funnel that closes upward. Their lifetime includes
        // the windup, so they are visible throughout it.
        for (int s = 0; s < 7; s++)
        {
            Vector3[] path = new Vector3[14];
            for (int i = 0; i < path.Length; i++)
            {
                float t = i / (float)(path.Length - 1);
                path[i] = Radial(s * 51.42857f + 240 * t) * (radius
                    * Mathf.Lerp(1, .13f, t)) + Vector3.up * Mathf.Lerp(.15f, 3.1f, t * t);
            }
            // s % 3 shifts spirals 0, 24% or 48% of the way toward orange.
            Add(path, Color.Lerp(tint, new Color(1, .3f, .08f), (s % 3) * .24f),
                .16f, s * .025f, windup + .56f, 0, .2f, 85);
        }
        Wave(radius, tint, windup, .36f, .15f);
    }

    private void Cinder(float radius, Color tint, float windup)
    {
        // Four parallel strands offset by ±.105 and ±.315 along x. At t = 1 the negative lift
        // (−4.6) and the drift in LateUpdate move the first point (1 + side, 4.1, −.85) to (side,
        // .02, 0), so the bolt lands at the centre.
        for (int branch = 0; branch < 4; branch++)
        {
            float side = (branch - 1.5f) * .21f;
            Vector3[] path = {
                new Vector3(1 + side, 4.1f, -.85f),
                new Vector3(1.5f + side, 5.2f, -1.2f),
                new Vector3(2.1f + side, 6.8f, -1.6f)
            };
            // The lifetime equals the windup, so the bolt arrives at impact; with zero windup t is
            // never finite and below 1, so these strands are never shown.
            Add(path, tint, branch == 1 ? .23f : .095f, branch * .012f,
                windup, 0, -4.6f, 0);
        }
        Wave(radius, tint, windup, .48f, .23f);
        // Nine spokes 40 degrees apart, each arching to a random peak at 60% of the radius before
        // touching down at the rim, and starting just after the windup.
        for (int i = 0; i < 9; i++)
        {
            Vector3 outward = Radial(i * 40);
            Add(new[] {
                outward * .2f,
                outward * .65f + Vector3.up * .3f,
                outward * (radius * .6f) + Vector3.up * Between(.7f, 1.9f),
                outward * radius + Vector3.up * .1f
            }, tint, .12f, windup + Between(0, .07f), .48f, .9f, 0, 0);
        }
    }

    private void Storm(float radius, Color tint)
    {
        for (int s = 0; s < 7; s++)
        {
            // Seven rays spread evenly from −47 to +47 degrees in steps of 94/6 (about 15.7).
            Vector3 outward = Radial(-47 + s * 94 / 6f);
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            Vector3[] path = new Vector3[8];
            for (int i = 0; i < path.Length; i++)
            {
                // The points walk out to the full radius, zigzagging sideways by up to ±.35 (never
                // at the centre) and in height between .1 and .41.
                path[i] = outward * (radius * i / 7)
                    + side * (i == 0 ? 0 : Between(-.35f, .35f))
                    + Vector3.up * (.1f + (i % 2) * .31f);
            }
            // The middle ray (s = 3) fires first and the outermost rays .084 s later.
            float delay = Mathf.Abs(s - 3) * .028f;
            Add(path, tint, .16f, delay, .32f, 1, 0, 0);
            // A forked branch leaves the ray's midpoint and bends sideways.
            Add(new[] { path[3], path[4] + side * .5f + Vector3.up * .75f,
                        path[6] + side * .9f }, tint, .08f, delay + .035f, .3f, 1, 0, 0);
        }
        Add(Arc(radius, -50, 50, 18, .09f), tint, .14f, .08f, .32f, .88f, 0, 0);
    }

    private void Bone(float radius, Color tint)
    {
        // Twelve ribs roughly 30 degrees apart, with ±7 degrees of jitter, rooted between 22% and
        // 83% of the radius.
        for (int s = 0; s < 12; s++)
        {
            Vector3 outward = Radial(s * 30 + Between(-7, 7));
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            Vector3 root = outward * (radius * Between(.22f, .83f));
            float height = Between(.8f, 1.7f);
            Vector3[] rib = {
                root - side * .17f,
                root + Vector3.up * (height * .45f),
                root + outward * .37f + Vector3.up * height,
                root + outward * .78f + side * .05f + Vector3.up * (height * .77f)
            };
            // Ribs appear in four staggered waves.
            float delay = (s % 4) * .043f;
            // Lift is height × .7, at least .56, which is above .4, so LateUpdate also grows each
            // rib's own height from 12% to full.
            Add(rib, tint, .23f, delay, .61f, 0, height * .7f, 0);
            Add(new[] { rib[1], rib[2] + side * .4f + outward * .27f },
                tint, .07f, delay + .09f, .48f, 0, height * .65f, 0);
        }
        Wave(radius, tint, 0, .53f, .2f);
    }

    private void Roots(float radius, Color tint)
    {
        for (int branch = 0; branch < 8; branch++)
        {
            float angle = branch * 45;
            // Alternate branches curl in opposite directions, and by more toward their tips (lean
            // × t²).
            float lean = branch % 2 == 0 ? 33 : -33;
            Vector3[] path = new Vector3[12];
            for (int i = 0; i < path.Length; i++)
            {
                float t = i / (float)(path.Length - 1);
                // Radius runs from 12% to 96% while the height rises cubically to 1.41, so roots
                // hug the ground before lifting at the ends.
                path[i] = Radial(angle + lean * t * t) * (radius * Mathf.Lerp(.12f, .96f, t))
                    + Vector3.up * (.07f + 1.34f * t * t * t);
            }
            float delay = branch * .026f;
            Add(path, tint, .15f, delay, .9f, .92f, .23f, lean * .35f);
            // Side shoots branch at points 4 and 8 and use up to index 10, which the 12-point path
            // must keep valid.
            for (int joint = 4; joint <= 8; joint += 4)
            {
                Vector3 crest = Radial(angle - lean) * .49f + Vector3.up * .38f;
                Add(new[] { path[joint], path[joint + 1] + crest, path[joint + 2] },
                    Color.Lerp(tint, Color.white, .18f), .071f,
                    delay + joint * .021f, .53f, .32f, .17f, lean * .22f);
            }
        }
    }

    private void Rune(float radius, Color tint, float windup)
    {
        // A closed ring at 89% of the radius that shows from the start and lasts through the
        // windup.
        Add(Arc(radius * .89f, 0, 360, 40, .08f), tint, .09f, 0, windup + .34f, 0, .16f, 0);
        for (int s = 0; s < 7; s++)
        {
            Vector3 outward = Radial(s * 360 / 7f);
            Vector3 side = Vector3.Cross(Vector3.up, outward) * .32f;
            Vector3 point = outward * (radius * .73f);
            // A five-point zigzag glyph; its lift of .65 exceeds .4, so it grows upward from 12%
            // of its height.
            Add(new[] { point - side, point + Vector3.up * .46f, point + side,
                        point + Vector3.up * .89f, point - side }, tint, .09f,
                .06f + s * .035f, windup + .38f, 0, .65f, 55);
            // Tall pillars rising to 2.7, staggered just after impact.
            Add(new[] { point, point * .96f + Vector3.up * 1.2f,
                        point * .91f + Vector3.up * 2.7f },
                tint, .13f, windup + s * .018f, .37f, 0, .45f, 0);
        }
        Wave(radius, tint, windup, .65f, .17f);
    }

    private void Spirit(float radius, Color tint)
    {
        Wave(radius, tint, 0, .48f, .24f);
        Wave(radius * .88f, Color.Lerp(tint, Color.white, .54f), .09f, .43f, .08f);
        for (int weave = 0; weave < 6; weave++)
        {
            // Arcs of 69 degrees that start every 60 degrees, so neighbours overlap by 9; each is
            // then pulled inward toward its start and raised, forming a rising spiral.
            Vector3[] path = Arc(radius * .91f, weave * 60, weave * 60 + 69, 12, .18f);
            for (int i = 0; i < path.Length; i++)
            {
                float t = i / (float)(path.Length - 1);
                path[i] = path[i] * Mathf.Lerp(.27f, 1, t) + Vector3.up * (t * t * 1.42f);
            }
            Add(path, tint, .17f, .02f + weave * .013f, .63f, .65f, .38f, 106);
        }
    }

    private void Wave(float radius, Color tint, float delay, float time, float width)
    {
        // A closed ring at height .1; growth .93 makes it expand from 7% of the radius to full.
        Add(Arc(radius, 0, 360, 48, .1f), tint, width, delay, time, .93f, .12f, 0);
    }

    private static Vector3[] Arc(float radius, float from, float to, int segments, float height)
    {
        // segments + 1 points, so a 0 to 360 sweep ends on its first point and closes the ring.
        Vector3[] points = new Vector3[segments + 1];
        for (int i = 0; i <= segments; i++)
            points[i] = Radial(Mathf.Lerp(from, to, i / (float)segments)) * radius
                + Vector3.up * height;
        return points;
    }

    /// <summary>
    /// Zero degrees points along +z and 90 degrees along +x.
    /// </summary>
    private static Vector3 Radial(float degrees)
    {
        float angle = degrees * Mathf.Deg2Rad;
        return new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
    }

    private float Between(float min, float max)
    {
        return Mathf.Lerp(min, max, (float)random.NextDouble());
    }

    private void Add(Vector3[] path, Color tint, float width, float delay,
        float life, float growth, float lift, float spin)
    {
        // Frame is allocated once per stroke and refilled each frame; both lines start disabled
        // until the stroke's window opens.
        strokes.Add(new Stroke {
            Path = path, Frame = new Vector3[path.Length], Tint = tint, Width = width,
            Delay = delay, Lifetime = life, Growth = growth, Lift = lift, Spin = spin,
            Halo = Line(path.Length), Core = Line(path.Length)
        });
    }

    private LineRenderer Line(int positions)
    {
        LineRenderer line = new GameObject("Spell stroke").AddComponent<LineRenderer>();
        line.transform.SetParent(transform, false);
        // Local-space positions make strokes follow this object's orientation.
        line.useWorldSpace = false;
        line.positionCount = positions;
        line.sharedMaterial = material;
        line.numCornerVertices = line.numCapVertices = 2;
        line.enabled = false;
        return line;
    }

    private void LateUpdate()
    {
        float age = Time.time - began;
        float local = age - flashDelay;
        if (flash != null)
        {
            // Squared falloff over .35 s after the windup: at local = .175 the intensity is 4.4 ×
            // .25 = 1.1.
            flash.intensity = local < 0 ? 0 : 4.4f * Mathf.Pow(Mathf.Clamp01(1f - local / .35f), 2);
            flash.enabled = flash.intensity > .01f;
            // The range opens from 48% to full over the first 1/6 s.
            flash.range = flashRange * Mathf.Lerp(.48f, 1, Mathf.Clamp01(local * 6));
        }

        foreach (Stroke stroke in strokes)
        {
            // Normalised age: negative before the delay, 1 or more once the lifetime is spent.
            float t = (age - stroke.Delay) / stroke.Lifetime;
            bool visible = t >= 0 && t < 1;
            stroke.Core.enabled = visible;
            stroke.Halo.enabled = visible;
            if (!visible) continue;

            // Quadratic ease-out: fast at first and slowing toward the end.
            float eased = 1 - (1 - t) * (1 - t);
            float scale = Mathf.Lerp(1 - stroke.Growth, 1, eased);
            // Negative lift drops the stroke faster over time (t²); positive lift rises along the
            // ease.
            float height = stroke.Lift < 0 ? stroke.Lift * (t * t) : stroke.Lift * eased;
            Color core = Color.Lerp(stroke.Tint, Color.white, .79f);
            // Alpha stays full until t ≈ .44, then fades linearly to zero.
            core.a = Mathf.Clamp01((1 - t) * 1.8f);
            Color halo = stroke.Tint;
            halo.a = core.a * .31f;

            Quaternion twist = Quaternion.AngleAxis(stroke.Spin * eased, Vector3.up);
            for (int i = 0; i < stroke.Path.Length; i++)
            {
                Vector3 source = stroke.Path[i];
                // Strokes with lift above .4 also stretch their own heights from 12% to full.
                float y = stroke.Lift > .4f ? source.y * Mathf.Lerp(.12f, 1, eased) : source.y;
                Vector3 point = new Vector3(source.x * scale, y + height, source.z * scale);
                if (stroke.Lift < 0)
                {
                    // Falling strokes drift along (−1, 0, .85) and are kept just above ground
                    // level.
                    point += new Vector3(-1, 0, .85f) * t * t;
                    point.y = Mathf.Max(.02f, point.y);
                }
                stroke.Frame[i] = twist * point;
            }
            // The narrow core tapers to 44% of its width; the halo is 2.3 times wider and tapers
            // less.
            Paint(stroke.Core, stroke.Frame, core, stroke.Width * .62f, .44f);
            Paint(stroke.Halo, stroke.Frame, halo, stroke.Width * 2.3f, .82f);
        }
    }

    private static void Paint(LineRenderer line, Vector3[] points, Color color,
        float width, float taper)
    {
        line.SetPositions(points);
        line.startColor = line.endColor = color;
        line.startWidth = width;
        line.endWidth = width * taper;
    }

    private sealed class Stroke
    {
        internal LineRenderer Core, Halo;
        internal Vector3[] Path, Frame;
        internal float Delay, Lifetime, Width, Growth, Lift, Spin;
        internal Color Tint;
    }
}
