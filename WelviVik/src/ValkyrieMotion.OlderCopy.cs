/*
 * Samples the wing joints of the Valkyrie model's Fly and Glide clips into lookup tables and turns
 * them into per-side wing angles. Load resolves the soft-referenced prefab and takes a shader from
 * its skinned renderer. It finds an animator holding both clips and copies its transform tree into
 * a hidden object. Each Track then plays a clip through a manual PlayableGraph to record joint
 * angles. The copy and the asset reference are released before Load returns, so the tracks keep
 * only numbers. Elevations blends flap and glide angles from those tables by time, glide amount
 * and effort.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using SoftReferenceableAssets;

internal sealed partial class ValkyrieMotion
{
    /// <summary>
    /// Frames stored per clip and side; playback interpolates between them and wraps around.
    /// </summary>
    private const int Samples = 48;
    private readonly Track fly;
    private readonly Track glide;

    private ValkyrieMotion(Track fly, Track glide)
    {
        this.fly = fly;
        this.glide = glide;
    }

    /// <summary>
    /// Returns null with a status message on failure; plumageShader may still be set when motion is
    /// not. The reference is released in the finally block on every path.
    /// </summary>
    internal static ValkyrieMotion Load(Player player, out Shader plumageShader, out string status)
    {
        plumageShader = null;
        SoftReference<GameObject> reference = player.m_valkyrie;
        reference.Load();
        try
        {
            GameObject prefab = reference.Asset;
            if (prefab == null)
            {
                status = "Valkyrie prefab unavailable; using original raven flight poses.";
                return null;
            }
            SkinnedMeshRenderer shadedRenderer = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (shadedRenderer != null && shadedRenderer.sharedMaterial != null)
            {
                plumageShader = shadedRenderer.sharedMaterial.shader;
            }
            // Only the first animator that has both clips is used; if none has them, the loop ends
            // and the final status applies.
            foreach (Animator sampler in prefab.GetComponentsInChildren<Animator>(true))
            {
                if (sampler.runtimeAnimatorController == null)
                {
                    continue;
                }
                AnimationClip[] clips = sampler.runtimeAnimatorController.animationClips;
                AnimationClip flyClip = Array.Find(clips, clip => clip.name == "Fly");
                AnimationClip glideClip = Array.Find(clips, clip => clip.name == "Glide");
                if (flyClip == null || glideClip == null)
                {
                    continue;
                }
                Dictionary<string, Transform> joints = new Dictionary<string, Transform>();
                // Sampling poses a copy, so the prefab's own transforms are never moved. A missing
                // joint name throws KeyNotFoundException, which the outer catch turns into a
                // status message.
                Transform copy = CopyHierarchy(sampler.transform, null, joints);
                copy.gameObject.hideFlags = HideFlags.HideAndDontSave;
                try
                {
                    Animator playableCopy = copy.gameObject.AddComponent<Animator>();
                    playableCopy.avatar = sampler.avatar;
                    playableCopy.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    Transform spine = joints["spine2"];
                    // Four joints per side, from shoulder to feather tip; angles are measured
                    // between consecutive pairs.
                    Transform[,] chains = new Transform[2, 4];
                    for (int side = 0; side < 2; side++)
                    {
                        string prefix = side == 0 ? "l_arm" : "r_arm";
                        chains[side, 0] = joints[prefix + "0"];
                        chains[side, 1] = joints[prefix + "1"];
                        chains[side, 2] = joints[prefix + "2"];
                        chains[side, 3] = joints[prefix + "2_feathers"];
                    }
                    Track fly = new Track(flyClip, playableCopy, spine, chains);
                    Track glide = new Track(glideClip, playableCopy, spine, chains);
                    // A shoulder sweep under 10 degrees on either side is rejected, which also
                    // keeps NormalizedStroke's divisor well away from zero.
                    if (fly.Range(0, 0) < 10f || fly.Range(1, 0) < 10f)
                    {
                        status = string.Format("Valkyrie clips loaded but shoulder motion was {0:F1}/{1:F1} degrees; using original raven poses.",
                            fly.Range(0, 0), fly.Range(1, 0));
                        return null;
                    }
                    status = string.Format("Valkyrie Fly and Glide sampled in game (Fly shoulder sweep {0:F0}/{1:F0} degrees).",
                        fly.Range(0, 0), fly.Range(1, 0));
                    return new ValkyrieMotion(fly, glide);
                }
                finally
                {
                    UnityEngine.Object.Destroy(copy.gameObject);
                }
            }
        }
        catch (Exception exception)
        {
            status = "Valkyrie motion unavailable: " + exception.Message;
            return null;
        }
        finally
        {
            reference.Release();
        }

        status = "Valkyrie animator has no Fly and Glide clips; using original raven flight poses.";
        return null;
    }

    /// <summary>
    /// Flapping takes the shoulder stroke, scaled to 31–42 degrees by effort. The radius and wrist
    /// follow their clip offsets plus the stroke delayed by 0.08 s and 0.17 s, so the outer joints
    /// lag the shoulder, each clamped to ±20 degrees. Gliding uses small clamped offsets from the
    /// Glide clip plus 7 degrees of lift. glideAmount blends from flapping at 0 to gliding at 1.
    /// </summary>
    internal Vector3 Elevations(int side, float time, float glideAmount, float effort)
    {
        Vector3 wingFlap = fly.At(side, time);
        Vector3 wingGlide = glide.At(side, time);
        float stroke = NormalizedStroke(side, time);
        float strokeAfterRadius = NormalizedStroke(side, time - 0.08f);
        float strokeAfterWrist = NormalizedStroke(side, time - 0.17f);
        Vector3 flapping = new Vector3(
            stroke * Mathf.Lerp(31f, 42f, effort),
            Mathf.Clamp((wingFlap.y - fly.Center(side, 1)) * 0.38f + strokeAfterRadius * 14f, -20f, 20f),
            Mathf.Clamp((wingFlap.z - fly.Center(side, 2)) * 0.22f + strokeAfterWrist * 14f, -20f, 20f));
        Vector3 gliding = new Vector3(
            Mathf.Clamp((wingGlide.x - glide.Center(side, 0)) * 0.8f, -8f, 8f) + 7f,
            Mathf.Clamp((wingGlide.y - glide.Center(side, 1)) * 0.65f, -8f, 8f),
            Mathf.Clamp((wingGlide.z - glide.Center(side, 2)) * 0.55f, -7f, 7f));
        return Vector3.Lerp(flapping, gliding, glideAmount);
    }

    /// <summary>
    /// Maps the shoulder angle to -1..1 around its centre. For example, with centre 20, range 40
    /// and angle 30, the result is 10 * 2 / 40 = 0.5.
    /// </summary>
    private float NormalizedStroke(int side, float time)
    {
        return Mathf.Clamp((fly.At(side, time).x - fly.Center(side, 0)) * 2f / fly.Range(side, 0), -1f, 1f);
    }

    /// <summary>
    /// Copies names and local pose only, no components; when names repeat, a later bone overwrites
    /// the earlier entry in joints.
    /// </summary>
    private static Transform CopyHierarchy(
        Transform source,
        Transform parent,
        Dictionary<string, Transform> joints)
    {
        Transform copy = new GameObject(source.name).transform;
        copy.SetParent(parent, false);
        copy.localPosition = source.localPosition;
        copy.localRotation = source.localRotation;
        copy.localScale = source.localScale;
        joints[source.name] = copy;
        for (int child = 0; child < source.childCount; child++)
        {
            CopyHierarchy(source.GetChild(child), copy, joints);
        }
        return copy;
    }

    private sealed class Track
    {
        /// <summary>
        /// Per side, each frame stores (shoulder, radius minus shoulder, wrist minus radius), along
        /// with per-axis minimum and maximum over all samples.
        /// </summary>
        private readonly float length;
        private readonly Vector3[,] frames = new Vector3[2, Samples];
        private readonly float[,] min = new float[2, 3];
        private readonly float[,] max = new float[2, 3];

        internal Track(AnimationClip clip, Animator sampler, Transform reference, Transform[,] joints)
        {
            length = clip.length;
            // In manual time mode the graph only advances through Evaluate, so each SetTime yields
            // exactly that pose.
            PlayableGraph graph = PlayableGraph.Create("WelviVik wing sample");
            try
            {
                graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                AnimationClipPlayable playable = AnimationClipPlayable.Create(graph, clip);
                AnimationPlayableOutput.Create(graph, "Wings", sampler).SetSourcePlayable(playable);
                graph.Play();
                for (int sample = 0; sample < Samples; sample++)
                {
                    // Samples span from 0 to just before the clip's end; At wraps the last frame
                    // back to the first.
                    playable.SetTime(length * sample / Samples);
                    graph.Evaluate();
                    for (int side = 0; side < 2; side++)
                    {
                        float shoulder = Angle(reference, joints[side, 0], joints[side, 1]);
                        float radius = Angle(reference, joints[side, 1], joints[side, 2]);
                        float wrist = Angle(reference, joints[side, 2], joints[side, 3]);
                        Vector3 value = new Vector3(shoulder, radius - shoulder, wrist - radius);
                        frames[side, sample] = value;
                        for (int axis = 0; axis < 3; axis++)
                        {
                            min[side, axis] = sample == 0 ? value[axis] : Mathf.Min(min[side, axis], value[axis]);
                            max[side, axis] = sample == 0 ? value[axis] : Mathf.Max(max[side, axis], value[axis]);
                        }
                    }
                }
            }
            finally
            {
                graph.Destroy();
            }
        }

        internal Vector3 At(int side, float time)
        {
            // Repeat also wraps negative times. For example, 0.99 on a 1 s clip gives position
            // 47.52, which blends frame 47 toward frame 0.
            float position = Mathf.Repeat(time / length, 1f) * Samples;
            int first = (int)position;
            return Vector3.Lerp(frames[side, first], frames[side, (first + 1) % Samples], position - first);
        }

        internal float Range(int side, int axis) { return max[side, axis] - min[side, axis]; }
        internal float Center(int side, int axis) { return (min[side, axis] + max[side, axis]) * 0.5f; }

        private static float Angle(Transform spine, Transform from, Transform to)
        {
            // Elevation of the segment in the spine's frame: 90 degrees is straight up and 0 is
            // level.
            Vector3 local = spine.InverseTransformDirection(to.position - from.position);
            return Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg;
        }
    }
}
