/*
 * Drives the bat's skeleton each frame from a baked flap clip by blending three poses per bone: a
 * ground gait sample, a slowly drifting glide frame from the same clip, and the live flap frame at
 * the current phase. Two smoothed weights, inFlight and power, choose between these poses, while
 * speed, vertical velocity and the landing flare set the flap tempo. Pitch, bank, breathing, short
 * echo and spit gestures and a lagging tail are then multiplied onto the sampled rotations, and
 * the remaining ground weight sets the wing-fold blend shape value and the gait's terrain fit. Two
 * static helpers prepare the mesh: one doubles it into back faces and the other adds the fold
 * shape, which must come second because it expects twice its own vertex count.
 */
using System.IO;
using System.Text;
using UnityEngine;

// Applies a baked per-bone flap cycle to the armature and blends it with the
// ground gait, layering pitch, bank, breathing, attack gestures and tail lag.
internal sealed class BatFlap
{
    private readonly Transform[] bones;
    private readonly Transform body;
    private readonly BatGroundGait gait;
    /// <summary>
    /// Baked clip samples indexed by [frame, bone].
    /// </summary>
    private readonly Vector3[,] positions;
    private readonly Quaternion[,] rotations;
    private readonly int frames;
    private readonly float fps;
    private readonly Transform head, chest;
    private readonly Transform[] tail = new Transform[3];
    /// <summary>
    /// Smoothed yaw of each tail joint in degrees, kept between frames to produce the lag.
    /// </summary>
    private readonly float[] tailTurn = new float[3];
    /// <summary>
    /// phase is the current clip frame as a fractional index, cadence is the smoothed playback
    /// rate, and power weights the live flap over the glide or ground pose.
    /// </summary>
    private float phase, cadence = 1f, power;
    private float inFlight, bank, pitch, breathing, glideTime;
    /// <summary>
    /// Set ten seconds in the past so no gesture plays at start.
    /// </summary>
    private float echoStart = -10f, spitStart = -10f;

    internal void StartAttack(bool echo)
    {
        if (echo) echoStart = Time.time;
        else spitStart = Time.time;
    }

    /// <summary>
    /// A parabola that rises from 0 to 1 at half the duration and falls back to 0; because t is
    /// clamped, it is 0 before the start and after the end. Example: 0.11 s into a 0.44 s pulse,
    /// t=0.25 gives 0.75.
    /// </summary>
    private static float Pulse(float start, float duration)
    {
        float t = Mathf.Clamp01((Time.time - start) / duration);
        return 4f * t * (1f - t);
    }
    // Weight of the ground-fold blend shape, from 0 to 100.
    internal float FoldWeight { get; private set; }

    // Duplicates every vertex with reversed normals and adds the triangles
    // again with reversed winding, so the membranes render from both sides.
    internal static void AddMembraneBackFaces(
        ref Vector3[] vertices, ref Vector3[] normals, ref Vector2[] uv,
        ref BoneWeight[] weights, ref int[] triangles)
    {
        // Example: 4 vertices and 6 indices become 8 vertices and 12 indices, and triangle (0,1,2)
        // gains the triangle (4,6,5).
        int n = vertices.Length;
        int count = triangles.Length;
        System.Array.Resize(ref vertices, n * 2);
        System.Array.Resize(ref normals, n * 2);
        System.Array.Resize(ref uv, n * 2);
        System.Array.Resize(ref weights, n * 2);
        System.Array.Copy(vertices, 0, vertices, n, n);
        System.Array.Copy(uv, 0, uv, n, n);
        System.Array.Copy(weights, 0, weights, n, n);
        for (int i = 0; i < n; i++) normals[n + i] = -normals[i];
        System.Array.Resize(ref triangles, count * 2);
        // Swapping the second and third index reverses the winding, so back-face culling shows
        // each copy from the opposite side.
        for (int i = 0; i < count; i += 3)
        {
            triangles[count + i] = triangles[i] + n;
            triangles[count + i + 1] = triangles[i + 2] + n;
            triangles[count + i + 2] = triangles[i + 1] + n;
        }
    }

    // Adds the ground fold blend shape from the embedded resource, mirrored
    // onto the back faces.
    internal static void AddGroundFold(Mesh mesh)
    {
        using (Stream s = typeof(BatFlap).Assembly.GetManifestResourceStream(
                   "wayfarer-bat.groundshape"))
        using (BinaryReader r = new(s, Encoding.ASCII))
        {
            // The resource holds deltas only for the single-sided mesh, so AddMembraneBackFaces
            // must already have doubled the mesh.
            int n = mesh.vertexCount / 2;
            // The header is a four-byte ASCII tag followed by a vertex count that must equal half
            // the mesh's.
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "BGS1" || r.ReadInt32() != n)
                throw new InvalidDataException(
                    "Bat ground fold does not match its flight skin.");
            Vector3[] delta = new Vector3[mesh.vertexCount];
            Vector3[] normalDelta = new Vector3[mesh.vertexCount];
            for (int k = 0; k < n; k++)
            {
                delta[k] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                normalDelta[k] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                delta[k + n] = delta[k];
                // Back-face copies move the same way, but their normal deltas are negated to match
                // their flipped normals.
                normalDelta[k + n] = -normalDelta[k];
            }
            // A single frame at weight 100, so FoldWeight maps linearly onto the deltas.
            mesh.AddBlendShapeFrame("GroundFold", 100f, delta, normalDelta, null);
        }
    }

    internal BatFlap(Transform[] bones, Transform body, int solidMask)
    {
        this.bones = bones;
        this.body = body;
        BatPoseClip clip = new("wayfarer-bat.flap", bones.Length);
        frames = clip.Frames;
        fps = clip.Fps;
        positions = clip.Position;
        rotations = clip.Rotation;
        // Finds the joints that get procedural offsets by exact name; if any is missing, the
        // constructor throws.
        for (int i = 0; i < bones.Length; i++)
            switch (bones[i].name)
            {
                case "Head": head = bones[i]; break;
                case "Chest": chest = bones[i]; break;
                case "Tail.01": tail[0] = bones[i]; break;
                case "Tail.02": tail[1] = bones[i]; break;
                case "Tail.03": tail[2] = bones[i]; break;
            }
        if (!head || !chest || !tail[0] || !tail[1] || !tail[2])
            throw new InvalidDataException("Bat flap is missing the spine, head or tail joints.");
        gait = new BatGroundGait(bones, body, solidMask);
        // Starts fully folded, matching the ground pose.
        FoldWeight = 100f;
    }

    internal void Pose(float dt, bool airborne, bool landing, float landingFlare, float glide,
                       float steer, Vector3 velocity, bool followsPitch)
    {
        // Frame-rate independent smoothing factor. Example: at dt=1/60 it closes about 7.2% of the
        // gap each frame.
        float smooth = 1f - Mathf.Exp(-4.5f * dt);
        float speed = new Vector2(velocity.x, velocity.z).magnitude;
        // 0 at 2 m/s of horizontal speed or less, 1 at 14 m/s or more.
        float speed01 = Mathf.InverseLerp(2f, 14f, speed);
        float flareEase = landing ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 0.97f, landingFlare)) : 0f;
        // Blend from the ground gait into the flight poses while airborne.
        inFlight = Mathf.Lerp(inFlight, airborne ? 1f - flareEase : 0f, 1f - Mathf.Exp(-7f * dt));
        // A landing's flare erases the glide pull back to a live, near-1x clap.
        float target = airborne ? (landing ? 1f - flareEase : 1f - Mathf.Clamp01(glide)) : 0f;
        // Rises faster (rate 6) than it falls (rate 4).
        power = Mathf.Lerp(power, target, 1f - Mathf.Exp(-(target > power ? 6f : 4f) * dt));
        float ease = Mathf.SmoothStep(0f, 1f, power);
        // Slow flight flaps faster: 1.4x near rest down to 1x at 14 m/s, plus up to 0.2 when
        // climbing at 6 m/s. Example: level flight at 8 m/s gives 1.2.
        float tempo = Mathf.Lerp(1.4f, 1f, speed01)
                      + 0.2f * Mathf.Clamp01(velocity.y / 6f);
        // Landing overrides the tempo, which rises from 1.05x to 1.32x as the flare progresses.
        if (landing) tempo = Mathf.Lerp(1.05f, 1.32f, landingFlare);
        cadence = Mathf.Lerp(cadence, tempo, smooth);
        // Advance the flap cycle only while airborne or still easing out of it.
        phase = (airborne || power > 0.015f)
            ? Mathf.Repeat(phase + fps * cadence * dt, frames)
            : 0f;
        // Both phases wrap at 2π so they stay small over long sessions.
        breathing = Mathf.Repeat(breathing + dt * 1.95f, Mathf.PI * 2f);
        glideTime = Mathf.Repeat(glideTime + dt * (1.28f + 0.38f * speed01), Mathf.PI * 2f);
        // With followsPitch the body takes the negated flight-path angle, clamped to ±88 degrees;
        // otherwise vertical speed gives a small tilt between -13 and 11 degrees. Example:
        // climbing at 3 m/s while moving 3 m/s forward gives -45.
        float keepPitch = followsPitch && velocity.sqrMagnitude > 1f
            ? Mathf.Clamp(-Mathf.Atan2(velocity.y, speed) * Mathf.Rad2Deg, -88f, 88f)
            : -Mathf.Clamp(velocity.y * 2f, -11f, 13f);
        pitch = Mathf.Lerp(pitch, airborne
            ? (landing ? -8f * landingFlare : keepPitch) : 0f, smooth);
        // Full steer banks 22 degrees, opposite in sign to steer.
        bank = Mathf.Lerp(bank, airborne ? -22f * steer : 0f, smooth);

        // Glide pose: a frame near a quarter of the cycle, drifting slowly.
        float glideFrame = frames * (0.25f + 0.032f * Mathf.Sin(glideTime)
                                     + 0.018f * Mathf.Abs(bank) / 22f
                                     - 0.012f * speed01);
        // a and b bracket the glide frame, and k and k2 bracket the live phase; the modulo wraps
        // the last frame back to the first.
        int a = (int)glideFrame, b = (a + 1) % frames;
        int k = (int)phase, k2 = (k + 1) % frames;
        float t = phase - k;
        // The gait advances before it is sampled, so this frame's ground pose is used.
        gait.Advance(dt, !airborne, velocity);
        for (int i = 0; i < bones.Length; i++)
        {
            Quaternion qa = Quaternion.Slerp(rotations[k, i], rotations[k2, i], t);
            Vector3 pa = Vector3.Lerp(positions[k, i], positions[k2, i], t);
            Quaternion qb = Quaternion.Slerp(rotations[a, i], rotations[b, i], glideFrame - a);
            Vector3 pb = Vector3.Lerp(positions[a, i], positions[b, i], glideFrame - a);
            gait.Sample(i, out Quaternion qg, out Vector3 pg);
            // Blends ground toward glide by inFlight, then that result toward the live flap by the
            // eased power.
            Quaternion qFlight = Quaternion.Slerp(qg, qb, inFlight);
            Vector3 pFlight = Vector3.Lerp(pg, pb, inFlight);
            bones[i].localRotation = Quaternion.Slerp(qFlight, qa, ease);
            bones[i].localPosition = Vector3.Lerp(pFlight, pa, ease);
        }
        // Pitch and bank, layered on top of the sampled pose.
        body.localRotation = Quaternion.Euler(pitch, 0f, bank) * body.localRotation;
        // Breathing fades out as inFlight rises.
        float breathe = (1f - inFlight) * Mathf.Sin(breathing);
        chest.localRotation = Quaternion.Euler(0.9f * breathe, 0f, 0f) * chest.localRotation;
        head.localRotation = Quaternion.Euler(-Mathf.Clamp(pitch * 0.23f, -15f, 15f) - 0.8f * breathe,
                                              0f, -0.4f * bank) * head.localRotation;
        float echo = Pulse(echoStart, 0.44f);
        float spit = Pulse(spitStart, 0.17f);
        // The pouch wobbles a beat after the spit, once the shot has left.
        float wobble = Time.time >= spitStart + 0.11f ? Pulse(spitStart + 0.11f, 0.25f) : 0f;
        chest.localRotation *= Quaternion.Euler(-3f * echo + 3f * spit, 0f, 0f);
        head.localRotation *= Quaternion.Euler(-12f * echo + 9f * spit - 5f * wobble, 0f, 0f);
        head.localPosition += new Vector3(0f, 0.035f * echo, 0.1f * spit - 0.035f * wobble);
        // A flex ripples through the tail as a soft follow-through lag.
        float lead = bank * 0.36f;
        for (int i = 0; i < tail.Length; i++)
        {
            // Each later joint follows more slowly (rates 5, 4, 3) and leads the next joint with
            // 76% of its own turn.
            tailTurn[i] = Mathf.Lerp(tailTurn[i], lead, 1f - Mathf.Exp(-(5f - i) * dt));
            tail[i].localRotation = Quaternion.Euler(0f, tailTurn[i], 0f) * tail[i].localRotation;
            lead = tailTurn[i] * 0.76f;
        }
        // Fold the wings through the blend shape as the pose returns to the ground.
        float ground = (1f - inFlight) * (1f - ease);
        FoldWeight = ground * 100f;
        gait.FitTerrain(dt, ground);
    }
}
