/*
 * Loads a binary rig resource into a skinned mesh with its own bone hierarchy, then drives those
 * bones procedurally every frame for one of four mount kinds. The constructor parses the resource,
 * builds the renderer, and precomputes per-bone contact points, rest ankles, leg poles and tail
 * data. Pose is the per-frame entry point. Bats are handed to BatFlap; cliff gliders go to
 * PoseCliffGlider; gryphons go to ApplyGryphonPose; the remaining kind goes to ApplyPose. Each
 * path smooths shared fields such as pitch, bank, airBlend and glideBlend before writing bone
 * rotations. Legs are placed by raycasting against solidMask and solving a two-bone chain in
 * AimFoot, and setters such as SetMouthCharge, BeginPeck and TouchDown store state that the next
 * Pose call reads.
 */
using Brisarex.Valheim.Mount;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

internal sealed partial class RavenModel
{
    Mesh mesh;
    MeleeMuzzle meleeMuzzle;
    SkinnedMeshRenderer meleeSkin;
    bool meleeMuzzleActive;

    /// <summary>
    /// Swaps which renderer is visible, the normal skin or the melee skin, so only one of them
    /// draws the body at a time. The cached flag stops the renderers from being toggled on every
    /// frame. This does nothing when no muzzle was built, which is the case for bats and the
    /// default kind.
    /// </summary>
    void ShowMeleeMuzzle(bool show)
    {
        if (meleeMuzzle == null || meleeMuzzleActive == show) return;
        meleeMuzzleActive = show;
        skin.enabled = !show;
        meleeSkin.enabled = show;
    }
    Texture2D albedo;
    Material material;
    SkinnedMeshRenderer skin;
    readonly Transform[] bones;
    readonly ValkyrieMotion motion;
    readonly int solidMask;
    readonly GryphonRig gryphonRig;
    readonly BatFlap batFlap;
    readonly Transform batHead;
    internal Transform Root { get; private set; }
    internal Transform Seat { get; private set; }
    internal MountTack AddTack()
    {
        // Picks the head bone that the tack follows. Bats use batHead and gryphons use the rig
        // head; otherwise bone 1 is used for a cliff glider and bone 2 for the rest. The tack is
        // parented to the seat's parent, the Body bone, and it copies the current first-person
        // hidden state so a tack added while hidden does not pop into view.
        Transform tackHead = IsBat ? batHead : IsGryphon ? gryphonRig.Head : bones[IsCliffGlider ? 1 : 2];
        tack = new MountTack(Seat.parent, tackHead, IsCliffGlider, IsGryphon, IsBat);
        tack.SetHidden(skin.forceRenderingOff);
        return tack;
    }
    /// <summary>
    /// Offsets are in the head bone's local space, so the returned world point turns with the head
    /// and with the jaw-independent skull.
    /// </summary>
    internal Vector3 Mouth => IsBat ? batHead.TransformPoint(new Vector3(0f, -0.105f, 0.96f))
        : IsGryphon ? gryphonRig.Mouth.position
        : bones[IsCliffGlider ? 1 : 2].TransformPoint(
            IsCliffGlider ? new Vector3(0f, -0.09f, 0.55f) : new Vector3(0f, -0.075f, 0.72f));

    /// <summary>
    /// Uses the same per-kind choice of head bone as Mouth, but with an offset higher on the skull.
    /// </summary>
    internal Vector3 Eyes => IsBat ? batHead.TransformPoint(new Vector3(0f, 0.03f, 0.73f))
        : IsGryphon ? gryphonRig.Eyes.position
        : bones[IsCliffGlider ? 1 : 2].TransformPoint(
            IsCliffGlider ? new Vector3(0f, 0.62f, 0.87f) : new Vector3(0f, 0.29f, 0.47f));
    /// <summary>
    /// Ankle rest positions in Root space, captured at construction. Gryphons fill all four
    /// entries; the default kind uses only entries 0 and 1.
    /// </summary>
    readonly Vector3[] restAnkles = new Vector3[4];
    /// <summary>
    /// Per-leg knee bend direction in the leg's parent space. It is built from the rest thigh
    /// offset with its component along the hip-to-ankle line removed.
    /// </summary>
    readonly Vector3[] gryphonLegPoles = new Vector3[4];
    /// <summary>
    /// Per-leg toe direction in the ankle bone's bind space, used to aim a paw while it hangs in
    /// flight.
    /// </summary>
    Vector3[] gryphonPawToeAxes;
    float gryphonRun, gryphonJumpCharge, gryphonCrouch;
    MountGroundTilt groundTilt;
    Vector3 breathAim;
    Vector2 breathHeadAngle;
    /// <summary>
    /// Per-leg ground probe results written by SampleGryphonSupport each frame and read back in
    /// ApplyGryphonPose within the same frame.
    /// </summary>
    readonly RavenModel.GryphonFootSupport[] gryphonSupports = new RavenModel.GryphonFootSupport[4];
    /// <summary>
    /// World positions of paws held in stance, plus flags marking which legs are currently locked.
    /// Together they stop planted feet from sliding while the body moves.
    /// </summary>
    readonly Vector3[] gryphonPlantedPaws = new Vector3[4];
    readonly bool[] gryphonPawPlanted = new bool[4];
    readonly MountGroundTilt[] pawTilt = new MountGroundTilt[4];
    /// <summary>
    /// Indexed by bone index: for each bone, this holds the lowest bind-space vertex that the bone
    /// dominantly owns. Entries stay zero for bones with no such vertex below their origin.
    /// </summary>
    readonly Vector3[] groundContactPoints;
    /// <summary>
    /// Smoothed vertical body correction from ground probes. The glider and gryphon paths write it
    /// and add it to the body bone height.
    /// </summary>
    float groundBodyOffset;
    bool cliffBuoyantPose;
    Vector3[] gliderUnderside;
    readonly Vector3[] gliderTailRest = new Vector3[GliderTailCount];
    Vector3 walkDirection;
    /// <summary>
    /// Starts at the default kind's walking stride. The value is recomputed from speed whenever the
    /// mount moves on the ground.
    /// </summary>
    float strideLength = 1.52f;
    /// <summary>
    /// Seconds since the last BeginPeck. The large start value makes every peck pulse and the jaw
    /// envelope read zero at spawn, and lets the first BeginPeck pass its cooldown.
    /// </summary>
    float peckTime = 10f;
    float strikeOpen, chargeOpen;
    readonly Vector2[] gliderTailBend = new Vector2[GliderTailCount];
    float airBlend, glideBlend;
    float gryphonWingCycle, gryphonHover, gryphonLateral, gryphonTailTurn, gryphonTailFollow;
    float gryphonJumpPose, gryphonDashPose, gryphonJumpMotion;
    float flightTime, bank, pitch, tuck, flare, effort;
    Vector3 bodyRest;

    /// <summary>
    /// Advances only while standing idle and wraps every IdleCycle seconds. IdleHold and the idle
    /// Pulse calls place their scan, crest and bob gestures at fixed times inside this cycle.
    /// </summary>
    float idleClock;
    float idleBlend;
    const float IdleCycle = 24f;
    float gaitClock, gait;
    float launchCoil;
    float touchdown;
    float diveBlend;
    float previousGliderHeading, gliderTurnRate, gliderTailPitch, gliderTailPhase;
    bool gliderHeadingSampled;
    const int GliderTailStart = 3;
    const int GliderTailCount = 8;
    /// <summary>
    /// The ground trail is a ring buffer of past head positions, one every GroundTrailSpacing of
    /// travel. It holds 128 × 0.085 ≈ 10.9 units of path, which the glider's tail follows like a
    /// snake on the ground.
    /// </summary>
    const int GroundTrailCapacity = 128;
    const float GroundTrailSpacing = 0.085f;
    readonly Vector3[] groundTrail = new Vector3[GroundTrailCapacity];
    /// <summary>
    /// Cumulative path distance from the head back to each tail link, used as the lookup distance
    /// into the ground trail.
    /// </summary>
    readonly float[] groundTailDistance = new float[GliderTailCount];
    readonly float[] gliderLowerLinks = new float[GliderTailCount];
    Vector3 groundLastRoot;
    Vector3 groundHeadRest;
    float groundTravel;
    int groundTrailCount;
    int groundTrailHead;
    MountTack tack;

    internal bool UsesValkyrieMotion => motion != null;
    internal bool IsCliffGlider { get; private set; }
    internal bool IsGryphon => gryphonRig != null;
    internal bool IsBat => batFlap != null;
    internal string MountName { get; private set; }

    internal RavenModel(ValkyrieMotion motion, Shader shader, int solidMask,
        bool cliffGlider = false, bool gryphon = false)
        : this(motion, shader, solidMask, cliffGlider, gryphon, false) { }

    /// <summary>
    /// Reads the rig resource in a fixed order, so the read calls below must stay in step with the
    /// file layout. After parsing, it stores rest data for the kind being built.
    /// </summary>
    internal RavenModel(ValkyrieMotion motion, Shader shader, int solidMask,
        bool cliffGlider, bool gryphon, bool bat)
    {
        IsCliffGlider = cliffGlider;
        string kind = bat ? "Wayfarer Bat" : gryphon ? "Rimeback Gryphon"
            : cliffGlider ? "Cliff Glider" : "WelviVik";
        MountName = kind;
        this.motion = motion;
        this.solidMask = solidMask;
        // Root sits at the world origin with identity rotation while bones are built. Because of
        // this, the world positions read from the file double as Root-local positions.
        Root = new GameObject(gryphon ? kind : kind + " — Tripo").transform;
        using (Stream stream = typeof(RavenModel).Assembly.GetManifestResourceStream(
                                   bat ? "wayfarer-bat.rig"
                                   : gryphon ? "rimeback-gryphon.rig"
                                   : cliffGlider ? "cliff-glider.rig"
                                   : "welvivik.rig"))
        using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII))
        {
            // The layout is a 4-byte tag, four int32 counts (bones, vertices, triangle indices,
            // texture bytes) and a seat vector. Bones follow, then vertices, then triangle
            // indices, then the encoded texture. BinaryReader reads these values little-endian.
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "SRG1")
                throw new InvalidDataException("Invalid WelviVik mesh");
            int boneCount = reader.ReadInt32(), vertexCount = reader.ReadInt32();
            int triangleCount = reader.ReadInt32(), textureLength = reader.ReadInt32();
            Vector3 seatPosition = ReadVector(reader);
            bones = new Transform[boneCount];
            Matrix4x4[] bindPoses = new Matrix4x4[boneCount];
            Dictionary<string, Transform> namedBones = new Dictionary<string, Transform>();
            for (int i = 0; i < bones.Length; i++)
            {
                // Each bone record holds a name prefixed by a one-byte length, a parent index and
                // a world position. A parent must appear earlier in the file because bones[parent]
                // is read immediately; a negative index parents the bone to Root. A duplicate name
                // throws from Dictionary.Add.
                string name = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));
                int parent = reader.ReadInt32();
                Transform bone = new GameObject(name).transform;
                bone.SetParent(parent < 0 ? Root : bones[parent], false);
                bone.position = ReadVector(reader);
                bones[i] = bone;
                // The bind pose is taken before any rotation is applied, so each bind pose is just
                // the inverse of the bone's rest placement under Root.
                bindPoses[i] = bone.worldToLocalMatrix;
                namedBones.Add(name, bone);
            }
            Seat = new GameObject("RiderSeat").transform;
            // Every rig must contain a bone named Body; a missing key throws. Only the bat seat
            // uses the position stored in the file, and the other kinds use fixed positions.
            Seat.SetParent(namedBones["Body"], false);
            Seat.position = bat ? seatPosition
                : gryphon ? new Vector3(0f, 0.44f, 0.63f)
                : cliffGlider ? new Vector3(0f, 1.67f, 0.50f)
                : new Vector3(0f, 1.28f, 0.52f);
            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            BoneWeight[] weights = new BoneWeight[vertexCount];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = ReadVector(reader);
                normals[i] = ReadVector(reader);
                uvs[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                // Each vertex holds up to four bone influences, and each index is a single byte,
                // so only the first 256 bones can be skinned.
                weights[i] = new BoneWeight {
                    boneIndex0 = reader.ReadByte(), boneIndex1 = reader.ReadByte(),
                    boneIndex2 = reader.ReadByte(), boneIndex3 = reader.ReadByte(),
                    weight0 = reader.ReadSingle(), weight1 = reader.ReadSingle(),
                    weight2 = reader.ReadSingle(), weight3 = reader.ReadSingle()
                };
            }
            int[] triangles = new int[triangleCount];
            for (int i = 0; i < triangles.Length; i++) triangles[i] = reader.ReadInt32();
            // Contact points and the glider underside are derived from the vertices as read. This
            // happens before the bat membrane step replaces the arrays.
            groundContactPoints = FindGroundContactPoints(vertices, weights, bindPoses);
            if (cliffGlider) gliderUnderside = FindGliderUnderside(vertices, weights, bindPoses);
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the embedded image.
            // Passing true marks it non-readable, so the CPU copy is released after upload.
            albedo = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = kind + " albedo" };
            if (!ImageConversion.LoadImage(albedo, reader.ReadBytes(textureLength), true))
                throw new InvalidDataException("Invalid WelviVik albedo");
            albedo.filterMode = FilterMode.Point;
            albedo.anisoLevel = 2;
            if (shader == null) shader = Shader.Find("Sprites/Default");
            material = new Material(shader) { name = kind + " plumage", mainTexture = albedo };
            if (material.HasProperty("_Color")) material.color = Color.white;
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
            // These calls swap in new, larger arrays through ref, which is why they run before the
            // Mesh is created from those arrays.
            if (bat) BatFlap.AddMembraneBackFaces(ref vertices, ref normals,
                ref uvs, ref weights, ref triangles);
            // 16-bit indices can address only 65,536 vertices, so anything above 65,535 switches
            // to 32-bit indices.
            mesh = new Mesh { name = kind + " Tripo skin",
                indexFormat = vertices.Length > 65535
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16,
                vertices = vertices, normals = normals, uv = uvs, triangles = triangles,
                bindposes = bindPoses, boneWeights = weights };
            // Blend shape 0 is set to full weight for bats below, and Pose later drives it from
            // BatFlap.FoldWeight.
            if (bat) BatFlap.AddGroundFold(mesh);
            mesh.RecalculateBounds();
            skin = Root.gameObject.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.sharedMaterial = material;
            skin.rootBone = bones[0];
            skin.bones = bones;
            // Only cliff gliders and gryphons get a melee muzzle. Its bone indices follow the same
            // per-kind head and jaw choice used elsewhere.
            if (cliffGlider || gryphon) meleeMuzzle = new MeleeMuzzle(mesh, material,
                cliffGlider ? 1 : 2, cliffGlider ? 2 : 3, gryphon, true);
            // Fixed, oversized local bounds keep extended wings and legs inside the culling box,
            // because posed bones reach well past the rest mesh. Bats and gryphons replace this
            // box below.
            skin.localBounds = new Bounds(new Vector3(0f, 0.30f, 0f), new Vector3(8f, 7f, 7f));
            if (bat)
            {
                batHead = namedBones["Head"];
                batFlap = new BatFlap(bones, namedBones["Body"], solidMask);
                skin.SetBlendShapeWeight(0, 100f);
                Bounds batBounds = mesh.bounds;
                // Bounds.Expand adds the amount to every axis of the size. For example, a 4×1×3
                // box grows by 4 to 8×5×7, leaving room for the wings to spread sideways and
                // upward.
                batBounds.Expand(Mathf.Max(batBounds.size.x, batBounds.size.z));
                skin.localBounds = batBounds;
                skin.quality = SkinQuality.Bone4;
            }
            if (gryphon)
            {
                gryphonRig = new GryphonRig(namedBones, bones);
                gryphonPawToeAxes = FindGryphonToeAxes(vertices, weights,
                    bindPoses, gryphonRig.Hips);
                skin.localBounds = new Bounds(new Vector3(0f, 0.3f, 0f), new Vector3(15f, 11f, 13f));
            }
            // The melee skin shares the bones, root bone and bounds of the main skin, so both draw
            // the same pose. It stays disabled until ShowMeleeMuzzle swaps the two renderers.
            if (meleeMuzzle != null)
            {
                GameObject holster = new GameObject("Melee skin");
                meleeSkin = holster.AddComponent<SkinnedMeshRenderer>();
                meleeSkin.enabled = false;
                holster.transform.SetParent(Root, false);
                meleeSkin.sharedMesh = meleeMuzzle.Mesh;
                meleeSkin.sharedMaterials = new Material[] { material, meleeMuzzle.Interior };
                meleeSkin.rootBone = skin.rootBone;
                meleeSkin.bones = bones;
                meleeSkin.localBounds = skin.localBounds;
            }
        }
        // Every pose method writes the body bone position as this rest value plus offsets, so
        // nothing accumulates from frame to frame.
        bodyRest = bones[0].localPosition;
        // Bats keep their own rest data inside BatFlap, so none of the setup below applies to
        // them.
        if (bat) return;
        if (IsGryphon)
        {
            for (int side = 0; side < 4; side++)
            {
                // The gryphon leg chain is hip, hip+1 (knee) and hip+2 (ankle). The pole is the
                // part of the thigh offset perpendicular to the hip-to-ankle line, so the solver
                // bends each knee the way it points at rest.
                int hip = gryphonRig.Hips[side];
                Vector3 thigh = bones[hip + 1].localPosition, shin = bones[hip + 2].localPosition;
                restAnkles[side] = Root.InverseTransformPoint(bones[hip + 2].position);
                gryphonLegPoles[side] = Vector3.ProjectOnPlane(thigh, thigh + shin).normalized;
            }
        }
        else if (cliffGlider)
        {
            // The head rest point seeds the ground trail. Tail distances start from the neck's
            // horizontal length and add 82% of each link's length. For example, a 0.5 neck and 0.3
            // links give 0.746, 0.992 and so on.
            groundHeadRest = Root.InverseTransformPoint(bones[1].position);
            float length = Vector3.ProjectOnPlane(bones[1].localPosition, Vector3.up).magnitude;
            for (int i = 0; i < GliderTailCount; i++)
            {
                gliderTailRest[i] = bones[GliderTailStart + i].localPosition;
                length += gliderTailRest[i].magnitude * 0.82f;
                groundTailDistance[i] = length;
            }
        }
        else
        {
            // Bones 9 and 15 are the ankles of the two legs whose hips ApplyPose places at bones 7
            // and 13. The zero-dt ApplyPose gives the default kind its rest pose before the first
            // frame.
            restAnkles[0] = Root.InverseTransformPoint(bones[9].position);
            restAnkles[1] = Root.InverseTransformPoint(bones[15].position);
            ApplyPose(0f);
        }
    }

    /// <summary>
    /// Turns true 0.22 s after a peck starts, near the peak of the pounce pulses. It also stays
    /// true at any time after that, including when no peck is in progress.
    /// </summary>
    internal bool MeleeAtContact => peckTime >= 0.22f;

    /// <summary>
    /// Enforces a 0.58 s cooldown measured from the previous start. It returns false, and leaves
    /// the running peck untouched, while the cooldown is running.
    /// </summary>
    internal bool BeginPeck()
    {
        if (peckTime < 0.58f) return false;
        peckTime = 0f;
        return true;
    }

    /// <summary>
    /// Applies the hidden state to the main skin, the melee skin and the tack together. The early
    /// return skips redundant updates.
    /// </summary>
    internal void HideForFirstPerson(bool hide)
    {
        if (skin.forceRenderingOff == hide) return;
        skin.forceRenderingOff = hide;
        if (meleeSkin != null) meleeSkin.forceRenderingOff = hide;
        if (tack != null) tack.SetHidden(hide);
    }

    /// <summary>
    /// Only bats have a batFlap, so this may be called only on a bat mount.
    /// </summary>
    internal void BatAttackPose(bool echo) => batFlap.StartAttack(echo);

    /// <summary>
    /// Both values persist until the next call and are read by the jaw and idle code. A nonzero
    /// value suppresses the peck-driven jaw curve.
    /// </summary>
    internal void SetMouthCharge(float charge, float discharge)
    {
        chargeOpen = charge;
        strikeOpen = discharge;
    }

    internal void SetBreathAim(Vector3 aim) => breathAim = aim;

    /// <summary>
    /// Clamped to 0..1. ApplyGryphonPose reads it only while grounded, where it lowers and pitches
    /// the body into a crouch.
    /// </summary>
    internal void SetGryphonJumpCharge(float charge) =>
        gryphonJumpCharge = Mathf.Clamp01(charge);

    /// <summary>
    /// Starts the landing sag. touchdown falls by 2.2 per second, about 0.45 s in total, and the
    /// sag curve sin((1-t)π)·t is zero at both ends of that decay.
    /// </summary>
    internal void TouchDown() => touchdown = 1f;

    /// <summary>
    /// Per-frame entry point. Bats return after delegating; every other kind updates the shared
    /// idle and peck clocks first, then the cliff glider branches off. Gryphons and the default
    /// kind share the flight smoothing below.
    /// </summary>
    internal void Pose(bool airborne, float steer, Vector3 velocity = default, bool landing = false,
        float takeoffTime = 1f, float landingFlare = 0f, float dive = 0f, bool followsPitch = false,
        float gryphonGlide = 0f, bool gryphonJump = false, float dashProgress = 0f)
    {
        if (IsBat)
        {
            // Bats allow up to 0.2 s per frame. The fold blend shape is rewritten only when it
            // differs by more than 0.05, so small changes do not trigger a skin update every
            // frame.
            batFlap.Pose(Mathf.Min(Time.deltaTime, 0.2f), airborne, landing,
                landingFlare, gryphonGlide, steer, velocity, followsPitch);
            if (Mathf.Abs(skin.GetBlendShapeWeight(0) - batFlap.FoldWeight) > 0.05f)
                skin.SetBlendShapeWeight(0, batFlap.FoldWeight);
            return;
        }
        // dt is capped at 0.05 so a hitch cannot overshoot the smoothing. settle = 1 − e^(−6·dt)
        // keeps the lerp rate independent of frame rate; at 60 fps it is about 0.095.
        float dt = Mathf.Min(Time.deltaTime, 0.05f);
        float settle = 1f - Mathf.Exp(-6f * dt);
        float horizontalSpeed = new Vector2(velocity.x, velocity.z).magnitude;
        // Idle weight is 1 at 0.05 m/s or less and 0 at 0.55 m/s or more. For example, 0.3 m/s
        // gives 0.5. It is always zero in the air or while landing.
        float idle = airborne || landing ? 0f
            : 1f - Mathf.InverseLerp(0.05f, 0.55f, horizontalSpeed);
        idleBlend = Mathf.Lerp(idleBlend, idle, settle);
        // The idle clock advances only in proportion to idleness, so gestures pause mid-way when
        // the mount starts walking.
        idleClock = Mathf.Repeat(idleClock + dt * idle, IdleCycle);
        peckTime += dt;
        if (IsCliffGlider)
        {
            PoseCliffGlider(airborne, steer, velocity, horizontalSpeed, landing,
                followsPitch, dt, settle, gryphonGlide);
            return;
        }
        // Vertical speed is divided by 4 and clamped, so climbing at 2 m/s gives 0.5 and any dive
        // faster than 4 m/s gives −1.
        float climb = Mathf.Clamp(velocity.y / 4f, -1f, 1f);
        // Wing motion starts only 0.21 s after takeoff. It blends in at 3.8 per second and out at
        // 1.65 per second, so folding after landing takes about 0.6 s.
        bool strokeSettled = airborne && takeoffTime >= 0.21f;
        airBlend = Mathf.MoveTowards(airBlend, strokeSettled ? 1f : 0f,
            (strokeSettled ? 3.8f : 1.65f) * dt);
        launchCoil = airborne ? Pulse(takeoffTime, 0f, 0.13f, 0.33f) : 0f;
        touchdown = Mathf.MoveTowards(touchdown, 0f, dt * 2.2f);
        gait = Mathf.Lerp(gait, airborne ? 0f : Mathf.InverseLerp(0.06f, 1.05f, horizontalSpeed), settle);
        if (IsGryphon)
            gryphonRun = Mathf.Lerp(gryphonRun, airborne ? 0f
                : Mathf.InverseLerp(3.2f, 7.8f, horizontalSpeed), settle);
        // Direction and stride update only while moving, so a stopped mount keeps its last walk
        // direction. The gait clock advances one cycle per stride of distance; 3 m/s with a 1.52
        // stride gives about 1.97 cycles per second.
        if (!airborne && horizontalSpeed > 0.08f)
        {
            walkDirection = Root.InverseTransformDirection(
                new Vector3(velocity.x, 0f, velocity.z) / horizontalSpeed);
            strideLength = IsGryphon ? Mathf.Lerp(1.48f, 3.45f, gryphonRun)
                : Mathf.Lerp(1.52f, 1.89f, Mathf.InverseLerp(3f, 5.4f, horizontalSpeed));
            gaitClock = Mathf.Repeat(gaitClock +
                Mathf.Min(Time.deltaTime, 0.08f) * horizontalSpeed / strideLength, 1f);
        }
        // Horizontal speed between 5.5 and 12 maps smoothly to 0..0.94. This becomes the glide
        // target in level flight and is reduced while climbing.
        float drive = Mathf.SmoothStep(0f, 0.94f, Mathf.InverseLerp(5.5f, 12f, horizontalSpeed));
        float target = airborne
            ? (landing ? 0.87f : drive * (1f - Mathf.Max(0f, climb)))
            : 0f;
        // For gryphons the speed-based glide is cut to 42%, so the glide input mostly decides the
        // pose. The default kind takes whichever of the two is larger.
        if (IsGryphon && airborne && !landing)
            target = Mathf.Max(gryphonGlide, target * 0.42f);
        else if (airborne && !landing)
            target = Mathf.Max(target, gryphonGlide);
        float nextDive = airborne && !landing ? dive : 0f;
        // A gryphon leaving a dive relaxes at rate 3.8 instead of 6, so it pulls out of the dive
        // pose more slowly than it enters.
        float diveSettle = IsGryphon && nextDive < diveBlend && !landing
            ? 1f - Mathf.Exp(-3.8f * dt) : settle;
        diveBlend = Mathf.Lerp(diveBlend, nextDive, diveSettle);
        // Diving forces the glide pose up to 96% of the dive blend, which keeps the wings from
        // flapping mid-dive.
        target = Mathf.Max(target, diveBlend * 0.96f);
        glideBlend = Mathf.Lerp(glideBlend, target, 1f - Mathf.Exp(-3f * dt));
        bank = Mathf.Lerp(bank, airborne ? -steer * 24f : 0f, settle);
        float glidePitch = -climb * 16f;
        // Above 1 m/s, pitch follows the flight path angle. For example, velocity (0, −5, 5) gives
        // atan2(−5, 5) = −45°, negated to +45° of nose-down X rotation. It is clamped short of
        // vertical.
        if (followsPitch && velocity.sqrMagnitude > 1f)
            glidePitch = Mathf.Clamp(-Mathf.Atan2(velocity.y,
                horizontalSpeed) * Mathf.Rad2Deg, -88f, 88f);
        pitch = Mathf.Lerp(pitch, airborne ? (landing ? -10f : glidePitch) : 0f, settle);
        // The legs tuck between 0.24 and 0.72 s after takeoff. Landing undoes the tuck as
        // landingFlare rises from 0.15 to 0.85.
        float safeTuck = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.24f, 0.72f, takeoffTime));
        float landed = landing ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.85f, landingFlare)) : 0f;
        float tucked = airborne ? safeTuck * (1f - landed) * Mathf.Lerp(0.86f, 1f, drive) : 0f;
        tuck = Mathf.Lerp(tuck, tucked, settle);
        flare = Mathf.Lerp(flare, airborne && landing ? landingFlare : 0f, settle);
        effort = Mathf.Lerp(effort, airborne ? Mathf.Max(0f, climb) : 0f, settle);

        // flightTime drives the stroke phase and advances only while the wings are active, faster
        // with climbing effort.
        if (strokeSettled || airBlend > 0f)
            flightTime += dt * Mathf.Lerp(1.35f, 1.82f, effort);
        if (IsGryphon)
        {
            // Hover weight is 1 below 1.5 m/s of forward speed in Root space and 0 above 7 m/s. It
            // speeds up the wing cycle and widens the stroke.
            Vector3 local = Root.InverseTransformDirection(velocity);
            gryphonHover = Mathf.Lerp(gryphonHover,
                1f - Mathf.InverseLerp(1.5f, 7f, Mathf.Abs(local.z)), settle);
            gryphonLateral = Mathf.Lerp(gryphonLateral,
                airborne && !landing ? Mathf.Clamp(local.x / 6f, -1f, 1f) : 0f, settle);
            float visibleRudder = Mathf.Clamp(steer * 0.7f + gryphonLateral * 0.45f, -1f, 1f);
            gryphonTailTurn = Mathf.Lerp(gryphonTailTurn, airborne ? visibleRudder : 0f, settle);
            gryphonTailFollow = Mathf.Lerp(gryphonTailFollow, gryphonTailTurn, 1f - Mathf.Exp(-4f * dt));
            if (strokeSettled || airBlend > 0f)
                gryphonWingCycle = Mathf.Repeat(gryphonWingCycle + dt *
                    Mathf.Lerp(0.96f, 1.3f, Mathf.Max(gryphonHover, effort)), 1f);
            // Jump pose follows vertical speed: −16 m/s gives −0.64, +24 m/s gives 1, and 4 m/s
            // sits halfway at 0.18.
            float up = gryphonJump ? Mathf.Lerp(-0.64f, 1f,
                Mathf.InverseLerp(-16f, 24f, velocity.y)) : 0f;
            gryphonJumpPose = Mathf.Lerp(gryphonJumpPose, up, 1f - Mathf.Exp(-7f * dt));
            gryphonJumpMotion = Mathf.Lerp(gryphonJumpMotion, gryphonJump ? 1f : 0f, settle);
            // The square root makes the dash pose rise quickly early in the dash; 25% progress
            // already gives 0.5.
            gryphonDashPose = Mathf.Lerp(gryphonDashPose,
                Mathf.Sqrt(dashProgress), 1f - Mathf.Exp(-12f * dt));
            // The spring pulse (0–0.40 s) and the drive pulse (0.14–0.73 s) overlap, so a jump
            // moves from coiling into pushing.
            float jumpSpring = gryphonJump ? Pulse(takeoffTime, 0f, 0.14f, 0.40f) : 0f;
            float jumpDrive = gryphonJump ? Pulse(takeoffTime, 0.14f, 0.33f, 0.73f) : 0f;
            ApplyGryphonPose(airborne, landing, jumpSpring, jumpDrive, dt);
        }
        else ApplyPose(dt);
    }

    /// <summary>
    /// forward is horizontal speed, response is the shared settle factor, and coast is the external
    /// glide input. flightTime here is a 0..1 cycle fraction, unlike the radian-scaled clock
    /// ApplyPose uses.
    /// </summary>
    void PoseCliffGlider(bool airborne, float steer, Vector3 velocity, float forward,
        bool landing, bool followsPitch, float dt, float response, float coast)
    {
        float descentPitch = followsPitch ? -Mathf.Atan2(velocity.y, forward) * Mathf.Rad2Deg : 0f;
        pitch = Mathf.Lerp(pitch, airborne ? Mathf.Clamp(descentPitch, -65f, 65f) : 0f, response);
        bank = Mathf.Lerp(bank, airborne ? -22f * steer : 0f, response);
        airBlend = Mathf.Lerp(airBlend, airborne ? 1f : 0f, response);
        // flapDemand is 1 when slow (3 m/s or less) or climbing (6 m/s up or more), which means
        // flapping. Fast level flight lowers it; for example, 8 m/s level gives 0.5, so the glide
        // target is 0.5.
        float flapDemand = Mathf.Max(1f - Mathf.InverseLerp(3f, 13f, forward),
            Mathf.InverseLerp(0f, 6f, velocity.y));
        glideBlend = Mathf.Lerp(glideBlend, landing ? 0.72f : Mathf.Max(coast, 1f - flapDemand), response);
        flightTime = Mathf.Repeat(flightTime + dt * Mathf.Lerp(0.95f, 1.85f, flapDemand), 1f);
        float wing = airBlend * (1f - glideBlend);
        float stroke = GliderStroke(flightTime) * wing;
        // The idle weight fades out as the mount takes off and while the jaw is open for a strike.
        float idle = idleBlend * (1f - Mathf.SmoothStep(0f, 1f, airBlend)) * (1f - strikeOpen);
        float settle = Mathf.Sin(idleClock * Mathf.PI * 0.5f) * idle;
        float scan = (IdleHold(2f, 3.1f, 4.5f, 6f) - IdleHold(12f, 13.5f, 15f, 17f)) * idle;
        float crest = Pulse(idleClock, 8f, 8.55f, 9.6f) * idle;
        float pounce = Pulse(peckTime, 0.09f, 0.22f, 0.43f);
        float strike = Pulse(peckTime, 0f, 0.11f, 0.24f);

        // Clearing the trail while airborne makes the next grounded frame reseed it as a straight
        // line behind the head.
        if (airborne)
        {
            gliderTailPhase = Mathf.Repeat(gliderTailPhase +
                dt * Mathf.Lerp(0.65f, 1.05f, 1f - glideBlend), 1f);
            groundTrailCount = 0;
        }
        else AdvanceGroundTrail(velocity);

        Quaternion bodyLocal = Quaternion.Euler(pitch - 3.6f * stroke, 0f, bank);
        Vector3 terrainNormal = airborne ? Vector3.up : SampleGliderNormal();
        Vector3 tilt = groundTilt.Follow(terrainNormal, 18f, dt, 4f, 28f);
        Quaternion terrainLocal = Quaternion.FromToRotation(Vector3.up,
            Root.InverseTransformDirection(tilt));
        // Terrain tilt is applied in full on the ground and fades out as airBlend rises, so the
        // body levels in flight.
        bodyLocal = Quaternion.Slerp(bodyLocal, terrainLocal * bodyLocal, 1f - airBlend);
        bones[0].localRotation = bodyLocal;
        bones[0].localPosition = bodyRest + Vector3.up * (0.08f * stroke);
        // The seat keeps 68% of the counter-rotation to the body. The rider therefore tilts only
        // about a third as much as the body.
        Seat.localRotation = Quaternion.Slerp(Quaternion.Inverse(bodyLocal),
                                              Quaternion.identity, 0.32f);

        float peckFree = 1f - Mathf.Max(pounce, strike);
        bones[1].localRotation = Quaternion.Euler(-0.28f * pitch + 5f * strikeOpen + 23f * pounce - 14f * strike -
            3f * settle - 2f * Mathf.Abs(scan) * peckFree, 10f * scan * peckFree, -0.35f * bank + 2f * scan);
        // A charge or discharge holds the jaw open and overrides the peck curve. Without one, the
        // jaw follows the peck envelope up to 44°. The muzzle appears once either opening is
        // visible.
        float jaw = Mathf.Max(20f * strikeOpen, 13f * chargeOpen);
        float closingPeck = Mathf.Max(20f * strikeOpen, 44f * MeleeJawEnvelope(peckTime));
        bool openingJaw = strikeOpen > 0f || chargeOpen > 0f;
        bones[2].localRotation = Quaternion.Euler(openingJaw ? jaw : closingPeck, 0f, 0f);
        ShowMeleeMuzzle(openingJaw ? jaw > 1f : MeleeJawEnvelope(peckTime) > 0.022f);

        // The grounded tail loop below adds world offsets to bone positions, so resetting the
        // positions first stops those offsets from accumulating.
        for (int i = 0; i < GliderTailCount; i++) bones[GliderTailStart + i].localPosition = gliderTailRest[i];
        PoseGliderTail(airborne, velocity, dt, idle);

        float restingLift = 0f;
        if (!airborne)
        {
            float support = float.NegativeInfinity;
            // In the buoyant pose, bones 7–10 rest on the ground. The body moves by the largest
            // gap between ground and contact point, clamped between 0.48 down and 0.32 up.
            if (cliffBuoyantPose)
            {
                for (int i = 7; i < 11; i++)
                {
                    Vector3 paw = bones[i].TransformPoint(groundContactPoints[i]);
                    if (FindFootSupport(paw, out RaycastHit hit))
                        support = Mathf.Max(support, hit.point.y - paw.y);
                }
                if (!float.IsNegativeInfinity(support))
                    restingLift = Mathf.Clamp(support + 0.008f, -0.48f, 0.32f) * (1f - airBlend);
            }
            else
            {
                // Otherwise the first tail links, bones 3–7, act as the belly. The body can drop
                // up to 0.95 to reach lower ground or rise up to 0.32.
                for (int i = 3; i <= 7; i++)
                {
                    Vector3 point = bones[i].TransformPoint(gliderUnderside[i]);
                    if (FindGliderGround(point, out RaycastHit hit))
                        support = Mathf.Max(support, hit.point.y - point.y);
                }
                if (!float.IsNegativeInfinity(support))
                    restingLift = Mathf.Clamp(support + 0.025f, -0.95f, 0.32f) * (1f - airBlend);
            }
        }
        groundBodyOffset = Mathf.Lerp(groundBodyOffset, restingLift, response);
        bones[0].localPosition += Vector3.up * groundBodyOffset;

        // Only the last three links (bones 8–10) drape individually. Each is raised by how far the
        // ground sits above its underside, smoothed at rate 15 so it eases over bumps.
        for (int i = 5; i < GliderTailCount; i++)
        {
            int tail = GliderTailStart + i;
            float lower = 0f;
            if (!airborne && !cliffBuoyantPose)
            {
                Vector3 barb = bones[tail].TransformPoint(gliderUnderside[tail]);
                if (FindGliderGround(barb, out RaycastHit hit))
                    lower = Mathf.Clamp(hit.point.y + 0.03f - barb.y, 0f, 0.75f) * (1f - airBlend);
            }
            gliderLowerLinks[i] = Mathf.Lerp(gliderLowerLinks[i], lower,
                1f - Mathf.Exp(-15f * dt));
            if (!cliffBuoyantPose)
                bones[tail].position += Vector3.up * gliderLowerLinks[i];
        }

        const float wingOffset = 0.08f, shoulderOffset = 0.17f;
        // The wing chains start at bones 11 and 14. Middle and outer segments lag the cycle by
        // 0.08 and 0.17, which sends a ripple out toward the tip.
        for (int s = 0; s < 2; s++)
        {
            int wingBone = 11 + 3 * s;
            float dir = s == 0 ? -1f : 1f;
            float bow = Mathf.Repeat(flightTime - wingOffset, 1f);
            float shoulder = Mathf.Repeat(flightTime - shoulderOffset, 1f);
            float recover = Mathf.Sin(Mathf.InverseLerp(0.39f, 1f, bow) * Mathf.PI) * wing;
            float lead = Mathf.Sin(Mathf.InverseLerp(0.39f, 1f, shoulder) * Mathf.PI) * wing;
            float roll = airBlend * steer * 6f;
            float crestFold = crest * (s == 0 ? 1f : 0.6f);
            bones[wingBone].localRotation = Quaternion.Euler(0f, dir * (1f - airBlend) * 18f,
                dir * (stroke * 35f - airBlend * 24f + 1.4f * settle + 3.4f * crestFold) + roll);
            bones[wingBone + 1].localRotation = Quaternion.Euler(0f, dir * recover * 17f,
                dir * (11f * GliderStroke(bow) * wing + 7f * recover - 2.8f * crestFold));
            bones[wingBone + 2].localRotation = Quaternion.Euler(-17f * lead, dir * lead * 11f,
                dir * (9f * GliderStroke(shoulder) * wing - 8f * lead));
        }
    }

    /// <summary>
    /// Ignored for any kind other than the cliff glider.
    /// </summary>
    internal void SetCliffBuoyancy(bool active)
    {
        if (IsCliffGlider) cliffBuoyantPose = active;
    }

    /// <summary>
    /// The jaw stays closed for 0.018 s, opens smoothly by 0.145 s, holds until 0.215 s, and closes
    /// by 0.345 s. For example, at 0.08 s the input is (0.08−0.018)/0.127 ≈ 0.49, which smooths to
    /// about 0.48.
    /// </summary>
    static float MeleeJawEnvelope(float age)
    {
        if (age < 0.145f)
            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.018f, 0.145f, age));
        if (age <= 0.215f) return 1f;
        return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.215f, 0.345f, age));
    }

    /// <summary>
    /// The ray starts 1.15 above the point and reaches 1.25 below it. Surfaces steeper than about
    /// 62.6° (normal.y of 0.46 or less) are rejected as walls.
    /// </summary>
    bool FindGliderGround(Vector3 point, out RaycastHit hit)
    {
        return Physics.Raycast(point + Vector3.up * 1.15f, Vector3.down, out hit, 2.4f,
                solidMask, QueryTriggerInteraction.Ignore)
            && hit.normal.y > 0.46f;
    }

    /// <summary>
    /// For each tail bone, it collects vertices weighted at least 0.38 to that bone and sorts them
    /// by height. It drops the lowest few percent as outliers and averages the next band. For 200
    /// vertices on a front link, it keeps indices 7–18. The result is stored in bind space at the
    /// bone's index.
    /// </summary>
    static Vector3[] FindGliderUnderside(Vector3[] vertices, BoneWeight[] weights, Matrix4x4[] bind)
    {
        List<Vector3>[] samples = new List<Vector3>[GliderTailCount];
        for (int i = 0; i < samples.Length; i++) samples[i] = new List<Vector3>();
        for (int i = 0; i < vertices.Length; i++)
        {
            int index = weights[i].boneIndex0 - GliderTailStart;
            if (index >= 0 && index < samples.Length && weights[i].weight0 >= 0.38f)
                samples[index].Add(vertices[i]);
        }
        Vector3[] points = new Vector3[bind.Length];
        for (int i = 0; i < samples.Length; i++)
        {
            List<Vector3> values = samples[i];
            int bone = GliderTailStart + i;
            if (values.Count == 0) continue;
            values.Sort((a, b) => a.y.CompareTo(b.y));
            int discard = Mathf.FloorToInt(values.Count * (i >= 5 ? 0.012f : 0.035f));
            int keep = Mathf.Min(values.Count, Mathf.Max(discard + 1,
                Mathf.CeilToInt(values.Count * (i >= 5 ? 0.05f : 0.095f))));
            Vector3 sum = Vector3.zero;
            for (int j = discard; j < keep; j++) sum += values[j];
            points[bone] = bind[bone].MultiplyPoint3x4(sum / (keep - discard));
        }
        return points;
    }

    /// <summary>
    /// The downstroke runs over phase 0–0.39, going from +1 to −1, and the upstroke returns to +1.
    /// The values match at 0 and 1, so the cycle wraps without a jump.
    /// </summary>
    static float GliderStroke(float cycle)
    {
        if (cycle < 0.39f) return Mathf.SmoothStep(1f, -1f, cycle / 0.39f);
        return Mathf.SmoothStep(-1f, 1f, Mathf.InverseLerp(0.39f, 1f, cycle));
    }

    /// <summary>
    /// On the first grounded frame, or after a jump of more than 1.8 units, the trail is seeded as
    /// a straight line behind the head along Root.forward. Index 0 is the head, and each step
    /// backward around the ring lies one spacing further behind.
    /// </summary>
    void AdvanceGroundTrail(Vector3 velocity)
    {
        Vector3 root = Root.position;
        float travelled = Vector3.ProjectOnPlane(root - groundLastRoot, Vector3.up).magnitude;
        groundLastRoot = root;
        Vector3 head = Root.TransformPoint(groundHeadRest);
        if (groundTrailCount == 0 || travelled > 1.8f)
        {
            groundTrailCount = GroundTrailCapacity;
            groundTrailHead = 0;
            groundTravel = 0f;
            for (int i = 0; i < GroundTrailCapacity; i++)
                groundTrail[GroundTrailCapacity - 1 - i] =
                    head - Root.forward * ((i + 1) * GroundTrailSpacing);
            groundTrail[0] = head;
            return;
        }
        // Standing still adds no points, so the tail keeps its curve while the mount idles.
        if (travelled < 0.0001f || velocity.sqrMagnitude < 0.01f) return;
        // The head point weaves sideways by up to 0.24 units, one full wave per 3.9 units of
        // travel. This gives the trail an S-shaped path.
        groundTravel = Mathf.Repeat(groundTravel + travelled, 3.9f);
        head += Root.right * (0.24f * Mathf.Sin(groundTravel / 3.9f * Mathf.PI * 2f));
        Vector3 value = groundTrail[groundTrailHead];
        Vector3 step = head - value;
        float remaining = step.magnitude;
        Vector3 direction = step.normalized;
        // Points are laid at exact spacing along the line from the last stored point toward the
        // head. Any remainder carries into the next frame because it is measured from that stored
        // point.
        while (remaining >= GroundTrailSpacing)
        {
            value += direction * GroundTrailSpacing;
            remaining -= GroundTrailSpacing;
            groundTrailHead = (groundTrailHead + 1) % GroundTrailCapacity;
            groundTrail[groundTrailHead] = value;
        }
    }

    /// <summary>
    /// Distance counts back from the newest point and interpolates between neighbouring samples.
    /// For example, 0.2 gives offset 2.35, a 35% blend between the points 2 and 3 steps back. The
    /// clamp to 126 keeps the second index inside the stored span.
    /// </summary>
    Vector3 GroundTrailPoint(float distance)
    {
        float offset = Mathf.Clamp(distance / GroundTrailSpacing, 0f, GroundTrailCapacity - 2);
        int index = Mathf.FloorToInt(offset);
        int head = (groundTrailHead + GroundTrailCapacity - index) % GroundTrailCapacity;
        int tail = (head + GroundTrailCapacity - 1) % GroundTrailCapacity;
        return Vector3.Lerp(groundTrail[head], groundTrail[tail], offset - index);
    }

    /// <summary>
    /// Measures the trail direction from 0.27 behind to 0.19 ahead of the given distance, as a yaw
    /// angle in Root space, clamped to ±limit. It returns 0 while the trail is empty.
    /// </summary>
    float GroundTrailYaw(float distance, float limit)
    {
        if (groundTrailCount == 0) return 0f;
        Vector3 local = Root.InverseTransformDirection(
            GroundTrailPoint(Mathf.Max(0f, distance - 0.19f)) - GroundTrailPoint(distance + 0.27f));
        return Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -limit, limit);
    }

    /// <summary>
    /// The turn rate needs a heading from the previous frame taken while airborne. Because the flag
    /// records the current airborne state, the first frame in the air, and every grounded frame,
    /// reads a rate of 0.
    /// </summary>
    void PoseGliderTail(bool airborne, Vector3 velocity, float dt, float idle)
    {
        float heading = Root.eulerAngles.y;
        float turnRate = gliderHeadingSampled && dt > 0f
            ? Mathf.DeltaAngle(previousGliderHeading, heading) / dt : 0f;
        gliderHeadingSampled = airborne;
        previousGliderHeading = heading;
        float settle = 1f - Mathf.Exp(-15f * dt);
        gliderTurnRate = Mathf.Lerp(gliderTurnRate, turnRate, settle);
        gliderTailPitch = Mathf.Lerp(gliderTailPitch, pitch, 1f - Mathf.Exp(-3f * dt));
        Vector3 local = Root.InverseTransformDirection(velocity);
        // Rudder combines turn rate and sideslip. For example, turning at 50°/s gives 6°, and
        // sliding sideways adds the opposite yaw. The result is clamped to ±12°.
        float rudder = Mathf.Clamp(gliderTurnRate * 0.12f - local.x * 0.72f, -12f, 12f);
        float vertical = Mathf.Clamp((gliderTailPitch - pitch) * 0.28f - pitch * 0.055f, -9f, 9f);
        Vector2 desired = airborne ? new Vector2(vertical, rudder) : Vector2.zero;
        // Running from tip to root makes each link chase the previous frame's value of the link
        // ahead of it. The bend therefore travels down the tail one link per frame.
        for (int i = GliderTailCount - 1; i >= 0; i--)
        {
            Vector2 input = i == 0 ? desired : gliderTailBend[i - 1];
            gliderTailBend[i] = Vector2.Lerp(gliderTailBend[i], input, settle);
        }
        float wing = Mathf.SmoothStep(0f, 1f, airBlend);
        float rest = 1f - wing;
        Quaternion parent = Quaternion.identity;
        float applied = 0f;
        for (int i = 0; i < GliderTailCount; i++)
        {
            int bone = GliderTailStart + i;
            // The last tail bone is bone 10, so it reuses its own offset as its direction.
            int child = Mathf.Min(bone + 1, 10);
            Vector3 direction = bones[child].localPosition;
            float t = i / (GliderTailCount - 1f);
            float travelling = (gliderTailPhase - 0.92f * t) * Mathf.PI * 2f;
            float retraction = Mathf.Lerp(3f, 8f, t) * Mathf.Lerp(1f, 0.62f, glideBlend) * wing;
            float palpitation = Mathf.Sin(travelling) * retraction;
            float free = Mathf.InverseLerp(0.48f, 1f, t);
            float still = idle * free * free * 4f * Mathf.Sin(idleClock * Mathf.PI * 0.25f - t * 1.5f);
            float curve = rest * GroundTrailYaw(groundTailDistance[i], 32f) * Mathf.Lerp(0.3f, 1f, t);
            // applied carries across links and moves at most 15° per link, which limits how
            // sharply neighbouring links can differ in ground curl.
            applied = Mathf.MoveTowards(applied, curve, 15f);
            float yawBend = gliderTailBend[i].y * Mathf.Lerp(0.55f, 1.05f, t) * wing;
            float lift = wing * (gliderTailBend[i].x * Mathf.Lerp(0.55f, 1.05f, t) +
                Mathf.Cos(travelling) * t * 2f);
            Quaternion restLook = Quaternion.LookRotation(direction, Vector3.up);
            Quaternion target = Quaternion.RotateTowards(restLook,
                Quaternion.LookRotation(Vector3.back, Vector3.up), wing * Mathf.Lerp(23f, 12f, t));
            // bent is the link's total bend in the tail's root space. Removing the parent's total
            // gives the local rotation, so each link adds only its own share.
            Quaternion bent = Quaternion.Euler(lift, yawBend + palpitation + applied + still, 0f) * target * Quaternion.Inverse(restLook);
            bones[bone].localRotation = Quaternion.Inverse(parent) * bent;
            parent = bent;
        }
    }

    /// <summary>
    /// The weights dive, dash, glide and ascent each suppress the others, so one flight pose
    /// dominates at a time. The leg loop first places each leg in its flight pose, then blends it
    /// onto the ground by groundBlend.
    /// </summary>
    void ApplyGryphonPose(bool airborne, bool landing, float launchSpring, float launchDrive, float dt)
    {
        float air = Mathf.SmoothStep(0f, 1f, airBlend);
        float rest = 1f - air;
        float dive = air * Mathf.SmoothStep(0f, 1f, diveBlend);
        float dash = airborne && !landing ? Mathf.SmoothStep(0f, 1f, gryphonDashPose) : 0f;
        float glide = air * glideBlend * (1f - dive) * (1f - dash);
        float ascent = air * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.10f, 0.93f, glideBlend))) *
            (1f - dive) * (1f - 0.3f * gryphonJumpMotion) * (1f - 0.65f * launchDrive) * (1f - 0.88f * dash);
        float cycle = gryphonWingCycle;
        float stroke = GryphonStroke(cycle);
        float drive = Mathf.Sin(gaitClock * Mathf.PI * 2f) * gait;
        float settle = Mathf.Sin(idleClock * Mathf.PI / 1.8f) * idleBlend * rest;
        float scan = (IdleHold(2f, 3f, 4.5f, 6f) - IdleHold(11f, 12f, 13.5f, 15f)) * idleBlend * rest;
        float landingSag = Mathf.Sin((1f - touchdown) * Mathf.PI) * touchdown;
        float pounce = Pulse(peckTime, 0.08f, 0.22f, 0.48f);
        float strike = Pulse(peckTime, 0f, 0.09f, 0.22f);
        float visualStrike = Mathf.Max(chargeOpen, strikeOpen);
        float standMix = landing ? Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.64f, 0.98f, flare)) : 0f;
        // On the ground, legs are fully planted. In the air, planting fades with airBlend and the
        // launch coil, and comes back through standMix late in a landing flare.
        float groundBlend = airborne ? rest * (1f - launchCoil) + air * standMix : 1f;
        Vector3 contactNormal;
        float support = SampleGryphonSupport(groundBlend, out contactNormal);
        float settleLift = 1f - Mathf.Exp(-12f * dt);
        gryphonCrouch = Mathf.Lerp(gryphonCrouch, airborne ? 0f : gryphonJumpCharge, settleLift);
        groundBodyOffset = Mathf.Lerp(groundBodyOffset, support, settleLift);

        Quaternion bodyLocal = Quaternion.Euler(
            Mathf.Lerp(pitch, -36f * gryphonJumpPose, gryphonJumpMotion) - 18f * launchSpring + 12f * launchDrive +
            10f * gryphonDashPose - 3.3f * stroke * ascent + 6f * launchCoil + 5f * landingSag + 5f * pounce -
            4f * strike + 2f * drive * gryphonRun + 4f * gryphonCrouch,
            0f, bank - 8f * gryphonLateral * air + 2.3f * drive);
        Vector3 tilt = groundTilt.Follow(contactNormal, 13f, dt, 4f, 28f);
        Quaternion terrain = Quaternion.FromToRotation(Vector3.up, Root.InverseTransformDirection(tilt));
        bodyLocal = Quaternion.Slerp(bodyLocal, terrain * bodyLocal, groundBlend);
        bones[0].localRotation = bodyLocal;
        bones[0].localPosition = bodyRest + Vector3.up *
            (stroke * ascent * 0.09f + settle * 0.018f + Mathf.Abs(drive) *
                (0.035f + 0.065f * gryphonRun) - 0.07f * gait -
                0.12f * gryphonRun - 0.14f * launchCoil - 0.12f * landingSag - 0.24f * gryphonCrouch +
                groundBodyOffset);
        Seat.localRotation = Quaternion.Slerp(Quaternion.Inverse(bodyLocal), Quaternion.identity, 0.33f);

        // The breath aim is taken into body space and turned into a pitch (±29°) and a yaw (±36°).
        // About 42% of the turn goes to the neck and 57% to the head, so together they nearly
        // reach the target.
        Vector3 headDirection = bones[0].InverseTransformDirection(breathAim);
        Vector2 breathPitchYaw = breathAim.sqrMagnitude > 0.1f
            ? new Vector2(Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(headDirection.y, -1f, 1f)) * Mathf.Rad2Deg, -29f, 29f),
                Mathf.Clamp(Mathf.Atan2(headDirection.x, headDirection.z) * Mathf.Rad2Deg, -36f, 36f))
            : Vector2.zero;
        breathHeadAngle = Vector2.Lerp(breathHeadAngle, breathPitchYaw,
            1f - Mathf.Exp(-14f * dt));
        gryphonRig.Neck.localRotation = Quaternion.Euler(-0.29f * pitch + 13f * gryphonJumpPose + 8f * pounce - 8f * strike - 5f * visualStrike + 0.42f * breathHeadAngle.x,
            9f * scan + 0.43f * breathHeadAngle.y, -0.15f * bank);
        gryphonRig.Head.localRotation = Quaternion.Euler(-0.12f * pitch + 8f * pounce + 2f * settle + 0.57f * breathHeadAngle.x,
            10f * scan + 0.56f * breathHeadAngle.y, -0.12f * bank);
        // An open charge or discharge replaces the peck curve with a wider gape, and the muzzle
        // skin is shown only for the peck curve.
        float gaugedBeak = visualStrike > 0f ? 27f * visualStrike + 5f * pounce
            : 34f * MeleeJawEnvelope(peckTime);
        gryphonRig.Jaw.localRotation = Quaternion.Euler(gaugedBeak, 0f, 0f);
        ShowMeleeMuzzle(visualStrike <= 0f && MeleeJawEnvelope(peckTime) > 0.022f);
        gryphonRig.Tail.localRotation = Quaternion.Euler(
            -pitch * 0.16f + 9f * flare + 4f * glide + 16f * gryphonJumpPose, -13f * gryphonTailTurn * air + 5f * drive, 0f);
        gryphonRig.TailMid.localRotation = Quaternion.Euler(
            5f * stroke * ascent, -10f * gryphonTailFollow * air + 4f * Mathf.Sin(gaitClock * Mathf.PI * 2f - 0.8f) * gait, 0f);
        gryphonRig.TailTip.localRotation = Quaternion.Euler(
            4f * stroke * ascent, -6f * gryphonTailFollow * air + 5f * settle, 0f);

        for (int side = 0; side < 2; side++)
        {
            float direction = side == 0 ? -1f : 1f;
            int wing = gryphonRig.Wings[side];
            // Lateral drift shifts the two wings' phases in opposite directions. Within each wing,
            // the root and tip lag by 0.11 and 0.21 of a cycle.
            float wingCycle = Mathf.Repeat(cycle + 0.045f * direction * gryphonLateral, 1f);
            float rootPhase = Mathf.Repeat(wingCycle - 0.11f, 1f);
            float tipPhase = Mathf.Repeat(wingCycle - 0.21f, 1f);
            float rootRecovery = WingRecovery(rootPhase) * ascent;
            float tipRecovery = WingRecovery(tipPhase) * ascent;
            float jumpMotion = gryphonJumpMotion * (1f - Mathf.Clamp01(Mathf.Abs(gryphonJumpPose) * 1.5f));
            bones[wing].localRotation = Quaternion.Euler(
                0f, direction * (32f * rest + 27f * dive + 23f * dash + 7f * rootRecovery - 7f * glide +
                    11f * gryphonJumpPose - 10f * jumpMotion),
                direction * (Mathf.Lerp(33f, 47f, gryphonHover) * GryphonStroke(wingCycle) * ascent -
                    18f * rest + 9f * flare + 10f * dive + 7f * glide + 5f * dash +
                    47f * launchSpring - 42f * launchDrive + settle) + 0.19f * bank);
            bones[wing + 1].localRotation = Quaternion.Euler(
                0f, direction * (11f * rest + 24f * rootRecovery + 17f * dive + 10f * glide + 23f * dash +
                    9f * gryphonJumpPose - 7f * jumpMotion),
                direction * (13f * GryphonStroke(rootPhase) * ascent - 5f * rest + 9f * rootRecovery -
                    5f * glide - 14f * dash + 14f * launchSpring - 21f * launchDrive));
            bones[wing + 2].localRotation = Quaternion.Euler(-9f * tipRecovery - 5f * glide - 9f * dash,
                direction * (3f * rest + 15f * tipRecovery + 11f * dive + 9f * glide + 15f * dash),
                direction * (14f * GryphonStroke(tipPhase) * ascent - 4f * rest -
                    11f * tipRecovery - 5f * glide - 8f * dash - 12f * launchSpring - 17f * launchDrive));
        }

        // Legs 0–1 are fore and 2–3 hind. Leg 1 is the one that strikes, and inward alternates
        // sign between left and right legs.
        for (int side = 0; side < gryphonRig.Hips.Length; side++)
        {
            int hip = gryphonRig.Hips[side];
            bool hind = side >= 2;
            float strikeLead = side == 1 ? pounce : 0f;
            float strikeLunge = side == 1 ? strike : 0f;
            float pawRetract = side == 1 ? Pulse(peckTime, 0.22f, 0.33f, 0.51f) : 0f;
            float inward = (side & 1) == 0 ? -1f : 1f;
            GryphonFlightShape.Leg leg = GryphonFlightShape.EvaluateLeg(
                side, tuck, glide, dash, gryphonHover, ascent,
                cycle, gryphonLateral, standMix);
            Vector3 flightAnkle = restAnkles[side] + new Vector3(-inward * leg.Inward,
                leg.Up, -leg.Aft);
            float tuckLaunch = gryphonJumpMotion * Mathf.Clamp01(gryphonJumpPose) * (1f - standMix);
            float stretchLaunch = gryphonJumpMotion * Mathf.Clamp01(-gryphonJumpPose * 1.35f) * (1f - standMix);
            float hindTuck = hind ? tuckLaunch * (1f - launchDrive) : 0f;
            float foreTuck = hind ? 0f : tuckLaunch;
            flightAnkle += Vector3.up * (0.11f * launchCoil + 0.14f * strikeLead + 0.20f * foreTuck +
                0.16f * hindTuck - 0.18f * stretchLaunch - (hind ? 0.20f : 0.05f) * launchSpring -
                (hind ? 0.17f : 0f) * launchDrive) +
                Vector3.forward * (0.48f * strikeLead - (hind ? 0.30f : 0.12f) * launchDrive -
                    0.13f * foreTuck + (hind ? 0.14f : 0.04f) * stretchLaunch) +
                new Vector3(0.20f * strikeLunge - 0.19f * pawRetract, 0.29f * strikeLunge + 0.09f * pawRetract,
                            -0.19f * strikeLunge + 0.10f * strikeLead - 0.18f * pawRetract);

            Transform reference = bones[0];
            // restAnkles are in Root space. Subtracting bodyRest and going through the body bone
            // makes each flight ankle ride along with the body's bob and rotation.
            Vector3 goal = reference.TransformPoint(flightAnkle - bodyRest);
            Quaternion foot = reference.rotation * Quaternion.Euler(
                leg.Pitch + 17f * foreTuck + 12f * hindTuck - 19f * strikeLead -
                18f * stretchLaunch, 0f, leg.Roll);
            Vector3 pole = reference.TransformDirection(gryphonLegPoles[side]);
            // glideShare pulls the legs into a hanging pose while hovering or gliding. Striking,
            // jumping, dashing and the landing flare each reduce it to zero.
            float glideShare = airborne
                ? air * Mathf.Lerp(0.13f, 0.42f, gryphonHover) * (1f - standMix) *
                    (1f - strikeLead) * (1f - gryphonJumpMotion) * (1f - dash)
                : 0f;
            if (glideShare > 0f)
            {
                Vector3 down = Vector3.Lerp(Vector3.down, -reference.up, 0.22f).normalized;
                Vector3 lateral = Vector3.ProjectOnPlane(pole, down).normalized;
                // If the pole lines up with the down direction, the forward axis replaces it so
                // the knee still has a bend side.
                if (lateral.sqrMagnitude < 0.001f) lateral = Vector3.ProjectOnPlane(reference.forward *
                    (hind ? 1f : -1f), down).normalized;
                pole = Vector3.Slerp(pole, lateral, glideShare);
                float stamp = Mathf.Sin(Mathf.PI * 2f * cycle - 0.5f * side) *
                    (1f - 0.72f * dash) * (1f - 0.56f * glide);
                float thighLength = bones[hip + 1].localPosition.magnitude;
                float shinLength = bones[hip + 2].localPosition.magnitude;
                Vector3 upper = (down + lateral * (hind ? 0.33f : 0.28f)).normalized;
                Vector3 lower = (down - lateral * 0.16f + reference.forward * (0.035f * stamp)).normalized;
                Vector3 closed = bones[hip].position + upper * thighLength + lower * shinLength;
                Vector3 toeAim = (down + reference.forward * (0.08f + 0.038f * stamp)).normalized;
                Quaternion closedFoot = Quaternion.FromToRotation(
                    reference.rotation * gryphonPawToeAxes[side], toeAim) * reference.rotation;
                goal = Vector3.Lerp(goal, closed, glideShare);
                foot = Quaternion.Slerp(foot, closedFoot, glideShare);
            }
            // The flight pose is applied in full first, then the ground pass below blends toward
            // the planted pose.
            AimFoot(hip, goal, foot, pole, reference.rotation, 1f);

            GryphonFootSupport paw = gryphonSupports[side];
            if (!paw.Found) continue;
            Vector3 pawUp = pawTilt[side].Follow(paw.Hit.normal, 24f, dt, 11f, 85f);
            Quaternion pawGoal = Quaternion.FromToRotation(Vector3.up, pawUp) * Root.rotation *
                Quaternion.Euler(paw.ToePitch, 0f, 0f);
            // The ankle is placed so the paw's contact vertex lands on the hit point, raised by
            // the swing lift plus a small clearance.
            Vector3 pawAnkle = paw.Hit.point - pawGoal * groundContactPoints[hip + 2] +
                Vector3.up * (paw.Lift + 0.008f);
            AimFoot(hip, pawAnkle, pawGoal, Root.TransformDirection(gryphonLegPoles[side]),
                Root.rotation, groundBlend * (1f - Mathf.Max(strikeLead, Mathf.Max(strikeLunge, pawRetract))));
        }
    }

    /// <summary>
    /// Probes each leg's stepping position and returns the average ground depth, less 0.04, clamped
    /// to −0.28..0.22 and scaled by weight. For example, depths of 0.10 and 0.02 on two legs give
    /// 0.02. Below a weight of 0.03, all lock state is cleared and it returns 0.
    /// </summary>
    float SampleGryphonSupport(float weight, out Vector3 normal)
    {
        normal = Vector3.up;
        if (weight <= 0.03f)
        {
            Array.Clear(gryphonSupports, 0, gryphonSupports.Length);
            Array.Clear(gryphonPawPlanted, 0, gryphonPawPlanted.Length);
            return 0f;
        }
        int supported = 0;
        float toeDepth = 0f;
        Vector3 accumulatedNormal = Vector3.zero;
        for (int side = 0; side < gryphonSupports.Length; side++)
        {
            float stanceFraction = Mathf.Lerp(0.67f, 0.47f, gryphonRun);
            int ankle = gryphonRig.Hips[side] + 2;
            float offset = Mathf.Lerp(gryphonRig.GaitOffsets[side],
                side == 0 ? 0f : side == 1 ? 0.16f : side == 2 ? 0.52f : 0.68f, gryphonRun);
            float phase = Mathf.Repeat(gaitClock + offset, 1f);
            float over = Mathf.InverseLerp(stanceFraction, 1f, phase);
            float limit = Mathf.Min(0.67f, strideLength * stanceFraction * 0.5f);
            // During stance the foot sweeps backward from +limit to −limit; in swing it eases
            // forward again. A stride of 1.48 with stance 0.67 gives limit 0.496.
            float progression = phase < stanceFraction ? Mathf.Lerp(limit, -limit, phase / stanceFraction)
                : Mathf.SmoothStep(-limit, limit, over);
            Vector3 groundedAnkle = Root.TransformPoint(restAnkles[side] + groundContactPoints[ankle] +
                walkDirection * (progression * gait));
            bool planting = phase < stanceFraction && gait > 0.3f && weight > 0.9f;
            // A paw that stays in stance keeps its locked x and z, unless it has drifted more than
            // about 0.58 units (squared distance 0.34), in which case it relocks at the new spot.
            if (planting && gryphonPawPlanted[side] &&
                (groundedAnkle - gryphonPlantedPaws[side]).sqrMagnitude < 0.34f)
            {
                groundedAnkle.x = gryphonPlantedPaws[side].x;
                groundedAnkle.z = gryphonPlantedPaws[side].z;
            }
            else gryphonPlantedPaws[side] = groundedAnkle;
            gryphonPawPlanted[side] = planting;
            GryphonFootSupport support = new GryphonFootSupport();
            support.Found = FindFootSupport(groundedAnkle, out support.Hit);
            float lift = Mathf.Sin(over * Mathf.PI);
            support.Lift = lift * lift * gait * (0.20f + 0.16f * gryphonRun);
            support.ToePitch = Mathf.Sin(Mathf.PI * 2f * over) * lift * gait *
                (side >= 2 ? 22f : 16f);
            gryphonSupports[side] = support;
            if (!support.Found) continue;
            supported++;
            accumulatedNormal += support.Hit.normal;
            toeDepth += support.Hit.point.y - groundedAnkle.y;
        }
        if (supported == 0) return 0f;
        normal = accumulatedNormal.normalized;
        return Mathf.Clamp(toeDepth / supported - 0.04f, -0.28f, 0.22f) * weight;
    }

    /// <summary>
    /// The downstroke runs over phase 0–0.42; otherwise this matches GliderStroke.
    /// </summary>
    static float GryphonStroke(float phase)
    {
        return phase < 0.42f ? Mathf.SmoothStep(1f, -1f, phase / 0.42f)
            : Mathf.SmoothStep(-1f, 1f, Mathf.InverseLerp(0.42f, 1f, phase));
    }

    /// <summary>
    /// Zero during the downstroke, then one sine hump across the upstroke, peaking at phase 0.71.
    /// </summary>
    static float WingRecovery(float phase)
    {
        return Mathf.Sin(Mathf.PI * Mathf.InverseLerp(0.42f, 1f, phase));
    }

    /// <summary>
    /// flightTime is scaled to radians here. At the 1.35–1.82 rate set in Pose, this gives about
    /// 1.4–1.9 wing beats per second.
    /// </summary>
    void ApplyPose(float dt)
    {
        float wing = Mathf.SmoothStep(0f, 1f, airBlend);
        float strokeTime = flightTime * 6.5f;
        float phase = Mathf.Repeat(strokeTime / (Mathf.PI * 2f), 1f);
        float recover = Mathf.InverseLerp(0.39f, 1f, phase);
        float bounce = Mathf.Sin(recover * Mathf.PI);
        float ascent = wing * (1f - glideBlend);
        float stroke = phase < 0.39f
            ? Mathf.SmoothStep(1f, -1f, phase / 0.39f)
            : Mathf.SmoothStep(-1f, 1f, recover);
        float rest = 1f - wing;
        float drive = Mathf.Sin(gaitClock * Mathf.PI * 2f) * gait;
        float landingSag = Mathf.Sin((1f - touchdown) * Mathf.PI) * touchdown;
        float pounce = Pulse(peckTime, 0.10f, 0.225f, 0.49f);
        float strike = Pulse(peckTime, 0f, 0.085f, 0.17f);
        // Idle breathing and glances are held back while walking, launching, pecking or charging,
        // so they do not fight those motions.
        float breathIdle = rest * idleBlend * (1f - gait) * (1f - launchCoil) *
            (1f - Mathf.Max(pounce, Mathf.Max(strike, Mathf.Max(chargeOpen, strikeOpen))));
        float settle = Mathf.Sin(idleClock * Mathf.PI * 2f / 3f) * breathIdle;
        float scan = (
            IdleHold(0.8f, 1.27f, 2.18f, 2.86f) -
            IdleHold(6.2f, 6.62f, 7.71f, 8.45f) +
            0.72f * IdleHold(15.5f, 16f, 17.1f, 17.9f)) * breathIdle;
        float bob = (
            Pulse(idleClock, 10.1f, 10.37f, 10.74f) -
            0.45f * Pulse(idleClock, 10.6f, 10.83f, 11.25f)) * breathIdle;

        float bodyPitch = pitch - stroke * ascent * 4.5f + settle * 1.4f + launchCoil * 8f + landingSag * 7f +
            5f * pounce - 4f * strike;
        Quaternion bodyLocal = Quaternion.Euler(bodyPitch, 0f, bank + 2.8f * drive);
        bones[0].localRotation = bodyLocal;
        bones[0].localPosition = bodyRest +
            Vector3.up * (stroke * ascent * 0.095f + settle * 0.027f + Mathf.Abs(drive) * 0.046f -
                0.135f * gait * rest - 0.045f * rest - 0.14f * launchCoil - 0.13f * landingSag) +
            Vector3.forward * (0.11f * pounce);
        Seat.localRotation = Quaternion.Slerp(Quaternion.Inverse(bodyLocal), Quaternion.identity, 0.28f);

        // Uses the deepest gap under the two feet and only lowers the body, by up to 0.32. It
        // applies only while standing still, because gait fades it out.
        float groundDepth = 0f;
        if (rest > 0.03f)
            for (int side = 0; side < 2; side++)
            {
                int ankle = 9 + 6 * side;
                Vector3 point = Root.TransformPoint(restAnkles[side] + groundContactPoints[ankle]);
                if (FindFootSupport(point, out RaycastHit hit))
                    groundDepth = Mathf.Min(groundDepth, hit.point.y - point.y);
            }
        bones[0].localPosition += Vector3.up * (Mathf.Max(-0.32f, groundDepth) * rest * (1f - gait));

        bones[1].localRotation = Quaternion.Euler(
            -bodyPitch * 0.43f + stroke * ascent * 3f + 28f * pounce - 16f * strike,
            -bank * 0.22f + 12f * scan,
            -bank * 0.22f);
        bones[2].localRotation = Quaternion.Euler(
            -bodyPitch * 0.2f - stroke * ascent * 1.6f + 21f * pounce - 13f * strike + settle * 1.7f,
            -bank * 0.16f + 17f * scan, -bank * 0.29f + 6f * scan);
        bones[16].localRotation = Quaternion.Euler(
            19f * Mathf.Max(chargeOpen, strikeOpen) + 5f * pounce, 0f, 0f);

        for (int side = 0; side < 2; side++)
        {
            // The wing chains start at bones 4 and 10. The legs hang off the same chain at offsets
            // +3 to +5 (hips 7 and 13).
            int wingBone = 4 + 6 * side;
            float sideSign = side == 0 ? -1f : 1f;
            // With a motion source, scripted elevations take over as the glide blend rises;
            // without one, a fixed elevation is used.
            Vector3 scriptedElevation = motion != null
                ? motion.Elevations(side, flightTime, 1f, effort) : new Vector3(7f, 0f, 0f);
            Vector3 strokeElevation = new Vector3(
                Mathf.Lerp(34f, 45f, effort) * stroke,
                7f * Mathf.Cos(strokeTime - 0.68f) + 9f * bounce,
                11f * Mathf.Cos(strokeTime - 1.22f) - 13f * bounce);
            if (motion != null)
            {
                Vector3 shoulderElevation = motion.Elevations(side, flightTime, 0f, effort);
                strokeElevation.y += 0.12f * shoulderElevation.y;
                strokeElevation.z += 0.12f * shoulderElevation.z;
            }
            Vector3 elevation = Vector3.Lerp(strokeElevation, scriptedElevation, glideBlend);
            float idleZ = Mathf.Lerp(-26f, -12f + elevation.x + 12f * flare, wing);
            float idleY = Mathf.Lerp(-8f, -5f + elevation.y, wing);
            float idleX = Mathf.Lerp(24f, 3f + elevation.z + 7f * flare, wing);
            float active = bounce * ascent;

            bones[wingBone].localRotation = Quaternion.Euler(
                0f,
                sideSign * Mathf.Lerp(34f, -5f * flare + 32f * diveBlend, wing) + sideSign * 4f * active,
                sideSign * (idleZ + settle * 1.15f + launchCoil * 7f + 5f * bob) +
                bank * 0.19f);
            bones[wingBone + 1].localRotation = Quaternion.Euler(
                0f,
                sideSign * Mathf.Lerp(31f, 4f * flare + 19f * diveBlend, wing) + sideSign * 17f * active,
                sideSign * (idleY - 4f * bob));
            bones[wingBone + 2].localRotation = Quaternion.Euler(
                -16f * active,
                sideSign * Mathf.Lerp(12f, 0f, wing) + sideSign * 12f * active,
                sideSign * (idleX + 6f * bob));
            float engageTuck = ascent * tuck;
            float enter = Mathf.Sin(strokeTime - 0.42f + side * 0.22f) * engageTuck;
            float ramp = Mathf.Sin(strokeTime - 1.14f + side * 0.22f) * engageTuck;
            float release = Mathf.Sin(strokeTime - 1.72f + side * 0.22f) * engageTuck;
            float exposedFlare = flare * (1f - tuck);
            float rightDrive = sideSign * drive;
            float hindLift = Mathf.Max(0f, rightDrive);
            bones[wingBone + 3].localRotation = Quaternion.Euler(
                57f * tuck - 11f * exposedFlare + 4f * enter + 22f * rightDrive - 12f * launchCoil - 10f * landingSag,
                sideSign * 2.5f * exposedFlare,
                bank * tuck * 0.09f - sideSign * (7f * tuck + 3f * exposedFlare));
            bones[wingBone + 4].localRotation = Quaternion.Euler(
                50f * tuck + 9f * exposedFlare + 6f * ramp + 24f * hindLift + 16f * launchCoil +
                    18f * landingSag, 0f, 0f);
            bones[wingBone + 5].localRotation = Quaternion.Euler(
                10f * tuck + 11f * exposedFlare - 4f * release - 14f * hindLift - 5f * launchCoil,
                sideSign * 3f * exposedFlare, -bank * tuck * 0.07f);
            // Legs are planted only when the wings are mostly folded, and the launch coil loosens
            // the plant.
            if (rest > 0.03f) PlantFoot(side, wingBone + 3, rest * (1f - launchCoil * 0.55f), dt);
        }
        bones[3].localRotation = Quaternion.Euler(
            -pitch * 0.55f + 10f * flare - stroke * ascent * 7f,
            -bank * 0.47f + 2f * settle,
            -bank * 0.28f + 3f * drive);
    }

    /// <summary>
    /// The two legs run half a cycle apart with a 0.63 stance fraction. If the ray misses, a second
    /// ray is tried 34% of the way toward the Root centre at the same height. If that also misses,
    /// the leg keeps its current pose.
    /// </summary>
    void PlantFoot(int side, int hipIndex, float blend, float dt)
    {
        Vector3 restPosition = restAnkles[side];
        float progress = Mathf.Repeat(gaitClock + 0.5f * side, 1f);
        float stance = 0.63f;
        float over = Mathf.InverseLerp(stance, 1f, progress);
        float limit = strideLength * stance * 0.5f;
        float forwardOffset = progress < stance
            ? Mathf.Lerp(limit, -limit, progress / stance)
            : Mathf.SmoothStep(-limit, limit, over);
        float visibleLift = Mathf.Sin(over * Mathf.PI) * gait * 0.22f;
        Vector3 ankle = Root.TransformPoint(restPosition + walkDirection * (forwardOffset * gait));
        Vector3 anchor = groundContactPoints[hipIndex + 2];
        Vector3 groundPoint = ankle + Root.TransformVector(anchor);
        if (!FindFootSupport(groundPoint, out RaycastHit support))
        {
            Vector3 nearby = Vector3.Lerp(groundPoint,
                Root.position + Vector3.up * (groundPoint.y - Root.position.y), 0.34f);
            if (!FindFootSupport(nearby, out support)) return;
        }
        Vector3 tilt = pawTilt[side].Follow(support.normal, 24f, dt, 11f, 85f);
        Quaternion footGoal = Quaternion.FromToRotation(Vector3.up, tilt) * Root.rotation;
        ankle = support.point - footGoal * anchor + Vector3.up * (visibleLift + 0.006f);
        AimFoot(hipIndex, ankle, footGoal, Root.forward, Root.rotation, blend);
    }

    /// <summary>
    /// Two-bone solver using the law of cosines. For thigh 0.5, shank 0.4 and reach 0.6, along =
    /// (0.25−0.16+0.36)/1.2 = 0.375 and across ≈ 0.331, the knee's offset toward bendAxis. Reach is
    /// clamped so the triangle always exists. World rotations are set from hip to knee to shin, so
    /// each parent is placed before its child.
    /// </summary>
    void AimFoot(int hipIndex, Vector3 ankle, Quaternion footGoal, Vector3 bendAxis,
        Quaternion reference, float blend)
    {
        Transform hip = bones[hipIndex], knee = bones[hipIndex + 1], shin = bones[hipIndex + 2];
        float thigh = knee.localPosition.magnitude, shank = shin.localPosition.magnitude;
        Vector3 offset = ankle - hip.position;
        if (offset.sqrMagnitude < 0.0001f) return;
        Vector3 direction = offset.normalized;
        float reach = Mathf.Clamp(offset.magnitude, Mathf.Abs(thigh - shank) + 0.005f, thigh + shank - 0.001f);
        float along = (thigh * thigh - shank * shank + reach * reach) / (2f * reach);
        float across = Mathf.Sqrt(Mathf.Max(0f, thigh * thigh - along * along));
        Vector3 side = Vector3.ProjectOnPlane(bendAxis, direction).normalized;
        Vector3 kneePosition = hip.position + direction * along + side * across;
        Vector3 footPosition = hip.position + direction * reach;
        Quaternion hipRotation = Quaternion.FromToRotation(reference * knee.localPosition,
            kneePosition - hip.position) * reference;
        Quaternion kneeRotation = Quaternion.FromToRotation(reference * shin.localPosition,
            footPosition - kneePosition) * reference;
        hip.rotation = Quaternion.Slerp(hip.rotation, hipRotation, blend);
        knee.rotation = Quaternion.Slerp(knee.rotation, kneeRotation, blend);
        shin.rotation = Quaternion.Slerp(shin.rotation, footGoal, blend);
    }

    /// <summary>
    /// For each leg, it takes vertices weighted at least 0.75 to the ankle bone, in bind space, and
    /// averages the 20 with the largest z. The direction of that average becomes the toe axis, or
    /// forward when there are too few.
    /// </summary>
    static Vector3[] FindGryphonToeAxes(Vector3[] vertices, BoneWeight[] weights,
        Matrix4x4[] bindPoses, int[] hips)
    {
        Vector3[] axes = new Vector3[hips.Length];
        for (int side = 0; side < hips.Length; side++)
        {
            int toe = hips[side] + 2;
            List<Vector3> toenails = new List<Vector3>();
            for (int i = 0; i < vertices.Length; i++)
            {
                if (weights[i].boneIndex0 != toe || weights[i].weight0 < 0.75f) continue;
                toenails.Add(bindPoses[toe].MultiplyPoint3x4(vertices[i]));
            }
            toenails.Sort((a, b) => b.z.CompareTo(a.z));
            Vector3 mean = Vector3.zero;
            for (int i = 0; i < Mathf.Min(20, toenails.Count); i++) mean += toenails[i];
            axes[side] = mean.sqrMagnitude < 0.001f ? Vector3.forward : mean.normalized;
        }
        return axes;
    }

    /// <summary>
    /// Entries start at zero, so a vertex replaces an entry only if it sits below the bone's origin
    /// in bind space. Only vertices weighted at least 0.75 to their main bone count.
    /// </summary>
    static Vector3[] FindGroundContactPoints(Vector3[] vertices, BoneWeight[] weights, Matrix4x4[] bindPoses)
    {
        Vector3[] points = new Vector3[bindPoses.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            BoneWeight weight = weights[i];
            if (weight.weight0 < 0.75f) continue;
            int bone = weight.boneIndex0;
            Vector3 bindPosition = bindPoses[bone].MultiplyPoint3x4(vertices[i]);
            if (bindPosition.y < points[bone].y) points[bone] = bindPosition;
        }
        return points;
    }

    /// <summary>
    /// Probe offsets in Root space for the glider's ground normal: centre, front, back and both
    /// sides.
    /// </summary>
    static readonly Vector3[] GliderSupportOffsets =
    {
        Vector3.zero, Vector3.forward * 0.7f, Vector3.back * 0.8f,
        Vector3.left * 0.5f, Vector3.right * 0.5f
    };

    struct GryphonFootSupport { public bool Found; public RaycastHit Hit; public float Lift, ToePitch; }

    /// <summary>
    /// The centre hit counts twice, so a single edge probe cannot tip the average far. If every
    /// probe misses, the result is straight up.
    /// </summary>
    Vector3 SampleGliderNormal()
    {
        Vector3 normal = Vector3.zero;
        foreach (Vector3 offset in GliderSupportOffsets)
        {
            Vector3 start = Root.TransformPoint(offset) - Vector3.up * 1.25f;
            if (FindFootSupport(start, out RaycastHit hit))
                normal += hit.normal * (offset == Vector3.zero ? 2f : 1f);
        }
        return normal.sqrMagnitude > 0f ? normal.normalized : Vector3.up;
    }

    /// <summary>
    /// The ray starts 0.64 above the point and reaches 1.01 below it. Slopes steeper than about 66°
    /// (normal.y of 0.4 or less) do not count as footing.
    /// </summary>
    bool FindFootSupport(Vector3 ankle, out RaycastHit support)
    {
        Vector3 start = ankle + Vector3.up * 0.64f;
        return Physics.Raycast(start, Vector3.down, out support,
                   1.65f, solidMask, QueryTriggerInteraction.Ignore) &&
               support.normal.y > 0.4f;
    }

    /// <summary>
    /// Ramps from 0 to 1 between start and ready, holds, then ramps back to 0 between release and
    /// end, all on the idle clock. For example, IdleHold(2, 3.1, 4.5, 6) at 2.55 gives 0.5.
    /// </summary>
    float IdleHold(float start, float ready, float release, float end)
    {
        return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, ready, idleClock)) *
            (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(release, end, idleClock)));
    }

    /// <summary>
    /// Gives 0 at or before start, 1 at peak and 0 at or after end, smoothed at both edges. For
    /// example, Pulse(t, 0.09, 0.22, 0.43) at 0.325 gives 0.5.
    /// </summary>
    static float Pulse(float time, float start, float peak, float end)
    {
        float raw = time < peak
            ? Mathf.InverseLerp(start, peak, time)
            : 1f - Mathf.InverseLerp(peak, end, time);
        return Mathf.SmoothStep(0f, 1f, raw);
    }

    /// <summary>
    /// Destroying Root removes the bones, the seat and both renderers. The mesh, material and
    /// texture are separate assets, so they are destroyed explicitly.
    /// </summary>
    internal void Destroy()
    {
        UnityEngine.Object.Destroy(Root.gameObject);
        if (tack != null) tack.ReleaseMaterials();
        if (meleeMuzzle != null) meleeMuzzle.Destroy();
        UnityEngine.Object.Destroy(mesh);
        UnityEngine.Object.Destroy(material);
        UnityEngine.Object.Destroy(albedo);
    }

    /// <summary>
    /// Reads three floats in x, y, z order.
    /// </summary>
    static Vector3 ReadVector(BinaryReader reader)
    {
        return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}
