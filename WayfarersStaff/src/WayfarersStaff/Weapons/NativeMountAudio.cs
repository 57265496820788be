/*
 * Finds audio clips on game prefabs and plays them as temporary positioned sounds, some with timed
 * volume shaping. Each lookup keeps the longest clip among a prefab's ZSFX and AudioSource
 * children or across an effect list. Playback goes through PlaySource, which builds a
 * self-destroying AudioSource scaled by the game's SFX volume. Thunder attacks and the cage close
 * attach NativeLightningFade, which reshapes volume every frame on the audio clock; the cage close
 * adds eight delayed, quieter echoes.
 */
using UnityEngine;


/// <summary>Foreground native effects for the direct invoked attacks.</summary>
internal static class NativeMountAudio
{
    internal const float LightningGain = .8f;
    // Start delays of the cage close echoes, in seconds.
    static readonly float[] CageDelays =
    {
        .093f, .179f, .293f, .457f, .641f, .827f, 1.013f, 1.193f
    };
    // Relative gains of the echoes.
    static readonly float[] CageGains =
    {
        .14f, .13f, .12f, .1f, .09f, .08f, .07f, .06f
    };
    /// <summary>
    /// Clip time played by each cage sound, including its .22-second fade-out.
    /// </summary>
    const float CageClipDuration = 2.35f;
    /// <summary>
    /// Time from the call, delay included, at which the echo envelope reaches zero.
    /// </summary>
    const float CageTailDuration = 3.55f;

    internal static void Play(AudioClip clip, Vector3 point, string label,
        float near, float far, float gain)
    {
        PlaySource(clip, point, label, near, far, gain);
    }

    /// <summary>
    /// Audible from 5 to 70 units at 80 percent of gain; it fades over the last 2.9 seconds of at
    /// most 3.6.
    /// </summary>
    internal static void PlayThunderAttack(AudioClip clip, Vector3 point, string label, float gain)
    {
        var source = PlaySource(clip, point, label, 5f, 70f, gain * LightningGain);
        if (source != null)
            source.gameObject.AddComponent<NativeLightningFade>()
                .Begin(source, 3.6f, 2.9f);
    }

    /// <summary>
    /// The main hit plays at .72. The first echo plays at about .10 (.72 times .14), .093 seconds
    /// later, and the rest follow at the listed delays.
    /// </summary>
    internal static void PlayCageClose(AudioClip clip, Vector3 point, string label)
    {
        var source = PlaySource(clip, point, label, 4f, 42f, .72f);
        if (source == null)
            return;
        source.gameObject.AddComponent<NativeLightningFade>()
            .Begin(source, CageClipDuration, .22f);
        for (int i = 0; i < CageDelays.Length; i++)
        {
            float delay = CageDelays[i];
            var echo = PlaySource(clip, point, label + " echo", 4f, 42f,
                .72f * CageGains[i], delay);
            echo.gameObject.AddComponent<NativeLightningFade>()
                .Begin(echo, CageClipDuration, .22f, delay, CageTailDuration);
        }
    }

    /// <summary>
    /// Returns null only for a null clip. The object is destroyed .15 seconds after the clip and
    /// delay end, so a 2-second clip delayed .093 seconds goes at 2.243 seconds.
    /// </summary>
    static AudioSource PlaySource(AudioClip clip, Vector3 point, string label,
        float near, float far, float gain, float delay = 0f)
    {
        if (clip == null)
            return null;
        var anchor = new GameObject(label);
        anchor.transform.position = point;
        var source = anchor.AddComponent<AudioSource>();
        // spatialBlend .85 keeps a small share of the sound non-positional.
        source.clip = clip; source.playOnAwake = false; source.spatialBlend = .85f;
        source.minDistance = near; source.maxDistance = far;
        source.volume = Mathf.Clamp01(gain * AudioMan.GetSFXVolume());
        if (delay > 0f)
            source.PlayDelayed(delay);
        else
            source.Play();
        Object.Destroy(anchor, clip.length + delay + .15f);
        return source;
    }

    /// <summary>
    /// Returns the longest clip of the first list that has one, or null when the prefab is missing
    /// or carries no ItemDrop.
    /// </summary>
    internal static AudioClip WeaponCast(string prefab)
    {
        var weapon = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var item = weapon != null ? weapon.GetComponent<ItemDrop>() : null;
        if (item == null)
            return null;
        var shared = item.m_itemData.m_shared;
        return LongestClip(shared.m_attack.m_triggerEffect)
            ?? LongestClip(shared.m_triggerEffect)
            ?? LongestClip(shared.m_attack.m_startEffect)
            ?? LongestClip(shared.m_startEffect);
    }

    internal static AudioClip FromPrefab(string prefab) =>
        ZNetScene.instance != null ? LongestClip(ZNetScene.instance.GetPrefab(prefab)) : null;

    internal static AudioClip WeatherThunder()
    {
        AudioClip clip = null;
        // Every loaded Thunder component counts, inactive ones included.
        foreach (var thunder in Resources.FindObjectsOfTypeAll<Thunder>())
            clip = Longer(clip, LongestClip(thunder.m_thunderEffect));
        return clip;
    }

    internal static AudioClip WeaponImpact(string prefab)
    {
        var weapon = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var item = weapon != null ? weapon.GetComponent<ItemDrop>() : null;
        return item != null ? LongestClip(item.m_itemData.m_shared.m_hitEffect) : null;
    }

    internal static AudioClip ProjectileImpact(string prefab)
    {
        var weapon = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var item = weapon != null ? weapon.GetComponent<ItemDrop>() : null;
        var projectile = item != null ? item.m_itemData.m_shared.m_attack.m_attackProjectile : null;
        var data = projectile != null ? projectile.GetComponent<Projectile>() : null;
        // Null when any link from prefab to projectile data is missing.
        return data == null ? null : Longer(
            LongestClip(data.m_hitEffects), LongestClip(data.m_spawnOnHitEffects));
    }

    internal static AudioClip LongestClip(EffectList list)
    {
        AudioClip longest = null;
        if (list?.m_effectPrefabs == null)
            return longest;
        foreach (var effect in list.m_effectPrefabs)
            longest = Longer(longest, LongestClip(effect.m_prefab));
        return longest;
    }

    internal static AudioClip LongestClip(GameObject prefab)
    {
        AudioClip longest = null;
        if (prefab == null)
            return longest;
        // Clips in ZSFX lists and AudioSource slots both count, on inactive children too.
        foreach (var zsfx in prefab.GetComponentsInChildren<ZSFX>(true))
            if (zsfx.m_audioClips != null)
                foreach (var clip in zsfx.m_audioClips)
                    longest = Longer(longest, clip);
        foreach (var source in prefab.GetComponentsInChildren<AudioSource>(true))
            longest = Longer(longest, source.clip);
        return longest;
    }

    /// <summary>
    /// A candidate must be strictly longer to win, so among equal lengths the first one found
    /// stays.
    /// </summary>
    internal static AudioClip Longer(AudioClip current, AudioClip candidate) =>
        candidate != null && (current == null || candidate.length > current.length)
            ? candidate : current;
}

/// <summary>
/// Reshapes an AudioSource's volume per frame from its starting level and destroys its object when
/// the played span ends.
/// </summary>
internal sealed class NativeLightningFade : MonoBehaviour
{
    internal void Begin(AudioSource source, float duration, float fadeTime,
        float delay = 0f, float tailEnd = 0f)
    {
        StartCoroutine(Fade(source, duration, fadeTime, delay, tailEnd));
    }

    System.Collections.IEnumerator Fade(AudioSource source,
        float duration, float fadeTime, float delay, float tailEnd)
    {
        // PlayDelayed schedules on the DSP clock, so timing from it keeps the fade aligned with
        // delayed starts.
        double start = AudioSettings.dspTime;
        float authoredGain = source.volume;
        // Echoes start silent so nothing is heard before their envelope opens; the captured volume
        // stays the peak.
        if (tailEnd > 0f)
            source.volume = 0f;
        float length = Mathf.Min(duration, source.clip.length);
        while (true)
        {
            float elapsed = (float)(AudioSettings.dspTime - start);
            float clipTime = elapsed - delay;
            if (clipTime >= length)
                break;

            // remaining stays 1 until the last fadeTime seconds: for a 3.6-second span with a
            // 2.9-second fade, it starts falling at .7 seconds.
            float remaining = Mathf.Clamp01((length - clipTime) / fadeTime);
            // With a tail end the cue swells in and decays towards it; other
            // cues keep their full level until the fade.
            float envelope = tailEnd > 0f
                ? Mathf.Clamp01((elapsed - .2f) / .45f) *
                    Mathf.Pow(Mathf.Clamp01((tailEnd - elapsed) / 1.55f), 1.4f)
                : 1f;
            // Spans over 3 seconds use a cosine ease: at remaining .9 it gives about .98 where
            // linear gives .9, and both give .5 at the midpoint.
            float fade = duration > 3f
                ? 0.5f - 0.5f * Mathf.Cos(Mathf.PI * remaining) : remaining;
            source.volume = authoredGain * envelope * fade;
            yield return null;
        }
        Destroy(gameObject);
    }
}
