/*
 * Builds every music and sound-effect clip at runtime by summing enveloped tones into float sample
 * buffers, then plays them through one persistent host object. Bootstrap creates that host before
 * the first scene loads, and each static entry point goes through Ensure, which returns null
 * outside play mode. Any sound request or the first key or touch marks interaction and tries to
 * start the looping track. The track clip is built once, and effect clips are cached by cue and
 * variant.
 */
using UnityEngine;

/// <summary>
/// Runtime audio generated in code, so no audio assets are needed.
/// BGM is a quiet chiptune loop; SFX are one-shots. Both honour SaveData.settings,
/// and BGM will not start until the first player input or sound request.
/// </summary>
[DisallowMultipleComponent]
public class GameAudio : MonoBehaviour
{
    /// <summary>SaveData.settings.bgm, loads savedata on first read.</summary>
    public static bool BgmEnabled
    {
        get
        {
            // Outside play mode this reports off without touching save data.
            if (!Application.isPlaying) return false;
            SaveService.EnsureLoaded();
            return SaveService.Data.settings.bgm;
        }
    }

    /// <summary>SaveData.settings.sfx, loads savedata on first read.</summary>
    public static bool SfxEnabled
    {
        get
        {
            if (!Application.isPlaying) return false;
            SaveService.EnsureLoaded();
            return SaveService.Data.settings.sfx;
        }
    }

    /// <summary>Creates the persistent audio object before the first scene loads.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Bootstrap()
    {
        Ensure();
    }

    static GameAudio Ensure()
    {
        // Static callers must handle this null return.
        if (!Application.isPlaying) return null;
        if (instance != null) return instance;

        GameObject host = new GameObject("GameAudio");
        DontDestroyOnLoad(host);
        // AddComponent runs Awake straight away, and Awake sets instance.
        return host.AddComponent<GameAudio>();
    }

    void Awake()
    {
        // A second copy, for example one placed in a scene, destroys its whole GameObject and the
        // first instance stays.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }

        instance = this;
        DontDestroyOnLoad(gameObject);

        // Separate sources keep one-shots from interrupting the loop, and a spatialBlend of 0
        // makes both sources 2D.
        musicSource = gameObject.AddComponent<AudioSource>();
        musicSource.playOnAwake = false;
        musicSource.loop = true;
        musicSource.spatialBlend = 0f;
        musicSource.volume = 1f;

        sfxSource = gameObject.AddComponent<AudioSource>();
        sfxSource.playOnAwake = false;
        sfxSource.loop = false;
        sfxSource.spatialBlend = 0f;
        sfxSource.volume = 1f;
    }

    void OnDestroy()
    {
        // Only the live instance clears the static, so destroying a duplicate leaves the real one
        // registered.
        if (instance == this) instance = null;
    }

    void Update()
    {
        // Polling stops once music is playing or interaction has been seen.
        if (bgmStarted || interacted) return;

        if (Input.anyKeyDown || Input.touchCount > 0)
        {
            interacted = true;
            StartBgmIfAllowed();
        }
    }

    /// <summary>Marks that the player has interacted, so BGM may start.</summary>
    public static void NotifyInteraction()
    {
        GameAudio audio = Ensure();
        if (audio == null) return;

        audio.interacted = true;
        audio.StartBgmIfAllowed();
    }

    public static void PlayTap()
    {
        PlaySfx(GameSfx.Tap);
    }

    public static void PlaySfx(GameSfx cue, int variant = 0)
    {
        GameAudio audio = Ensure();
        if (audio == null) return;

        // Any sound request counts as interaction, so music can start even when effects are
        // switched off.
        audio.interacted = true;
        audio.StartBgmIfAllowed();

        if (!SfxEnabled) return;

        AudioClip clip = audio.GetSfxClip(cue, variant);
        if (clip != null) audio.sfxSource.PlayOneShot(clip);
    }

    /// <summary>Immediate stop, no fade.</summary>
    public static void StopBgmImmediate()
    {
        if (instance == null) return;
        instance.StopBgm();
    }

    /// <summary>Applies the current music setting in the current scene.</summary>
    public static void RefreshSettings()
    {
        GameAudio audio = Ensure();
        if (audio == null) return;

        if (BgmEnabled)
        {
            // Music turned back on resumes only after an interaction; otherwise Update or the next
            // sound request starts it.
            if (audio.interacted) audio.StartBgmIfAllowed();
        }
        else
        {
            audio.StopBgm();
        }
    }

    void StartBgmIfAllowed()
    {
        // The bgmStarted flag stops repeated calls from restarting the loop from its beginning.
        if (bgmStarted || !BgmEnabled) return;

        // The clip is built lazily, once, and reused after a stop.
        if (musicClip == null) musicClip = BuildMusicClip();

        musicSource.clip = musicClip;
        musicSource.loop = true;
        musicSource.Play();
        bgmStarted = true;
    }

    void StopBgm()
    {
        if (musicSource != null) musicSource.Stop();
        bgmStarted = false;
    }

    AudioClip GetSfxClip(GameSfx cue, int variant)
    {
        // Negative variants clamp to 0, so they share variant 0's cache entry.
        int safeVariant = Mathf.Max(0, variant);
        // The cue's numeric value goes in the high 32 bits and the variant in the low 32 bits; for
        // example, cue 3 with variant 2 gives 0x0000000300000002.
        long key = ((long)cue << 32) | (uint)safeVariant;

        AudioClip cached;
        if (sfxClips.TryGetValue(key, out cached)) return cached;

        AudioClip clip = BuildSfxClip(cue, safeVariant);
        // A null clip from an unknown cue is not cached.
        if (clip != null) sfxClips[key] = clip;
        return clip;
    }

    static AudioClip BuildMusicClip()
    {
        // 16 notes at 0.3 s each give a loop of about 4.8 s, roughly 211,680 samples.
        float duration = BgmNotes.Length * BgmStepDuration;
        float[] data = new float[Mathf.CeilToInt(duration * SampleRate)];

        for (int i = 0; i < BgmNotes.Length; i++)
        {
            float freq = BgmNotes[i];
            float delay = i * BgmStepDuration;

            AddTone(data, freq, 0.18f, Waveform.Triangle, 0.028f, delay);
            // Each note is a 0.18 s triangle tone inside its 0.3 s step. Indices 1, 5, 9 and 13
            // also get a sine two octaves down; for example, 659 Hz adds 164.75 Hz.
            if (i % 4 == 1) AddTone(data, freq / 4f, 0.28f, Waveform.Sine, 0.035f, delay);
        }

        return CreateClip("BGM_RetroFruitStand", data);
    }

    static AudioClip BuildSfxClip(GameSfx cue, int variant)
    {
        float[] data;

        switch (cue)
        {
            case GameSfx.Tap:
                data = NewBuffer(0.10f);
                AddTone(data, 520f, 0.06f, Waveform.Square, 0.06f, 0f);
                break;
            case GameSfx.Pick:
                data = NewBuffer(0.16f);
                AddTone(data, 660f, 0.07f, Waveform.Triangle, 0.10f, 0f);
                AddTone(data, 880f, 0.07f, Waveform.Triangle, 0.07f, 0.05f);
                break;
            case GameSfx.Drop:
                data = NewBuffer(0.13f);
                // A slide of -90 sweeps the tone from 330 Hz down to 240 Hz.
                AddTone(data, 330f, 0.08f, Waveform.Sine, 0.12f, 0f, -90f);
                break;
            case GameSfx.Clear:
                data = NewBuffer(0.35f);
                for (int i = 0; i < 3; i++)
                    AddTone(data, Mathf.Min(12000f, 660f * Mathf.Pow(1.18f, i + variant)), 0.14f, Waveform.Triangle, 0.10f, i * 0.07f);
                break;
            case GameSfx.Coin:
                data = NewBuffer(0.23f);
                AddTone(data, 1046f, 0.07f, Waveform.Square, 0.07f, 0f);
                AddTone(data, 1568f, 0.10f, Waveform.Square, 0.06f, 0.06f);
                break;
            case GameSfx.Win:
                data = NewBuffer(0.66f);
                AddTone(data, 523f, 0.22f, Waveform.Triangle, 0.11f, 0f);
                AddTone(data, 659f, 0.22f, Waveform.Triangle, 0.11f, 0.11f);
                AddTone(data, 784f, 0.22f, Waveform.Triangle, 0.11f, 0.22f);
                AddTone(data, 1046f, 0.22f, Waveform.Triangle, 0.11f, 0.33f);
                break;
            case GameSfx.Fail:
                data = NewBuffer(0.62f);
                AddTone(data, 440f, 0.26f, Waveform.Sawtooth, 0.08f, 0f);
                AddTone(data, 349f, 0.26f, Waveform.Sawtooth, 0.08f, 0.13f);
                AddTone(data, 262f, 0.26f, Waveform.Sawtooth, 0.08f, 0.26f);
                break;
            case GameSfx.Error:
                data = NewBuffer(0.16f);
                AddTone(data, 180f, 0.12f, Waveform.Square, 0.09f, 0f);
                break;
            case GameSfx.Buy:
                data = NewBuffer(0.27f);
                AddTone(data, 784f, 0.09f, Waveform.Square, 0.08f, 0f);
                AddTone(data, 1174f, 0.12f, Waveform.Square, 0.07f, 0.08f);
                break;
            case GameSfx.Spin:
                data = NewBuffer(0.09f);
                AddTone(data, 1200f, 0.04f, Waveform.Square, 0.05f, 0f);
                break;
            default:
                return null;
        }

        return CreateClip("SFX_" + cue + "_" + variant, data);
    }

    static float[] NewBuffer(float seconds)
    {
        // The buffer always has at least one sample, so the clip is never created with zero
        // length.
        return new float[Mathf.Max(1, Mathf.CeilToInt(seconds * SampleRate))];
    }

    static AudioClip CreateClip(string name, float[] data)
    {
        // The clip is mono and non-streamed at the shared sample rate.
        AudioClip clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
        clip.SetData(data, 0);
        return clip;
    }

    static void AddTone(float[] buffer, float frequency, float duration, Waveform waveform, float volume, float delay, float slide = 0f)
    {
        if (buffer == null || buffer.Length == 0 || duration <= 0f || volume <= 0f) return;

        // Start and length are in samples; a delay of 0.05 s gives 2205, and a duration of 0.07 s
        // gives 3087.
        int start = Mathf.RoundToInt(delay * SampleRate);
        int length = Mathf.Max(1, Mathf.RoundToInt(duration * SampleRate));
        float attack = Mathf.Min(0.012f, duration);
        float peak = Mathf.Max(MinGain, volume);
        // The sweep's end frequency is floored at 40 Hz. Its ratio to the start frequency drives
        // an exponential glide, for example 240/330 ≈ 0.727.
        float sweepRatio = Mathf.Max(40f, frequency + slide) / frequency;
        double phase = 0.0;

        for (int i = 0; i < length; i++)
        {
            int written = start + i;
            // Samples past either end of the buffer are dropped, so a late or long tone is cut
            // off, not wrapped.
            if (written < 0 || written >= buffer.Length) continue;

            float time = i / (float)SampleRate;
            float current = Mathf.Approximately(slide, 0f)
                ? frequency
                : frequency * Mathf.Pow(sweepRatio, time / duration);
            // Phase accumulates sample by sample, so a pitch sweep stays continuous.
            phase += TwoPi * current / SampleRate;

            float envelope;
            if (time < attack)
                envelope = attack > 0f ? MinGain * Mathf.Pow(peak / MinGain, time / attack) : peak;
            else
            {
                // Flooring the decay at MinGain avoids dividing by zero when the duration equals
                // the attack.
                float decay = Mathf.Max(MinGain, duration - attack);
                envelope = peak * Mathf.Pow(MinGain / peak, (time - attack) / decay);
            }

            // Overlapping tones add together, and the sum is not clamped here.
            buffer[written] += SampleWaveform(waveform, phase) * envelope;
        }
    }

    static float SampleWaveform(Waveform waveform, double phase)
    {
        switch (waveform)
        {
            case Waveform.Square: return System.Math.Sin(phase) >= 0.0 ? 1f : -1f;
            // asin(sin) gives a triangle between ±π/2, and scaling by 2/π brings it to ±1.
            case Waveform.Triangle: return (float)(TrianglePhaseScale * System.Math.Asin(System.Math.Sin(phase)));
            case Waveform.Sawtooth:
                double normalized = phase / TwoPi;
                // Subtracting the nearest whole cycle leaves a value in [-0.5, 0.5), and doubling
                // it gives a sawtooth from -1 to 1.
                return (float)(2.0 * (normalized - System.Math.Floor(normalized + 0.5)));
            default: return (float)System.Math.Sin(phase);
        }
    }

    const int SampleRate = 44100;
    const float BgmStepDuration = 0.3f;
    /// <summary>
    /// MinGain is the silent floor for the exponential envelope, which cannot start or end at
    /// exactly zero.
    /// </summary>
    const float MinGain = 0.0001f;
    const double TwoPi = 6.283185307179586;
    const double TrianglePhaseScale = 0.6366197723675814;

    static readonly float[] BgmNotes =
    {
        523f, 659f, 784f, 659f, 587f, 698f, 880f, 698f,
        523f, 659f, 784f, 1046f, 880f, 784f, 659f, 587f
    };

    static GameAudio instance;
    AudioSource musicSource;
    AudioSource sfxSource;
    AudioClip musicClip;
    /// <summary>
    /// Generated effect clips are keyed as in GetSfxClip and live as long as this instance.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<long, AudioClip> sfxClips = new System.Collections.Generic.Dictionary<long, AudioClip>();
    /// <summary>
    /// bgmStarted is set when the loop begins and cleared by StopBgm.
    /// </summary>
    bool bgmStarted;
    bool interacted;

    enum Waveform { Sine, Square, Triangle, Sawtooth }
}
