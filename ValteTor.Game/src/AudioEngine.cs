using System;
using System.Collections.Generic;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using ValteTor.Core;

namespace ValteTor.Game;

/// <summary>Mixes short synthesized notes on the fly so the game has sound with
/// no asset files. Cues are simple sine blips with a short attack and an exponential fade-out.
/// Wrapped in try/catch: if the audio device is unavailable or NAudio fails
/// to initialize, Available becomes false and Blip/Sweep/Fanfare become
/// silent no-ops (the game still runs).</summary>
public sealed class AudioEngine : IDisposable
{
    /// <summary>
    /// Mono float output at this rate; every voice reports the same format, since the mixer expects
    /// its inputs to match its format.
    /// </summary>
    private const int SampleRate = 44100;
    /// <summary>
    /// 880 samples is a 20 ms linear fade-in (880 / 44100), long enough to avoid a click at note
    /// start.
    /// </summary>
    private const int AttackSamples = 880;

    private readonly bool _ok;
    private readonly IWavePlayer? _out;
    private readonly MixingSampleProvider? _mixer;
    public bool Muted;

    /// <summary>True once the synthesized output device has initialized.</summary>
    public bool Available => _ok;

    /// <summary>Set true while the client world is night so the music switches
    /// to the slow, soft lullaby.</summary>
    public bool IsNight;

    /// <summary>Seconds per beat: each melody note lasts its beat count ×
    /// BeatSeconds (×0.85 for the held-note gap).</summary>
    private const float BeatSeconds = 0.32f;

    private readonly Random _musicRng = new(7);
    private int _musicMelody;
    private int _musicIdx;
    private float _musicCooldown;

    private readonly List<TownStoryMusicEvent> _storyAudioPrograms = new(4);
    private readonly ISampleProvider?[] _storyAudioVoices = new ISampleProvider?[2];
    private long _storyAudioKey = -1L;
    private int _storyAudioBeat = -1;

    public AudioEngine()
    {
        try
        {
            // ReadFully keeps the mixer returning full buffers of silence when no voices are
            // active, so the output device keeps playing between cues instead of stopping.
            _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1)) { ReadFully = true };
            // Latency of 80 ms, in milliseconds, trades responsiveness of cues against underruns.
            _out = new WaveOutEvent { DesiredLatency = 80 };
            _out.Init(_mixer);
            _out.Play();
            _ok = true;
        }
        catch
        {
            // Stays false so every public cue returns early; _mixer and _out may be null or
            // half-built here.
            _ok = false;
        }
    }

    // (semitone offset from A4, length in beats) — each phrase loops.
    private static readonly (int Semis, float Beats)[] Melody1 = new[] {
        (3, 1f), (5, 1f), (7, 1f), (10, 1f), (7, 1f), (5, 1f), (3, 2f),
        (5, 1f), (7, 1f), (5, 1f), (3, 1f), (0, 2f),
        (3, 1f), (7, 1f), (10, 1f), (12, 2f),
    };

    private static readonly (int Semis, float Beats)[] Melody2 = new[] {
        (0, 1f), (4, 1f), (7, 1f), (12, 2f), (7, 1f), (4, 1f), (0, 2f),
        (2, 1f), (5, 1f), (9, 1f), (14, 2f), (9, 1f), (5, 1f), (2, 2f),
    };

    private static readonly (int Semis, float Beats)[] Melody3 = new[] {
        (5, 1f), (5, 1f), (7, 1f), (5, 1f), (10, 2f), (9, 2f),
        (5, 1f), (5, 1f), (7, 1f), (5, 1f), (12, 2f), (10, 2f),
    };

    private static readonly (int Semis, float Beats)[] Melody4 = new[] {
        (3, 1f), (7, 1f), (10, 1f), (12, 1f), (10, 1f), (7, 1f), (3, 2f),
        (5, 1f), (8, 1f), (12, 1f), (15, 2f), (12, 1f), (10, 1f), (7, 2f),
    };

    private static readonly (int Semis, float Beats)[] Melody5 = new[] {
        (3, 1f), (3, 1f), (10, 1f), (10, 1f), (12, 1f), (12, 1f), (10, 2f),
        (8, 1f), (8, 1f), (7, 1f), (7, 1f), (5, 1f), (5, 1f), (3, 2f),
    };

    private static readonly (int Semis, float Beats)[] Lullaby = new[] {
        (-9, 3f), (-7, 1f), (-5, 4f), (-9, 3f), (-7, 1f), (-5, 4f), (-12, 2f), (-9, 2f), (-7, 2f), (-5, 2f), (-9, 8f),
    };

    private static readonly (int Semis, float Beats)[][] AllMelodies = new[] {
        Melody1, Melody2, Melody3, Melody4, Melody5,
    };

    private static readonly int[] StoryNotes = { 0, 4, 7, 12, 7, 4, 2, 7 };

    /// <summary>If the mixer is open and sound is not muted, plays a note. Tones are soft (≈0.18
    /// amplitude) and have a fast attack + exponential fade so there are no clicks.</summary>
    public void Blip(float freqHz, float seconds = 0.1f, float volume = 0.18f)
    {
        if (!_ok || Muted) return;
        try { _mixer!.AddMixerInput(new EnvelopedSine(freqHz, seconds, volume)); }
        catch { /* device gone (e.g. USB unplugged) — keep playing silently */ }
    }

    /// <summary>Linearly sweep from <paramref name="fromHz"/> to <paramref name="toHz"/>
    /// over <paramref name="seconds"/> with the same soft attack/decay envelope as
    /// Blip.</summary>
    public void Sweep(float fromHz, float toHz, float seconds = 0.18f, float volume = 0.18f)
    {
        if (!_ok || Muted) return;
        try { _mixer!.AddMixerInput(new EnvelopedSweep(fromHz, toHz, seconds, volume)); }
        catch { }
    }

    /// <summary>Called every frame while music is playing. Spawns a new blip
    /// when the cooldown elapses, then advances to the next melody note. When
    /// a day loop finishes, picks a different melody at random.</summary>
    public void TickMusic(float dt, bool enabled)
    {
        if (!_ok || !enabled)
        {
            _musicCooldown = 0f;
            return;
        }

        _musicCooldown -= dt;
        if (_musicCooldown > 0f) return;

        (int Semis, float Beats)[] melody;
        float beat;
        float vol;
        if (IsNight)
        {
            // A lullaby: slower, softer notes the city drifting off to sleep.
            melody = Lullaby;
            // Night beats are 1.6× longer: 0.512 s, so a 4-beat lullaby note lasts about 2.05 s.
            beat = BeatSeconds * 1.6f;
            vol = 0.05f;
        }
        else
        {
            melody = AllMelodies[_musicMelody];
            beat = BeatSeconds;
            vol = 0.06f;
        }
        // Guards the switch between day and night: the index may point past the end of the shorter
        // or different melody now selected.
        if (_musicIdx >= melody.Length)
        {
            _musicIdx = 0;
        }
        var (semis, beats) = melody[_musicIdx];
        // Equal temperament from A4 = 440 Hz: for example, 3 semitones gives 440 × 2^(3/12) ≈
        // 523.3 Hz.
        float freq = 440f * MathF.Pow(2f, semis / 12f);
        float gap = beats * beat;
        // The note sounds for 85% of its slot so consecutive notes do not run together.
        Blip(freq, gap * 0.85f, vol);
        // Set rather than added to dt, so a long frame does not queue up a burst of catch-up
        // notes.
        _musicCooldown = gap;
        _musicIdx++;
        if (_musicIdx >= melody.Length)
        {
            _musicIdx = 0;
            // New song when it comes back around (day only) - melody variety
            // without needing a note library.
            if (!IsNight)
            {
                int next;
                do
                {
                    next = _musicRng.Next(AllMelodies.Length);
                } while (next == _musicMelody && AllMelodies.Length > 1);
                _musicMelody = next;
            }
        }
    }

    /// <summary>Short rising arpeggio: five notes, each started one step after
    /// the previous one.</summary>
    public void Fanfare(float volume = 0.22f)
    {
        if (!_ok || Muted) return;
        try
        {
            int[] semis = { 3, 7, 10, 15, 19 };
            // Notes are 0.12 s apart and each sounds 0.102 s, so the last starts at 0.48 s and the
            // run ends at about 0.58 s.
            float step = 0.12f;
            for (int i = 0; i < semis.Length; i++)
            {
                float freq = 440f * MathF.Pow(2f, semis[i] / 12f);
                // All five voices are added at once; each one waits out its own silent delay.
                _mixer!.AddMixerInput(new DelayedSine(freq, step * 0.85f, volume, i * step));
            }
        }
        catch { }
    }

    public void Dispose()
    {
        try
        {
            _out?.Stop();
            _out?.Dispose();
        }
        catch { }
    }

    private void StopStoryAudio()
    {
        for (int i = 0; i < _storyAudioVoices.Length; i++)
        {
            var voice = _storyAudioVoices[i];
            if (voice != null)
            {
                // Removes the stored voices so they stop immediately, instead of being left to run
                // out.
                try { _mixer?.RemoveMixerInput(voice); }
                catch { }
                _storyAudioVoices[i] = null;
            }
        }
        // Both resets mark that no story audio is active.
        _storyAudioKey = -1L;
        _storyAudioBeat = -1;
    }

    /// <summary>A sine note that starts after a silent delay.</summary>
    private sealed class DelayedSine : ISampleProvider
    {
        private readonly float _freq;
        private readonly float _vol;
        private readonly int _delay;
        private readonly int _total;
        private int _i;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1);

        public DelayedSine(float f, float seconds, float vol, float delaySeconds)
        {
            _freq = f;
            _vol = vol;
            // Truncates to whole samples: 0.102 s gives 4498 samples. A zero or negative length
            // makes Read return 0 at once.
            _total = (int)(seconds * SampleRate);
            _delay = (int)(delaySeconds * SampleRate);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // Counts the delay plus the note, so the voice ends after both and the mixer drops it
            // when Read returns 0.
            int remaining = _delay + _total - _i;
            if (remaining <= 0) return 0;
            int n = Math.Min(count, remaining);
            for (int k = 0; k < n; k++)
            {
                int index = _i + k;
                if (index < _delay)
                {
                    // Writes explicit zeros during the delay, because the buffer may hold stale
                    // data.
                    buffer[offset + k] = 0f;
                }
                else
                {
                    int j = index - _delay;
                    float t = j / (float)SampleRate;
                    // j is the time since the note itself started, so the envelope starts after
                    // the delay rather than at the start of the voice.
                    float attack = j < AttackSamples ? j / (float)AttackSamples : 1f;
                    // The decay time constant is 70% of the note length; for notes much shorter
                    // than that, the fade is shallow and the note ends where its samples run out.
                    float decay = j >= AttackSamples ? MathF.Exp(-(j - AttackSamples) / (_total * 0.7f)) : 1f;
                    buffer[offset + k] = MathF.Sin(MathF.Tau * _freq * t) * attack * decay * _vol;
                }
            }
            // Tracks position across calls; the mixer may read in chunks of any size.
            _i += n;
            return n;
        }
    }

    /// <summary>A single sine note with a soft attack and exponential decay.</summary>
    private sealed class EnvelopedSine : ISampleProvider
    {
        private readonly float _freq;
        private readonly float _vol;
        private readonly int _total;
        private int _i;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1);

        public EnvelopedSine(float f, float seconds, float vol)
        {
            _freq = f;
            _vol = vol;
            _total = (int)(seconds * SampleRate);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int remaining = _total - _i;
            // Returning 0 signals end of stream, which is how the mixer knows to drop this voice.
            if (remaining <= 0) return 0;
            int n = Math.Min(count, remaining);
            for (int k = 0; k < n; k++)
            {
                float t = (_i + k) / (float)SampleRate;
                float env = Envelope(_i + k, _total);
                buffer[offset + k] = MathF.Sin(MathF.Tau * _freq * t) * env * _vol;
            }
            _i += n;
            return n;
        }

        private static float Envelope(int i, int total)
        {
            float attack = i < AttackSamples ? i / (float)AttackSamples : 1f;
            // At the last sample, decay is about e^(-1/0.7) ≈ 0.24, ignoring the attack, so the
            // tone ends around a quarter of peak.
            float decay = i >= AttackSamples ? MathF.Exp(-(i - AttackSamples) / (total * 0.7f)) : 1f;
            return attack * decay;
        }
    }

    /// <summary>A sine whose pitch moves linearly between two frequencies, with the
    /// same envelope as <see cref="EnvelopedSine"/>.</summary>
    private sealed class EnvelopedSweep : ISampleProvider
    {
        private readonly float _from;
        private readonly float _to;
        private readonly float _vol;
        private readonly int _total;
        private int _i;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 1);

        public EnvelopedSweep(float from, float to, float seconds, float vol)
        {
            _from = from;
            _to = to;
            _vol = vol;
            _total = (int)(seconds * SampleRate);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int remaining = _total - _i;
            if (remaining <= 0) return 0;
            int n = Math.Min(count, remaining);
            for (int k = 0; k < n; k++)
            {
                int index = _i + k;
                float t = index / (float)SampleRate;
                // Progress runs from 0 up to just below 1 over the note; the frequency is
                // interpolated per sample.
                float progress = (float)index / _total;
                float freq = _from + (_to - _from) * progress;
                float env = Envelope(index, _total);
                // Phase is frequency × absolute time, not an accumulated phase, so during a sweep
                // the heard pitch moves about twice as far as the from/to span suggests.
                buffer[offset + k] = MathF.Sin(MathF.Tau * freq * t) * env * _vol;
            }
            _i += n;
            return n;
        }

        private static float Envelope(int i, int total)
        {
            float attack = i < AttackSamples ? i / (float)AttackSamples : 1f;
            float decay = i >= AttackSamples ? MathF.Exp(-(i - AttackSamples) / (total * 0.7f)) : 1f;
            return attack * decay;
        }
    }
}
