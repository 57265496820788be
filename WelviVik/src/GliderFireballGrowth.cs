/*
 * Grows a projectile from a reduced size toward a larger one as it travels from its launch point,
 * and thins out its world-space particle trail. Begin must run once right after spawning: it
 * records the launch point and native scale that LateUpdate reads, shrinks the object, and retunes
 * every child particle system. Without Begin, nativeScale stays zero and LateUpdate would scale
 * the object to nothing. LateUpdate maps the furthest distance reached onto a smoothed scale curve
 * and disables itself once full size is reached.
 */
using UnityEngine;

internal sealed class GliderFireballGrowth : MonoBehaviour
{
    /// <summary>
    /// No growth happens before 2.6 units of travel, and full size is reached at 6.2. For example,
    /// at 4.4 units progress is 0.5, and SmoothStep gives 0.8 + 3.2 * 0.5 = 2.4 times native scale.
    /// </summary>
    private const float StartScale = 0.8f;
    private const float FullScale = 4f;
    private const float StartDistance = 2.6f;
    private const float FullDistance = 6.2f;
    private Vector3 launchPosition;
    private Vector3 nativeScale;
    private float furthestDistance;

    internal void Begin()
    {
        launchPosition = transform.position;
        nativeScale = transform.localScale;
        transform.localScale = nativeScale * StartScale;
        // Inactive children are included. Local-space systems switch to Hierarchy scaling so they
        // grow with the transform. World-space systems, which leave particles behind, use Shape
        // scaling and instead become shorter-lived, smaller, dimmer and sparser.
        foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particles.main;
            if (main.simulationSpace != ParticleSystemSimulationSpace.World)
            {
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                continue;
            }
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // These multiply the existing values, so each system keeps its own proportions;
            // calling Begin a second time would compound the reductions.
            main.startLifetimeMultiplier *= 0.12f;
            main.startSizeMultiplier *= 0.7f;
            main.startColor = DimTrail(main.startColor);
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverDistanceMultiplier *= 0.45f;
            emission.rateOverTimeMultiplier *= 0.55f;
        }
    }

    /// <summary>
    /// Rebuilds the start colour in the mode it came in, dimming every colour or gradient it holds.
    /// Gradient and RandomColor share one constructor, so the mode is set explicitly afterwards.
    /// Any other mode is treated as a single colour.
    /// </summary>
    private static ParticleSystem.MinMaxGradient DimTrail(ParticleSystem.MinMaxGradient tint)
    {
        switch (tint.mode)
        {
        case ParticleSystemGradientMode.TwoColors:
            return new ParticleSystem.MinMaxGradient(DimTrail(tint.colorMin), DimTrail(tint.colorMax));
        case ParticleSystemGradientMode.TwoGradients:
            return new ParticleSystem.MinMaxGradient(
                DimTrail(tint.gradientMin),
                DimTrail(tint.gradientMax));
        case ParticleSystemGradientMode.Gradient:
        case ParticleSystemGradientMode.RandomColor:
            return new ParticleSystem.MinMaxGradient(DimTrail(tint.gradient)) { mode = tint.mode };
        default:
            return new ParticleSystem.MinMaxGradient(DimTrail(tint.color));
        }
    }

    /// <summary>
    /// Colour keys are darkened and alpha keys cut to 48%, then written into a new Gradient with
    /// the source's blend mode.
    /// </summary>
    private static Gradient DimTrail(Gradient tint)
    {
        GradientColorKey[] colors = tint.colorKeys;
        GradientAlphaKey[] alphas = tint.alphaKeys;
        for (int i = 0; i < colors.Length; i++) colors[i].color = DimTrail(colors[i].color);
        for (int i = 0; i < alphas.Length; i++) alphas[i].alpha *= 0.48f;
        Gradient dimmed = new Gradient { mode = tint.mode };
        dimmed.SetKeys(colors, alphas);
        return dimmed;
    }

    /// <summary>
    /// For example, (1, 0.5, 0.2, 1) becomes (0.58, 0.29, 0.116, 0.48).
    /// </summary>
    private static Color DimTrail(Color tint)
    {
        return new Color(tint.r * 0.58f, tint.g * 0.58f, tint.b * 0.58f, tint.a * 0.48f);
    }

    private void LateUpdate()
    {
        // Using the furthest distance instead of the current one means the projectile never
        // shrinks if it turns back or is pushed toward the launch point.
        furthestDistance = Mathf.Max(furthestDistance, Vector3.Distance(launchPosition, transform.position));
        float progress = Mathf.InverseLerp(StartDistance, FullDistance, furthestDistance);
        transform.localScale = nativeScale * Mathf.SmoothStep(StartScale, FullScale, progress);
        // At progress 1 the scale is FullScale times native, and per-frame updates stop.
        if (progress >= 1f) enabled = false;
    }
}
