/*
 * Plays a world sound and returns its AudioSource. It first builds a game `Sound` and calls its
 * `Play`; if that throws or returns null, it creates a standalone AudioSource object with
 * logarithmic rolloff instead. `DefaultRange` caches the `maxDistance` of the game's default
 * source so `Play` can turn a range in metres into a falloff multiplier. Callers keep the returned
 * source and hand it to `Stop` when they are done.
 */
namespace SpiderJumpscare;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

// Plays a mod sound through the game's own `Sound.Play()`, so it gets the
// game's mixer routing and distance fade. The falloff is scaled so the sound
// carries over the requested range.
internal static class ModAudio
{
    /// <summary>
    /// Cached default source range, where -1 means not yet read. It stays unset until a source with
    /// `maxDistance` above 1 is found, so the lookup repeats on later calls.
    /// </summary>
    private static float _defaultRange = -1f;

    private static float DefaultRange()
    {
        if (_defaultRange > 0f) return _defaultRange;
        AudioManager inst = AudioManager.instance;
        AudioSource d = inst != null && inst.AudioDefault != null ? inst.AudioDefault.GetComponent<AudioSource>() : null;
        if (d != null && d.maxDistance > 1f) _defaultRange = d.maxDistance;
        // When no usable default exists yet, 30 m is returned but not cached.
        return _defaultRange > 0f ? _defaultRange : 30f;
    }

    // Falls back to a plain distance fade if the game's Sound.Play() fails or
    // returns no source.
    internal static AudioSource Play(AudioClip clip, Transform follow, Vector3 position, float volume, float range, float pitch = 1f)
    {
        if (clip == null) return null;
        if (follow != null) position = follow.position;

        AudioManager inst = AudioManager.instance;
        if (inst != null)
        {
            try
            {
                // FalloffMultiplier scales the default range to the requested one: with a 30 m
                // default and range 40 it is about 1.33. It is floored at 0.05, so a zero or
                // negative range still gives a positive multiplier.
                var s = new Sound
                {
                    Sounds = new[] { clip },
                    Type = AudioManager.AudioType.World,
                    Volume = volume,
                    VolumeRandom = 0f,
                    Pitch = pitch,
                    PitchRandom = 0f,
                    SpatialBlend = 1f,
                    Doppler = 0f,
                    ReverbMix = 1f,
                    FalloffMultiplier = Mathf.Max(0.05f, range / DefaultRange()),
                    OffscreenVolume = 1f,
                    OffscreenFalloff = 1f,
                    LowPassIgnoreColliders = new List<Collider>(),
                };
                // With a follow transform the game's `Play` gets the transform; otherwise it gets
                // the fixed position.
                AudioSource src = follow != null ? s.Play(follow) : s.Play(position);
                if (src != null) return src;
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("[ModAudio] game Sound.Play failed, using fallback: " + e.Message);
            }
        }

        return Fallback(clip, follow, position, volume, range, pitch);
    }

    // Plain AudioSource with inverse distance fade, on the same mixer group.
    private static AudioSource Fallback(AudioClip clip, Transform follow, Vector3 position, float volume, float range, float pitch)
    {
        var go = new GameObject("ModSound_" + clip.name);
        go.transform.position = position;
        if (follow != null) go.transform.SetParent(follow, true);
        var src = go.AddComponent<AudioSource>();
        src.clip = clip; src.volume = volume; src.pitch = pitch;
        src.spatialBlend = 1f; src.dopplerLevel = 0f; src.reverbZoneMix = 1f;
        src.rolloffMode = AudioRolloffMode.Logarithmic;
        // minDistance is 8% of the range but at least 1 m: range 40 gives 3.2 m, and range 10
        // gives 1 m.
        src.minDistance = Mathf.Max(1f, range * 0.08f);
        src.maxDistance = range;
        AudioManager inst = AudioManager.instance;
        if (inst != null)
        {
            AudioSource d = inst.AudioDefault != null ? inst.AudioDefault.GetComponent<AudioSource>() : null;
            // Prefers the default source's mixer group so the fallback shares its routing;
            // `SoundMasterGroup` is used when that group is absent.
            src.outputAudioMixerGroup = d != null && d.outputAudioMixerGroup != null ? d.outputAudioMixerGroup : inst.SoundMasterGroup;
        }
        src.Play();
        // Lifetime is the clip length divided by pitch (pitch floored at 0.1), plus 0.5 s. A 3 s
        // clip at pitch 2 is destroyed after 2 s.
        Object.Destroy(go, clip.length / Mathf.Max(0.1f, pitch) + 0.5f);
        return src;
    }

    internal static void Stop(AudioSource source)
    {
        if (source == null) return;
        source.Stop();
        // Destroys the source's whole GameObject, not only the component.
        Object.Destroy(source.gameObject);
    }
}
