/*
 * Generates a 256x256 color map and a tangent-space normal map once per creature kind, then caches
 * them. Rows below 128 form the lower band and rows from 128 up form the upper band. The first
 * pass fills a shared relief field and base colors. The second pass turns relief differences into
 * normals and a cavity factor that scales the colors.
 */
using UnityEngine;

// Procedural mouth material fields for the serpent and the gryphon: a scalloped upper band and a
// lower jaw seam with a quiet center, sharing one relief field for color and normals.
sealed class MouthSurfaceMaps
{
    const int Size = 256, Half = 128;
    /// <summary>
    /// Filled lazily by For, which then returns the same instance for every later call.
    /// </summary>
    static MouthSurfaceMaps serpent, gryphon;
    internal readonly Texture2D ColorMap;
    internal readonly Texture2D NormalMap;

    internal static MouthSurfaceMaps For(bool bird)
        => bird ? gryphon ?? (gryphon = new MouthSurfaceMaps(true))
                : serpent ?? (serpent = new MouthSurfaceMaps(false));

    MouthSurfaceMaps(bool bird)
    {
        string animal = bird ? "Gryphon" : "Serpent";
        // The color map is sampled as sRGB, while the normal map passes linear=true so its values
        // are not gamma-converted.
        ColorMap = new Texture2D(Size, Size, TextureFormat.RGBA32, true, false)
            { name = animal + " oral tissue - albedo atlas" };
        NormalMap = new Texture2D(Size, Size, TextureFormat.RGBA32, true, true)
            { name = animal + " oral tissue - tangent normal atlas" };
        foreach (Texture2D texture in new[] { ColorMap, NormalMap })
        {
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 2;
        }
        Color32[] colors = new Color32[Size * Size];
        Color32[] normals = new Color32[Size * Size];
        float[] relief = new float[Size * Size];

        // The atlas is [u,v] and sampled [0..1, 0..1].
        for (int v = 0; v < Size; v++)
        {
            bool upper = v >= Half;
            // z restarts in each half, mapping rows 5..122 of a band onto 0..1: v=133 gives 0 and
            // v=250 gives 1.
            float z = Mathf.Clamp01((v % Half - 5f) / 117f);
            for (int u = 0; u < Size; u++)
            {
                // Columns 5..250 map onto 0..1, with the border columns clamped.
                float x = Mathf.Clamp01((u - 5f) / 245f);
                float fromCenter = Mathf.Abs(2f * x - 1f);
                // The offsets differ by kind and band, so each gets its own noise pattern.
                float noise = Mathf.PerlinNoise(x * 8.9f + 16.1f,
                    z * 11.4f + (bird ? 37f : 27f) + (upper ? 11f : 0f));
                float grain = Mathf.PerlinNoise(x * 48.2f + 9.13f,
                    z * 35.7f + (bird ? 63f : 52f));
                float scale = Fold(bird, upper, x, z, noise);
                // Equals 1 while fromCenter is up to .57 and falls to 0 at the sides, so folds
                // fade out toward the margins.
                float openingGap = 1f - Gate(.57f, 1f, fromCenter);
                relief[v * Size + u] = scale * .59f * openingGap + noise * .25f + (grain - .53f) * .16f;

                float pigment = .40f + .39f * Gate(.10f, .94f, z)
                    + .12f * (noise - .38f) + scale * (upper ? .17f : .11f) * openingGap
                    + .10f * (grain - .53f);
                // Brightens rows high in each band near the middle columns.
                float lowerHalo = Gate(.50f, .98f, z) * (1f - Gate(.20f, .74f, fromCenter));
                pigment += .10f * lowerHalo;
                // Blends toward the edge color at the sides and top rows, up to .35.
                float labialMargin = Gate(.80f, 1f, fromCenter) * .21f
                    + Gate(.89f, 1f, z) * .14f;

                // Wet lips remain crimson. Avian skin between cere scallops is a browner hue;
                // the crevices and lower commissures remain deeper shadowed.
                Color32 tissue = bird
                    ? (upper ? new Color32(138, 94, 111, 255)
                             : new Color32(150, 95, 106, 255))
                    : (upper ? new Color32(172, 103, 91, 255)
                             : new Color32(187, 105, 94, 255));
                Color32 edge = bird ? new Color32(153, 119, 131, 255)
                                    : new Color32(180, 121, 110, 255);
                colors[v * Size + u] = new Color32(
                    Channel(Mathf.Lerp(tissue.r, edge.r, labialMargin) * pigment),
                    Channel(Mathf.Lerp(tissue.g, edge.g, labialMargin) * pigment),
                    Channel(Mathf.Lerp(tissue.b, edge.b, labialMargin) * pigment), 255);
            }
        }
        // Finite-difference tangent normals from the instantiated tissue field.
        for (int v = 0; v < Size; v++)
        {
            for (int u = 0; u < Size; u++)
            {
                // Vertical neighbours are clamped inside the texel's own band, so relief never
                // crosses the seam at row 128.
                int regionStart = v < Half ? 0 : Half;
                float left = relief[v * Size + Mathf.Min(Size - 1, u + 1)];
                float right = relief[v * Size + Mathf.Max(0, u - 1)];
                float up = relief[Mathf.Min(regionStart + Half - 1, v + 1) * Size + u];
                float down = relief[Mathf.Max(regionStart, v - 1) * Size + u];
                // Flat relief gives (0,0,1), which encodes as (128,128,255).
                Vector3 tangentNormal = new Vector3((right - left) * .87f,
                    (down - up) * .87f, 1f).normalized;
                normals[v * Size + u] = new Color32(Channel(tangentNormal.x * 127.5f + 127.5f),
                    Channel(tangentNormal.y * 127.5f + 127.5f),
                    Channel(tangentNormal.z * 127.5f + 127.5f), 255);
                // Slopes scale the color between .82 and 1.21.
                float cavity = Mathf.Clamp(1f + 5f * (left - right) - 3.5f * (up - down), .82f, 1.21f);
                Color32 baseColor = colors[v * Size + u];
                colors[v * Size + u] = new Color32(Channel(baseColor.r * cavity),
                    Channel(baseColor.g * cavity), Channel(baseColor.b * cavity), 255);
            }
        }
        // Rebuilds the mipmaps and keeps the textures readable.
        ColorMap.SetPixels32(colors); ColorMap.Apply(true, false);
        NormalMap.SetPixels32(normals); NormalMap.Apply(true, false);
    }

    /// <summary>
    /// Returns 0 for t at or below a and 1 at or above b, smoothed in between. Gate(.57, 1, .785)
    /// gives .5.
    /// </summary>
    static float Gate(float a, float b, float t)
    {
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, t));
    }

    /// <summary>
    /// Rounds, then clamps, so 300 becomes 255 and -4 becomes 0.
    /// </summary>
    static byte Channel(float b)
    {
        return (byte)Mathf.Clamp(Mathf.RoundToInt(b), 0, 255);
    }

    static float Fold(bool bird, bool upper, float u, float v, float noise)
    {
        // Upper rows form cosine ridges bent by the squared distance from centre; only the
        // positive lobes are kept and Pow sharpens them.
        float aperture = Mathf.Abs(u - .5f);
        if (upper)
        {
            float frequency = bird ? 5.7f : 8.1f;
            float phase = v * frequency + aperture * aperture * (bird ? 3.3f : 4.6f)
                + noise * .2f + .07f * Mathf.Sin(u * 16f);
            return Mathf.Pow(Mathf.Max(0f, Mathf.Cos(phase * Mathf.PI * 2f)), 1.8f);
        }
        // The lower jaw must remain a continuous hinge-to-symphysis seam and have a strongly
        // quiet center rather than a long zipper of through-mouth scallops.
        float mandibularBelt = Mathf.Exp(-aperture * aperture * (bird ? 28f : 39f));
        float wave = .5f + .5f * Mathf.Sin((u * (bird ? 12f : 15f) + v * .65f + noise * .57f)
            * Mathf.PI * 2f);
        // A narrow dip: at aperture .05 it is about .197, so the subtraction is almost gone.
        float centralCalm = Mathf.Exp(-aperture * aperture * 650f);
        return Mathf.Clamp01(mandibularBelt * (.31f + wave * .49f) - centralCalm * .22f);
    }
}
