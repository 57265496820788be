// Stand-in for Unity audio, animation and playables (AudioSource/AudioClip, Animator, AnimationClip, PlayableGraph) and ScriptableObject: plain data holders, not the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm,
        LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw, LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal,
        LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal, LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal, RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal, RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Runs an Awake method found by StubEngine.FindMethod but no OnEnable, while Unity's
        /// CreateInstance calls both Awake and OnEnable.
        /// </summary>
        public static ScriptableObject CreateInstance(Type t) { var o = (ScriptableObject)Activator.CreateInstance(t, true); o.stubName = ""; StubEngine.FindMethod(t, "Awake")?.Invoke(o, null); return o; }
        public override Object StubCloneObject() => (Object)MemberwiseClone();
    }

    // A clip is its length and sample data; samples are kept as given (frequency * length * channels floats).
    public class AudioClip : Object
    {
        public float stubLength; public int samples, channels = 1, frequency = 44100; public float[] stubData;
        public float length { get => stubLength > 0f || frequency <= 0 ? stubLength : (float)samples / frequency; set => stubLength = value; }
        public bool loadInBackground, preloadAudioData = true;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { stubName = name, samples = lengthSamples, channels = channels, frequency = frequency, stubData = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) { if (stubData == null) stubData = new float[samples * channels]; Array.Copy(data, 0, stubData, offsetSamples * channels, Math.Min(data.Length, stubData.Length - offsetSamples * channels)); return true; }
        public bool GetData(float[] data, int offsetSamples) { if (stubData == null) return false; Array.Copy(stubData, offsetSamples * channels, data, 0, Math.Min(data.Length, stubData.Length - offsetSamples * channels)); return true; }
        public bool LoadAudioData() => true;
    }
    // A source plays its clip in game time: isPlaying ends after the clip's length / pitch unless loop.
    public class AudioSource : Behaviour
    {
        public AudioClip clip; public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread, panStereo, reverbZoneMix = 1f;
        public bool loop, playOnAwake = true, mute, bypassEffects, bypassListenerEffects, bypassReverbZones, ignoreListenerPause, ignoreListenerVolume, spatialize;
        public int priority = 128; public AudioRolloffMode rolloffMode; public object outputAudioMixerGroup;
        public float stubStartAt = -1f; public readonly List<(AudioClip clip, float volume, float at)> stubOneShots = new List<(AudioClip, float, float)>(); public int stubPlayCount;
        public bool isPlaying => stubStartAt >= 0f && enabled && gameObject.activeInHierarchy && Time.time >= stubStartAt && (loop || clip == null || Time.time < stubStartAt + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        public float time { get => stubStartAt < 0f || clip == null || clip.length <= 0f ? 0f : Mathf.Repeat((Time.time - stubStartAt) * pitch, clip.length); set => stubStartAt = Time.time - value / Mathf.Max(0.01f, pitch); }
        public void Play() { stubStartAt = Time.time; stubPlayCount++; }
        public void Play(ulong delay) => PlayDelayed(delay / 44100f);
        public void PlayDelayed(float delay) { stubStartAt = Time.time + delay; stubPlayCount++; }
        public void PlayScheduled(double time) => PlayDelayed((float)(time - AudioSettings.dspTime));
        /// <summary>
        /// Empty: the end time is ignored, so a scheduled source plays to the clip's end. Unity
        /// stops the source at that time.
        /// </summary>
        public void SetScheduledEndTime(double time) { }
        public void PlayOneShot(AudioClip c) => PlayOneShot(c, 1f);
        public void PlayOneShot(AudioClip c, float volumeScale) { stubOneShots.Add((c, volumeScale, Time.time)); stubPlayCount++; }
        public void Stop() => stubStartAt = -1f;
        /// <summary>
        /// Pausing clears the start time just as Stop does, and UnPause does nothing, so a paused
        /// source never resumes. In Unity, UnPause continues from where Pause left off.
        /// </summary>
        public void Pause() => stubStartAt = -1f;
        public void UnPause() { }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) { var go = new GameObject("One shot audio"); go.transform.position = position; var s = go.AddComponent<AudioSource>(); s.clip = clip; s.volume = volume; s.Play(); Object.Destroy(go, clip != null ? clip.length : 0f); }
    }
    public class AudioListener : Behaviour { public static float volume = 1f; public static bool pause; }
    public static class AudioSettings { public static double dspTime => Time.realtimeSinceStartup; public static int outputSampleRate = 48000; }

    // A clip carries an optional sampler: given the animated root and a time, it poses the transforms (tests may set it).
    public class AnimationClip : Object
    {
        public float length = 1f, frameRate = 30f; public bool legacy, isLooping; public WrapMode wrapMode;
        public Action<GameObject, float> stubSample;
        public void SampleAnimation(GameObject go, float time) => stubSample?.Invoke(go, time);
    }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips = new AnimationClip[0]; }
    public class Avatar : Object { public bool isHuman = true, isValid = true; }
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController; public Avatar avatar; public AnimatorCullingMode cullingMode; public AnimatorUpdateMode updateMode;
        public float speed = 1f; public bool applyRootMotion, fireEvents = true, keepAnimatorStateOnDisable, logWarnings = true;
        public readonly Dictionary<HumanBodyBones, Transform> stubBones = new Dictionary<HumanBodyBones, Transform>();
        public readonly Dictionary<string, object> stubParams = new Dictionary<string, object>();
        public readonly List<string> stubTriggers = new List<string>();
        public bool isHuman => stubBones.Count > 0 || avatar != null && avatar.isHuman;
        public bool isInitialized => true; public bool hasBoundPlayables;
        // Bones come from stubBones, else from a child transform named like the bone (e.g. "LeftFoot").
        public Transform GetBoneTransform(HumanBodyBones b)
        {
            if (stubBones.TryGetValue(b, out var t)) return t;
            return GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == b.ToString() || x.name.EndsWith(":" + b) || x.name.Replace(" ", "") == b.ToString());
        }
        public void SetFloat(string n, float v) => stubParams[n] = v; public float GetFloat(string n) => stubParams.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetFloat(int id, float v) => SetFloat(Shader.StubPropertyName(id), v); public float GetFloat(int id) => GetFloat(Shader.StubPropertyName(id));
        public void SetBool(string n, bool v) => stubParams[n] = v; public bool GetBool(string n) => stubParams.TryGetValue(n, out var v) && v is bool b && b;
        public void SetBool(int id, bool v) => SetBool(Shader.StubPropertyName(id), v); public bool GetBool(int id) => GetBool(Shader.StubPropertyName(id));
        public void SetInteger(string n, int v) => stubParams[n] = v; public int GetInteger(string n) => stubParams.TryGetValue(n, out var v) && v is int i ? i : 0;
        /// <summary>
        /// A trigger is a list entry: setting it twice adds it twice, and ResetTrigger removes one
        /// entry. Nothing consumes it, whereas Unity clears a trigger once a transition uses it.
        /// </summary>
        public void SetTrigger(string n) => stubTriggers.Add(n); public void ResetTrigger(string n) => stubTriggers.Remove(n);
        public void SetTrigger(int id) => SetTrigger(Shader.StubPropertyName(id)); public void ResetTrigger(int id) => ResetTrigger(Shader.StubPropertyName(id));
        public static int StringToHash(string name) => Shader.PropertyToID(name);
        /// <summary>
        /// These do nothing here, so no state is entered and no pose changes, unlike Unity's
        /// Animator, which plays, blends and updates states on these calls.
        /// </summary>
        public void Rebind() { } public void Update(float dt) { } public void Play(string state, int layer = -1, float normalizedTime = 0f) { } public void CrossFade(string state, float t, int layer = -1) { }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }
    public interface IPlayable { PlayableHandle GetHandle(); }
    public class PlayableHandle { public AnimationClip clip; public double time; public float speed = 1f; public bool valid = true; }
    public struct Playable : IPlayable { public PlayableHandle handle; public PlayableHandle GetHandle() => handle; public static Playable Null => default; }
    public interface IPlayableOutput { }
    // Evaluate poses each output's target through its source clip's sampler at the playable's time.
    public struct PlayableGraph
    {
        public class Data { public string name; public DirectorUpdateMode mode = DirectorUpdateMode.GameTime; public bool playing, destroyed; public List<(GameObject target, PlayableHandle source)> outputs = new List<(GameObject, PlayableHandle)>(); public List<PlayableHandle> playables = new List<PlayableHandle>(); }
        public Data stubData;
        public static PlayableGraph Create() => Create("PlayableGraph");
        public static PlayableGraph Create(string name) => new PlayableGraph { stubData = new Data { name = name } };
        public bool IsValid() => stubData != null && !stubData.destroyed;
        public bool IsPlaying() => stubData != null && stubData.playing;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) => stubData.mode = mode;
        public DirectorUpdateMode GetTimeUpdateMode() => stubData.mode;
        /// <summary>
        /// Only sets a flag: playables advance only when Evaluate is called. A playing Unity graph
        /// updates by itself every frame in any time update mode but Manual.
        /// </summary>
        public void Play() => stubData.playing = true;
        public void Stop() => stubData.playing = false;
        public void Evaluate() => Evaluate(0f);
        public void Evaluate(float deltaTime)
        {
            foreach (var p in stubData.playables) p.time += deltaTime * p.speed;
            foreach (var (target, source) in stubData.outputs) if (target != null && source?.clip != null) source.clip.SampleAnimation(target, (float)source.time);
        }
        public void Destroy() { if (stubData != null) stubData.destroyed = true; }
        public string GetEditorName() => stubData?.name;
        public int GetOutputCount() => stubData.outputs.Count;
    }
    public static class PlayableExtensions
    {
        public static void SetTime<U>(this U playable, double time) where U : struct, IPlayable => playable.GetHandle().time = time;
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => playable.GetHandle().time;
        public static void SetSpeed<U>(this U playable, double speed) where U : struct, IPlayable => playable.GetHandle().speed = (float)speed;
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => playable.GetHandle() != null && playable.GetHandle().valid;
        public static void Destroy<U>(this U playable) where U : struct, IPlayable { if (playable.GetHandle() != null) playable.GetHandle().valid = false; }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;
    public struct AnimationClipPlayable : IPlayable
    {
        public PlayableHandle handle; public PlayableHandle GetHandle() => handle;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) { var h = new PlayableHandle { clip = clip }; graph.stubData.playables.Add(h); return new AnimationClipPlayable { handle = h }; }
        public AnimationClip GetAnimationClip() => handle.clip;
        public void SetApplyFootIK(bool value) { } public void SetApplyPlayableIK(bool value) { }
        public static implicit operator Playable(AnimationClipPlayable p) => new Playable { handle = p.handle };
    }
    public struct AnimationPlayableOutput : IPlayableOutput
    {
        public PlayableGraph graph; public int index; public Animator target;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) { graph.stubData.outputs.Add((target ? target.gameObject : null, null)); return new AnimationPlayableOutput { graph = graph, index = graph.stubData.outputs.Count - 1, target = target }; }
        public void SetSourcePlayable<U>(U playable) where U : struct, IPlayable { var o = graph.stubData.outputs[index]; graph.stubData.outputs[index] = (o.target, playable.GetHandle()); }
        /// <summary>
        /// The port is ignored, and the playable simply becomes the output's source. Unity takes
        /// the playable's output from the given port.
        /// </summary>
        public void SetSourcePlayable<U>(U playable, int port) where U : struct, IPlayable => SetSourcePlayable(playable);
        public Animator GetTarget() => target; public void SetTarget(Animator a) { target = a; var o = graph.stubData.outputs[index]; graph.stubData.outputs[index] = (a ? a.gameObject : null, o.source); }
        /// <summary>
        /// Empty: the weight is ignored, and Evaluate always poses the target fully. Unity blends
        /// the output by its weight.
        /// </summary>
        public void SetWeight(float w) { }
    }
}
