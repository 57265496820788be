/*
 * Samples the Valkyrie prefab's Fly and Glide clips once and turns them into wing angles. Load
 * copies the prefab's bone hierarchy into a hidden clone and drives it with each clip through a
 * Track. It returns null with a status message when anything is missing or the wings barely move.
 * Each Track stores the elevations of three wing segments per side at 48 points of its clip, along
 * with their ranges. Elevations mixes the two tracks into three angles for a given time, glide
 * amount and effort.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

internal sealed partial class ValkyrieMotion {
    const int Samples = 48;
    readonly Track fly, glide;

    ValkyrieMotion(Track fly, Track glide) { this.fly = fly; this.glide = glide; }

    /// <summary>
    /// plumageShader may be set even when null is returned, because it is read before the clips are
    /// checked. The soft reference is released on every path inside the try.
    /// </summary>
    internal static ValkyrieMotion Load(Player player, out Shader plumageShader, out string status) {
        plumageShader = null;
        SoftReferenceableAssets.SoftReference<GameObject> reference = player.m_valkyrie;
        reference.Load();
        try {
            GameObject prefab = reference.Asset;
            if (prefab == null) { status = "Valkyrie prefab unavailable; using original raven flight poses."; return null; }
            SkinnedMeshRenderer source = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (source != null && source.sharedMaterial != null) plumageShader = source.sharedMaterial.shader;
            foreach (Animator animator in prefab.GetComponentsInChildren<Animator>(true)) {
                if (animator.runtimeAnimatorController == null) continue;
                AnimationClip[] clips = animator.runtimeAnimatorController.animationClips;
                AnimationClip fly = System.Array.Find(clips, clip => clip.name == "Fly");
                AnimationClip glide = System.Array.Find(clips, clip => clip.name == "Glide");
                if (fly == null || glide == null) continue;
                Dictionary<string, Transform> joints = new Dictionary<string, Transform>();
                // Only transforms are copied, keyed by name so the wing bones can be looked up. A
                // missing bone name throws KeyNotFoundException, which the outer catch turns into
                // the status.
                Transform root = CopyHierarchy(animator.transform, null, joints);
                // Keeps the clone out of the hierarchy and scene saves, and the finally destroys
                // it however this block exits.
                root.gameObject.hideFlags = HideFlags.HideAndDontSave;
                try {
                    Animator sampler = root.gameObject.AddComponent<Animator>();
                    sampler.avatar = animator.avatar;
                    sampler.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    Transform spine = joints["spine2"];
                    Transform[,] chains = new Transform[2, 4];
                    for (int side = 0; side < 2; ++side) {
                        string prefix = side == 0 ? "l_arm" : "r_arm";
                        chains[side, 0] = joints[prefix + "0"]; chains[side, 1] = joints[prefix + "1"];
                        chains[side, 2] = joints[prefix + "2"]; chains[side, 3] = joints[prefix + "2_feathers"];
                    }
                    Track flyTrack = new Track(fly, sampler, spine, chains);
                    Track glideTrack = new Track(glide, sampler, spine, chains);
                    // Rejects a Fly clip whose shoulder swings less than 10 degrees on either
                    // side, which also keeps NormalizedStroke from dividing by a near-zero range.
                    if (flyTrack.Range(0, 0) < 10f || flyTrack.Range(1, 0) < 10f) {
                        status = string.Format("Valkyrie clips loaded but shoulder motion was {0:F1}/{1:F1} degrees; using original raven poses.",
                            flyTrack.Range(0, 0), flyTrack.Range(1, 0));
                        return null;
                    }
                    status = string.Format("Valkyrie Fly and Glide sampled in game (Fly shoulder sweep {0:F0}/{1:F0} degrees).",
                        flyTrack.Range(0, 0), flyTrack.Range(1, 0));
                    return new ValkyrieMotion(flyTrack, glideTrack);
                } finally { Object.Destroy(root.gameObject); }
            }
            status = "Valkyrie animator has no Fly and Glide clips; using original raven flight poses.";
            return null;
        } catch (System.Exception error) { status = "Valkyrie motion unavailable: " + error.Message; return null; }
        finally { reference.Release(); }
    }

    internal Vector3 Elevations(int side, float time, float glideAmount, float effort) {
        Vector3 powered = fly.At(side, time), gliding = glide.At(side, time);
        float stroke = NormalizedStroke(side, time), swell = NormalizedStroke(side, time - .080f),
            feathers = NormalizedStroke(side, time - .17f);
        // The stroke swings the shoulder up to 31–42 degrees either way, depending on effort. The
        // elbow and feather terms lag the stroke by 0.08 s and 0.17 s, and each is clamped to ±20
        // degrees.
        Vector3 flapping = new Vector3(stroke * Mathf.Lerp(31f, 42f, effort),
            Mathf.Clamp((powered.y - fly.Center(side, 1)) * .38f + swell * 14f, -20f, 20f),
            Mathf.Clamp((powered.z - fly.Center(side, 2)) * .22f + feathers * 14f, -20f, 20f));
        // The glide pose holds the shoulder 7 degrees up, with only small deviations from the
        // clip's middle pose.
        Vector3 overhead = new Vector3(
            Mathf.Clamp((gliding.x - glide.Center(side, 0)) * .8f, -8f, 8f) + 7f,
            Mathf.Clamp((gliding.y - glide.Center(side, 1)) * .65f, -8f, 8f),
            Mathf.Clamp((gliding.z - glide.Center(side, 2)) * .55f, -7f, 7f));
        // A glideAmount of 0 gives pure flapping and 1 gives the glide pose; Lerp clamps values
        // outside that range.
        return Vector3.Lerp(flapping, overhead, glideAmount);
    }

    float NormalizedStroke(int side, float time) {
        // Maps the shoulder angle to −1..1 around the middle of its range: with a range of 10 to
        // 50 degrees, 40 gives (40 − 30) × 2 / 40 = 0.5.
        return Mathf.Clamp((fly.At(side, time).x - fly.Center(side, 0)) * 2f / fly.Range(side, 0), -1f, 1f);
    }

    static Transform CopyHierarchy(Transform source, Transform parent, Dictionary<string, Transform> joints) {
        Transform copy = new GameObject(source.name).transform;
        copy.SetParent(parent, false); copy.localPosition = source.localPosition;
        copy.localRotation = source.localRotation; copy.localScale = source.localScale;
        joints[source.name] = copy;
        for (int child = 0; child < source.childCount; ++child) CopyHierarchy(source.GetChild(child), copy, joints);
        return copy;
    }

    sealed class Track {
        readonly float length;
        /// <summary>
        /// For each side and sample, holds the shoulder elevation, then the elbow and feather
        /// segments' elevations relative to the segment inside them.
        /// </summary>
        readonly Vector3[,] frames = new Vector3[2, Samples];
        readonly float[,] min = new float[2, 3], max = new float[2, 3];

        internal Track(AnimationClip clip, Animator sampler, Transform reference, Transform[,] joints) {
            length = clip.length;
            PlayableGraph graph = PlayableGraph.Create("WelviVik wing sample");
            try {
                // Manual mode moves the graph only when Evaluate is called, so each sample
                // reflects exactly the time just set.
                graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                AnimationClipPlayable playable = AnimationClipPlayable.Create(graph, clip);
                AnimationPlayableOutput.Create(graph, "Wings", sampler).SetSourcePlayable(playable);
                graph.Play();
                for (int frame = 0; frame < Samples; ++frame) {
                    playable.SetTime(length * frame / Samples);
                    graph.Evaluate();
                    for (int side = 0; side < 2; ++side) {
                        float shoulder = Angle(reference, joints[side, 0], joints[side, 1]);
                        float elbow = Angle(reference, joints[side, 1], joints[side, 2]);
                        float feathers = Angle(reference, joints[side, 2], joints[side, 3]);
                        Vector3 sample = new Vector3(shoulder, elbow - shoulder, feathers - elbow);
                        frames[side, frame] = sample;
                        for (int axis = 0; axis < 3; ++axis) {
                            min[side, axis] = frame == 0 ? sample[axis] : Mathf.Min(min[side, axis], sample[axis]);
                            max[side, axis] = frame == 0 ? sample[axis] : Mathf.Max(max[side, axis], sample[axis]);
                        }
                    }
                }
            } finally { graph.Destroy(); }
        }

        internal Vector3 At(int side, float time) {
            // Time wraps by clip length, including negative times. With a 1.2 s clip, 1.5 s
            // becomes 0.25 of the loop, which is sample 12, and the last sample blends back into
            // the first.
            float position = Mathf.Repeat(time / length, 1f) * Samples;
            int first = (int)position;
            return Vector3.Lerp(frames[side, first], frames[side, (first + 1) % Samples], position - first);
        }
        internal float Range(int side, int axis) { return max[side, axis] - min[side, axis]; }
        internal float Center(int side, int axis) { return (min[side, axis] + max[side, axis]) * .5f; }

        static float Angle(Transform spine, Transform from, Transform to) {
            Vector3 local = spine.InverseTransformDirection(to.position - from.position);
            // Elevation in degrees above the spine's horizontal plane, from −90 to 90; a local
            // direction of (1, 1, 0) gives 45.
            return Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
        }
    }
}
