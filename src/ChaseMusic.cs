/*
 * Plays a looping chase track on this game while the Killer has had a Survivor in sight long
 * enough, with a one-shot sting when a chase begins, and a generated heartbeat for a Survivor near
 * the Killer. Tick is the per-frame entry point: it throttles the sight test, turns sight into a
 * chasing flag through start and lose timers, and drives Fade and Heartbeat. Setup builds one
 * persistent object with three 2D audio sources and starts coroutine loads of embedded clips, so
 * Fade does nothing until the track clip has arrived. All of this state is static and shared
 * between these steps.
 */
using System.Linq;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Chase music while the Killer sees a Survivor, and a heartbeat while the Killer is near this Survivor.
/// </summary>
internal static class ChaseMusic
{
    private const string Sting = "Hunted.ChaseSting.ogg";

    private static GameObject _host;
    private static AudioSource _music;
    private static AudioSource _beat;
    private static AudioClip _beatClip;
    private static AudioClip _stingClip;
    private static AudioSource _sting;
    private static bool _loading;
    private static string _loadedTrack;
    private static bool _sees;
    private static float _seenFor;
    /// <summary>
    /// Starts high so the chase counts as long lost before anything has been seen.
    /// </summary>
    private static float _lostFor = 999f;
    private static bool _chasing;
    private static float _checkTimer;
    private static float _beatTimer;
    /// <summary>
    /// Set far in the past, so the first Play finds no recent stop to resume from and starts the
    /// track at zero.
    /// </summary>
    private static float _stoppedAt = -999f;
    private static float _stoppedTime;
    /// <summary>
    /// Zero means the mask has not been built yet; SightMask fills it on first use.
    /// </summary>
    private static int _sightMask;

    private static string Track
    {
        get
        {
            // The embedded resource name of the loop; Setup compares it with _loadedTrack and
            // swaps the clip when the Killer kind changes.
            if (KillerKinds.Current != KillerKind.Everseer)
            {
                return "Hunted.ChaseMusic.ogg";
            }
            return "Hunted.EverseerChaseMusic.ogg";
        }
    }

    private static int SightMask
    {
        get
        {
            if (_sightMask == 0)
            {
                // Everything that blocks vision except players; cached.
                _sightMask = (int)SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");
            }
            return _sightMask;
        }
    }

    internal static void Tick(float dt)
    {
        var values = Tuning.Chase;

        var me = SemiFunc.PlayerAvatarLocal();
        // Only a present, enabled, living local player gets any of this; otherwise no Killer is
        // looked up.
        var active = KillerRole.ModeActive && me != null && !me.isDisabled && !me.deadSet;
        var killer = active ? SemiFunc.PlayerGetList().FirstOrDefault(p => p != null && KillerRole.IsKiller(p)) : null;

        // Resets the chase so a returning Killer starts from nothing, and fades out any playing
        // track; Setup is skipped, so nothing is created while there is no Killer.
        if (killer == null || killer.isDisabled)
        {
            _chasing = false;
            _seenFor = 0f;
            _lostFor = 999f;
            Fade(0f, dt);
            return;
        }

        Setup();

        _checkTimer -= dt;
        if (_checkTimer <= 0f)
        {
            // Sight is tested at most every 0.1 s, and _sees holds the last answer in between; at
            // 60 fps that is one test about every six frames.
            _checkTimer = 0.1f;
            // The Killer's own game asks whether its camera sees any Survivor; a Survivor's game
            // asks whether the Killer's eye sees that Survivor.
            _sees = me == killer ? KillerSeesSomeone(killer) : KillerSees(killer, me);
        }

        if (_sees)
        {
            _seenFor += dt;
            _lostFor = 0f;
            // The chase begins after ChaseStartSeconds of unbroken sight, and the sting plays only
            // on the change from not chasing.
            if (_seenFor >= values.ChaseStartSeconds && !_chasing)
            {
                _chasing = true;
                if (_sting != null && _stingClip != null)
                {
                    // One-shot when the chase starts.
                    _sting.PlayOneShot(_stingClip, values.StingVolume);
                }
            }
        }
        else
        {
            // Any unseen check resets the sight timer, but the chase ends only after
            // ChaseLoseSeconds unseen, so a brief occlusion keeps the music going.
            _seenFor = 0f;
            _lostFor += dt;
            if (_lostFor >= values.ChaseLoseSeconds)
            {
                _chasing = false;
            }
        }

        // While chasing, Fade moves toward full music volume; otherwise it moves toward silence.
        Fade(_chasing ? values.MusicVolume : 0f, dt);
        if (_music != null && _music.isPlaying && LevelMusic.instance != null)
        {
            // Keeps the level music interrupted while the chase track plays.
            LevelMusic.instance.Interrupt(5f);
        }

        // The Killer never hears the heartbeat.
        if (me != killer && HuntedConfig.Heartbeat.Value)
        {
            Heartbeat(killer, me, dt);
        }
    }

    /// <summary>
    /// Only players that are alive, enabled and reported as seen by KillerVision are tested.
    /// </summary>
    private static bool KillerSeesSomeone(PlayerAvatar killer)
    {
        // Seen from the Killer's own camera.
        var camera = CameraUtils.Instance != null ? CameraUtils.Instance.MainCamera : null;
        if (camera == null)
        {
            return false;
        }

        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (p == null || p == killer || p.isDisabled || p.deadSet || !KillerVision.IsSeen(p))
            {
                continue;
            }

            if (InSight(camera.transform.position, camera.transform.forward, Eye(p)))
            {
                return true;
            }
        }

        return false;
    }

    private static bool KillerSees(PlayerAvatar killer, PlayerAvatar survivor)
    {
        // A Killer without a vision target cannot see anyone.
        var eye = killer.PlayerVisionTarget != null ? killer.PlayerVisionTarget.VisionTransform : null;
        return eye != null && InSight(eye.position, eye.forward, Eye(survivor));
    }

    private static Vector3 Eye(PlayerAvatar player)
    {
        // Without a vision target, the point 1.5 units above the player's origin is used.
        return player.PlayerVisionTarget != null
            ? player.PlayerVisionTarget.VisionTransform.position
            : player.transform.position + Vector3.up * 1.5f;
    }

    /// <summary>
    /// Range, view angle and whether something is in the way.
    /// </summary>
    private static bool InSight(Vector3 from, Vector3 facing, Vector3 to)
    {
        var offset = to - from;
        var distance = offset.magnitude;
        // Distances under 0.01 are rejected too, so the division by distance below never divides
        // by almost nothing.
        if (distance > Tuning.Chase.ChaseRange || distance < 0.01f)
        {
            return false;
        }

        // The dot of two unit vectors is the cosine of the angle between them, so a ChaseViewDot
        // of 0.5 accepts targets within 60 degrees of facing.
        if (Vector3.Dot(facing.normalized, offset / distance) < Tuning.Chase.ChaseViewDot)
        {
            return false;
        }

        // Players do not block the line; any other hit counts as a wall.
        return !Physics.Linecast(from, to, SightMask, QueryTriggerInteraction.Ignore);
    }

    private static void Setup()
    {
        // Built once and kept across scene loads; all three sources are 2D (spatialBlend 0), so
        // their volume does not depend on position.
        if (_host == null)
        {
            _host = new GameObject("Hunted Chase Music");
            UnityEngine.Object.DontDestroyOnLoad(_host);

            _music = _host.AddComponent<AudioSource>();
            _music.loop = true;
            _music.playOnAwake = false;
            _music.spatialBlend = 0f;
            _music.volume = 0f;

            _beat = _host.AddComponent<AudioSource>();
            _beat.playOnAwake = false;
            _beat.spatialBlend = 0f;

            _beatClip = MakeHeartbeat();

            _sting = _host.AddComponent<AudioSource>();
            _sting.playOnAwake = false;
            _sting.spatialBlend = 0f;

            // Only there to run the load coroutines.
            _host.AddComponent<ChaseMusicHost>();
        }

        // Checked on every call, so each group is attached as soon as the AudioManager exists and
        // is not replaced afterwards.
        if (AudioManager.instance != null)
        {
            // Routed through the game's music and sound groups once they exist.
            if (_music.outputAudioMixerGroup == null)
            {
                _music.outputAudioMixerGroup = AudioManager.instance.MusicMasterGroup;
            }
            if (_beat.outputAudioMixerGroup == null)
            {
                _beat.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            }
            if (_sting.outputAudioMixerGroup == null)
            {
                _sting.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            }
        }

        var host = _host.GetComponent<ChaseMusicHost>();

        if (_stingClip == null && !_loading)
        {
            // _loading is never cleared, so the sting load is started only once; if it yields no
            // clip, there is no sting.
            _loading = true;
            host.StartCoroutine(EmbeddedAudio.Load(Sting, clip => _stingClip = clip));
        }

        // The track depends on which kind of Killer is playing.
        var track = Track;

        // Compared with the last requested name rather than with the clip, so a load that fails is
        // not retried for the same track.
        if (_loadedTrack != track && !_music.isPlaying)
        {
            // Swapped only while the music is not playing.
            _loadedTrack = track;
            // Clearing the clip makes Fade do nothing until the new one arrives, and the reset
            // stop time makes the new track start from zero.
            _music.clip = null;
            _stoppedAt = -999f;
            host.StartCoroutine(EmbeddedAudio.Load(track, clip =>
            {
                // A slower load for an earlier track is dropped once another track has been
                // requested.
                if (_music != null && _loadedTrack == track)
                {
                    _music.clip = clip;
                }
            }));
        }
    }

    /// <summary>
    /// Moves the volume at a rate that covers 0 to MusicVolume in FadeInSeconds when rising or
    /// FadeOutSeconds when falling; e.g. MusicVolume 0.6, FadeInSeconds 2 and dt 0.02 give steps of
    /// 0.006, 100 frames in all.
    /// </summary>
    private static void Fade(float target, float dt)
    {
        if (_music == null || _music.clip == null)
        {
            return;
        }

        var values = Tuning.Chase;
        var seconds = target > _music.volume ? values.FadeInSeconds : values.FadeOutSeconds;
        // The 0.01 floor keeps a zero fade time from dividing by zero; such a fade finishes in one
        // step.
        var step = values.MusicVolume * dt / Mathf.Max(0.01f, seconds);

        // Playback begins silent and is raised by the step below.
        if (target > 0f && !_music.isPlaying)
        {
            _music.volume = 0f;
            // Resumes where it stopped if it stopped recently.
            _music.time = Time.time - _stoppedAt < values.ResumeWithinSeconds ? _stoppedTime : 0f;
            _music.Play();
        }

        _music.volume = Mathf.MoveTowards(_music.volume, target, step);

        // Stopped only once fully silent, and the position is kept for a later resume.
        if (target <= 0f && _music.volume <= 0f && _music.isPlaying)
        {
            _stoppedAt = Time.time;
            _stoppedTime = _music.time;
            _music.Stop();
        }
    }

    /// <summary>
    /// The timer runs down on every call, and a beat plays only once it has reached zero.
    /// </summary>
    private static void Heartbeat(PlayerAvatar killer, PlayerAvatar survivor, float dt)
    {
        _beatTimer -= dt;
        if (_beat == null || _beatClip == null || _beatTimer > 0f)
        {
            return;
        }

        var values = Tuning.Chase;
        var distance = Vector3.Distance(killer.transform.position, survivor.transform.position);

        // The cut-off is 0.3 × MusicVolume: with MusicVolume 0.6 the beat goes quiet once the
        // track is above 0.18.
        if (distance > values.TerrorRadius || (_music != null && _music.volume > 0.3f * values.MusicVolume))
        {
            // Silent while out of range or while the chase music is loud.
            _beatTimer = 0.2f;
            return;
        }

        // Faster and a little louder the closer it gets.
        var close = 1f - distance / values.TerrorRadius;
        // close runs from 0 at TerrorRadius to 1 on top of the Survivor; with a radius of 20 and a
        // distance of 5 it is 0.75, giving 0.33 + 0.67 × 0.75 ≈ 0.83 of HeartbeatVolume.
        _beat.PlayOneShot(_beatClip, values.HeartbeatVolume * Mathf.Lerp(0.33f, 1f, close));
        // The next beat waits from HeartbeatSlowSeconds at the edge down to HeartbeatFastSeconds
        // up close.
        _beatTimer = Mathf.Lerp(values.HeartbeatSlowSeconds, values.HeartbeatFastSeconds, close);
    }

    /// <summary>
    /// Two low thumps with an exponential decay, generated at runtime.
    /// </summary>
    private static AudioClip MakeHeartbeat()
    {
        const int rate = 44100;
        const float len = 0.45f;
        // 44100 × 0.45 gives 19845 mono samples.
        var data = new float[(int)(rate * len)];

        Thump(data, rate, 0f, 1f);
        // The second, weaker thump starts at 0.16 s, inside the 0.18 s of the first, so their
        // tails add together.
        Thump(data, rate, 0.16f, 0.7f);

        // Mono, 44100 Hz, not streamed, filled from the array.
        var clip = AudioClip.Create("Hunted Heartbeat", data.Length, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private static void Thump(float[] data, int rate, float at, float amplitude)
    {
        const float dur = 0.18f;
        var start = (int)(at * rate);
        // 0.18 s is 7938 samples; the loop stops early at the end of the array.
        var count = (int)(dur * rate);
        var phase = 0f;
        for (var i = 0; i < count && start + i < data.Length; i++)
        {
            var t = i / (float)rate;
            // Rises linearly to full over 1/300 s, about 147 samples, then decays; exp(-26 × 0.18)
            // leaves under 1% at the end.
            var env = Mathf.Min(1f, t * 300f) * Mathf.Exp(-t * 26f);
            var freq = Mathf.Lerp(70f, 45f, t / dur);
            // The pitch slides from 70 Hz down to 45 Hz, and the phase is summed step by step so
            // the slide has no jumps.
            phase += 2f * Mathf.PI * freq / rate;
            // A second harmonic at 0.35 strength is added, and the result is mixed into what the
            // buffer already holds.
            data[start + i] += amplitude * env * (Mathf.Sin(phase) + 0.35f * Mathf.Sin(2f * phase));
        }
    }
}

/// <summary>
/// An empty component; Setup adds it to the host object so the coroutines have something to run on.
/// </summary>
internal class ChaseMusicHost : MonoBehaviour;
