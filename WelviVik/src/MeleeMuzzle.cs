/*
 * Builds a copy of a skinned head mesh whose forward mouth region is cut along a lip curve, so the
 * part above the curve can follow the head bone and the part below can follow the jaw bone. A
 * second submesh closes the gap behind the lips. The constructor walks every source triangle.
 * Triangles outside a narrow forward box keep their indices. Triangles inside it are clipped into
 * an upper and a lower polygon of new vertices whose weights blend toward head or jaw. The points
 * where the clips cross the curve form a rim, which BuildCavity turns into either a flat fan or a
 * rounded quarter-circle roll capped by fans, before the mesh and interior material are assembled.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using UnityEngine.Animations;
using UnityEngine.Rendering;
using UnityEngine;
using UnityEngine.UI;
using GUIManager = GUIFramework.GUIManager;

internal sealed class MeleeMuzzle {
    /// <summary>
    /// Owned here together with Interior; Destroy frees both.
    /// </summary>
    internal readonly Mesh Mesh;
    internal readonly Material Interior;
    /// <summary>
    /// Flattened index pairs, upper then lower, of interior vertices made at the same rim position;
    /// they share a position but differ in bone weights.
    /// </summary>
    internal readonly int[] Pairs;
    /// <summary>
    /// Triangles in the inside submesh that belong to the rounded bands, before the cap fans: 16
    /// per rim point.
    /// </summary>
    internal int RoundedBandTriangles;
    /// <summary>
    /// For rim point i, entry 2i holds its five upper-track indices and 2i+1 its five lower-track
    /// indices, from lip edge (step 0) to deepest point (step 4); empty unless the rounded build
    /// runs.
    /// </summary>
    internal int[][] RoundedTracks = new int[0][];
    private readonly bool rounded;
    private readonly List<Color32> colors;
    private readonly bool gryphon;
    private readonly int head;
    private readonly int jaw;
    /// <summary>
    /// start is the z past which triangles may be split, blendEnd is the z where weights become fully
    /// head or jaw, and maxWidth is the |x| limit of the split region.
    /// </summary>
    private readonly float start;
    private readonly float blendEnd;
    private readonly float maxWidth;
    private readonly List<Vector3> p, n;
    private readonly List<Vector2> uv;
    private readonly List<Vector4> tangents;
    private readonly List<int> shell = new List<int>(), inside = new List<int>(), pairs = new List<int>();
    /// <summary>
    /// Rim bounds, set by BuildCavity before any interior vertex is pushed, because Push maps them
    /// into interior UVs.
    /// </summary>
    private float minX, maxX, minZ, maxZ;
    private readonly List<BoneWeight> w;

    internal MeleeMuzzle(Mesh source, Material outside, int head, int jaw, bool gryphon,
        bool rounded = true) {
        this.gryphon = gryphon;
        this.head = head;
        this.jaw = jaw;
        this.rounded = rounded;
        start = gryphon ? 1.95f : 1.80f;
        blendEnd = gryphon ? 2.17f : 1.97f;
        maxWidth = gryphon ? 0.51f : 0.46f;
        p = new List<Vector3>(source.vertices);
        n = new List<Vector3>(source.normals);
        uv = new List<Vector2>(source.uv);
        w = new List<BoneWeight>(source.boneWeights);
        tangents = new List<Vector4>(p.Count);
        colors = new List<Color32>(p.Count);
        Color32[] sourceColors = source.colors32;
        // When the source lacks exactly one colour or tangent per vertex, every vertex falls back
        // to white or (1,0,0,1), so these lists stay aligned with p.
        for (int i = 0; i < p.Count; i++) {
            colors.Add(sourceColors.Length == p.Count ? sourceColors[i]
                : new Color32(255, 255, 255, 255));
        }
        Vector4[] sourceTangents = source.tangents;
        for (int i = 0; i < p.Count; i++) {
            tangents.Add(sourceTangents.Length == p.Count ? sourceTangents[i]
                : new Vector4(1f, 0f, 0f, 1f));
        }

        int[] tri = source.triangles;
        // Source vertices keep their indices, so unsplit triangles reuse them as-is; new vertices
        // are appended after this count.
        int outsideVertexCount = p.Count;
        V[] src = new V[3];
        List<V> rim = new List<V>();
        for (int t = 0; t < tri.Length; t += 3) {
            bool hasOpen = false;
            bool face = true;
            for (int k = 0; k < 3; k++) {
                int index = tri[t + k];
                src[k] = new V(p[index], n[index], uv[index], w[index]) { t = tangents[index], c = colors[index] };
                hasOpen |= p[index].z > start;
                face &= p[index].z > start - 0.062f && Mathf.Abs(p[index].x) < maxWidth;
            }
            // Split only if one corner lies past start and all corners lie past start-0.062 with
            // |x| under maxWidth. For the serpent, corners at z 1.79, 1.82, 1.85 with |x| 0.3
            // split, but one corner at z 1.70 keeps the triangle whole.
            if (!hasOpen || !face) {
                shell.Add(tri[t]);
                shell.Add(tri[t + 1]);
                shell.Add(tri[t + 2]);
                continue;
            }

            List<V> apertureEdge = new List<V>(2);
            // Only the upper pass records crossings, so each cut edge is collected once.
            List<V> top = Clip(src, true, apertureEdge);
            List<V> bottom = Clip(src, false, null);
            PushPolygon(top, true);
            PushPolygon(bottom, false);
            // Crossings more than 0.002 apart form a real segment; AddUnique merges points within
            // 0.002, so neighbouring triangles' shared crossings give one rim point.
            if (apertureEdge.Count == 2 && (apertureEdge[0].p - apertureEdge[1].p).sqrMagnitude > 0.000004f) {
                AddUnique(rim, apertureEdge[0]);
                AddUnique(rim, apertureEdge[1]);
            }
        }

        // Must run before the lists are copied, since it appends interior vertices and fills
        // inside and pairs.
        BuildCavity(rim);
        Mesh = new Mesh {
            name = source.name + (rounded ? " - rounded melee lips" : " - melee lip split"),
            indexFormat = IndexFormat.UInt32,
            vertices = p.ToArray(),
            normals = n.ToArray(),
            uv = uv.ToArray(),
            tangents = tangents.ToArray(),
            colors32 = colors.ToArray(),
            boneWeights = w.ToArray(),
            bindposes = source.bindposes,
            subMeshCount = 2
        };
        Mesh.SetTriangles(shell, 0);
        Mesh.SetTriangles(inside, 1);
        Mesh.bounds = source.bounds;

        MouthSurfaceMaps maps = MouthSurfaceMaps.For(gryphon);
        Shader standard = Shader.Find("Standard");
        // Falls back to a copy of the outside material when Standard is missing; the property
        // checks tolerate shaders lacking those properties.
        Interior = standard != null && standard.isSupported ? new Material(standard) : new Material(outside);
        Interior.name = gryphon ? "Gryphon inner beak and palate" : "Serpent oral tissue and palate";
        Interior.mainTexture = maps.ColorMap;
        Interior.mainTextureScale = Vector2.one;
        Interior.mainTextureOffset = Vector2.zero;
        if (Interior.HasProperty("_Color")) Interior.color = Color.white;
        if (Interior.HasProperty("_Glossiness")) Interior.SetFloat("_Glossiness", gryphon ? 0.29f : 0.33f);
        if (Interior.HasProperty("_Metallic")) Interior.SetFloat("_Metallic", 0f);
        if (Interior.HasProperty("_BumpMap")) {
            Interior.SetTexture("_BumpMap", maps.NormalMap);
            if (Interior.HasProperty("_BumpScale")) Interior.SetFloat("_BumpScale", 0.78f);
            // The Standard shader samples _BumpMap only with this keyword enabled.
            Interior.EnableKeyword("_NORMALMAP");
        }
        Pairs = pairs.ToArray();
        // Counts vertices added beyond the source's own, including split-polygon vertices.
        if (p.Count > outsideVertexCount + 13500) {
            BepInEx.Logging.Logger.CreateLogSource("Melee muzzle").LogWarning("Unexpected mouth density");
        }
    }

    internal void Destroy() { Object.Destroy(Mesh); Object.Destroy(Interior); }
    /// <summary>
    /// Lip height y for a given z. The gryphon has one ramp from -0.047 at z 2.17 to -0.115 at
    /// 2.49. The serpent has four joined segments, e.g. z 1.91 gives t 0.5 in the second, so y is
    /// 1.4955. Beyond the ends, values clamp (1.551 below 1.80, 1.441 above 2.13).
    /// </summary>
    private float Lip(float z) {
        if (gryphon) return Mathf.Lerp(-0.047f, -0.115f, Mathf.InverseLerp(2.17f, 2.49f, z));
        if (z < 1.875f) return Mathf.Lerp(1.551f, 1.515f, Mathf.InverseLerp(1.80f, 1.875f, z));
        if (z < 1.945f) return Mathf.Lerp(1.515f, 1.476f, Mathf.InverseLerp(1.875f, 1.945f, z));
        if (z < 2.020f) return Mathf.Lerp(1.476f, 1.418f, Mathf.InverseLerp(1.945f, 2.020f, z));
        return Mathf.Lerp(1.418f, 1.441f, Mathf.InverseLerp(2.020f, 2.13f, z));
    }
    /// <summary>
    /// Positive above the lip curve, negative below, zero on it.
    /// </summary>
    private float Sign(V v) { return v.p.y - Lip(v.p.z); }

    /// <summary>
    /// Walks the triangle's edges, keeping corners on the requested side in order and inserting a
    /// crossing point on each edge whose ends lie on opposite sides. A corner with sign zero is
    /// kept by both halves, so the result has 0 to 4 corners.
    /// </summary>
    private List<V> Clip(V[] poly, bool top, List<V> seam) {
        List<V> result = new List<V>(4);
        for (int k = 0; k < 3; k++) {
            V A = poly[k], B = poly[(k + 1) % 3];
            float sa = Sign(A), sb = Sign(B);
            bool kept = top ? sa >= 0f : sa <= 0f;
            bool otherKept = top ? sb >= 0f : sb <= 0f;
            if (kept) result.Add(A);
            if (kept != otherKept) {
                // sa 0.02 and sb -0.01 give d 0.667, two-thirds toward B, so the point takes B's
                // weights.
                float d = Mathf.Clamp01(sa / (sa - sb));
                V edge = new V(Vector3.Lerp(A.p, B.p, d), Vector3.Slerp(A.n, B.n, d),
                    Vector2.Lerp(A.uv, B.uv, d), d < 0.5f ? A.w : B.w)
                    { t = Vector4.Lerp(A.t, B.t, d), c = Color32.Lerp(A.c, B.c, d) };
                result.Add(edge);
                if (seam != null) seam.Add(edge);
            }
        }
        return result;
    }

    /// <summary>
    /// Fans the convex clip result from its first corner; every corner is pushed fresh, so upper
    /// and lower halves never share indices. Results under three corners add nothing.
    /// </summary>
    private void PushPolygon(List<V> polygon, bool top) {
        if (polygon.Count < 3) return;
        int first = Push(polygon[0], top);
        int prev = Push(polygon[1], top);
        for (int i = 2; i < polygon.Count; i++) {
            int next = Push(polygon[i], top);
            shell.Add(first); shell.Add(prev); shell.Add(next);
            prev = next;
        }
    }

    /// <summary>
    /// Appends one vertex to every attribute list and returns its index, with weights blended
    /// toward head for top and jaw for bottom.
    /// </summary>
    private int Push(V v, bool top, bool interior = false, Vector3? rimPoint = null,
        Vector3? rimNormal = null, byte tissueTone = 255) {
        // Serpent example: the blend eases from 0 at z 1.79 to 1 at 1.97, reaching 0.5 at 1.88.
        float blend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start - 0.01f, blendEnd, v.p.z));
        BoneWeight b = Blend(v.w, top ? head : jaw, blend);
        if (interior) {
            // Without a rim position, the upper and lower interior copies are nudged 0.0035 apart.
            if (rimPoint.HasValue) {
                v.p = rimPoint.Value;
            } else {
                v.p.y += top ? 0.0035f : -0.0035f;
            }
            v.n = rimNormal ?? (top ? Vector3.down : Vector3.up);
            // Interior UVs drop the source UVs and map x and z within the rim bounds into
            // 5.5–250.5 and 5.5–122.5 texels of 256. Head vertices shift by 0.5 into the other
            // half of the texture.
            float tubeU = (5.5f + 245f * Mathf.InverseLerp(minX, maxX, v.p.x)) / 256f;
            float tubeV = (5.5f + 117f * Mathf.InverseLerp(minZ, maxZ, v.p.z)) / 256f + (top ? 0.5f : 0f);
            v.uv = new Vector2(tubeU, tubeV);
        }
        // Split shell vertices keep the source's tangent and colour. Interior vertices take a fixed
        // tangent, whose handedness flips on the jaw side, and the tissue tone.
        tangents.Add(interior ? new Vector4(1f, 0f, 0f, top ? 1f : -1f) : v.t);
        colors.Add(interior ? new Color32(tissueTone, tissueTone, tissueTone, 255) : v.c);
        int index = p.Count;
        p.Add(v.p); n.Add(v.n); uv.Add(v.uv); w.Add(b);
        return index;
    }

    /// <summary>
    /// Scales the source weights by 1-f, adds f to the target bone, merges duplicate indices, keeps
    /// the four largest and renormalises. Example: A 0.6 and B 0.4 blended at f 0.5 toward J give J
    /// 0.5, A 0.3, B 0.2. With five distinct bones the smallest is dropped.
    /// </summary>
    private static BoneWeight Blend(BoneWeight source, int bone, float f) {
        if (f < 0.0001f) return source;
        if (f > 0.9999f) return new BoneWeight { boneIndex0 = bone, weight0 = 1f };
        Dictionary<int, float> totals = new Dictionary<int, float>();
        Add(totals, source.boneIndex0, source.weight0 * (1f - f));
        Add(totals, source.boneIndex1, source.weight1 * (1f - f));
        Add(totals, source.boneIndex2, source.weight2 * (1f - f));
        Add(totals, source.boneIndex3, source.weight3 * (1f - f));
        Add(totals, bone, f);
        List<KeyValuePair<int, float>> items = new List<KeyValuePair<int, float>>(totals);
        items.Sort((a, b) => b.Value.CompareTo(a.Value));
        while (items.Count < 4) items.Add(new KeyValuePair<int, float>(0, 0f));
        float total = items[0].Value + items[1].Value + items[2].Value + items[3].Value;
        return new BoneWeight {
            boneIndex0 = items[0].Key, boneIndex1 = items[1].Key, boneIndex2 = items[2].Key, boneIndex3 = items[3].Key,
            weight0 = items[0].Value / total, weight1 = items[1].Value / total, weight2 = items[2].Value / total, weight3 = items[3].Value / total
        };
    }
    private static void Add(Dictionary<int, float> totals, int k, float value) {
        totals.TryGetValue(k, out float old); totals[k] = old + value;
    }
    private static void AddUnique(List<V> list, V vertex) {
        foreach (V v in list) if ((v.p - vertex.p).sqrMagnitude < 0.000004f) return;
        list.Add(vertex);
    }

    private void BuildCavity(List<V> rim) {
        // Under three points encloses nothing: no cavity, no pairs, and the bounds stay zero.
        if (rim.Count < 3) return;
        minX = minZ = float.PositiveInfinity; maxX = maxZ = float.NegativeInfinity;
        foreach (V raw in rim) {
            V v = raw;
            minX = Mathf.Min(minX, v.p.x); maxX = Mathf.Max(maxX, v.p.x);
            minZ = Mathf.Min(minZ, v.p.z); maxZ = Mathf.Max(maxZ, v.p.z);
        }
        // Centre averages the rim in x and z but lies on the lip curve in y.
        Vector3 center = Vector3.zero; foreach (V v in rim) center += v.p; center /= rim.Count;
        center.y = Lip(center.z);
        // Orders the rim as a loop by angle around the centre in the xz plane; the fans and bands
        // below join each point to the next in this order.
        rim.Sort((x, y) => Mathf.Atan2(x.p.z - center.z, x.p.x - center.x)
            .CompareTo(Mathf.Atan2(y.p.z - center.z, y.p.x - center.x)));

        if (rounded) {
            BuildRoundedRim(rim, center);
            return;
        }

        // Flat build: each rim point becomes a head-side and a jaw-side interior vertex.
        int[] a = new int[rim.Count]; int[] b = new int[rim.Count];
        for (int i = 0; i < rim.Count; i++) {
            a[i] = Push(rim[i], true, true);
            b[i] = Push(rim[i], false, true);
            pairs.Add(a[i]); pairs.Add(b[i]);
        }
        // Cap centres sit 0.025 above and 0.028 below the centre, starting from rim[0]'s weights
        // before Push blends them.
        V topCentre = new V(center + Vector3.up * 0.025f, Vector3.down, Vector2.zero, rim[0].w);
        V bottomCentre = new V(center - Vector3.up * 0.028f, Vector3.up, Vector2.zero, rim[0].w);
        int topC = Push(topCentre, true, true), bottomC = Push(bottomCentre, false, true);
        for (int i = 0; i < rim.Count; i++) {
            int j = (i + 1) % rim.Count;
            // Skips segments shorter than about 0.0017; the last point wraps to the first.
            if ((rim[i].p - rim[j].p).sqrMagnitude < 0.000003f) continue;
            inside.Add(topC); inside.Add(a[i]); inside.Add(a[j]);
            // The jaw-side fan is wound opposite to the head-side fan.
            inside.Add(bottomC); inside.Add(b[j]); inside.Add(b[i]);
        }
    }

    /// <summary>
    /// Each rim point grows two five-vertex quarter-circle tracks. Both start at the rim point with
    /// an outward normal. At step 4 they are radius further inward, the upper one radius lower and
    /// the lower one radius higher. Bands join neighbouring tracks, and fans close the deepest
    /// ring.
    /// </summary>
    private void BuildRoundedRim(List<V> rim, Vector3 center) {
        int count = rim.Count;
        int[,] top = new int[5, count];
        int[,] bottom = new int[5, count];
        RoundedTracks = new int[count * 2][];
        for (int i = 0; i < count; i++) {
            V source = rim[i];
            Vector3 outward = new Vector3(source.p.x - center.x, 0f, source.p.z - center.z);
            float radial = outward.magnitude;
            // A point at the centre falls back to +z.
            Vector3 direction = radial > 0.00001f ? outward / radial : Vector3.forward;
            float t = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(minZ, maxZ, source.p.z));
            // Eases from back to front of the rim (serpent 0.030 to 0.048, gryphon 0.014 to
            // 0.024), capped at 22% of the point's distance from centre. For example, distance 0.1
            // allows at most 0.022, so the inward recess stays short of the centre.
            float radius = Mathf.Lerp(gryphon ? 0.014f : 0.030f, gryphon ? 0.024f : 0.048f, t);
            radius = Mathf.Min(radial * 0.22f, radius);
            RoundedTracks[i * 2] = new int[5];
            RoundedTracks[i * 2 + 1] = new int[5];
            for (int step = 0; step <= 4; step++) {
                float angle = Mathf.PI * 0.5f * step / 4f;
                float v = Mathf.Sin(angle);
                float recess = 1f - Mathf.Cos(angle);
                Vector3 turnCenter = source.p - direction * (radius * recess);
                Vector3 upper = turnCenter - Vector3.up * (radius * v);
                Vector3 lower = turnCenter + Vector3.up * (radius * v);
                Vector3 upperNormal = ((direction * Mathf.Cos(angle)) - Vector3.up * v).normalized;
                Vector3 lowerNormal = ((direction * Mathf.Cos(angle)) + Vector3.up * v).normalized;
                // Shade rises from 225 at the lip edge to 255 deepest; step 2 has sin 0.707 and
                // gives 246.
                byte tone = (byte)Mathf.RoundToInt(225f + 30f * v);
                int u = Push(source, true, true, upper, upperNormal, tone);
                int d = Push(source, false, true, lower, lowerNormal, tone);
                top[step, i] = u; bottom[step, i] = d;
                RoundedTracks[2 * i][step] = u; RoundedTracks[2 * i + 1][step] = d;
                if (step == 0) { pairs.Add(u); pairs.Add(d); }
            }
        }
        for (int i = 0; i < count; i++) {
            int j = (i + 1) % count;
            // Each of four bands is a quad split into two triangles per half, with the jaw side
            // mirrored.
            for (int band = 0; band < 4; band++) {
                AddRimTriangle(top[band + 1, i], top[band, i], top[band, j]);
                AddRimTriangle(top[band + 1, i], top[band, j], top[band + 1, j]);
                AddRimTriangle(bottom[band + 1, i], bottom[band, j], bottom[band, i]);
                AddRimTriangle(bottom[band + 1, i], bottom[band + 1, j], bottom[band, j]);
            }
        }
        // Only this path fills inside, so the count holds band triangles alone.
        RoundedBandTriangles = inside.Count / 3;

        V topCentre = new V(center + Vector3.up * 0.025f, Vector3.down, Vector2.zero, rim[0].w);
        V bottomCentre = new V(center - Vector3.up * 0.028f, Vector3.up, Vector2.zero, rim[0].w);
        int topC = Push(topCentre, true, true);
        int bottomC = Push(bottomCentre, false, true);
        // Unlike the flat build, close rim points are not skipped here.
        for (int i = 0; i < count; i++) {
            int j = (i + 1) % count;
            AddRimTriangle(topC, top[4, i], top[4, j]);
            AddRimTriangle(bottomC, bottom[4, j], bottom[4, i]);
        }
    }

    private void AddRimTriangle(int a, int b, int c) {
        inside.Add(a);
        inside.Add(b);
        inside.Add(c);
    }

    /// <summary>
    /// A value type, so Push edits only its own copy and the rim list stays unchanged.
    /// </summary>
    private struct V { internal Vector3 p, n; internal Vector2 uv; internal BoneWeight w; internal Vector4 t; internal Color32 c;
        internal V(Vector3 p, Vector3 n, Vector2 uv, BoneWeight w) { this.p = p; this.n = n; this.uv = uv; this.w = w; } }
}
