using UnityEngine;

namespace Hunted;

/// <summary>
/// Sounds of the room reveal: the alarm bell, and a looping hum that follows a target until it is
/// stopped. Both are built in code and played through the AudioManager's default source, so they
/// come out of world space.
/// </summary>
internal static class RoomAlert
{
    /// <summary>
    /// The alarm, kept as a Sound so it plays out of the AudioManager's shared source (clip + volume +
    /// spatial blend), with a wider falloff so it is heard further away. No volume or pitch range.
    /// </summary>
    private static Sound _sound;

    internal static void Play(Vector3 position)
    {
        // Nothing is built or played until the AssetManager exists, so the Sound is only cached
        // once it does.
        if (AssetManager.instance == null)
        {
            return;
        }
        // Built on the first play and reused afterwards, so the bell clip is generated only once.
        _sound ??= new Sound
        {
            Sounds = new[] { BuildBell() },
            Type = AudioManager.AudioType.Normal,
            SpatialBlend = 1f,
            Volume = 1f,
            VolumeRandom = 0f,
            PitchRandom = 0f
        };
        _sound.Play(position, 1f, 8f, 1f, 1f);
    }

    /// <summary>
    /// One tone that follows the target until it is stopped: a fundamental and two overtones. One
    /// instance per call, under the AudioManager's sounds parent, faded in so it lands as a swell
    /// after the bell instead of over it, volume owned by a component.
    /// </summary>
    internal static AudioSource StartHum(Transform target, bool afterBell)
    {
        AudioManager manager = AudioManager.instance;
        if (manager == null || manager.AudioDefault == null || target == null)
        {
            return null;
        }
        // Placed at the target and parented under the AudioManager's sounds parent;
        // SoundFollowTransform keeps it on the target after that.
        GameObject instance = UnityEngine.Object.Instantiate(manager.AudioDefault, target.position, Quaternion.identity, manager.SoundsParent);
        instance.name = "Hunted reveal hum";
        AudioSource source = instance.GetComponent<AudioSource>();
        // A copy of the default prefab without an AudioSource is removed at once, and the caller
        // gets null, which StopHum ignores.
        if (source == null)
        {
            UnityEngine.Object.Destroy(instance);
            return null;
        }
        // One hum clip is shared by every hum instance and is generated on first use.
        source.clip = _humClip ??= BuildHum();
        source.loop = true;
        // Starts silent. HumFade raises it to Tuning.KillerRoom.RevealHumVolume.
        source.volume = 0f;
        source.pitch = 1f;
        source.spatialBlend = 1f;
        // The hum follows a moving target, so any Doppler effect would bend its pitch.
        source.dopplerLevel = 0f;
        // Eight times the default source's range, so it is heard from further away.
        source.minDistance *= 8f;
        source.maxDistance *= 8f;
        instance.AddComponent<SoundFollowTransform>().Target = target;
        // With afterBell set, the fade-in waits 0.35 s.
        instance.AddComponent<HumFade>().FadeIn(afterBell ? 0.35f : 0f);
        source.Play();
        return source;
    }

    internal static void StopHum(AudioSource hum)
    {
        if (hum == null)
        {
            return;
        }
        // With a HumFade, the hum fades out over 1.5 s and then destroys itself. Without one, it
        // is destroyed at once. Either way the caller's reference reads as null afterwards.
        HumFade fade = hum.GetComponent<HumFade>();
        if (fade != null)
        {
            fade.FadeOut();
        }
        else
        {
            UnityEngine.Object.Destroy(hum.gameObject);
        }
    }

    /// <summary>The note of the reveal: a low fundamental and two overtones, swelling once a second over a two-second loop.</summary>
    private static AudioClip BuildHum()
    {
        // 88200 mono samples at 44.1 kHz make the two-second loop. In 2 s the partials run whole
        // numbers of cycles (330, 495 and 660), so the tone itself joins at the loop point.
        float[] samples = new float[44100 * 2];
        (float hz, float amp)[] partials = { (165f, 1f), (247.5f, 0.6f), (330f, 0.4f) };
        for (int i = 0; i < samples.Length; i++)
        {
            // The swell runs from 0.55 up to 1.0 and back once a second, peaking at 0.5 s and 1.5
            // s.
            float t = (float)i / 44100;
            // The swell has to close on the same value it opens on or the loop clicks, which rules out fractional cycles per loop.
            float swell = 0.55f + 0.45f * Mathf.Pow(Mathf.Sin(Mathf.PI * t), 2);
            float wave = 0f;
            foreach ((float hz, float amp) in partials)
            {
                wave += amp * Mathf.Sin(2 * Mathf.PI * hz * t);
            }
            // The partial amplitudes add up to 2, so halving the sum keeps it within ±1. The swell
            // and the 0.9 factor then cap the peak at 0.9.
            samples[i] = wave / 2 * swell * 0.9f;
        }
        AudioClip clip = AudioClip.Create("Hunted reveal hum", samples.Length, 1, 44100, false);
        clip.SetData(samples, 0);
        return clip;
    }

    private static AudioClip _humClip;

    /// <summary>One gong strike, the partials ringing at non-harmonic ratios so they read as bell inharmonics instead of one note.</summary>
    private static AudioClip BuildBell()
    {
        // 66150 samples is 1.5 s at 44.1 kHz.
        float[] samples = new float[66150];
        (float ratio, float amp)[] partials = { (1f, 1f), (2.01f, 0.7f), (2.76f, 0.5f), (4.07f, 0.35f), (5.4f, 0.2f) };
        (float start, float hz)[] strikes = { (0f, 165f) };
        // Every strike is added into the one buffer from its own start time onward.
        foreach ((float start, float hz) in strikes)
        {
            for (int i = (int)(start * 44100); i < samples.Length; i++)
            {
                float t = (float)i / 44100 - start;
                // A linear 10 ms attack, then an exponential decay. By 1.5 s the level is e^-3.6,
                // about 0.027.
                float envelope = Mathf.Min(1f, t / 0.01f) * Mathf.Exp(-2.4f * t);
                float wave = 0f;
                foreach ((float ratio, float amp) in partials)
                {
                    // At 165 Hz the partials sound at 165, 331.65, 455.4, 671.55 and 891 Hz.
                    wave += amp * Mathf.Sin(2 * Mathf.PI * hz * ratio * t);
                }
                samples[i] += envelope * wave;
            }
        }
        // The floor stops a silent buffer from dividing by zero.
        float peak = 0.0001f;
        foreach (float sample in samples)
        {
            peak = Mathf.Max(peak, Mathf.Abs(sample));
        }
        // The samples are normalised to a 0.98 peak, and the last 4410 samples (0.1 s) ramp down
        // to zero.
        for (int i = 0; i < samples.Length; i++)
        {
            // A hard ending would click.
            float quietEnd = Mathf.Clamp01((samples.Length - i) / 4410f);
            samples[i] = samples[i] / peak * 0.98f * quietEnd;
        }
        AudioClip clip = AudioClip.Create("Hunted room alert", samples.Length, 1, 44100, false);
        clip.SetData(samples, 0);
        return clip;
    }
}
