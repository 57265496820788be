/*
 * Builds a skinned bird from a binary rig resource embedded in the assembly and poses its bones
 * procedurally each frame. The constructor reads bones, bind poses, vertices, weights, triangles
 * and an encoded albedo image in a fixed order, then attaches a SkinnedMeshRenderer to Root. Pose
 * is meant to be called once per frame: it eases many persistent blend fields toward targets taken
 * from velocity and flight flags. It then hands off to PoseCliffGlider for the glider rig or to
 * ApplyPose for the default rig; both poses raycast against solidMask to fit feet and body to the
 * ground. Bone indices are hard-coded per rig, so the resource's bone order must match them.
 */
using System.IO;
using System.Text;
using UnityEngine;

internal sealed partial class RavenModel {
    /// <summary>
    /// idleClock wraps at this many seconds; every IdleHold and Pulse window for idle gestures in
    /// both rigs lies inside 0..24.
    /// </summary>
    private const float IdleCycle = 24f;
    /// <summary>
    /// The glider tail is bones[3] through bones[10], walked in order by the constructor and
    /// PoseGliderTail.
    /// </summary>
    private const int GliderTailStart = 3, GliderTailCount = 8;
    /// <summary>
    /// Ring buffer size for the glider's ground trail; at the spacing below it covers about 127 ×
    /// 0.085 ≈ 10.8 units behind the head.
    /// </summary>
    private const int GroundTrailCapacity = 128;
    private const float GroundTrailSpacing = 0.085f;
    private readonly Mesh mesh;
    private readonly Texture2D albedo;
    private readonly Material material;
    private readonly SkinnedMeshRenderer skin;
    private readonly Transform[] bones;
    private readonly ValkyrieMotion motion;
    private readonly int solidMask;
    private readonly Vector3[] restAnkles = new Vector3[2];
    /// <summary>
    /// For each bone, the lowest bind-space point of the vertices it mainly drives; bones with no
    /// vertex below their origin keep a zero vector.
    /// </summary>
    private readonly Vector3[] groundContactPoints;
    /// <summary>
    /// Starts at the lower end of the stride range used in Pose.
    /// </summary>
    private float strideLength = 1.52f;
    private float groundBodyOffset;
    /// <summary>
    /// Starts past every peck window, so BeginPeck succeeds at once and the peck and jolt pulses
    /// read zero.
    /// </summary>
    private float peckTime = 10f;
    private Vector3 walkDirection;
    /// <summary>
    /// These blends persist between frames; each Pose call moves them part way toward new targets,
    /// which makes the motion smooth.
    /// </summary>
    private float strikeOpen, chargeOpen, airBlend, glideBlend, flightTime, bank, pitch, tuck, flare, effort;
    private Vector3 bodyRest;
    private float idleClock, idleBlend, gaitClock, gait, launchCoil, touchdown, diveBlend;
    private float previousGliderHeading, gliderTurnRate, gliderTailPitch, gliderTailPhase;
    /// <summary>
    /// Set only on airborne frames, so the first airborne frame reports zero turn rate instead of a
    /// jump from a stale heading.
    /// </summary>
    private bool gliderHeadingSampled;
    /// <summary>
    /// Per tail segment (pitch, yaw) bend; each segment lags the one ahead of it.
    /// </summary>
    private readonly Vector2[] gliderTailBend = new Vector2[GliderTailCount];
    private readonly Vector3[] groundTrail = new Vector3[GroundTrailCapacity];
    /// <summary>
    /// Distance back along the ground trail at which each tail segment samples its yaw.
    /// </summary>
    private readonly float[] groundTailDistance = new float[GliderTailCount];
    private Vector3 groundLastRoot;
    private Vector3 groundHeadRest;
    private float groundTravel;
    /// <summary>
    /// groundTrailCount is either 0, which means the trail must be reseeded, or full capacity;
    /// groundTrailHead indexes the newest point.
    /// </summary>
    private int groundTrailCount, groundTrailHead;
    internal Transform Root { get; private set; }
    internal Transform Seat { get; private set; }
    /// <summary>
    /// The offsets are in the bone's local space: the glider uses bones[1] and the default rig uses
    /// bones[2].
    /// </summary>
    internal Vector3 Mouth => IsCliffGlider
        ? bones[1].TransformPoint(new Vector3(0f, -0.09f, 0.55f)) : bones[2].TransformPoint(new Vector3(0f, -0.075f, 0.72f));
    internal Vector3 Eyes => IsCliffGlider
        ? bones[1].TransformPoint(new Vector3(0f, 0.62f, 0.87f)) : bones[2].TransformPoint(new Vector3(0f, 0.29f, 0.47f));
    /// <summary>
    /// When motion is null, ApplyPose uses a fixed wing elevation in place of motion.Elevations.
    /// </summary>
    internal bool UsesValkyrieMotion => motion != null;
    internal bool IsCliffGlider { get; private set; }

    /// <summary>
    /// Reads the resource strictly in sequence: tag, four counts, seat position, bones, vertices,
    /// indices, then image bytes; any change to the layout must keep this order.
    /// </summary>
    internal RavenModel(ValkyrieMotion motion, Shader shader, int solidMask, bool cliffGlider = false) {
        IsCliffGlider = cliffGlider;
        string rigName = cliffGlider ? "Cliff Glider" : "WelviVik";
        this.motion = motion;
        this.solidMask = solidMask;
        Root = new GameObject(rigName + " — Tripo").transform;
        using Stream stream = typeof(RavenModel).Assembly.GetManifestResourceStream(cliffGlider ? "cliff-glider.rig" : "welvivik.rig")!;
        using BinaryReader reader = new BinaryReader(stream, Encoding.ASCII);
        // The first four bytes must spell the expected ASCII tag, or an InvalidDataException is
        // thrown.
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "SRG1") throw new InvalidDataException("Invalid WelviVik mesh");
        int boneCount = reader.ReadInt32(), vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32(), imageBytes = reader.ReadInt32();
        // Seat position in rig space, applied later as a world position while Root is still at the
        // origin.
        Vector3 seat = ReadVector(reader);
        bones = new Transform[boneCount];
        Matrix4x4[] bindPoses = new Matrix4x4[boneCount];
        System.Collections.Generic.Dictionary<string, Transform> named = new System.Collections.Generic.Dictionary<string, Transform>();
        // Each bone record is a one-byte name length, an ASCII name, a parent index and a
        // position. A parent must come earlier in the list because bones[parent] must already
        // exist. A duplicate name makes Dictionary.Add throw.
        for (int index = 0; index < bones.Length; index++) {
            string name = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));
            int parent = reader.ReadInt32();
            Transform bone = new GameObject(name).transform;
            // A negative parent index hangs the bone directly under Root.
            bone.SetParent(parent < 0 ? Root : bones[parent], false);
            // Setting the world position works as rig space here only because Root was just
            // created at the origin with identity rotation.
            bone.position = ReadVector(reader);
            bones[index] = bone;
            // The bind pose is captured right after positioning, so it maps rig space into this
            // bone's rest frame.
            bindPoses[index] = bone.worldToLocalMatrix;
            named.Add(name, bone);
        }
        Seat = new GameObject("RiderSeat").transform;
        // The rig must contain a bone named "Body", or the indexer throws KeyNotFoundException.
        Seat.SetParent(named["Body"], false);
        Seat.position = seat;
        Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];
        BoneWeight[] weights = new BoneWeight[vertexCount];
        // Each vertex record holds position, normal, UV, four byte-sized bone indices and four
        // float weights.
        for (int index = 0; index < vertices.Length; index++) {
            vertices[index] = ReadVector(reader); normals[index] = ReadVector(reader);
            uvs[index] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
            weights[index] = new BoneWeight {
                boneIndex0 = reader.ReadByte(), boneIndex1 = reader.ReadByte(), boneIndex2 = reader.ReadByte(), boneIndex3 = reader.ReadByte(),
                weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(), weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle()
            };
        }
        int[] triangles = new int[indexCount];
        for (int index = 0; index < triangles.Length; index++) triangles[index] = reader.ReadInt32();
        // Contact points come from bind-space vertices before the mesh is built, so they stay
        // fixed for the model's lifetime.
        groundContactPoints = FindGroundContactPoints(vertices, weights, bindPoses);
        // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded image
        // and the second argument releases CPU-side pixels.
        albedo = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = rigName + " albedo" };
        // A failed decode throws, so the material is never created with an empty texture.
        if (!albedo.LoadImage(reader.ReadBytes(imageBytes), true)) throw new InvalidDataException("Invalid WelviVik albedo");
        albedo.filterMode = FilterMode.Point;
        albedo.anisoLevel = 2;
        // A null shader falls back to one looked up by name.
        if (shader == null) shader = Shader.Find("Sprites/Default");
        material = new Material(shader) { name = rigName + " plumage", mainTexture = albedo };
        if (material.HasProperty("_Color")) material.color = Color.white;
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
        // The object initializer assigns in written order, so vertices are set before triangles
        // reference them.
        mesh = new Mesh { name = rigName + " Tripo skin", vertices = vertices, normals = normals, uv = uvs, triangles = triangles, bindposes = bindPoses, boneWeights = weights };
        mesh.RecalculateBounds();
        skin = Root.gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = mesh;
        skin.sharedMaterial = material;
        skin.rootBone = bones[0];
        skin.bones = bones;
        // The fixed bounds are centred 0.3 up and sized 8×7×7, and culling uses them however far
        // the bones move.
        skin.localBounds = new Bounds(new Vector3(0f, 0.3f, 0f), new Vector3(8f, 7f, 7f));
        bodyRest = bones[0].localPosition;
        // The glider records its head rest point and tail sample distances, then returns early; it
        // skips rest ankles and ApplyPose, so its first pose comes from Pose.
        if (cliffGlider) {
            groundHeadRest = Root.InverseTransformPoint(bones[1].position);
            // Each tail segment's distance is the horizontal head offset plus 0.82 of every
            // segment length up to it; with a 0.5 offset and 0.3 segments the first two are 0.746
            // and 0.992.
            float gliderTailDistance = Vector3.ProjectOnPlane(bones[1].localPosition, Vector3.up).magnitude;
            for (int index = 0; index < GliderTailCount; index++) {
                gliderTailDistance += bones[GliderTailStart + index].localPosition.magnitude * 0.82f;
                groundTailDistance[index] = gliderTailDistance;
            }
            return;
        }
        // The default rig's ankles are bones[9] and bones[15], the same indices ApplyPose and
        // PlantFoot use as hip+2.
        restAnkles[0] = Root.InverseTransformPoint(bones[9].position);
        restAnkles[1] = Root.InverseTransformPoint(bones[15].position);
        // Posing once here means the model never shows its bind pose before the first Pose call.
        ApplyPose();
    }

    /// <summary>
    /// A new peck is refused until 0.58 s have passed, which is later than every peck and jolt
    /// pulse window ends.
    /// </summary>
    internal bool BeginPeck() { if (peckTime < .58f) return false; peckTime = 0f; return true; }
    /// <summary>
    /// The renderer flag is written only when it changes.
    /// </summary>
    internal void HideForFirstPerson(bool hide) {
        if (skin.forceRenderingOff != hide)
            skin.forceRenderingOff = hide;
    }
    /// <summary>
    /// Both values open the jaw and suppress idle gestures; the glider uses only strikeOpen.
    /// </summary>
    internal void SetMouthCharge(float charge, float discharge) { chargeOpen = charge; strikeOpen = discharge; }
    /// <summary>
    /// touchdown then decays at 2.2 per second in Pose; ApplyPose shapes it as sin((1−t)π)·t, so at
    /// t = 0.5 the dip is 0.5.
    /// </summary>
    internal void TouchDown() => touchdown = 1f;
    /// <summary>
    /// dt is capped at 0.05 so a long frame cannot overshoot the easing; response = 1 − e^(−6dt) is
    /// about 0.095 at 60 fps, independent of frame rate.
    /// </summary>
    internal void Pose(bool airborne, float steer, Vector3 velocity = default, bool landing = false, float takeoffTime = 1f, float landingFlare = 0f, float dive = 0f, bool followsPitch = false) {
        float dt = Mathf.Min(Time.deltaTime, .05f);
        float response = 1f - Mathf.Exp(-6f * dt);
        float forwardSpeed = new Vector2(velocity.x, velocity.z).magnitude;
        // Idle is 1 below speed 0.05 and 0 above 0.55; at speed 0.3 it is 0.5. It is always 0 when
        // airborne or landing.
        float localIdle = airborne || landing ? 0f : 1f - Mathf.InverseLerp(.05f, .55f, forwardSpeed);
        idleBlend = Mathf.Lerp(idleBlend, localIdle, response);
        // idleClock advances only while idle, so gestures pause rather than skip when the bird
        // moves.
        idleClock = Mathf.Repeat(idleClock + dt * localIdle, IdleCycle);
        peckTime += dt;
        if (IsCliffGlider) { PoseCliffGlider(airborne, steer, velocity, forwardSpeed, landing, followsPitch, dt, response); return; }
        float climb = Mathf.Clamp(velocity.y / 4f, -1f, 1f);
        // Launching needs takeoffTime of at least 0.21; airBlend then rises at 3.8 per second and
        // falls at only 1.65.
        bool launching = airborne && takeoffTime >= .21f;
        airBlend = Mathf.MoveTowards(airBlend, launching ? 1f : 0f, (launching ? 3.8f : 1.65f) * dt);
        // launchCoil ramps from takeoffTime 0 to a peak at 0.13 and is gone by 0.33.
        launchCoil = airborne ? Pulse(takeoffTime, 0f, .13f, .33f) : 0f;
        touchdown = Mathf.MoveTowards(touchdown, 0f, dt * 2.2f);
        gait = Mathf.Lerp(gait, airborne ? 0 : Mathf.InverseLerp(.06f, 1.05f, forwardSpeed), response);
        // The walk direction and stride update only above speed 0.08, which keeps the division
        // safe and keeps the last direction while stopping.
        if (!airborne && forwardSpeed > .08f) {
            walkDirection = Root.InverseTransformDirection(velocity / forwardSpeed);
            // The stride grows from 1.52 to 1.89 between speeds 3 and 5.4; gaitClock advances one
            // full cycle per stride length travelled.
            strideLength = Mathf.Lerp(1.52f, 1.89f, Mathf.InverseLerp(3f, 5.4f, forwardSpeed));
            gaitClock = Mathf.Repeat(gaitClock + dt * forwardSpeed / strideLength, 1f);
        }
        // flightBlend is 0 below speed 5.5 and reaches 0.94 at 12.
        float flightBlend = Mathf.SmoothStep(0f, .94f, Mathf.InverseLerp(5.5f, 12f, forwardSpeed));
        // Landing pins the target at 0.87; otherwise climbing reduces it, and a climb of 4 units
        // per second or more makes it zero.
        float targetFlight = airborne ? landing
            ? .87f : flightBlend * (1f - Mathf.Max(0f, climb)) : 0f;
        diveBlend = Mathf.Lerp(diveBlend, airborne && !landing ? dive : 0f, response);
        // A dive can raise the target above what speed alone gives.
        targetFlight = Mathf.Max(targetFlight, diveBlend * .96f);
        // glideBlend eases at rate 3, half the speed of the other blends.
        glideBlend = Mathf.Lerp(glideBlend, targetFlight, 1f - Mathf.Exp(-3f * dt));
        bank = Mathf.Lerp(bank, airborne ? -steer * 24f : 0f, response);
        // The default pitch is 16° per unit of climb. With followsPitch and speed above 1, the
        // path angle is used instead: vy −3 with forward 3 gives atan2(−3,3) = −45°, so pitch is
        // +45°.
        float targetPitch = -climb * 16f;
        if (followsPitch && velocity.sqrMagnitude > 1f)
            targetPitch = Mathf.Clamp(-Mathf.Atan2(velocity.y, forwardSpeed) * Mathf.Rad2Deg, -88f, 88f);
        pitch = Mathf.Lerp(pitch, airborne ? landing ? -10f : targetPitch : 0f, response);
        // coil rises smoothly from 0 at takeoffTime 0.24 to 1 at 0.72.
        float coil = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.24f, .72f, takeoffTime));
        float flareNeed = landing ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.15f, .85f, landingFlare)) : 0f;
        float targetTuck = airborne ? coil * (1f - flareNeed) * Mathf.Lerp(.86f, 1f, flightBlend) : 0f;
        tuck = Mathf.Lerp(tuck, targetTuck, response);
        flare = Mathf.Lerp(flare, airborne && landing ? landingFlare : 0f, response);
        effort = Mathf.Lerp(effort, airborne ? Mathf.Max(0f, climb) : 0f, response);
        // The flap clock runs only while launching or still blended into flight, and it runs
        // faster with climbing effort.
        if (launching || airBlend > 0f) flightTime += dt * Mathf.Lerp(1.35f, 1.82f, effort);
        ApplyPose();
    }

    /// <summary>
    /// Glider-only pose: it drives the body, head, jaw, tail and three-bone wings directly and
    /// lifts the body to fit the feet, without leg IK.
    /// </summary>
    private void PoseCliffGlider(bool airborne, float steer, Vector3 velocity, float forward,
        bool landing, bool followsPitch, float dt, float response) {
        float targetPitch = followsPitch
            ? -Mathf.Atan2(velocity.y, forward) * Mathf.Rad2Deg : 0f;
        pitch = Mathf.Lerp(pitch, airborne ? Mathf.Clamp(targetPitch, -65f, 65f) : 0f, response);
        bank = Mathf.Lerp(bank, airborne ? -22f * steer : 0f, response);
        airBlend = Mathf.Lerp(airBlend, airborne ? 1f : 0f, response);
        // localGlide is high when slow or climbing: at forward 8 and vy 0 it is max(0.5, 0) = 0.5.
        // glideBlend targets 1 − localGlide, so fast level flight glides and slow flight flaps.
        float localGlide = Mathf.Max(
            1f - Mathf.InverseLerp(3f, 13f, forward), Mathf.InverseLerp(0f, 6f, velocity.y));
        glideBlend = Mathf.Lerp(glideBlend, landing ? .72f : 1f - localGlide, response);
        // Unlike the default rig, the glider's flightTime wraps at 1 and is used directly as the
        // stroke cycle.
        flightTime = Mathf.Repeat(flightTime + dt * Mathf.Lerp(.95f, 1.85f, localGlide), 1f);
        float flightShape = airBlend * (1f - glideBlend);
        float stroke = GliderStroke(flightTime) * flightShape;
        float idle = idleBlend * (1f - Mathf.SmoothStep(0f, 1f, airBlend))
            * (1f - strikeOpen);
        float preen = Mathf.Sin(idleClock * Mathf.PI * .5f) * idle;
        float yawn = (IdleHold(2f, 3.1f, 4.5f, 6f) - IdleHold(12f, 13.5f, 15f, 17f)) * idle;
        float tailFluff = Pulse(idleClock, 8f, 8.55f, 9.6f) * idle;
        float peck = Pulse(peckTime, .09f, .22f, .43f);
        float jolt = Pulse(peckTime, 0f, .11f, .24f);
        // The trail count is cleared while airborne, so AdvanceGroundTrail reseeds it on the first
        // grounded frame.
        if (airborne) {
            gliderTailPhase = Mathf.Repeat(gliderTailPhase
                + dt * Mathf.Lerp(.65f, 1.05f, 1f - glideBlend), 1f);
            groundTrailCount = 0;
        } else AdvanceGroundTrail(velocity);
        Quaternion target = Quaternion.Euler(pitch - 3.6f * stroke, 0f, bank);
        // The ray starts 1.25 below Root; the surface normal is limited to 18° of tilt and blended
        // out as airBlend rises.
        if (!airborne && FindFootSupport(Root.position - Vector3.up * 1.25f, out RaycastHit tailSupport)) {
            Vector3 supportNormal = Vector3.RotateTowards(Vector3.up, tailSupport.normal,
                Mathf.Deg2Rad * 18f, 0f);
            Quaternion surface = Quaternion.FromToRotation(Vector3.up, Root.InverseTransformDirection(supportNormal));
            target = Quaternion.Slerp(target, surface * target, 1f - airBlend);
        }
        bones[0].localRotation = target;
        bones[0].localPosition = bodyRest + Vector3.up * (.08f * stroke);
        // Undoes the rotation just given to bones[0], keeping the seat's own turn cancelled.
        Seat.localRotation = Quaternion.Inverse(target);
        float mouthClosed = 1f - Mathf.Max(peck, jolt);
        bones[1].localRotation = Quaternion.Euler(
            -.28f * pitch + 5f * strikeOpen + 23f * peck - 14f * jolt - 3f * preen
            - 2f * Mathf.Abs(yawn) * mouthClosed, 10f * yawn * mouthClosed,
            -.35f * bank + 2f * yawn);
        bones[2].localRotation = Quaternion.Euler(Mathf.Max(20f * strikeOpen, 34f * jolt + 8f * peck), 0f, 0f);
        PoseGliderTail(airborne, velocity, dt, idle);
        float groundLift = 0f;
        // Bones 7 to 10 are the glider's feet. The largest lift needed among the rays that hit is
        // used, plus 0.008 clearance, clamped to −0.48..0.32. If no ray hits, there is no lift.
        if (!airborne) {
            float footLift = float.NegativeInfinity;
            for (int side = 7; side < 11; side++) {
                Vector3 ankle = bones[side].TransformPoint(groundContactPoints[side]);
                if (FindFootSupport(ankle, out RaycastHit support))
                    footLift = Mathf.Max(footLift, support.point.y - ankle.y);
            }
            if (!float.IsNegativeInfinity(footLift))
                groundLift = Mathf.Clamp(footLift + .008f, -.48f, .32f) * (1f - airBlend);
        }
        groundBodyOffset = Mathf.Lerp(groundBodyOffset, groundLift, response);
        bones[0].localPosition += Vector3.up * groundBodyOffset;
        // The wings are bones 11–13 and 14–16; direction mirrors the angles for the left side.
        for (int side = 0; side < 2; side++) {
            int shoulder = 11 + side * 3;
            float direction = side == 0 ? -1f : 1f;
            // The middle and outer wing segments run 0.08 and 0.17 of a cycle behind, so the fold
            // ripples outward.
            float upcurve = Mathf.Repeat(flightTime - .08f, 1f);
            float covert = Mathf.Repeat(flightTime - .17f, 1f);
            float fold = Mathf.Sin(Mathf.InverseLerp(.39f, 1f, upcurve) * Mathf.PI) * flightShape;
            float coverted = Mathf.Sin(Mathf.InverseLerp(.39f, 1f, covert) * Mathf.PI) * flightShape;
            float turn = airBlend * steer * 6f;
            float wingTwitch = tailFluff * (side == 0 ? 1f : .6f);
            bones[shoulder].localRotation = Quaternion.Euler(0f, direction * (1f - airBlend) * 18f,
                direction * (stroke * 35f - airBlend * 24f + 1.4f * preen + 3.4f * wingTwitch) + turn);
            bones[shoulder + 1].localRotation = Quaternion.Euler(0f, direction * fold * 17f,
                direction * (11f * GliderStroke(upcurve) * flightShape + 7f * fold - 2.8f * wingTwitch));
            bones[shoulder + 2].localRotation = Quaternion.Euler(-17f * coverted, direction * coverted * 11f,
                direction * (9f * GliderStroke(covert) * flightShape - 8f * coverted));
        }
    }
    /// <summary>
    /// Stroke goes from 1 to −1 over the first 39% of the cycle, then back to 1 over the remaining
    /// 61%; at cycle 0.195 it is 0.
    /// </summary>
    private static float GliderStroke(float cycle) => cycle < 0.39f
        ? Mathf.SmoothStep(1f, -1f, cycle / 0.39f) : Mathf.SmoothStep(-1f, 1f, Mathf.InverseLerp(0.39f, 1f, cycle));

    /// <summary>
    /// Records the ground path of a weaving head point at fixed spacing, so tail segments can
    /// follow where the head has been.
    /// </summary>
    private void AdvanceGroundTrail(Vector3 velocity) {
        Vector3 root = Root.position;
        float movement = Vector3.ProjectOnPlane(root - groundLastRoot, Vector3.up).magnitude;
        groundLastRoot = root;
        Vector3 head = Root.TransformPoint(groundHeadRest);
        // On an empty trail or a jump of more than 1.8 in one frame, the buffer is refilled with a
        // straight line running back along Root.forward. Slot 0 holds the head, and the slots
        // before it in ring order hold points one spacing further back each.
        if (groundTrailCount == 0 || movement > 1.8f) {
            groundTrailCount = GroundTrailCapacity;
            groundTrailHead = 0;
            groundTravel = 0f;
            for (int index = 0; index < GroundTrailCapacity; index++)
                groundTrail[GroundTrailCapacity - 1 - index] = head - Root.forward * (index + 1) * GroundTrailSpacing;
            groundTrail[0] = head;
            return;
        }
        // Frames with almost no movement or velocity add no points.
        if (movement < .0001f || velocity.sqrMagnitude < .01f) return;
        const float effectivePeriod = 3.9f;
        // The head sways sideways by 0.24·sin over every 3.9 units travelled; after 0.975 units it
        // sits 0.24 to the right.
        groundTravel = Mathf.Repeat(groundTravel + movement, effectivePeriod);
        head += Root.right * (.24f * Mathf.Sin(groundTravel / effectivePeriod * Mathf.PI * 2f));
        Vector3 value = groundTrail[groundTrailHead];
        Vector3 step = head - value;
        float remaining = step.magnitude;
        Vector3 direction = step.normalized;
        // New points are laid at exact spacing along the line from the newest point toward the
        // head, overwriting the oldest. Any remainder shorter than one spacing is picked up next
        // frame, because the line is measured from the last stored point.
        while (remaining >= GroundTrailSpacing) {
            value += direction * GroundTrailSpacing;
            remaining -= GroundTrailSpacing;
            groundTrailHead = (groundTrailHead + 1) % GroundTrailCapacity;
            groundTrail[groundTrailHead] = value;
        }
    }

    /// <summary>
    /// Returns the point a given distance behind the newest sample, interpolated between
    /// neighbours; distance 0.2 gives sample 2.35, so 35% of the way from point 2 to point 3 back.
    /// The sample is clamped at 126 so the second index stays inside the filled ring.
    /// </summary>
    private Vector3 GroundTrailPoint(float distance) {
        float sample = Mathf.Clamp(distance / GroundTrailSpacing, 0f, GroundTrailCapacity - 2);
        int base0 = Mathf.FloorToInt(sample);
        int first = (groundTrailHead + GroundTrailCapacity - base0) % GroundTrailCapacity;
        int second = (first + GroundTrailCapacity - 1) % GroundTrailCapacity;
        return Vector3.Lerp(groundTrail[first], groundTrail[second], sample - base0);
    }
    /// <summary>
    /// Measures the trail's heading near a distance, from 0.27 further back to 0.19 nearer, as a
    /// yaw in Root space clamped to ±limit; it returns 0 while the trail is empty.
    /// </summary>
    private float GroundTrailYaw(float distance, float limit) {
        if (groundTrailCount == 0) return 0f;
        Vector3 direction = Root.InverseTransformDirection(
            GroundTrailPoint(Mathf.Max(0f, distance - .19f)) - GroundTrailPoint(distance + .27f));
        return Mathf.Clamp(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg, -limit, limit);
    }

    private void PoseGliderTail(bool airborne, Vector3 velocity, float dt, float idle) {
        float heading = Root.eulerAngles.y;
        // Turn rate is in degrees per second; DeltaAngle keeps a 359°→1° change at +2 instead of
        // −358.
        float rawTurn = gliderHeadingSampled && dt > 0f
            ? Mathf.DeltaAngle(previousGliderHeading, heading) / dt : 0f;
        gliderHeadingSampled = airborne;
        previousGliderHeading = heading;
        float smoothing = 1f - Mathf.Exp(-15f * dt);
        gliderTurnRate = Mathf.Lerp(gliderTurnRate, rawTurn, smoothing);
        gliderTailPitch = Mathf.Lerp(gliderTailPitch, pitch, 1f - Mathf.Exp(-3f * dt));
        Vector3 droop = Root.InverseTransformDirection(velocity);
        // Steering mixes turn rate with sideways velocity, and inertia mixes lagging pitch with
        // current pitch; both are clamped so the tail cannot fold.
        float steering = Mathf.Clamp(gliderTurnRate * .12f - droop.x * .72f, -12f, 12f);
        float inertia = Mathf.Clamp((gliderTailPitch - pitch) * .28f - pitch * .055f, -9f, 9f);
        Vector2 target = airborne ? new Vector2(inertia, steering) : Vector2.zero;
        // Walking from tip to root lets each segment ease toward its leader's previous-frame
        // value, so a bend travels down the tail one segment per frame.
        for (int index = GliderTailCount - 1; index >= 0; index--) {
            Vector2 leader = index == 0 ? target : gliderTailBend[index - 1];
            gliderTailBend[index] = Vector2.Lerp(gliderTailBend[index], leader, smoothing);
        }
        float flitted = Mathf.SmoothStep(0f, 1f, airBlend);
        float groundBlend = 1f - flitted;
        Quaternion parent = Quaternion.identity;
        float previousYaw = 0f;
        for (int index = 0; index < GliderTailCount; index++) {
            int anchor = GliderTailStart + index;
            // The last segment has no child, so it aims along its own local offset.
            int child = Mathf.Min(anchor + 1, GliderTailStart + GliderTailCount - 1);
            Vector3 direction = bones[child].localPosition;
            float alpha = index / (float)(GliderTailCount - 1);
            // Each segment trails the one before by a share of 0.92 of a cycle, so the wave
            // travels toward the tip, where its amplitude grows from 3° to 8°.
            float phase = (gliderTailPhase - .92f * alpha) * Mathf.PI * 2f;
            float amplitude = Mathf.Lerp(3f, 8f, alpha)
                * Mathf.Lerp(1f, .62f, glideBlend) * flitted;
            float primary = Mathf.Sin(phase) * amplitude;
            float tipIdle = Mathf.InverseLerp(.48f, 1f, alpha);
            float fluff = idle * tipIdle * tipIdle * 4f * Mathf.Sin(idleClock * Mathf.PI * .25f - alpha * 1.5f);
            // Ground yaw follows the trail, from 30% strength at the base to full at the tip.
            float groundYaw = groundBlend * GroundTrailYaw(groundTailDistance[index], 32f)
                * Mathf.Lerp(.3f, 1f, alpha);
            // Yaw changes by at most 15° between neighbouring segments.
            float yaw = Mathf.MoveTowards(previousYaw, groundYaw, 15f);
            previousYaw = yaw;
            float yawBend = gliderTailBend[index].y * Mathf.Lerp(.55f, 1.05f, alpha) * flitted;
            float pitchBend = flitted * (gliderTailBend[index].x * Mathf.Lerp(.55f, 1.05f, alpha)
                + Mathf.Cos(phase) * alpha * 2f);
            Quaternion neutral = Quaternion.LookRotation(direction, Vector3.up);
            // In flight the tail swings toward straight back, by up to 23° at the base and 12° at
            // the tip.
            Quaternion trailing = Quaternion.RotateTowards(neutral,
                Quaternion.LookRotation(-Vector3.forward, Vector3.up),
                flitted * Mathf.Lerp(23f, 12f, alpha));
            Quaternion bent = Quaternion.Euler(pitchBend, yawBend + primary + yaw + fluff, 0f) * trailing
                * Quaternion.Inverse(neutral);
            // Stores each segment relative to the accumulated motion of the one before it, so the
            // chain's overall rotation matches bent. This relies on the tail bones being
            // consecutive parent and child.
            bones[anchor].localRotation = Quaternion.Inverse(parent) * bent;
            parent = bent;
        }
    }

    /// <summary>
    /// Default-rig pose: it combines the flap, walk, idle and peck blends into body, neck, head,
    /// jaw, wing and tail rotations, then plants the feet with PlantFoot.
    /// </summary>
    private void ApplyPose() {
        float flight = Mathf.SmoothStep(0, 1, airBlend);
        // The flap beat repeats each 2π/6.5 ≈ 0.97 units of flightTime; upstroke has the same
        // shape as GliderStroke.
        float cycle = flightTime * 6.5f;
        float beat = Mathf.Repeat(cycle / 6.2831855f, 1f);
        float stroke = Mathf.InverseLerp(.39f, 1f, beat);
        float inhale = Mathf.Sin(stroke * Mathf.PI);
        float gliderBlend = flight * (1f - glideBlend);
        float upstroke = beat < .39f ? Mathf.SmoothStep(1, -1, beat / .39f) : Mathf.SmoothStep(-1, 1, stroke);
        float stand = 1f - flight;
        float walkCycle = Mathf.Sin(gaitClock * Mathf.PI * 2f) * gait;
        float touch = Mathf.Sin((1f - touchdown) * Mathf.PI) * touchdown;
        float peck = Pulse(peckTime, .10f, .225f, .49f);
        float jolt = Pulse(peckTime, 0f, .085f, .17f);
        // Idle gestures fade out with flight, walking, launch coil, pecking and an open mouth.
        float idle = stand * idleBlend * (1f - gait) * (1f - launchCoil)
            * (1f - Mathf.Max(Mathf.Max(peck, jolt), Mathf.Max(chargeOpen, strikeOpen)));
        float preen = Mathf.Sin(idleClock * (Mathf.PI * 2f / 3f)) * idle;
        float yawn = (IdleHold(.8f, 1.27f, 2.18f, 2.86f) - IdleHold(6.2f, 6.62f, 7.71f, 8.45f)
            + .72f * IdleHold(15.5f, 16f, 17.1f, 17.9f)) * idle;
        float tailFluff = (Pulse(idleClock, 10.1f, 10.37f, 10.74f) - .45f * Pulse(idleClock, 10.6f, 10.83f, 11.25f)) * idle;
        float body = pitch - upstroke * gliderBlend * 4.5f + preen * 1.4f + launchCoil * 8f + touch * 7f + 5f * peck - 4f * jolt;
        Quaternion bodyRotation = Quaternion.Euler(body, 0, bank + 2.8f * walkCycle);
        bones[0].localRotation = bodyRotation;
        bones[0].localPosition = bodyRest + Vector3.up * (upstroke * gliderBlend * .095f
            + preen * .027f + Mathf.Abs(walkCycle) * .046f - .135f * gait * stand - .045f * stand
            - .14f * launchCoil - .13f * touch)
            + Vector3.forward * (.11f * peck);
        Seat.localRotation = Quaternion.Inverse(bodyRotation);
        float groundLift = 0f;
        // The most negative ground offset under either ankle lowers the body, by at most 0.32,
        // only while standing still; the body is never raised.
        if (stand > .03f) {
            for (int side = 0; side < 2; side++) {
                int ankleSite = 9 + side * 6;
                Vector3 ankle = Root.TransformPoint(restAnkles[side] + groundContactPoints[ankleSite]);
                if (FindFootSupport(ankle, out RaycastHit support))
                    groundLift = Mathf.Min(groundLift, support.point.y - ankle.y);
            }
        }
        bones[0].localPosition += Vector3.up * (Mathf.Max(-.32f, groundLift) * stand * (1f - gait));
        bones[1].localRotation = Quaternion.Euler(-body * .43f + upstroke * gliderBlend * 3 + 28f * peck - 16f * jolt,
            -bank * .22f + 12f * yawn, -bank * .22f);
        bones[2].localRotation = Quaternion.Euler(-body * .2f - upstroke * gliderBlend * 1.6f + 21f * peck
            - 13f * jolt + preen * 1.7f, -bank * .16f + 17f * yawn, -bank * .29f + 6f * yawn);
        // bones[16] is the jaw, opened by charge or strike and by pecks.
        bones[16].localRotation = Quaternion.Euler(19f * Mathf.Max(chargeOpen, strikeOpen) + 5f * peck, 0, 0);
        for (int side = 0; side < 2; side++) {
            // Wing bones are 4–6 and 10–12, and legs continue at shoulder+3: 7–9 and 13–15.
            int shoulder = 4 + side * 6;
            float direction = side == 0 ? -1 : 1;
            // With motion, this side's elevations are sampled at weight 1; without it a fixed
            // (7,0,0) is used.
            Vector3 elevationSites = motion != null ? motion.Elevations(side, flightTime, 1f, effort) : new Vector3(7, 0, 0);
            Vector3 coveredElevation = new Vector3(
                Mathf.Lerp(34f, 45f, effort) * upstroke,
                7 * Mathf.Cos(cycle - .68f) + 9 * inhale,
                11 * Mathf.Cos(cycle - 1.22f) - 13 * inhale);
            if (motion != null) {
                // A 12% share of the weight-0 elevations is kept in the flapping pose.
                Vector3 retainedFlare = motion.Elevations(side, flightTime, 0f, effort);
                coveredElevation.y += .12f * retainedFlare.y;
                coveredElevation.z += .12f * retainedFlare.z;
            }
            // glideBlend chooses between the flapping pose and the motion elevations.
            Vector3 flightElevation = Vector3.Lerp(coveredElevation, elevationSites, glideBlend);
            float up = Mathf.Lerp(-26f, -12f + flightElevation.x + 12f * flare, flight);
            float forward = Mathf.Lerp(-8f, -5f + flightElevation.y, flight);
            float sweep = Mathf.Lerp(24f, 3f + flightElevation.z + 7f * flare, flight);
            float wingStroke = inhale * gliderBlend;
            bones[shoulder].localRotation = Quaternion.Euler(0,
                direction * Mathf.Lerp(34f, -5f * flare + 32f * diveBlend, flight) + direction * 4f * wingStroke,
                direction * (up + preen * 1.15f + launchCoil * 7f + 5f * tailFluff) + bank * .19f);
            bones[shoulder + 1].localRotation = Quaternion.Euler(0,
                direction * Mathf.Lerp(31f, 4f * flare + 19f * diveBlend, flight) + direction * 17f * wingStroke,
                direction * (forward - 4f * tailFluff));
            bones[shoulder + 2].localRotation = Quaternion.Euler(-16f * wingStroke,
                direction * Mathf.Lerp(12, 0, flight) + direction * 12 * wingStroke, direction * (sweep + 6f * tailFluff));
            float foldBlend = gliderBlend * tuck;
            float upcurve = Mathf.Sin(cycle - .42f + side * .22f) * foldBlend;
            float covert = Mathf.Sin(cycle - 1.14f + side * .22f) * foldBlend;
            float feather = Mathf.Sin(cycle - 1.72f + side * .22f) * foldBlend;
            float coveredFlare = flare * (1f - tuck);
            // The walk swing has opposite signs per side, so the legs alternate.
            float siteStroke = direction * walkCycle;
            float positiveStroke = Mathf.Max(0f, siteStroke);
            bones[shoulder + 3].localRotation = Quaternion.Euler(57 * tuck - 11 * coveredFlare + 4 * upcurve + 22f * siteStroke
                - 12f * launchCoil - 10f * touch, direction * 2.5f * coveredFlare,
                bank * tuck * .09f - direction * (7 * tuck + 3 * coveredFlare));
            bones[shoulder + 4].localRotation = Quaternion.Euler(50 * tuck + 9 * coveredFlare + 6 * covert + 24f * positiveStroke
                + 16f * launchCoil + 18f * touch, 0, 0);
            bones[shoulder + 5].localRotation = Quaternion.Euler(10 * tuck + 11 * coveredFlare - 4 * feather - 14f * positiveStroke
                - 5f * launchCoil, direction * 3 * coveredFlare, -bank * tuck * .07f);
            // IK runs after the forward pose has been written, and launch coil weakens its blend
            // by up to 55%.
            if (stand > .03f) PlantFoot(side, shoulder + 3, stand * (1f - launchCoil * .55f));
        }
        // bones[3] is the tail, following pitch, bank, flare and walk sway.
        bones[3].localRotation = Quaternion.Euler(-pitch * .55f + 10 * flare - upstroke * gliderBlend * 7,
            -bank * .47f + 2f * preen, -bank * .28f + 3f * walkCycle);
    }

    /// <summary>
    /// Plants one leg on the ground with a stride cycle and two-bone IK, blending into the
    /// forward-posed rotations by blend.
    /// </summary>
    private void PlantFoot(int side, int hipIndex, float blend) {
        Transform hip = bones[hipIndex], knee = bones[hipIndex + 1], ankle = bones[hipIndex + 2];
        Vector3 restAnkle = restAnkles[side];
        // The two legs run half a cycle apart.
        float cycle = Mathf.Repeat(gaitClock + .5f * side, 1f);
        const float stanceFraction = .63f;
        float travel = strideLength * stanceFraction * .5f;
        // During the 63% stance the foot slides linearly from +travel to −travel, then swings back
        // smoothly; a 1.52 stride gives travel ≈ 0.479.
        float phase = cycle < stanceFraction
            ? Mathf.Lerp(travel, -travel, cycle / stanceFraction)
            : Mathf.SmoothStep(-travel, travel, Mathf.InverseLerp(stanceFraction, 1f, cycle));
        // Lift is only applied in the swing phase, peaking at 0.22 × gait.
        float lift = Mathf.Sin(Mathf.InverseLerp(stanceFraction, 1f, cycle) * Mathf.PI) * gait * .22f;
        Vector3 stride = Root.TransformPoint(restAnkle + walkDirection * phase * gait);
        Vector3 contactLocal = groundContactPoints[hipIndex + 2];
        Vector3 contactPoint = stride + Root.TransformVector(contactLocal);
        // If the foot ray misses, a second ray 34% of the way toward Root's vertical line is
        // tried; if that misses too, the leg keeps its forward pose.
        if (!FindFootSupport(contactPoint, out RaycastHit support)) {
            Vector3 partialPoint = Vector3.Lerp(contactPoint, Root.position + Vector3.up * (contactPoint.y - Root.position.y), .34f);
            if (!FindFootSupport(partialPoint, out support)) return;
        }
        // The floor normal is limited to 24° of tilt before it sets the ankle's rotation.
        Vector3 floorNormal = Vector3.RotateTowards(Vector3.up, support.normal, Mathf.Deg2Rad * 24f, 0f);
        Quaternion contactRotation = Quaternion.FromToRotation(Vector3.up, floorNormal) * Root.rotation;
        // The ankle is placed so its contact point lands on the hit, plus the swing lift and 0.006
        // clearance.
        stride = support.point - contactRotation * contactLocal + Vector3.up * (lift + .006f);

        float upperLength = bones[hipIndex + 1].localPosition.magnitude;
        float lowerLength = bones[hipIndex + 2].localPosition.magnitude;
        Vector3 hipDelta = stride - hip.position;
        if (hipDelta.sqrMagnitude < .0001f) return;
        Vector3 axis = hipDelta.normalized;
        // The distance is clamped to what the two segments can reach. along follows the law of
        // cosines: with upper 0.5, lower 0.4 and distance 0.6, along = 0.375 and across ≈ 0.331.
        float distance = Mathf.Clamp(hipDelta.magnitude, Mathf.Abs(upperLength - lowerLength) + .005f,
            upperLength + lowerLength - .001f);
        float along = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
        float across = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
        // The knee bends toward Root.forward, projected off the hip-to-ankle axis.
        Vector3 kneeDirection = Vector3.ProjectOnPlane(Root.forward, axis).normalized;
        Vector3 kneeTarget = hip.position + axis * along + kneeDirection * across;
        Vector3 ankleTarget = hip.position + axis * distance;

        // Each segment's local offset is taken as lying along Root's rotation, then turned onto
        // its target direction.
        Quaternion hipTarget = Quaternion.FromToRotation(Root.rotation * bones[hipIndex + 1].localPosition,
            kneeTarget - hip.position) * Root.rotation;
        Quaternion kneeTargetRotation = Quaternion.FromToRotation(Root.rotation * bones[hipIndex + 2].localPosition,
            ankleTarget - kneeTarget) * Root.rotation;
        hip.rotation = Quaternion.Slerp(hip.rotation, hipTarget, blend);
        knee.rotation = Quaternion.Slerp(knee.rotation, kneeTargetRotation, blend);
        ankle.rotation = Quaternion.Slerp(ankle.rotation, contactRotation, blend);
    }
    /// <summary>
    /// For each bone, keeps the lowest bind-space point among vertices whose main weight is at
    /// least 0.75; only points below the bone origin replace the zero start value.
    /// </summary>
    private static Vector3[] FindGroundContactPoints(Vector3[] vertices, BoneWeight[] weights, Matrix4x4[] bindPoses) {
        Vector3[] points = new Vector3[bindPoses.Length];
        for (int vertex = 0; vertex < vertices.Length; vertex++) {
            BoneWeight influence = weights[vertex];
            if (influence.weight0 < .75f) continue;
            int bone = influence.boneIndex0;
            Vector3 point = bindPoses[bone].MultiplyPoint3x4(vertices[vertex]);
            if (point.y < points[bone].y) points[bone] = point;
        }
        return points;
    }
    /// <summary>
    /// The ray starts 0.64 above and reaches 1.01 below the point, ignores triggers, and rejects
    /// surfaces whose normal.y is 0.4 or less.
    /// </summary>
    private bool FindFootSupport(Vector3 ankle, out RaycastHit support) =>
        Physics.Raycast(ankle + Vector3.up * .64f, Vector3.down, out support, 1.65f, solidMask, QueryTriggerInteraction.Ignore)
        && support.normal.y > .4f;
    /// <summary>
    /// Returns 0 before start, ramps to 1 by ready, holds until release, and is 0 again after end;
    /// at idleClock 1.0 with start 0.8 and ready 1.27 it is about 0.389.
    /// </summary>
    private float IdleHold(float start, float ready, float release, float end) =>
        Mathf.SmoothStep(0, 1, Mathf.InverseLerp(start, ready, idleClock)) * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(release, end, idleClock)));
    /// <summary>
    /// Rises from start to peak, then falls to end, smoothed and 0 outside; peckTime 0.15 with
    /// (0.10, 0.225, 0.49) gives 0.352.
    /// </summary>
    private static float Pulse(float time, float start, float peak, float end) {
        float value = time < peak ? Mathf.InverseLerp(start, peak, time) : 1 - Mathf.InverseLerp(peak, end, time);
        return Mathf.SmoothStep(0, 1, value);
    }
    /// <summary>
    /// Destroying the GameObject removes the bones and renderer; the mesh, material and texture
    /// made in the constructor are destroyed explicitly.
    /// </summary>
    internal void Destroy() { Object.Destroy(Root.gameObject); Object.Destroy(mesh); Object.Destroy(material); Object.Destroy(albedo); }
    /// <summary>
    /// Reads three consecutive floats as x, y, z.
    /// </summary>
    private static Vector3 ReadVector(BinaryReader reader) => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
}
