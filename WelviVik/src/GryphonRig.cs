/*
 * Resolves the gryphon's bones by name into fields, and stores the wing and hip bones as indices
 * into bones. A missing name throws KeyNotFoundException, and a named transform that is not in
 * bones gets index -1.
 */
using UnityEngine;

internal sealed class GryphonRig {
  internal readonly Transform Mouth, Eyes, Neck, Head, Jaw;
  internal readonly Transform Tail, TailMid, TailTip;
  internal readonly int[] Wings, Hips;
  /// <summary>
  /// Offsets follow the Hips order: the fore legs at 0 and 0.5, the hind legs at 0.75 and 0.25.
  /// </summary>
  internal readonly float[] GaitOffsets = { 0f, 0.5f, 0.75f, 0.25f };

  internal GryphonRig(System.Collections.Generic.Dictionary<string, Transform> names, Transform[] bones) {
    Mouth = names["Mouth"]; Eyes = names["Eyes"]; Neck = names["Neck"];
    Head = names["Head"]; Jaw = names["Jaw"];
    Tail = names["Tail"]; TailMid = names["TailMid"]; TailTip = names["TailTip"];
    Wings = new[] { System.Array.IndexOf(bones, names["LeftWing"]), System.Array.IndexOf(bones, names["RightWing"]) };
    Hips = new[] { System.Array.IndexOf(bones, names["LeftForeHip"]), System.Array.IndexOf(bones, names["RightForeHip"]),
      System.Array.IndexOf(bones, names["LeftHindHip"]), System.Array.IndexOf(bones, names["RightHindHip"]) };
  }
}
