/*
 * Builds once and caches a particle material whose 32 × 32 texture is white, with an alpha mask
 * shaped as a six-armed snowflake. Each pixel's alpha comes from its distance to the nearest of
 * eighteen line segments, measured by SegmentDistance.
 */
using UnityEngine;

internal static class SnowflakeParticles {
    static Material material;

    internal static Material Material() {
        if (material) return material;
        Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended")
            ?? Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Standard Unlit");
        if (!shader) return null;
        const int size = 32;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) {
            name = "Six-point snowflake", wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color32[] pixels = new Color32[size * size];
        // Pixel centres are measured from the texture centre. Each arm is a 13-pixel spoke plus
        // two side branches that start 7 pixels out and angle 3.8 pixels sideways.
        for (int y = 0; y < size; ++y) for (int x = 0; x < size; ++x) {
            Vector2 p = new Vector2(x + .5f - size * .5f, y + .5f - size * .5f);
            float distance = float.PositiveInfinity;
            for (int arm = 0; arm < 6; ++arm) {
                float angle = arm * Mathf.PI / 3f;
                Vector2 along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 side = new Vector2(-along.y, along.x);
                distance = Mathf.Min(distance, SegmentDistance(p, Vector2.zero, along * 13f));
                distance = Mathf.Min(distance, SegmentDistance(p, along * 7f, along * 9.5f + side * 3.8f));
                distance = Mathf.Min(distance, SegmentDistance(p, along * 7f, along * 9.5f - side * 3.8f));
            }
            // Opaque within 0.65 pixels of a segment and fading to clear at 1.65, so a distance of
            // 1.15 gives alpha 0.5.
            float alpha = Mathf.Clamp01(1.65f - distance);
            pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
        }
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        material = new Material(shader) { name = "Airborne frost flakes", mainTexture = texture };
        // Shaders with a _Mode property are switched to alpha blending: source alpha, one minus
        // source alpha, no depth writes and the transparent queue.
        if (material.HasProperty("_Mode")) {
            material.SetFloat("_Mode", 2f);
            material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            material.SetInt("_ZWrite", 0);
            material.EnableKeyword("_ALPHABLEND_ON");
            material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        }
        return material;
    }

    static float SegmentDistance(Vector2 point, Vector2 start, Vector2 end) {
        Vector2 delta = end - start;
        float amount = Mathf.Clamp01(Vector2.Dot(point - start, delta) / delta.sqrMagnitude);
        return (point - start - delta * amount).magnitude;
    }
}
