/*
 * Builds a cluster of small hexagonal double-pointed spikes for one spell impact and animates them
 * on the CPU each frame. Add creates the shared material once, spawns a child object and calls
 * Build. Build sets each fragment's launch values from a generator seeded by the shape, so a given
 * shape scatters identically on every cast, and allocates one dynamic mesh with a fixed run of
 * vertices per fragment. LateUpdate rewrites every run from the fragment's age, moving it on a
 * ballistic arc while it spins and fades, and blanks runs whose fragment has not started or has
 * expired.
 */
using System;
using UnityEngine;

/// <summary>
/// Small faceted solids torn from the impact. They travel, turn and fade, so the spell reads
/// as fire and debris rather than another flat circle.
/// </summary>
internal sealed class SpellFragments : MonoBehaviour
{
    /// <summary>
    /// Triangles per fragment: six belt faces, each split into an upper and a lower triangle.
    /// LateUpdate's six-face loop writes exactly Faces * 3 vertices, so the two values must change
    /// together.
    /// </summary>
    private const int Faces = 12;
    /// <summary>
    /// Shared by every instance and never destroyed here; OnDestroy frees only the per-instance
    /// mesh.
    /// </summary>
    private static Material surface;
    private Mesh mesh;
    private Fragment[] pieces;
    private Vector3[] vertices;
    private Color32[] colors;
    /// <summary>
    /// Time.time at the end of Build; each fragment's Delay and Life are measured from it.
    /// </summary>
    private float began;

    internal static void Add(Transform parent, SpellImpactVisual.Shape shape,
        float radius, Color tint, float windup)
    {
        if (surface == null)
        {
            Shader shader = Shader.Find("Sprites/Default");
            // Without the shader the call returns before creating anything, so the spell just
            // shows no fragments.
            if (shader == null) return;
            surface = new Material(shader) { name = "Spell fragment facets" };
        }
        SpellFragments fragments = new GameObject("Spell fragments")
            .AddComponent<SpellFragments>();
        // Parented to the impact object, so fragments use its local frame (+z along the heading,
        // +y along the surface normal, set in SpellImpactVisual.Play) and are destroyed with it.
        fragments.transform.SetParent(parent, false);
        fragments.Build(shape, radius, tint, windup);
    }

    private void Build(SpellImpactVisual.Shape shape, float radius, Color tint, float windup)
    {
        bool rooted = shape == SpellImpactVisual.Shape.Root;
        bool thunder = shape == SpellImpactVisual.Shape.Storm;
        bool fire = shape == SpellImpactVisual.Shape.Cinder;
        bool sacred = shape == SpellImpactVisual.Shape.Rune;
        bool bone = shape == SpellImpactVisual.Shape.Bone;
        // Cinder gets one extra slot after the scattered fragments, filled by the falling bolt
        // built below.
        int count = fire ? 44 : thunder ? 32 : 36;
        pieces = new Fragment[count + (fire ? 1 : 0)];
        // The seed depends only on the shape, and each fragment draws four values in a fixed order
        // (jitter, vertical, width, spin); adding or reordering a draw reshuffles every later
        // fragment.
        System.Random random = new System.Random((int)shape + 801);

        for (int i = 0; i < count; i++)
        {
            // Stratified jitter: fragment i lands in [i/count, (i+1)/count). With 36 fragments, i
            // = 9 and a draw of .5 give .264, an angle of about 95 degrees.
            float ordered = (i + Next(random)) / count;
            // Storm fans about ±0.83 rad (roughly 48 degrees) either side of +z, matching the
            // Storm strokes; every other shape covers a full circle.
            float angle = thunder ? Mathf.Lerp(-.83f, .83f, ordered) : ordered * Mathf.PI * 2;
            Vector3 outward = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
            float vertical = Next(random);
            float width = Mathf.Lerp(.12f, .88f, Next(random));
            float length = Mathf.Lerp(.3f, .92f, vertical);
            // Adding windup makes debris appear at impact; the bone, root and storm branches reset
            // delay without it, so those start at once.
            float delay = windup + width * .11f;
            // Cinder bursts from near the centre; other shapes start spread out by the width draw.
            Vector3 start = outward * radius * (fire ? .08f : width);
            Vector3 speed = outward * Mathf.Lerp(1.8f, 5, vertical) + Vector3.up *
                Mathf.Lerp(1.1f, 4, width);
            Vector3 axis = (outward + Vector3.up * .6f).normalized;
            Color body = Color.Lerp(tint * .62f, tint, vertical);
            Color edge = Color.Lerp(tint, Color.white, .64f);
            float girth = length * .2f, gravity = 9, life = Mathf.Lerp(.47f, .92f, vertical);

            if (bone || rooted)
            {
                // Starting below ground by 45% of the length makes the spike push up out of the
                // surface.
                start.y = -length * .45f;
                speed = outward * (rooted ? .58f : .14f) + Vector3.up * (rooted ? 2.7f : 3.7f);
                axis = (Vector3.up + outward * (rooted ? 1.15f : .4f)).normalized;
                body = rooted ? new Color(.23f, .04f, .28f) : new Color(.51f, .41f, .26f);
                edge = rooted ? new Color(.89f, .35f, .91f) : new Color(.99f, .97f, .79f);
                girth = length * (rooted ? .15f : .29f);
                gravity = rooted ? 5.5f : 11.5f;
                delay = width * .21f;
            }
            else if (thunder)
            {
                start = outward * radius * width;
                start.y = .18f;
                speed = outward * 4.2f + Vector3.up * (.75f + vertical * 2.1f);
                axis = outward;
                length *= 1.55f;
                girth *= .37f;
                life *= .55f;
                delay = width * .20f;
            }
            else if (sacred)
            {
                // Even-numbered fragments sit on an inner ring at 42% of the radius, odd ones on
                // an outer ring at 78%.
                start = outward * (radius * (i % 2 == 0 ? .42f : .78f));
                speed = outward * .45f + Vector3.up * Mathf.Lerp(3.5f, 7, vertical);
                axis = Vector3.up;
                gravity = 3.5f;
                girth *= .65f;
            }
            else if (fire)
            {
                speed *= 1.58f;
                girth *= 1.35f;
                gravity = 13;
                body = Color.Lerp(new Color(.25f, .045f, .012f), tint, vertical * .72f);
            }
            else
            {
                // Fixed distance from the centre, independent of radius.
                start = outward * .22f;
                speed = outward * Mathf.Lerp(3.5f, 7.7f, vertical) + Vector3.up *
                    Mathf.Lerp(1, 2.4f, width);
                axis = outward;
                gravity = 2.5f;
                girth *= .66f;
            }
            pieces[i] = new Fragment {
                Origin = start, Velocity = speed, Axis = axis, Delay = delay,
                Life = life, Length = length, Width = girth, Gravity = gravity,
                Spin = (Next(random) - .5f) * (bone || rooted ? 65 : 290),
                Body = body, Edge = edge
            };
        }

        if (fire)
        {
            // The bolt starts at launch with velocity -launch / windup, so it reaches the centre
            // exactly as its life (the windup) runs out; Gravity and Delay keep their defaults of
            // zero. With zero windup its Life is zero and it is never drawn.
            Vector3 launch = new Vector3(1.36f, 5.3f, -1.13f);
            pieces[count] = new Fragment {
                Origin = launch, Velocity = -launch / windup, Axis = launch.normalized,
                Life = windup, Length = 2.1f, Width = .54f,
                Body = new Color(.35f, .06f, .015f), Edge = new Color(1, .76f, .31f),
                Spin = 165
            };
        }

        mesh = new Mesh { name = "Animated spell fragment mesh" };
        mesh.MarkDynamic();
        // Every triangle has its own three vertices, so each facet carries flat colours; the
        // identity index buffer is set once and later frames change only positions and colours.
        vertices = new Vector3[pieces.Length * Faces * 3];
        colors = new Color32[vertices.Length];
        int[] order = new int[vertices.Length];
        for (int i = 0; i < order.Length; i++) order[i] = i;
        mesh.vertices = vertices;
        mesh.colors32 = colors;
        mesh.triangles = order;
        gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer render = gameObject.AddComponent<MeshRenderer>();
        render.sharedMaterial = surface;
        render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        render.receiveShadows = false;
        began = Time.time;
    }

    private static float Next(System.Random random)
    {
        return (float)random.NextDouble();
    }

    private void LateUpdate()
    {
        float age = Time.time - began;
        for (int p = 0; p < pieces.Length; p++)
        {
            Fragment f = pieces[p];
            float local = age - f.Delay;
            int index = p * Faces * 3;
            // Zeroed vertices collapse to degenerate triangles at the local origin, which draw
            // nothing.
            if (local < 0 || local >= f.Life)
            {
                Array.Clear(vertices, index, Faces * 3);
                Array.Clear(colors, index, Faces * 3);
                continue;
            }

            // Full opacity until the last 0.2 s of life; for example, Life .8 and local .7 give
            // (0.1 × 5) = .5.
            float fade = Mathf.Clamp01((f.Life - local) * 5);
            // The fragment swells from 15% to full size over its first 1/15 s.
            float puff = Mathf.SmoothStep(.15f, 1, Mathf.Clamp01(local * 15));
            Color edge = f.Body;
            edge.a = fade * .9f;
            // Ballistic position: straight-line travel plus a downward gravity term of g·t²/2.
            Vector3 origin = f.Origin + f.Velocity * local - Vector3.up * (f.Gravity * local * local * .5f);
            // First turns the long axis onto Axis, then tumbles about x and y at Spin degrees per
            // second, with a fixed 37 degree offset so the facets don't line up.
            Quaternion turn = Quaternion.FromToRotation(Vector3.up, f.Axis)
                * Quaternion.Euler(local * f.Spin, 37 + local * f.Spin, 0);
            // The tip reaches .71 of the length above the centre and the root only .33 below,
            // making a lopsided spike.
            Vector3 tip = origin + turn * (Vector3.up * f.Length * puff * .71f);
            Vector3 root = origin - turn * (Vector3.up * f.Length * puff * .33f);
            for (int face = 0; face < 6; face++)
            {
                float first = face * Mathf.PI / 3f, second = first + Mathf.PI / 3f;
                float girth = f.Width * puff;
                Vector3 belt1 = origin + turn * new Vector3(Mathf.Cos(first) * girth, 0,
                    Mathf.Sin(first) * girth);
                Vector3 belt2 = origin + turn * new Vector3(Mathf.Cos(second) * girth, 0,
                    Mathf.Sin(second) * girth);
                // Shading steps around the belt: face 0 gets about 52% of the body colour, face 5
                // the full colour.
                Color facet = Color.Lerp(f.Body * .42f, f.Body, (face + 1) / 6f);
                facet.a = fade * .88f;
                Color ridge = f.Edge;
                ridge.a = fade;
                Write(ref index, belt1, facet);
                Write(ref index, belt2, edge);
                Write(ref index, tip, ridge);
                Write(ref index, belt2, facet);
                // The lower triangle lists belt2 before belt1 so it winds the same way as the
                // upper one when seen from outside.
                Write(ref index, belt1, facet);
                Write(ref index, root, facet);
            }
        }
        mesh.vertices = vertices;
        mesh.colors32 = colors;
        // Bounds must follow the moving vertices, or the renderer can cull fragments that are
        // still on screen.
        mesh.RecalculateBounds();
    }

    private void Write(ref int index, Vector3 point, Color color)
    {
        vertices[index] = point;
        colors[index] = color;
        index++;
    }

    private void OnDestroy()
    {
        // The mesh is created at runtime and owned by this component, so it is freed with it.
        if (mesh != null) Destroy(mesh);
    }

    private struct Fragment
    {
        internal Vector3 Origin, Velocity, Axis;
        internal float Delay, Life, Length, Width, Gravity, Spin;
        internal Color Body, Edge;
    }
}
