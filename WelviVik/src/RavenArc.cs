/*
 * Draws a flickering electric arc with LineRenderers and a point light: either a charge gathering
 * around one point or a short discharge from the spawn point to a target. Create builds the
 * strokes and the material they share; ChargeAt or FireAt set the endpoints and strength; Update
 * redraws every stroke with fresh noise about every 0.041 s through Refresh. A discharge destroys
 * itself after 0.34 s, Update never ends a charge, and OnDestroy frees the instance's own
 * material.
 */
using System;
using UnityEngine;

internal sealed class RavenArc : MonoBehaviour
{
    private readonly System.Random random = new System.Random();
    private Material material;
    private LineRenderer[] strokes;
    private Light flash;
    private Vector3 from;
    private Vector3 to;
    private float power, age, refresh;
    private bool charge;

    internal static RavenArc Create(Vector3 point, bool charging)
    {
        var shader = Shader.Find("Sprites/Default");
        if (shader == null) return null;
        var effect = new GameObject(charging ? "WelviVik charge" : "WelviVik discharge");
        effect.transform.position = point;
        var arc = effect.AddComponent<RavenArc>();
        arc.charge = charging;
        arc.from = point;
        arc.material = new Material(shader);
        // A discharge has 8 strokes: 0 and 1 run the whole path with 15 points (stroke 1 drawn as
        // the thick bolt), and the rest are short branches; a charge has 4 strokes of 7 points.
        arc.strokes = new LineRenderer[charging ? 4 : 8];
        for (int i = 0; i < arc.strokes.Length; i++)
        {
            var stroke = new GameObject("Electric arc").AddComponent<LineRenderer>();
            stroke.transform.SetParent(effect.transform, false);
            stroke.useWorldSpace = true;
            stroke.sharedMaterial = arc.material;
            stroke.positionCount = i < 2 && !charging ? 15 : 7;
            stroke.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            stroke.receiveShadows = false;
            arc.strokes[i] = stroke;
        }
        arc.flash = effect.AddComponent<Light>();
        arc.flash.type = LightType.Point;
        arc.flash.shadows = LightShadows.None;
        arc.flash.color = new Color(0.33f, 0.74f, 1f);
        return arc;
    }

    internal void ChargeAt(Vector3 point, float strength)
    {
        from = point;
        power = strength;
    }

    internal void FireAt(Vector3 point, float strength)
    {
        to = point;
        power = strength;
        // Redrawing at once makes the bolt visible on the first frame, before any Update.
        Refresh();
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        age += dt;
        if (!charge && age >= 0.34f) { Destroy(gameObject); return; }
        refresh -= dt;
        if (refresh <= 0f) Refresh();
    }

    private void Refresh()
    {
        refresh = 0.041f;
        // A discharge fades linearly from 1 at spawn to 0 at 0.34 s; a charge holds a level set by
        // power, 0.93 at power 1.
        float alpha = charge ? 0.38f + power * 0.55f : 1f - Mathf.Clamp01(age / 0.34f);
        flash.transform.position = charge ? from : to;
        flash.intensity = alpha * (charge ? 0.7f + 4.4f * power : 6.5f);
        flash.range = charge ? 2.5f + 4f * power : 12f;
        var direction = (to - from).normalized;
        for (int stroke = 0; stroke < strokes.Length; stroke++)
        {
            var line = strokes[stroke];
            bool halo = stroke < 2 && !charge;
            var origin = charge ? from + Noise() * (0.62f - 0.27f * power)
                : halo ? from
                : Vector3.Lerp(from, to, (stroke - 1) / 8f);
            var target = charge ? from
                : halo ? to
                : origin + direction * 2.2f + Noise() * (1.6f + power * 2f);
            float jitter = charge ? 0.1f + 0.12f * power : halo ? 0.55f + 0.4f * power : 0.48f;
            for (int point = 0; point < line.positionCount; point++)
            {
                float t = point / (line.positionCount - 1f);
                // The first and last points get no noise, so each stroke stays attached to its
                // endpoints.
                line.SetPosition(point, Vector3.Lerp(origin, target, t) + (point == 0 || point == line.positionCount - 1 ? Vector3.zero : Noise() * jitter));
            }
            bool bolt = stroke == 1 && !charge;
            // Widths scale by 0.65 + 0.65 × power; the power 2.8 used by mount arrivals gives
            // about 2.47.
            line.startWidth = (charge ? 0.018f : bolt ? 0.23f : halo ? 0.085f : 0.038f) * (0.65f + power * 0.65f);
            line.endWidth = line.startWidth * (halo ? 0.75f : 0.23f);
            line.startColor = bolt
                ? new Color(0.07f, 0.44f, 1f, alpha * 0.44f)
                : new Color(0.69f, 0.92f, 1f, alpha);
            line.endColor = bolt
                ? new Color(0.1f, 0.55f, 1f, alpha * 0.3f)
                : new Color(0.22f, 0.68f, 1f, alpha * 0.72f);
        }
    }

    private Vector3 Noise() => new Vector3(Next(), Next(), Next());
    /// <summary>
    /// Uniform in [−1, 1), so Noise gives a random offset inside a cube of half-size 1.
    /// </summary>
    private float Next() => (float)random.NextDouble() * 2f - 1f;
    private void OnDestroy() { if (material != null) Destroy(material); }
}
