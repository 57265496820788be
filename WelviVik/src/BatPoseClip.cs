/*
 * Loads one baked bat pose clip from an embedded resource. The resource holds a 4-byte tag, a bone
 * count that must match the caller's skeleton, a frame count and a frame rate. After those comes a
 * table of little-endian floats: for each frame and bone, a quaternion (x, y, z, w) and then a
 * position.
 */
using System.IO;
using System.Text;
using UnityEngine;

internal sealed class BatPoseClip {
  internal readonly int Frames;
  internal readonly float Fps;
  internal readonly Quaternion[,] Rotation;
  internal readonly Vector3[,] Position;

  internal BatPoseClip(string resource, int bones) {
    using var stream = typeof(BatPoseClip).Assembly.GetManifestResourceStream(resource);
    if (stream == null) throw new InvalidDataException("Missing bat pose resource: " + resource);
    using var reader = new BinaryReader(stream, Encoding.ASCII);
    // Reject a resource built for a different skeleton.
    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "BFL1" || reader.ReadInt32() != bones)
      throw new InvalidDataException("Incorrect bat skeleton in " + resource);
    Frames = reader.ReadInt32();
    Fps = reader.ReadSingle();
    // Frames must be 2–256 and Fps must be in (0, 120]; the negated comparisons also reject NaN.
    if (Frames < 2 || Frames > 256 || !(Fps > 0) || !(Fps <= 120))
      throw new InvalidDataException("Invalid bat pose timing in " + resource);
    Position = new Vector3[Frames, bones];
    Rotation = new Quaternion[Frames, bones];
    // The table is frame-major; a stream that is too short makes ReadSingle throw
    // EndOfStreamException.
    for (int frame = 0; frame < Frames; frame++)
    for (int bone = 0; bone < bones; bone++) {
      Rotation[frame, bone] = new Quaternion(
        reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
      Position[frame, bone] = new Vector3(
        reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
  }
}
