/*
 * Drives the bat's four-limbed walk from two baked pose clips, then bends the limbs onto uneven
 * terrain. Advance turns ground speed into a blend amount toward the walk clip. It also moves a
 * shared cycle by the distance the root actually travelled, and that cycle picks the frame pair
 * Sample interpolates. FitTerrain reuses the cycle and amount to lift swinging limbs, pin stance
 * limbs to their last spot and raycast each contact to the ground. It then tilts, raises or drops
 * the body and runs a two-bone solve per limb through PlacePad.
 */
using UnityEngine;

internal sealed class BatGroundGait {
  /// <summary>
  /// Ground distance that moves the cycle one full loop; Advance adds travel / Stride, so 0.45
  /// units of travel advances it half a cycle.
  /// </summary>
  internal const float Stride = 0.9f;
  /// <summary>
  /// Per-limb state: the three chain bones, a pad offset in End's local space, the pad's standing
  /// root-local position, this frame's ground target, the spot held while planted, and the limb's
  /// phase offset, stance fraction and current lift.
  /// </summary>
  private sealed class Contact {
    internal Transform Upper, Middle, End;
    internal Vector3 Marker, Neutral, Desired, Planted;
    internal bool Hit, IsPlanted;
    internal float Touchdown, Stance, Clearance;
  }
  private readonly BatPoseClip walk;
  private readonly BatPoseClip stand;
  private readonly Transform root, body;
  private readonly int solidMask;
  private readonly Contact[] contacts;
  /// <summary>
  /// cycle stays in [0,1); amount runs from 0 (stand only) to 1 (walk only); supportHeight and
  /// reachDrop are smoothed body offsets carried between frames.
  /// </summary>
  private float cycle, amount, supportHeight, reachDrop, strideHeading;
  /// <summary>
  /// Frame pair and blend factor set by Advance and read by Sample.
  /// </summary>
  private int first, second;
  private float fraction;
  /// <summary>
  /// direction is the travel heading in root space; previousRoot lets Advance measure how far the
  /// root moved since its last call.
  /// </summary>
  private Vector3 direction = Vector3.forward, previousRoot;
  private MountGroundTilt groundTilt;
  private bool wasGrounded;

  internal BatGroundGait(Transform[] bones, Transform body, int mask) {
    this.body = body;
    root = body.parent;
    solidMask = mask;
    // Both clips must have exactly one entry per bone, in the same order as bones, because
    // BatPoseClip rejects a resource with a different bone count.
    stand = new BatPoseClip("wayfarer-bat.stand", bones.Length);
    walk = new BatPoseClip("wayfarer-bat.walk", bones.Length);
    var named = new System.Collections.Generic.Dictionary<string, Transform>();
    for (int i = 0; i < bones.Length; i++) {
      // Every bone starts in the stand pose, so the neutral pad positions measured below come from
      // standing.
      bones[i].localPosition = stand.Position[0, i];
      bones[i].localRotation = stand.Rotation[0, i];
      // Add throws on a duplicate bone name, and the lookups below throw if a needed wing or leg
      // bone is absent.
      named.Add(bones[i].name, bones[i]);
    }
    // Slots 0–1 hold the wing contacts (left, right) and slots 2–3 the feet; each right limb
    // touches down half a cycle after its left partner.
    contacts = new Contact[4];
    for (int side = 0; side < 2; side++) {
      string suffix = side == 0 ? ".L" : ".R";
      contacts[side] = new Contact {
        Upper = named["UpperWing" + suffix],
        Middle = named["ForeWing" + suffix],
        End = named["Finger1" + suffix],
        Touchdown = 0.22f + 0.5f * side, Stance = 0.69f,
        Marker = new Vector3(side == 0 ? 0.057f : -0.057f, -0.144f, 0.09f)
      };
      contacts[side + 2] = new Contact {
        Upper = named["Thigh" + suffix],
        Middle = named["Shin" + suffix],
        End = named["Foot" + suffix],
        Touchdown = 0.5f * side, Stance = 0.62f,
        Marker = side == 0 ? new Vector3(0.012f, -0.219f, 0.039f) : new Vector3(0.008f, -0.225f, -0.044f)
      };
    }
    // FitTerrain compares each live pad's root-space z against this standing value to tell how far
    // the limb has swung.
    foreach (var contact in contacts)
      contact.Neutral = root.InverseTransformPoint(contact.End.TransformPoint(contact.Marker));
  }

  internal void Advance(float dt, bool grounded, Vector3 velocity) {
    // Only horizontal root-local motion counts; airborne frames report zero speed, so the blend
    // decays back toward standing.
    Vector3 local = root.InverseTransformDirection(velocity);
    local.y = 0;
    float speed = grounded ? local.magnitude : 0;
    // The target is 0 below speed 0.04 and 1 above 0.42, and speed 0.23 gives 0.5. Each call
    // closes 1 - e^(-12·dt) of the gap, about 18% per step at 60 fps.
    amount = Mathf.Lerp(amount, Mathf.InverseLerp(0.04f, 0.42f, speed), 1 - Mathf.Exp(-12 * dt));
    if (speed > 0.035f) {
      float heading = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
      // The heading turns at most 500 degrees per second, so a full reversal takes about 0.36 s.
      strideHeading = Mathf.MoveTowardsAngle(strideHeading, heading, 500 * dt);
      direction = Quaternion.Euler(0, strideHeading, 0) * Vector3.forward;
      Vector3 travel = Vector3.ProjectOnPlane(root.position - previousRoot, Vector3.up);
      // The cycle does not advance on the first grounded frame after air, or for a jump of one
      // unit or more in one frame, so it never leaps.
      if (wasGrounded && travel.sqrMagnitude < 1)
        cycle = Mathf.Repeat(cycle + travel.magnitude / Stride, 1);
    }
    previousRoot = root.position;
    wasGrounded = grounded;
    // Wraps across the clip's end: with 16 frames and cycle 0.97, phase is 15.52, so frames 15 and
    // 0 blend at 0.52.
    float phase = cycle * walk.Frames;
    first = (int)phase;
    second = (first + 1) % walk.Frames;
    fraction = phase - first;
  }

  /// <summary>
  /// Blends the walk pose between the chosen frames, then mixes from the single stand frame toward
  /// it by amount; at amount 0 only the stand pose shows.
  /// </summary>
  internal void Sample(int joint, out Quaternion rotation, out Vector3 position) {
    var gait = Quaternion.Slerp(walk.Rotation[first, joint], walk.Rotation[second, joint], fraction);
    var gaitPos = Vector3.Lerp(walk.Position[first, joint], walk.Position[second, joint], fraction);
    rotation = Quaternion.Slerp(stand.Rotation[0, joint], gait, amount);
    position = Vector3.Lerp(stand.Position[0, joint], gaitPos, amount);
  }

  internal void FitTerrain(float dt, float weight) {
    // Fitting stops when weight is negligible or the root's x scale is below 0.95. Planted state
    // and smoothed offsets reset, so fitting restarts from scratch when it resumes.
    if (weight < 0.02f || root.lossyScale.x < 0.95f) {
      foreach (var contact in contacts) contact.IsPlanted = false;
      supportHeight = 0; reachDrop = 0; groundTilt = default;
      return;
    }
    // Rays start 1.1 above this assumed ground level and reach 2.15 down, so they find ground from
    // 1.1 above to 1.05 below it.
    float groundY = root.position.y - 1.25f;
    float support = 0;
    Vector3 normal = Vector3.zero;
    int touched = 0;
    foreach (var limb in contacts) {
      Vector3 pointNow = limb.End.TransformPoint(limb.Marker);
      Vector3 reference = root.InverseTransformPoint(pointNow);
      // Phase counts from this limb's touchdown: below Stance the limb is in stance, and above it
      // stancePhase runs 0 to 1 through the swing.
      float phase = Mathf.Repeat(cycle - limb.Touchdown, 1);
      float stancePhase = Mathf.InverseLerp(limb.Stance, 1, phase);
      float sine = Mathf.Sin(stancePhase * Mathf.PI);
      // Swing lift follows sin², peaking mid-swing at 0.22 for the wing contacts (Stance 0.69) and
      // at 0.13 for the feet (Stance 0.62), scaled by amount.
      limb.Clearance = amount * sine * sine * (limb.Stance > 0.65f ? 0.22f : 0.13f);
      // The pad's forward swing is re-aimed along the travel direction, so sideways or backward
      // walking steps that way instead of along the body axis.
      float compression = reference.z - limb.Neutral.z;
      reference += (direction - Vector3.forward) * compression;
      var initial = root.TransformPoint(reference);
      // A limb is pinned only while walking clearly (amount above 0.6), at weight above 0.92,
      // during its stance phase.
      bool planted = amount > 0.6f && weight > 0.92f && phase < limb.Stance;
      // A planted pad keeps its stored horizontal spot until it drifts 0.5 units or more away.
      // Then, or on a new plant, the spot is taken again.
      if (planted && limb.IsPlanted && (initial - limb.Planted).sqrMagnitude < 0.25f) {
        initial.x = limb.Planted.x; initial.z = limb.Planted.z;
      } else
        limb.Planted = initial;
      limb.IsPlanted = planted;
      // A normal.y of 0.45 or less, which is slopes steeper than about 63 degrees, counts as a
      // miss.
      limb.Hit = Physics.Raycast(new Vector3(initial.x, groundY + 1.1f, initial.z),
        Vector3.down, out var hit, 2.15f, solidMask, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.45f;
      if (!limb.Hit) continue;
      limb.Desired = hit.point + Vector3.up * (limb.Clearance + 0.006f);
      // Support adds up each hit's height above the assumed ground level; it is averaged below to
      // raise or lower the body.
      support += hit.point.y - groundY;
      normal += hit.normal;
      touched++;
    }
    // The summed hit normal, or up when nothing was hit, passes through groundTilt and tilts the
    // body in proportion to weight.
    Vector3 desiredNormal = groundTilt.Follow(touched == 0 ? Vector3.up : normal.normalized, 19f, dt, 4f, 28f);
    body.rotation = (Quaternion.Slerp(Quaternion.identity,
      Quaternion.FromToRotation(Vector3.up, desiredNormal), weight)) * body.rotation;
    // Height and reach changes need at least one hit, which also keeps the average below from
    // dividing by zero.
    if (touched == 0) return;

    float smooth = 1 - Mathf.Exp(-12 * dt);
    supportHeight = Mathf.Lerp(supportHeight, Mathf.Clamp(support / touched, -0.25f, 0.25f), smooth);
    body.position += Vector3.up * (supportHeight * weight);
    // When a planted limb would overreach, the body may need to drop.
    // Estimate the vertical offset analytically, then let the IK place precisely.
    float required = 0;
    foreach (var contact in contacts) {
      if (!contact.Hit || !contact.IsPlanted) continue;
      var shoulder = contact.Upper.position;
      float reach = Vector3.Distance(shoulder, contact.Middle.position)
        + Vector3.Distance(contact.Middle.position, contact.End.TransformPoint(contact.Marker));
      float horizontal = Mathf.Min(Vector3.ProjectOnPlane(contact.Desired - shoulder, Vector3.up).magnitude,
        reach * 0.88f);
      // The vertical room left after the horizontal span (capped at 88% of reach) is how far below
      // the shoulder the pad can sit. With reach 1 and span 0.6 that is 0.8·0.97 ≈ 0.78, so a pad
      // 0.9 below needs a 0.12 drop.
      float verticalReach = Mathf.Sqrt(Mathf.Max(0, reach * reach - horizontal * horizontal)) * 0.97f;
      required = Mathf.Max(required, shoulder.y - contact.Desired.y - verticalReach);
    }
    // The largest drop any limb needs, capped at 0.22, is smoothed faster (rate 20) than the
    // support height (rate 12).
    reachDrop = Mathf.Lerp(reachDrop, Mathf.Clamp(required, 0, 0.22f), 1 - Mathf.Exp(-20 * dt));
    body.position -= Vector3.up * (reachDrop * weight);
    foreach (var limb in contacts)
      if (limb.Hit) {
        // The solve runs after both body moves, so it works from final shoulder positions.
        PlacePad(limb, limb.Desired, weight);
        if (!limb.IsPlanted) continue;
        // Planted pads get a second ray from where the solve put them, and another solve if they
        // sit more than 0.009 off the floor.
        Vector3 markerNow = limb.End.TransformPoint(limb.Marker);
        if (Physics.Raycast(markerNow + Vector3.up * 0.5f, Vector3.down, out var contactHit, 1.1f,
            solidMask, QueryTriggerInteraction.Ignore) && contactHit.normal.y > 0.45f) {
          float floorY = contactHit.point.y + 0.006f;
          if (Mathf.Abs(markerNow.y - floorY) > 0.009f)
            PlacePad(limb, new Vector3(markerNow.x, floorY, markerNow.z), weight);
        }
      }
  }

  /// <summary>
  /// Caps the pad's move at 0.3 horizontally and 0.42 vertically and scales it by weight. It then
  /// places the elbow by the law of cosines in the current bend plane, turns Upper to meet that
  /// elbow and turns Middle to aim the pad at the target.
  /// </summary>
  private static void PlacePad(Contact limb, Vector3 desired, float weight) {
    Vector3 padWorld = limb.End.TransformPoint(limb.Marker);
    Vector3 target = desired - padWorld;
    Vector3 horizontal = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(target, Vector3.up), 0.3f);
    target = (horizontal + Vector3.up * Mathf.Clamp(target.y, -0.42f, 0.42f)) * weight;
    // Moves under 4 mm are skipped.
    if (target.sqrMagnitude < 0.000016f) return;
    Vector3 root = limb.Upper.position, mid = limb.Middle.position, end = padWorld + target;
    float upper = Vector3.Distance(root, mid), fore = Vector3.Distance(mid, padWorld);
    // Just under full length, so the chain is never asked to lock straight.
    float maxReach = upper + fore - 0.001f;
    // The vertical part is kept within reach, and the horizontal part gets whatever length is
    // left.
    float vertical = Mathf.Clamp(end.y - root.y, -maxReach, maxReach);
    float spread = Mathf.Sqrt(Mathf.Max(0, maxReach * maxReach - vertical * vertical));
    Vector3 outward = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(end - root, Vector3.up), spread)
      + Vector3.up * vertical;
    if (outward.sqrMagnitude < 0.0001f) return;
    Vector3 axis = outward.normalized;
    // The distance stays between |upper - fore| and full reach, so the two bones can always form a
    // triangle.
    float distance = Mathf.Clamp(outward.magnitude, Mathf.Abs(upper - fore) + 0.001f, maxReach);
    // The bend comes from the current elbow position; a chain lying along the axis has no bend
    // plane and is left as it is.
    Vector3 polar = Vector3.ProjectOnPlane(mid - root, axis);
    if (polar.sqrMagnitude < 0.00001f) return;
    // Worked case: upper 0.5, fore 0.4 and distance 0.6 give (0.25 - 0.16 + 0.36) / 1.2 = 0.375
    // along the axis, with the elbow sqrt(0.25 - 0.1406) ≈ 0.33 off it.
    float alongAxis = (upper * upper - fore * fore + distance * distance) / (2 * distance);
    Vector3 elbow = root + axis * alongAxis + polar.normalized * Mathf.Sqrt(Mathf.Max(0, upper * upper - alongAxis * alongAxis));
    // These are world-space delta rotations, so Middle's position and the pad are read again only
    // after Upper has turned.
    limb.Upper.rotation = Quaternion.FromToRotation(mid - root, elbow - root) * limb.Upper.rotation;
    Vector3 middleNow = limb.Middle.position;
    limb.Middle.rotation = Quaternion.FromToRotation(limb.End.TransformPoint(limb.Marker) - middleNow,
      root + axis * distance - middleNow) * limb.Middle.rotation;
  }
}
