/*
 * Spawns a breath object that sprays ice particles from a moving origin, cuts them off where a
 * raycast meets an obstacle, and plays a looping breath sound. Create builds the object and caches
 * the materials and clip in statics for later breaths. Spray is then called each frame with the
 * current mouth position and direction, and Finish ends the breath. After Finish, Update fades the
 * sound out, and the object with its emitters is destroyed 1.25 s later.
 */
using System;
using UnityEngine;

namespace Brisarex.Valheim.Mount
{
    // The Rimeback's ice breath: a spray of fine mist and a sharper frost spray, kept inside a 17 m reach
    // that is cut short where the spray meets an obstacle.
    internal sealed class GryphonBreathStream : MonoBehaviour
    {
        internal const float Reach = 17f;
        private const float FinishFade = 0.075f;
        private const float BreathGain = 0.38f;
        private static Material mistMaterial, shardMaterial;
        private static AudioClip rush;
        private ParticleSystem mist, shards;
        private AudioSource sound;
        /// <summary>
        /// The budgets carry fractional particle counts from frame to frame; age counts seconds of
        /// spraying and drives the sound's ramp and pitch.
        /// </summary>
        private float mistBudget, shardBudget, age, finishAge, finishVolume;
        private bool finished;

        internal static GryphonBreathStream Create(Vector3 origin)
        {
            var holder = new GameObject("Rimeback ice breath"); holder.transform.position = origin;
            var breath = holder.AddComponent<GryphonBreathStream>();
            if (mistMaterial == null) mistMaterial = MakeMistMaterial();
            if (shardMaterial == null) shardMaterial = GryphonFrostVisual.SnowMaterial();
            breath.mist = breath.AddEmitter("Directional ice mist", 160, mistMaterial);
            // The frost spray is optional: without its material, shards stays null and Spray emits
            // only mist.
            if (shardMaterial != null) breath.shards = breath.AddEmitter("Valheim frost spray", 96, shardMaterial);
            // Each lookup is tried in turn until one yields a clip, and the result is cached for
            // later breaths; if none yields a clip, sound is never created and the breath is
            // silent.
            if (rush == null) rush = NativeMountAudio.FromPrefab("sfx_dragon_coldbreath") ?? NativeMountAudio.FromPrefab("sfx_dragon_coldbreath_start") ?? NativeMountAudio.FromPrefab("sfx_hatchling_attack") ?? NativeMountAudio.ProjectileImpact("StaffIce");
            if (rush != null)
            {
                breath.sound = holder.AddComponent<AudioSource>();
                breath.sound.clip = rush; breath.sound.playOnAwake = false; breath.sound.spatialBlend = .85f;
                breath.sound.minDistance = 4; breath.sound.maxDistance = 42; breath.sound.bypassReverbZones = true; breath.sound.reverbZoneMix = 0;
                // The source starts at volume 0 so that Spray can ramp it in.
                breath.sound.loop = true; breath.sound.volume = 0; breath.sound.Play();
            }
            return breath;
        }

        private ParticleSystem AddEmitter(string label, int capacity, Material material)
        {
            var go = new GameObject(label); go.transform.SetParent(transform, false);
            return GryphonFrostVisual.MakeEmitter(go, capacity, material);
        }

        internal void Spray(Vector3 origin, Vector3 direction, int obstructionMask, float elapsed)
        {
            age += elapsed; transform.position = origin;
            // Volume rises from 0 to full over the first 0.06 s and follows the game's effects
            // volume; pitch slides from 0.9 to 0.78 over the first second, after which Lerp holds
            // it at 0.78.
            if (sound != null) { sound.volume = BreathGain * Mathf.Clamp01(age / .06f) * AudioMan.GetSFXVolume(); sound.pitch = Mathf.Lerp(.9f, .78f, age); }
            // Builds two axes across the spray for spreading particles. A near-vertical direction
            // uses forward instead of up, because crossing with a near-parallel axis would give
            // almost zero.
            var horizontal = Vector3.Cross(direction, Mathf.Abs(direction.y) > .9f ? Vector3.forward : Vector3.up).normalized;
            var vertical = Vector3.Cross(horizontal, direction);
            float extent = Reach; RaycastHit hit;
            if (Physics.Raycast(origin, direction, out hit, Reach, obstructionMask, QueryTriggerInteraction.Ignore)) extent = hit.distance;
            // With under 0.34 m of clear space nothing is emitted this frame, but the sound has
            // already been updated, so a blocked breath is still heard.
            if (extent < .34f) return;
            // Emission stays at 146 mist and 86 shard particles per second whatever the frame
            // rate: at 0.016 s the mist budget gains 2.336, two particles go out and 0.336 carries
            // over.
            mistBudget += elapsed * 146; shardBudget += elapsed * 86;
            while (mistBudget >= 1) { mistBudget--; Emit(mist, origin, direction, horizontal, vertical, extent, false); }
            while (shards != null && shardBudget >= 1) { shardBudget--; Emit(shards, origin, direction, horizontal, vertical, extent, true); }
        }

        private static void Emit(ParticleSystem particles, Vector3 origin, Vector3 direction, Vector3 horizontal, Vector3 vertical, float extent, bool shard)
        {
            var radial = UnityEngine.Random.insideUnitCircle;
            // A random point in a disc across the spray, pushed 0.09 below centre.
            var offset = horizontal * radial.x + vertical * (radial.y - .09f);
            // Particles start a little ahead of the origin: 21% of the clear distance, capped at
            // 0.46 m for shards and 0.56 m for mist.
            float muzzle = Mathf.Min(extent * .21f, shard ? .46f : .56f);
            float speed = shard ? UnityEngine.Random.Range(22f, 32f) : UnityEngine.Random.Range(14f, 23f);
            // Lifetime makes each particle die somewhere between 57% and 100% of the clear
            // distance. Because muzzle is at most 21% of extent, the travel is at least 36% of
            // extent and is never negative. Example: extent 17, mist, random 0.5 gives 0.785 × 17
            // − 0.56 ≈ 12.79 m, which at 18 m/s lasts about 0.71 s.
            float usefulTravel = Mathf.Lerp(.57f, 1, UnityEngine.Random.value) * extent - muzzle;
            particles.Emit(new ParticleSystem.EmitParams
            {
                position = origin + direction * muzzle + offset * .09f,
                velocity = speed * (direction + offset * (shard ? .23f : .36f)),
                startSize = shard ? UnityEngine.Random.Range(.072f, .19f) : UnityEngine.Random.Range(.48f, 1.48f),
                startColor = shard ? new Color(.62f, .88f, 1, .9f) : new Color(.75f, .9f, 1, .29f),
                startLifetime = usefulTravel / speed
            }, 1);
        }

        internal void Finish()
        {
            if (finished) return;
            finished = true;
            if (sound != null) finishVolume = sound.volume;
            // The longest possible lifetime, 16.44 m of mist at 14 m/s, is about 1.17 s, so
            // particles already emitted expire before the object goes at 1.25 s.
            Destroy(gameObject, 1.25f);
        }

        private void Update()
        {
            if (!finished || sound == null) return;
            // Unscaled time keeps the fade running when the time scale is slowed or zero; volume
            // falls linearly from the level captured in Finish.
            finishAge += Time.unscaledDeltaTime; sound.volume = finishVolume * (1 - Mathf.Clamp01(finishAge / FinishFade));
            if (finishAge >= FinishFade) sound.Stop();
        }

        internal static Material MakeMistMaterial()
        {
            var shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"); if (shader == null) return null;
            const int side = 32; var texture = new Texture2D(side, side, TextureFormat.RGBA32, false) { name = "Breath mist shape", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var texels = new Color[side * side];
            for (int y = 0; y < side; y++) for (int x = 0; x < side; x++)
            {
                // Maps texel centres onto −1..1 on both axes, so the blob sits in the middle of
                // the texture.
                float u = (x + .5f) / side * 2 - 1, v = (y + .5f) / side * 2 - 1;
                // Alpha falls from near 1 at the centre to 0 at radius 1 and beyond, which leaves
                // the corners clear. Perlin noise then scales it by 0.5 to 1 to break up the
                // shape.
                float value = Mathf.Pow(Mathf.Clamp01(1 - u * u - v * v), 2.05f) * Mathf.Lerp(.5f, 1, Mathf.PerlinNoise(x * .14f, y * .14f));
                texels[y * side + x] = new Color(1, 1, 1, value);
            }
            // Applies without mipmaps and marks the texture no longer readable, which drops its
            // CPU copy of the pixels.
            texture.SetPixels(texels); texture.Apply(false, true);
            return new Material(shader) { name = texture.name, mainTexture = texture };
        }
    }
}
