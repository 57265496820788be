/*
 * Finds audio clips in game assets and plays them as temporary, mostly 3D one-shot sources. The
 * lookup helpers dig through item, projectile, prefab and weather thunder effects and keep the
 * longest clip, returning null when no scene or clip is found. PlaySource builds a self-destroying
 * AudioSource scaled by the SFX volume setting. The thunder and cage variants add a
 * NativeLightningFade component, which reshapes the volume every frame and removes the source's
 * object when it finishes.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

// Sources: Valheim's own bolt, hit, chain-hop, charging/explosion, and actual weather 3D assets.
internal static class NativeMountAudio
{
    internal const float LightningGain = .8f;
    /// <summary>
    /// Indexed in step with CageGains, so both arrays must stay the same length.
    /// </summary>
    static readonly float[] CageDelays = { .093f, .179f, .293f, .457f, .641f, .827f, 1.013f, 1.193f };
    static readonly float[] CageGains = { .14f, .13f, .12f, .1f, .09f, .08f, .07f, .06f };
    /// <summary>
    /// Caps how long a cage clip or echo plays before its fade ends it; shorter clips end at their
    /// own length.
    /// </summary>
    const float CageClipDuration = 2.35f;
    const float CageTailDuration = 3.55f;

    internal static void Play(AudioClip clip, Vector3 point, string label, float near, float far, float gain)
    {
        PlaySource(clip, point, label, near, far, gain);
    }

    // Close the bolt's hit with the recorded thunder rumble and a long fade.
    internal static void PlayThunderAttack(AudioClip clip, Vector3 point, string label, float gain)
    {
        var source = PlaySource(clip, point, label, 5, 70, gain * LightningGain);
        if (source != null)
            source.gameObject.AddComponent<NativeLightningFade>().Begin(source, 3.6f, 2.9f);
    }

    // The cage clip plays up close, followed by eight quieter delayed echoes
    // whose tails fade out by CageTailDuration.
    internal static void PlayCageClose(AudioClip clip, Vector3 point, string label)
    {
        var source = PlaySource(clip, point, label, 4, 42, .72f);
        // Without a clip, no echoes are scheduled either.
        if (source == null) return;
        var fade = source.gameObject.AddComponent<NativeLightningFade>();
        fade.Begin(source, CageClipDuration, .22f);
        for (int i = 0; i < CageDelays.Length; i++)
        {
            float delay = CageDelays[i];
            // Example: the first echo starts .093 s late at gain .72 × .14 ≈ .10.
            var echo = PlaySource(clip, point, label + " echo", 4, 42, .72f * CageGains[i], delay);
            // echo cannot be null here, because the clip was already checked.
            echo.gameObject.AddComponent<NativeLightningFade>().Begin(echo, CageClipDuration, .22f, delay, CageTailDuration);
        }
    }

    static AudioSource PlaySource(AudioClip clip, Vector3 point, string label, float near, float far, float gain, float delay = 0)
    {
        if (clip == null) return null;
        var source = new GameObject(label).AddComponent<AudioSource>();
        source.transform.position = point;
        source.clip = clip;
        source.playOnAwake = false;
        // A blend of .85 keeps the sound mostly positional with some 2D presence.
        source.spatialBlend = .85f;
        source.minDistance = near;
        source.maxDistance = far;
        // Scale by the game's own SFX volume setting.
        source.volume = Mathf.Clamp01(gain * AudioMan.GetSFXVolume());
        if (delay > 0) source.PlayDelayed(delay);
        else source.Play();
        // The .15 s margin covers the clip plus its delay; an attached fade may remove the object
        // sooner.
        Object.Destroy(source.gameObject, clip.length + delay + .15f);
        return source;
    }

    internal static AudioClip WeaponCast(string prefab)
    {
        var item = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        if (item == null) return null;
        var shared = item.m_itemData.m_shared;
        // Attack trigger, item trigger, attack start and item start effects are tried in that
        // order, and the first that yields a clip wins.
        return LongestClip(shared.m_attack.m_triggerEffect) ?? LongestClip(shared.m_triggerEffect)
            ?? LongestClip(shared.m_attack.m_startEffect) ?? LongestClip(shared.m_startEffect);
    }

    internal static AudioClip FromPrefab(string prefab)
    {
        return ZNetScene.instance != null ? LongestClip(ZNetScene.instance.GetPrefab(prefab)) : null;
    }

    // Longest thunder clip among all loaded Thunder components, including inactive ones.
    internal static AudioClip WeatherThunder()
    {
        AudioClip best = null;
        // FindObjectsOfTypeAll also returns inactive and unloaded-scene instances.
        foreach (var thunder in Resources.FindObjectsOfTypeAll<Thunder>()) best = Longer(best, LongestClip(thunder.m_thunderEffect));
        return best;
    }

    internal static AudioClip WeaponImpact(string prefab)
    {
        var item = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        return item != null ? LongestClip(item.m_itemData.m_shared.m_hitEffect) : null;
    }

    internal static AudioClip ProjectileImpact(string prefab)
    {
        var item = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<ItemDrop>() : null;
        var projectile = item == null ? null : item.m_itemData.m_shared.m_attack.m_attackProjectile;
        var data = projectile == null ? null : projectile.GetComponent<Projectile>();
        return data != null ? Longer(LongestClip(data.m_hitEffects), LongestClip(data.m_spawnOnHitEffects)) : null;
    }

    internal static AudioClip LongestClip(EffectList list)
    {
        AudioClip best = null;
        if (list?.m_effectPrefabs == null) return best;
        foreach (var effect in list.m_effectPrefabs) best = Longer(best, LongestClip(effect.m_prefab));
        return best;
    }

    internal static AudioClip LongestClip(GameObject prefab)
    {
        AudioClip best = null;
        if (prefab == null) return best;
        // Both ZSFX clip lists and plain AudioSource clips are considered.
        foreach (var sfx in prefab.GetComponentsInChildren<ZSFX>(true))
            if (sfx.m_audioClips != null)
                foreach (var clip in sfx.m_audioClips) best = Longer(best, clip);
        foreach (var source in prefab.GetComponentsInChildren<AudioSource>(true)) best = Longer(best, source.clip);
        return best;
    }

    internal static AudioClip Longer(AudioClip current, AudioClip candidate)
    {
        // Ties keep the current clip, so the first of equally long clips wins.
        return candidate != null && (current == null || candidate.length > current.length) ? candidate : current;
    }
}

// Fades a playing source out over the last fadeTime seconds of its clip, optionally shaping a
// delayed echo with an opening and closing envelope, then removes it.
internal sealed class NativeLightningFade : MonoBehaviour
{
    internal void Begin(AudioSource source, float duration, float fadeTime, float delay = 0, float tailEnd = 0)
    {
        StartCoroutine(Fade(source, duration, fadeTime, delay, tailEnd));
    }

    IEnumerator Fade(AudioSource source, float duration, float fadeTime, float delay, float tailEnd)
    {
        // The DSP clock tracks audio playback, so the delay and fade line up with what is heard.
        double start = AudioSettings.dspTime;
        float gain = source.volume;
        // Echoes start silent, and the envelope raises them.
        if (tailEnd > 0) source.volume = 0;
        float length = Mathf.Min(duration, source.clip.length);
        while (true)
        {
            float elapsed = (float)(AudioSettings.dspTime - start), clipTime = elapsed - delay;
            // clipTime discounts the delay, so the loop ends at delay plus length.
            if (clipTime >= length) break;
            // This stays 1 until the last fadeTime seconds. Example: length 2.35 and fadeTime .22
            // give .5 at clipTime 2.24.
            float remaining = Mathf.Clamp01((length - clipTime) / fadeTime);
            // Echoes open after a short lead and close smoothly before tailEnd.
            float envelope = tailEnd > 0 ? Mathf.Clamp01((elapsed - .2f) / .45f) * Mathf.Pow(Mathf.Clamp01((tailEnd - elapsed) / 1.55f), 1.4f) : 1;
            // Long clips get a cosine fade; shorter ones fade linearly.
            float fade = duration > 3 ? .5f - .5f * Mathf.Cos(Mathf.PI * remaining) : remaining;
            source.volume = gain * envelope * fade;
            yield return null;
        }
        // Both callers add this component to the source's own object, so this removes the source
        // too.
        Destroy(gameObject);
    }
}
