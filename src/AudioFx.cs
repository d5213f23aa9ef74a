/*
 * Synthesizes all audio at runtime as mono clips at one sample rate. Effect clips are built once
 * in Awake by sampling a time function and normalizing it. Music for the player's era is composed
 * on a background thread, turned into a clip on the main thread, cached per era and crossfaded in.
 * Update runs the crossfade, fires delayed shots once they are due, and four times a second scans
 * ground and sea units near the camera pivot to schedule gunfire and cannon fire scaled by
 * proximity and zoom. Attach must supply the world before combat sounds or era music can follow
 * play.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace WorldOfObmerex
{
    // Procedural audio, no asset files: short effect clips plus a looping music score synthesized
    // from a tuned scale and per-era tempo/progression, rendered on a background thread and
    // crossfaded between eras. Gunfire and cannon play around units in combat near the camera;
    // nuke blasts detonate.
    public class AudioFx : MonoBehaviour
    {
        /// <summary>
        /// Sample rate used by every clip built here; all conversions between seconds and sample
        /// indices go through it.
        /// </summary>
        private const int SR = 22050;

        /// <summary>
        /// The fixed seed makes the noise sequence repeat from run to run, as long as the effect
        /// functions are sampled in the same order.
        /// </summary>
        private static System.Random noiseRnd = new System.Random(7);
        /// <summary>
        /// One-pole low-pass filter state shared by Gunshot, Cannon and Boom. It is never reset, so
        /// each clip starts from wherever the previous clip left the filter.
        /// </summary>
        private static float lp;

        /// <summary>
        /// Effect pool of 12 sources, filled in Awake and used round-robin through sfxNext.
        /// </summary>
        private readonly List<AudioSource> sfx = new List<AudioSource>();
        /// <summary>
        /// music carries the current score and musicOld the outgoing one while a crossfade runs.
        /// </summary>
        private AudioSource music, musicOld;
        /// <summary>
        /// Crossfade progress from 0 to 1; at 1 the current score is at full volume and the old one
        /// is silent.
        /// </summary>
        private float fade = 1f;
        /// <summary>
        /// musicEra starts at -1, so the first Update sees a different era and requests music.
        /// </summary>
        private int sfxNext, musicEra = -1;

        /// <summary>
        /// Era currently being composed, or -1 when none is; a repeat request for the same pending
        /// era is ignored.
        /// </summary>
        private int pendingEra = -1;
        /// <summary>
        /// Finished clips keyed by era, so returning to an era replays its score without composing
        /// it again.
        /// </summary>
        private readonly Dictionary<int, AudioClip> musicCache = new Dictionary<int, AudioClip>();
        /// <summary>
        /// Delayed effects, each waiting for its absolute unscaled time.
        /// </summary>
        private readonly List<Shot> shots = new List<Shot>();
        private AudioClip hammer, gunshot, cannon, boom;
        private World w;
        private float timer;
        /// <summary>
        /// Written by the composer thread and read by Update only after that thread has finished.
        /// </summary>
        private float[] pendingData;
        private Thread musicThread;

        private struct Shot
        {
            public float time;
            public AudioClip clip;
            public float vol;
            public float pitch;
        }

        /// <summary>
        /// Persisted in PlayerPrefs. A failed read counts as unmuted, and a failed write still
        /// applies the listener volume.
        /// </summary>
        public static bool Muted
        {
            get { try { return PlayerPrefs.GetInt("wos_mute", 0) == 1; } catch { return false; } }
            set { try { PlayerPrefs.SetInt("wos_mute", value ? 1 : 0); } catch { } AudioListener.volume = value ? 0 : 1; }
        }

        /// <summary>
        /// Both music sources start looping and silent, so PlayMusic can swap clips between them
        /// and fade them.
        /// </summary>
        void Awake()
        {
            music = gameObject.AddComponent<AudioSource>();
            music.loop = true; music.volume = 0f; music.playOnAwake = false;
            musicOld = gameObject.AddComponent<AudioSource>();
            musicOld.loop = true; musicOld.volume = 0f; musicOld.playOnAwake = false;
            for (int i = 0; i < 12; i++)
            {
                AudioSource s = gameObject.AddComponent<AudioSource>();
                s.playOnAwake = false;
                sfx.Add(s);
            }
            gunshot = Make("gunshot", 0.3f, Gunshot);
            cannon = Make("cannon", 1.3f, Cannon);
            boom = Make("boom", 4.5f, Boom);
            AudioListener.volume = Muted ? 0f : 1f;
        }

        public void Attach(World world) { w = world; }

        // ---------------- sound synthesis ----------------
        private static float Noise() { return (float)noiseRnd.NextDouble() * 2f - 1f; }

        /// <summary>
        /// Evaluates f at t = i/SR for every sample, normalizes the peak to 0.9 and stores the
        /// result in a mono, non-streamed clip. For example, 0.3 s gives 6615 samples.
        /// </summary>
        private static AudioClip Make(string name, float seconds, Func<float, float> f)
        {
            int n = Mathf.RoundToInt(seconds * SR);
            float[] d = new float[n];
            for (int i = 0; i < n; i++) d[i] = f(i / (float)SR);
            Normalize(d, 0.9f);
            AudioClip c = AudioClip.Create(name, n, 1, SR, false);
            c.SetData(d, 0);
            return c;
        }

        /// <summary>
        /// Scales the buffer so its largest absolute sample equals peak. The 0.0001 floor avoids
        /// dividing by zero, and a silent buffer stays all zeros.
        /// </summary>
        private static void Normalize(float[] d, float peak)
        {
            float m = 0.0001f;
            for (int i = 0; i < d.Length; i++) m = Mathf.Max(m, Mathf.Abs(d[i]));
            float g = peak / m;
            for (int i = 0; i < d.Length; i++) d[i] *= g;
        }

        private static float Hammer(float t)
        {
            return Mathf.Exp(-t * 35f) * (Mathf.Sin(950f * 2f * Mathf.PI * t) * 0.6f
                                        + Mathf.Sin(1730f * 2f * Mathf.PI * t) * 0.3f
                                        + Mathf.Sin(2630f * 2f * Mathf.PI * t) * 0.2f)
                   + Noise() * Mathf.Exp(-t * 120f) * 0.5f;
        }

        /// <summary>
        /// Filtered noise with a slower decay, plus raw noise that fades faster for the crack. Its
        /// filter coefficient of 0.35 keeps more high end than Cannon (0.08) or Boom (0.03).
        /// </summary>
        private static float Gunshot(float t)
        {
            float n = Noise(); lp += (n - lp) * 0.35f;
            return lp * Mathf.Exp(-t * 22f) + n * Mathf.Exp(-t * 90f) * 0.4f;
        }

        private static float Cannon(float t)
        {
            float n = Noise(); lp += (n - lp) * 0.08f;
            // The sine's phase derivative gives a pitch falling from 60 Hz at 40 Hz per second,
            // which sits under the heavily filtered noise rumble.
            return lp * 3f * Mathf.Exp(-t * 5f) + Mathf.Sin(2f * Mathf.PI * (60f - 20f * t) * t) * Mathf.Exp(-t * 4f) * 0.8f;
        }

        private static float Boom(float t)
        {
            float n = Noise(); lp += (n - lp) * 0.03f;
            // The attack reaches full level after 1/30 s. The decay leaves about e^-4.05, roughly
            // 0.017, at the clip's 4.5 s end.
            float attack = Mathf.Clamp01(t * 30f);
            float decay = Mathf.Exp(-t * 0.9f);
            return (lp * 5f + Mathf.Sin(2f * Mathf.PI * 32f * t) * 0.6f) * attack * decay;
        }

        // ---------------- music ----------------
        // Scales by mood (semitone offsets from A3): era 0..5
        // medieval, renaissance, industrial, ww1, ww2, modern
        private static readonly float[] Major = { 0, 2, 4, 5, 7, 9, 11 };
        /// <summary>
        /// Semitone offsets for the seven scale degrees. Callers take a degree index modulo 7 and
        /// add 12 semitones for each full 7 in that index.
        /// </summary>
        private static readonly float[] Minor = { 0, 2, 3, 5, 7, 8, 10 };

        /// <summary>
        /// Equal temperament around 220 Hz: 12 semitones gives 440 Hz and -24 gives 55 Hz.
        /// </summary>
        private static float Freq(float semis) { return 220f * Mathf.Pow(2f, semis / 12f); }

        /// <summary>
        /// The seed depends only on the era, so each era always yields the same score.
        /// </summary>
        private static float[] Compose(int era)
        {
            System.Random rnd = new System.Random(1000 + era * 77);
            float[] bpm = { 84, 96, 104, 92, 100, 70 };
            // era must be 0..5, since it indexes bpm, prog and scales; any other value throws.
            float tempo = bpm[era];
            int bars = 16, beats = era == 1 ? 3 : 4;
            int[][] prog =
            {
                new[]{0, 3, 4, 0, 5, 3, 4, 0},          // medieval
                new[]{0, 4, 4, 0, 3, 0, 4, 0},          // renaissance
                new[]{0, 0, 3, 4, 0, 5, 4, 0},          // industrial
                new[]{0, 5, 1, 4, 0, 5, 1, 4},          // ww1
                new[]{0, 5, 3, 4, 0, 5, 3, 4},          // ww2
                new[]{0, 5, 3, 6, 0, 5, 3, 6},          // modern
            };
            float[][] scales = { Major, Major, Major, Minor, Major, Minor };
            float[] scale = scales[era];
            int[] order = prog[era];

            float spb = 60f / tempo;
            // Loop length is 16 bars of beats seconds each. Era 0 at 84 bpm gives 64 × 0.714 s,
            // about 45.7 s, which is 1,008,000 samples.
            int n = Mathf.RoundToInt(bars * beats * spb * SR);
            float[] d = new float[n];

            // bass pad on the root each bar, chord tones above, melody on top
            int melIdx = 7;                               // start on the root
            for (int bar = 0; bar < bars; bar++)
            {
                // The eight-chord progression plays twice across the 16 bars.
                int deg = order[bar % order.Length];
                for (int b = 0; b < beats; b++)
                {
                    float t = (bar * beats + b) * spb;
                    // bass pad: chord root two octaves down
                    if (b == 0 || (era == 2 && b == 2) || (era == 1 && b == 0))
                        AddNote(d, t, spb * (era == 5 ? 4f : 0.9f), Freq(scale[deg % 7] - 24 + 12 * (deg / 7)),
                                era, 0.5f, 0);
                    // upper-voice chord tones (renaissance on every beat after the downbeat)
                    if (era == 1 ? b > 0 : era == 4 || era == 5 ? b == 0 : b % 2 == 0)
                    {
                        float len = era == 4 || era == 5 ? spb * beats : spb * 0.8f;   // sustained
                        // Stacks thirds one octave below the melody register: degrees deg, deg+2
                        // and deg+4, plus deg+6 in era 3. For deg 5 and k 2, idx 9 gives scale[2].
                        for (int k = 0; k < (era == 3 ? 4 : 3); k++)
                        {
                            int idx = deg + k * 2;
                            AddNote(d, t, len, Freq(scale[idx % 7] + 12 * (idx / 7) - 12), era, 0.22f, 1);
                        }
                    }
                    // melody on top, 1-2 notes per beat, stepwise, sometimes leaping to a chord tone
                    int notes = era == 3 ? 2 : rnd.NextDouble() < 0.4 ? 2 : 1;
                    for (int k = 0; k < notes; k++)
                    {
                        if (era == 5 && rnd.NextDouble() < 0.6) continue;   // modern: airy rests
                        // A random walk of -2 to +2 steps. Then, 30% of the time, it jumps to the
                        // root, third or fifth one octave above the chord degree.
                        melIdx += rnd.Next(-2, 3);
                        if (rnd.NextDouble() < 0.3) melIdx = deg + 7 + 2 * rnd.Next(3);
                        // Indices 3..14 run from the base octave's fourth degree up to the root
                        // two octaves higher.
                        melIdx = Mathf.Clamp(melIdx, 3, 14);
                        // In era 3 the second note of the beat lands 8% of a beat late.
                        float tt = t + k * spb / notes + (era == 3 && k == 1 ? spb * 0.08f : 0);   // swung
                        AddNote(d, tt, spb / notes * 0.95f, Freq(scale[melIdx % 7] + 12 * (melIdx / 7)), era, 0.32f, 2);
                    }
                    // Only eras 2 and 4 have drums: a kick on even beats and a noise hit on odd
                    // ones.
                    if (era == 2 || era == 4) AddDrum(d, t, b % 2 == 0);
                }
            }
            // The buffer is normalized before the seam fades, so those fades only lower the level.
            Normalize(d, 0.75f);
            // fade in and out at the loop seam
            int xf = (int)(0.25f * SR);
            for (int i = 0; i < xf; i++)
            {
                float g = i / (float)xf;
                d[i] *= g;
                d[n - 1 - i] *= g;
            }
            return d;
        }

        // one synth voice note: era picks the timbre (medieval=organ-ish, renaissance=lute,
        // industrial=bright harmonics, ww1=reedy, ww2=detuned saw pad, modern=soft pad)
        private static void AddNote(float[] d, float t0, float len, float f, int era, float vol, int voice)
        {
            // Mixes into d rather than overwriting it. It renders len plus a 0.3 s tail and stops
            // at the buffer end, which cuts off notes that run past the loop.
            int i0 = Mathf.RoundToInt(t0 * SR);
            int ln = Mathf.RoundToInt((len + 0.3f) * SR);
            for (int i = 0; i < ln && i0 + i < d.Length; i++)
            {
                float t = i / (float)SR;
                float ph = 2f * Mathf.PI * f * t;
                float env, s;
                switch (era)
                {
                    case 0:   // organ-ish: upper partials
                        env = Mathf.Exp(-t * 6f);
                        s = Mathf.Sin(ph) + 0.5f * Mathf.Sin(2f * ph) + 0.25f * Mathf.Sin(3f * ph);
                        break;
                    case 1:   // lute: quick attack, short release
                        env = Mathf.Clamp01(t * 8f) * Mathf.Clamp01((len - t) * 6f + 0.2f);
                        s = Mathf.Sin(ph + 0.4f * Mathf.Sin(10f * Mathf.PI * t)) + 0.3f * Mathf.Sin(2f * ph);
                        break;
                    case 2:   // industrial: stacked harmonics
                        env = Mathf.Clamp01(t * 20f) * Mathf.Exp(-t * 2.5f);
                        s = Mathf.Sin(ph) + 0.6f * Mathf.Sin(2f * ph) + 0.4f * Mathf.Sin(3f * ph) + 0.2f * Mathf.Sin(4f * ph);
                        break;
                    case 3:   // ww1: mournful reedy tone
                        env = Mathf.Exp(-t * 3f);
                        s = Mathf.Sin(ph) + 0.35f * Mathf.Sin(2f * ph) + 0.1f * Mathf.Sin(5f * ph);
                        break;
                    case 4:   // ww2: gritty saw pad
                        env = Mathf.Clamp01(t * 30f) * Mathf.Clamp01((len - t) * 8f + 0.1f);
                        // Two sawtooths built from fractional phase, the second detuned by 0.5% so
                        // the pair beats slowly.
                        float saw = 2f * (f * t % 1f) - 1f;
                        s = saw + 2f * ((f * 1.005f * t) % 1f) - 1f;
                        s *= 0.5f;
                        break;
                    default:  // modern: airy soft pad
                        env = voice == 2 ? Mathf.Exp(-t * 2f) : Mathf.Sin(Mathf.Clamp01(t / (len + 0.3f)) * Mathf.PI);
                        s = voice == 2 ? Mathf.Sin(ph) + 0.4f * Mathf.Sin(ph * 2.76f) : Mathf.Sin(ph) + 0.5f * Mathf.Sin(ph * 1.003f);
                        break;
                }
                // Past the note's nominal length, any envelope is forced down at e^-12 per second.
                if (t > len) env *= Mathf.Exp(-(t - len) * 12f);   // tail into the next
                d[i0 + i] += s * env * vol;
            }
        }

        private static void AddDrum(float[] d, float t0, bool kick)
        {
            // Seeded from the hit's start time in milliseconds, so every drum hit is reproducible
            // and never touches the shared noiseRnd from the composer thread.
            System.Random rnd = new System.Random(Mathf.RoundToInt(t0 * 1000));
            int i0 = Mathf.RoundToInt(t0 * SR);
            int ln = (int)(0.25f * SR);
            for (int i = 0; i < ln && i0 + i < d.Length; i++)
            {
                float t = i / (float)SR;
                float s = kick
                    ? Mathf.Sin(2f * Mathf.PI * (90f - 200f * t) * t) * Mathf.Exp(-t * 18f) * 0.6f
                    : ((float)rnd.NextDouble() * 2f - 1f) * Mathf.Exp(-t * 30f) * 0.25f;
                d[i0 + i] += s;
            }
        }

        /// <summary>
        /// While another composition is still running, the request is dropped. Update keeps calling
        /// this while musicEra differs, so the latest era is requested once the thread ends.
        /// </summary>
        private void RequestMusic(int era)
        {
            if (era == pendingEra || (musicThread != null && musicThread.IsAlive)) return;
            if (musicCache.TryGetValue(era, out AudioClip cached)) { PlayMusic(cached, era); return; }
            pendingEra = era; pendingData = null;
            musicThread = new Thread(() => { pendingData = Compose(era); }) { IsBackground = true };
            musicThread.Start();
        }

        /// <summary>
        /// Hands the current clip and its playback position to musicOld, then starts the new clip
        /// silent and sets fade to 0 so Update fades it in.
        /// </summary>
        private void PlayMusic(AudioClip clip, int era)
        {
            musicEra = era;
            musicOld.clip = music.clip;
            musicOld.volume = music.volume;
            // Wraps the position into the old clip's length; the 0.1 floor keeps the divisor above
            // zero.
            musicOld.time = music.isPlaying ? music.time % Mathf.Max(0.1f, music.clip != null ? music.clip.length : 1f) : 0f;
            if (musicOld.clip != null) musicOld.Play();
            music.clip = clip;
            music.volume = 0f;
            music.Play();
            fade = 0f;
        }

        // ---------------- event playback ----------------
        private void Play(AudioClip clip, float vol, float pitch, float delay = 0f)
        {
            // Near-silent requests are dropped. A positive delay queues the shot; otherwise it
            // plays at once on the next pool source, scaled by the effects volume setting.
            if (vol <= 0.01f)
                return;
            if (delay > 0f) { shots.Add(new Shot { time = Time.unscaledTime + delay, clip = clip, vol = vol, pitch = pitch }); return; }
            AudioSource s = sfx[sfxNext];
            sfxNext = (sfxNext + 1) % sfx.Count;
            s.pitch = pitch;
            s.PlayOneShot(clip, vol * Settings.Sfx);
        }

        /// <summary>
        /// A second, quieter and lower-pitched boom follows 0.15 s after the first.
        /// </summary>
        public void Nuke(Vector3 pos) { Play(boom, 1f, 0.8f, 0f); Play(boom, 0.7f, 0.55f, 0.15f); }

        void Update()
        {
            GameManager g = GameManager.I;
            // Outside active play, the music falls back to era 0.
            int era = g != null && g.playing && w != null && w.player != null ? w.player.era : 0;
            if (era != musicEra) RequestMusic(era);
            // The clip is built here rather than on the worker because Unity clip APIs must run on
            // the main thread.
            if (pendingData != null && (musicThread == null || !musicThread.IsAlive))
            {
                AudioClip c = AudioClip.Create("music" + pendingEra, pendingData.Length, 1, SR, false);
                c.SetData(pendingData, 0);
                musicCache[pendingEra] = c; pendingData = null;
                PlayMusic(c, pendingEra);
                pendingEra = -1;
            }
            // The crossfade takes 3 s of unscaled time, with 0.22 as the music ceiling.
            fade = Mathf.MoveTowards(fade, 1f, Time.unscaledDeltaTime / 3f);
            music.volume = 0.22f * fade * Settings.Music;
            musicOld.volume = 0.22f * (1f - fade) * Settings.Music;
            if (fade >= 1f && musicOld.isPlaying) musicOld.Stop();

            // play scheduled shots
            for (int i = shots.Count - 1; i >= 0; i--)
                if (Time.unscaledTime >= shots[i].time)
                {
                    Shot sh = shots[i];
                    shots.RemoveAt(i);
                    Play(sh.clip, sh.vol, sh.pitch, 0f);
                }

            // Combat sounds need active, unpaused play and a camera.
            if (g == null || !g.playing || w == null || g.speed == 0 || g.cam == null)
                return;
            timer -= Time.unscaledDeltaTime;
            if (timer > 0f)
                return;
            timer = 0.25f;

            Vector3 pivot = g.cam.pivot;
            float dist = g.cam.distance;
            // Hearing range grows with zoom: at distance 70 it is 88. quietY is 1 up to distance
            // 70 and 0.5 at 140.
            float range = 25f + dist * 0.9f;
            float quietY = Mathf.Clamp01(70f / Mathf.Max(10f, dist));
            MapData m = w.map;
            float smallArms = 0f, heavyGuns = 0f;
            foreach (Country c in w.countries)
                foreach (MilUnit u in c.mil.units)
                {
                    // Skips dead units, air units and carried units, as well as units that are
                    // neither in combat nor have fx of 0 or more.
                    if (u.dead || u.IsAir || u.carrier != null) continue;
                    if (!u.inCombat && u.fx < 0) continue;
                    float dd = Vector3.Distance(m.Center(u.x, u.y), pivot);
                    if (dd > range) continue;
                    // Falloff runs linearly from 1 at the pivot to 0 at range, and only the
                    // closest unit of each class sets the level.
                    float k = 1f - dd / range;
                    if (u.IsSea || u.t.support > 0f) heavyGuns = Mathf.Max(heavyGuns, k);
                    else smallArms = Mathf.Max(smallArms, k);
                }
            if (smallArms > 0f)
            {
                // A burst of 2 to 4 shots, each delayed by its index times a fresh 0.04 to 0.12 s.
                int n = UnityEngine.Random.Range(2, 5);
                for (int i = 0; i < n; i++)
                    Play(gunshot, 0.45f * smallArms * quietY, UnityEngine.Random.Range(0.8f, 1.3f), i * UnityEngine.Random.Range(0.04f, 0.12f));
            }
            // Cannon fires on about 60% of scans, after a random delay of up to 0.2 s.
            if (heavyGuns > 0f && UnityEngine.Random.value < 0.6f)
                Play(cannon, 0.6f * heavyGuns * quietY, UnityEngine.Random.Range(0.75f, 1.05f), UnityEngine.Random.Range(0f, 0.2f));
        }
    }
}
