/*
 * Finds audio clips on game prefabs and plays them as one-shot positional sounds on temporary
 * GameObjects. The lookup helpers walk item data, projectiles and effect lists down to ZSFX and
 * AudioSource components and reduce every clip through Longer, so the longest one wins. Playback
 * goes through PlaySource, which schedules its own destruction. The thunder and cage variants add
 * NativeLightningFade to shape volume over time, and the cage variant layers eight delayed,
 * quieter copies into an echo tail.
 */
using UnityEngine;

internal static class NativeMountAudio
{
    internal const float LightningGain = 0.80f;
    /// <summary>
    /// Read index by index alongside CageGains, which needs at least as many entries.
    /// </summary>
    private static readonly float[] CageDelays = { 0.093f, 0.179f, 0.293f, 0.457f, 0.641f, 0.827f, 1.013f, 1.193f };
    private static readonly float[] CageGains = { 0.14f, 0.13f, 0.12f, 0.10f, 0.09f, 0.080f, 0.070f, 0.060f };
    private const float CageClipDuration = 2.35f;
    private const float CageTailDuration = 3.55f;

    internal static void Play(AudioClip clip, Vector3 point, string label, float near, float far, float gain)
    {
        PlaySource(clip, point, label, near, far, gain);
    }

    internal static void PlayThunderAttack(AudioClip clip, Vector3 point, string label, float gain)
    {
        // Volume is scaled by LightningGain; the fade plays at most 3.6 s of the clip, fading over
        // its last 2.9 s, and its duration above 3 picks the cosine curve.
        var source = PlaySource(clip, point, label, 5f, 70f, gain * LightningGain);
        if (source != null)
            source.gameObject.AddComponent<NativeLightningFade>().Begin(source, 3.60f, 2.9f);
    }

    /// <summary>
    /// Each echo i starts CageDelays[i] later at 0.72 × CageGains[i]; the first starts at 0.093 s
    /// at about 0.10. Every copy stops after 2.35 s of clip time, and the echoes also follow a tail
    /// envelope that ends 3.55 s after they are created.
    /// </summary>
    internal static void PlayCageClose(AudioClip clip, Vector3 point, string label)
    {
        var source = PlaySource(clip, point, label, 4f, 42f, 0.72f);
        if (source == null) return;
        var fade = source.gameObject.AddComponent<NativeLightningFade>();
        fade.Begin(source, CageClipDuration, 0.22f);
        for (int i = 0; i < CageDelays.Length; i++)
        {
            float delay = CageDelays[i];
            // PlaySource returns null only for a null clip, which the check above has already
            // ruled out, so echo is set here.
            var echo = PlaySource(clip, point, label + " echo", 4f, 42f, 0.72f * CageGains[i], delay);
            echo.gameObject.AddComponent<NativeLightningFade>().Begin(echo, CageClipDuration, 0.22f, delay, CageTailDuration);
        }
    }

    private static AudioSource PlaySource(AudioClip clip, Vector3 point, string label, float near, float far, float gain, float delay = 0f)
    {
        if (clip == null) return null;
        var source = new GameObject(label).AddComponent<AudioSource>();
        source.transform.position = point;
        source.clip = clip;
        source.playOnAwake = false;
        source.spatialBlend = 0.85f;
        source.minDistance = near;
        source.maxDistance = far;
        // The requested gain is multiplied by the game's SFX volume and clamped to 0–1, so gains
        // above 1 only help when that setting is low.
        source.volume = Mathf.Clamp01(gain * AudioMan.GetSFXVolume());
        if (delay > 0f) source.PlayDelayed(delay);
        else source.Play();
        // The delay is added so a delayed source is not removed before it has played through, plus
        // 0.15 s of slack.
        Object.Destroy(source.gameObject, clip.length + delay + 0.15f);
        return source;
    }

    internal static AudioClip WeaponCast(string prefab)
    {
        var clone = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var item = clone != null ? clone.GetComponent<ItemDrop>() : null;
        if (item == null) return null;
        var shared = item.m_itemData.m_shared;
        // The four effect lists are tried in turn and the first that yields a clip is used, not
        // the longest across all four.
        return LongestClip(shared.m_attack.m_triggerEffect) ?? LongestClip(shared.m_triggerEffect) ??
            LongestClip(shared.m_attack.m_startEffect) ?? LongestClip(shared.m_startEffect);
    }

    internal static AudioClip FromPrefab(string prefab)
    {
        return ZNetScene.instance == null ? null : LongestClip(ZNetScene.instance.GetPrefab(prefab));
    }

    internal static AudioClip WeatherThunder()
    {
        AudioClip clip = null;
        // FindObjectsOfTypeAll also returns inactive objects and loaded assets, so Thunder
        // components need not be active in the scene.
        foreach (var thunder in Resources.FindObjectsOfTypeAll<Thunder>())
            clip = Longer(clip, LongestClip(thunder.m_thunderEffect));
        return clip;
    }

    internal static AudioClip WeaponImpact(string prefab)
    {
        var clone = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var item = clone != null ? clone.GetComponent<ItemDrop>() : null;
        return item != null ? LongestClip(item.m_itemData.m_shared.m_hitEffect) : null;
    }

    internal static AudioClip ProjectileImpact(string prefab)
    {
        var clone = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var item = clone != null ? clone.GetComponent<ItemDrop>() : null;
        var projectile = item != null ? item.m_itemData.m_shared.m_attack.m_attackProjectile : null;
        var component = projectile != null ? projectile.GetComponent<Projectile>() : null;
        return component != null ? Longer(LongestClip(component.m_hitEffects),
            LongestClip(component.m_spawnOnHitEffects)) : null;
    }

    /// <summary>
    /// Returns null for a null or empty list, or when no effect prefab carries a clip.
    /// </summary>
    internal static AudioClip LongestClip(EffectList list)
    {
        AudioClip result = null;
        if (list == null || list.m_effectPrefabs == null) return result;
        foreach (var effect in list.m_effectPrefabs) result = Longer(result, LongestClip(effect.m_prefab));
        return result;
    }

    internal static AudioClip LongestClip(GameObject prefab)
    {
        AudioClip result = null;
        if (prefab == null) return result;
        // Inactive children are searched too; ZSFX clip arrays and AudioSource clips compete in
        // one pool.
        foreach (var z in prefab.GetComponentsInChildren<ZSFX>(true))
            if (z.m_audioClips != null)
                foreach (var clip in z.m_audioClips) result = Longer(result, clip);
        foreach (var source in prefab.GetComponentsInChildren<AudioSource>(true))
            result = Longer(result, source.clip);
        return result;
    }

    internal static AudioClip Longer(AudioClip current, AudioClip candidate)
    {
        // Null candidates are ignored, and on equal length the current clip is kept, so the first
        // one seen wins a tie.
        return candidate != null && (current == null || candidate.length > current.length) ? candidate : current;
    }
}

internal sealed class NativeLightningFade : MonoBehaviour
{
    /// <summary>
    /// The coroutine runs on this component and destroys its GameObject when done; in every caller
    /// shown that is the source's own object.
    /// </summary>
    internal void Begin(AudioSource source, float duration, float fadeTime, float delay = 0f, float tailEnd = 0f)
    {
        StartCoroutine(Fade(source, duration, fadeTime, delay, tailEnd));
    }

    private System.Collections.IEnumerator Fade(AudioSource source, float duration, float fadeTime, float delay, float tailEnd)
    {
        // Time is read from the audio DSP clock, and elapsed counts from Begin, including any play
        // delay.
        double start = AudioSettings.dspTime;
        float gain = source.volume;
        // With a tail, volume starts at 0, and latePhase ramps it up between 0.20 s and 0.65 s
        // elapsed.
        if (tailEnd > 0f) source.volume = 0f;
        float length = Mathf.Min(duration, source.clip.length);
        while (true)
        {
            float elapsed = (float)(AudioSettings.dspTime - start);
            float clipTime = elapsed - delay;
            // Once clipTime reaches length the loop ends and the object is destroyed, cutting the
            // sound off there.
            if (clipTime >= length) break;
            // Stays 1 until the last fadeTime seconds; with length 2.35 and fadeTime 0.22, at
            // clipTime 2.24 it is 0.5.
            float remaining = Mathf.Clamp01((length - clipTime) / fadeTime);
            float latePhase = tailEnd > 0f ? Mathf.Clamp01((elapsed - 0.20f) / 0.45f) : 1f;
            // With tailEnd 3.55 this stays 1 until 2.0 s elapsed and then falls to 0 at 3.55 s.
            float outroShape = tailEnd > 0f ? Mathf.Pow(Mathf.Clamp01((tailEnd - elapsed) / 1.55f), 1.4f) : 1f;
            // Durations above 3 s use a cosine ease, shorter ones a straight line; both give 0.5
            // when remaining is 0.5.
            float fade = duration > 3f ? 0.5f - 0.5f * Mathf.Cos(Mathf.PI * remaining) : remaining;
            source.volume = gain * latePhase * outroShape * fade;
            yield return null;
        }
        Destroy(gameObject);
    }
}
