/*
 * Smoothed, limited ground normal for tilting a body or a paw to the terrain (used by RavenModel
 * and BatGroundGait). Written from its callers: the older RavenModel foot code tilted a foot
 * toward the surface "by at most 24 degrees", and the newer paw calls pass 24 as the second
 * argument, so that argument is the tilt limit from straight up; the two numbers after dt set
 * how quickly the normal follows (an exponential rate per second and a top speed in degrees per
 * second: 4 and 28 for bodies, 11 and 85 for paws).
 */
using UnityEngine;

/// <summary>
/// A value type: callers keep it in a field or array slot and reset it with default, which
/// restarts from straight up.
/// </summary>
internal struct MountGroundTilt
{
    Vector3 normal;

    /// <summary>
    /// Limits target to maxDegrees away from world up, then turns the kept normal toward it by
    /// the fraction 1 - e^(-sharpness * dt) of the remaining angle, at most maxDegreesPerSecond *
    /// dt degrees, and returns it. Example: body (18, dt, 4, 28) on a 30 degree slope aims for 18
    /// degrees and, starting flat at 60 fps, turns about 0.47 degrees in the first frame.
    /// </summary>
    internal Vector3 Follow(Vector3 target, float maxDegrees, float dt, float sharpness, float maxDegreesPerSecond)
    {
        if (normal.sqrMagnitude < 1e-8f) normal = Vector3.up;
        if (target.sqrMagnitude < 1e-8f) target = Vector3.up;
        Vector3 goal = Vector3.RotateTowards(Vector3.up, target.normalized, maxDegrees * Mathf.Deg2Rad, 0f);
        float gap = Vector3.Angle(normal, goal);
        float step = Mathf.Min(gap * (1f - Mathf.Exp(-sharpness * dt)), maxDegreesPerSecond * dt);
        normal = Vector3.RotateTowards(normal, goal, step * Mathf.Deg2Rad, 0f).normalized;
        return normal;
    }
}
