/*
 * Synthesizes every sound effect and two background loops into AudioClips when the component
 * wakes, loads one looping music clip from Resources, and exposes static Play helpers that send
 * one-shots through a round-robin pool of 16 non-spatial AudioSources. Awake must run before any
 * Play call: it sets the static instance I, creates the voices and fills the clip fields, and Play
 * returns silently while I, the pool or the clip is null. Update fades the ambient pad, the chaos
 * layer and the music toward targets derived from run state, the chaos value and the volume
 * settings. Muting works on the global listener, separately from these per-source volumes.
 */
using UnityEngine;

namespace Meltavik
{
    /// <summary>Procedural phone-synth SFX. Clips are synthesized once at boot and
    /// played through a small voice pool; each sound gets pitch variation so the
    /// many hits/pickups/kills don't phase each other.</summary>
    public class SoundManager : MonoBehaviour
    {
        /// <summary>
        /// Static instance set in Awake; the last instance to wake replaces any earlier one.
        /// </summary>
        public static SoundManager I;
        private const int Rate = 44100;
        /// <summary>
        /// Voice pool; _next is the index of the voice the next Play will use, wrapping to 0 after
        /// the last.
        /// </summary>
        private AudioSource[] _pool;
        private int _next;
        private float _master = 0.55f; // re-read from settings in Awake
        /// <summary>
        /// Looping pad and chaos sources; they start playing at volume 0 and only become audible
        /// through Update's fades.
        /// </summary>
        private AudioSource _ambient;
        private AudioSource _chaos;

        public AudioClip Shoot, Hit, Kill, KillBig, Pickup, LevelUp, Extract, Damage,
                         Warden, Click, Buy, Deny, Deploy;

        void Awake()
        {
            I = this;
            _master = PlayerPrefs.GetFloat("vf_vol", 0.55f);
            // Sixteen 2D voices (spatialBlend 0) parented under this object; the 17th Play call
            // lands back on voice 0.
            _pool = new AudioSource[16];
            for (int i = 0; i < _pool.Length; i++)
            {
                var go = new GameObject("Voice" + i); go.transform.SetParent(transform, false);
                var s = go.AddComponent<AudioSource>();
                s.playOnAwake = false; s.spatialBlend = 0f; s.volume = 1f;
                _pool[i] = s;
            }
            // The clips are built here, before any Play call can look them up.
            BuildClips();
            BuildAmbience();
            BuildMusic();
        }

        private AudioSource _music;
        private void BuildMusic()
        {
            var clip = Resources.Load<AudioClip>("Audio/synthwave");
            var go = new GameObject("Music"); go.transform.SetParent(transform, false);
            _music = go.AddComponent<AudioSource>();
            // Starts at volume 0 and plays at once; Update then raises the volume with a linear
            // fade. If the clip is missing, the source still exists without a clip and Update
            // keeps adjusting a silent source.
            _music.clip = clip; _music.loop = true; _music.volume = 0f;
            _music.spatialBlend = 0f; _music.playOnAwake = false;
            if (clip != null)
            {
                _music.Play();
                Debug.Log("[MELTAVIK] Music loaded: " + clip.name + " (" + clip.length.ToString("0.0") + "s, loop)");
            }
            else Debug.LogWarning("[MELTAVIK] Music clip not found at Resources/Audio/synthwave");
        }

        /// <summary>Mute = zero the global AudioListener — the one reliable all-audio kill.</summary>
        public static bool Muted => AudioListener.volume <= 0.001f;
        /// <summary>
        /// Toggling sets the listener to exactly 1 or 0, so unmuting restores full listener volume
        /// rather than any earlier level.
        /// </summary>
        public static void ToggleMute() => AudioListener.volume = Muted ? 1f : 0f;

        /// <summary>
        /// Samples fn at every 1/44100 s step for dur seconds into a mono clip, then rescales it so
        /// the loudest sample sits at ±0.92; e.g. dur 0.05 gives 2205 samples, and a peak of 0.5
        /// gives a gain of 1.84. Because of this normalization, the constant factors inside each
        /// generator only set the balance between its parts, not the clip's overall loudness.
        /// </summary>
        static AudioClip Synth(string name, float dur, System.Func<float, float> fn)
        {
            // At least one sample, even for a zero or negative duration.
            int n = Mathf.Max(1, Mathf.RoundToInt(dur * Rate));
            var data = new float[n];
            // Starts just above zero so the gain below never divides by zero; an all-silent
            // generator stays silent because its zeros are only scaled.
            float peak = 0.0001f;
            for (int i = 0; i < n; i++)
            {
                float v = fn(i / (float)Rate);
                data[i] = v;
                float a = v < 0 ? -v : v;
                if (a > peak) peak = a;
            }
            float norm = (1f / peak) * 0.92f;
            for (int i = 0; i < n; i++) data[i] = Mathf.Clamp(data[i] * norm, -1f, 1f);
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>One-pole lowpass over white noise — a soft sci-fi "hush".</summary>
        static float Noise(ref float state, float cutoff)
        {
            // Moves state a fraction cutoff of the way toward a fresh random sample in [-1,1]:
            // cutoff 1 returns raw white noise, and smaller values smooth it into a duller,
            // quieter rumble. The caller owns state, so each stream keeps its own filter memory.
            state += ((Random.value * 2f - 1f) - state) * cutoff;
            return state;
        }

        void BuildClips()
        {
            // nz is captured by the lambdas below; resetting it to 0 before a noisy clip keeps the
            // previous clip's last filter value out of its first samples. Synth runs each lambda
            // to completion immediately, so no two generators use nz at the same time.
            float nz = 0f;
            // Shoot: brief airy phase-chirp — "fschhh" of plasma, high and clean,
            // no low body.
            Shoot = Synth("shoot", 0.085f, t =>
            {
                float env = Mathf.Exp(-40f * t);
                float n = Noise(ref nz, 0.55f) * 0.7f;
                // Because the frequency expression is multiplied by t again, the instantaneous
                // pitch is 880 − 10400·t Hz, falling from 880 Hz to about zero by the clip's end
                // at t = 0.085.
                float ch = Mathf.Sin(Mathf.PI * 2f * (880f - 5200f * t) * t) * 0.45f;
                return (n + ch) * env;
            });
            // Hit: dry static tick.
            nz = 0f;
            Hit = Synth("hit", 0.055f, t =>
            {
                float env = Mathf.Exp(-85f * t);
                return (Noise(ref nz, 0.90f) * 0.8f + Mathf.Sin(Mathf.PI * 2 * 1800 * t) * 0.25f) * env;
            });
            // Kill: low void thump with a downward pitch sting.
            nz = 0f;
            Kill = Synth("kill", 0.30f, t =>
            {
                float env = Mathf.Exp(-11f * t);
                // Same sweep form: the pitch starts at 150 Hz and drops by 720 Hz per second, so
                // by 0.2 s it is near 6 Hz.
                float sub = Mathf.Sin(Mathf.PI * 2 * (150 - 360f * t) * t) * 0.8f;
                float grit = Noise(ref nz, 0.22f) * Mathf.Exp(-24f * t) * 0.5f;
                return (sub + grit) * env;
            });
            nz = 0f;
            KillBig = Synth("killbig", 0.95f, t =>
            {
                float env = Mathf.Exp(-3.6f * t);
                float sub = Mathf.Sin(Mathf.PI * 2 * (95 - 160f * t) * t) * 0.9f;
                // A second, slower sweep starting at 38 Hz under the main one.
                float punch = Mathf.Sin(Mathf.PI * 2 * (38 - 20f * t) * t) * 0.5f;
                float grit = Noise(ref nz, 0.10f) * Mathf.Exp(-4.5f * t) * 0.6f;
                return (sub + punch + grit) * env;
            });
            Pickup = Synth("pickup", 0.14f, t =>
            {
                float f = 700f + 900f * t;
                float env = Mathf.Exp(-22f * t);
                return (Mathf.Sin(Mathf.PI * 2 * f * t) * 0.7f + Mathf.Sin(Mathf.PI * 2 * f * 2 * t) * 0.2f) * env;
            });
            LevelUp = Synth("levelup", 1.0f, t =>
            {
                // Clamp01(t*9) is a linear attack that reaches full level at about 0.11 s, after
                // which the exponential decay takes over.
                float env = Mathf.Clamp01(t * 9f) * Mathf.Exp(-2.6f * t);
                float c1 = Mathf.Sin(Mathf.PI * 2 * 523.25f * t);
                // The added 0.012 and 0.024 only shift the phase of the upper two tones; all three
                // start together under the same envelope.
                float c2 = Mathf.Sin(Mathf.PI * 2 * 659.25f * (t + 0.012f));
                float c3 = Mathf.Sin(Mathf.PI * 2 * 783.99f * (t + 0.024f));
                float shimmer = Mathf.Sin(Mathf.PI * 2 * 1567.98f * t) * 0.12f * Mathf.Exp(-5f * t);
                return (c1 * 0.4f + c2 * 0.34f + c3 * 0.30f + shimmer) * env;
            });
            nz = 0f;
            Extract = Synth("extract", 1.5f, t =>
            {
                float env = Mathf.Clamp01(t * 5f) * Mathf.Exp(-1.1f * t);
                // The pitch term rises linearly and holds at 900 once t·0.85 reaches 1, near 1.18
                // s; e.g. at t = 0.5 it is 180 + 720·0.425 = 486.
                float f = 180f + 720f * Mathf.Clamp01(t * 0.85f);
                float tone = Mathf.Sin(Mathf.PI * 2 * f * t);
                float h = Mathf.Sin(Mathf.PI * 2 * (f * 2.02f) * t) * 0.3f;
                float wind = Noise(ref nz, 0.06f) * 0.18f;
                return (tone * 0.5f + h + wind) * env;
            });
            nz = 0f;
            Damage = Synth("damage", 0.38f, t =>
            {
                float env = Mathf.Exp(-8f * t);
                float sub = Mathf.Sin(Mathf.PI * 2 * (78f - 30f * t) * t);
                // A square-wave copy of the sub's sign, which adds a buzzy edge that flips
                // polarity with it.
                float grit = Mathf.Sign(sub) * 0.5f;
                float n = Noise(ref nz, 0.15f) * 0.4f;
                return (sub * 0.7f + grit * 0.35f + n) * env;
            });
            nz = 0f;
            Warden = Synth("warden", 1.8f, t =>
            {
                float env = Mathf.Clamp01(t * 2.2f) * Mathf.Exp(-1.15f * t);
                float f = 210f - 175f * Mathf.Clamp01(t * 0.7f);
                float tone = Mathf.Sin(Mathf.PI * 2 * f * t);
                float saw = (tone * 2f % 1f) * 2f - 1f;
                float n = Noise(ref nz, 0.05f) * Mathf.Clamp01(t * 1.6f) * 0.5f;
                return (tone * 0.55f + saw * 0.22f + n) * env;
            });
            Click = Synth("click", 0.05f, t =>
            {
                float env = Mathf.Exp(-140f * t);
                return (Mathf.Sin(Mathf.PI * 2 * 2200 * t) * 0.6f + Noise(ref nz, 0.95f) * 0.4f) * env;
            });
            Buy = Synth("buy", 0.34f, t =>
            {
                float f = t < 0.14f ? 587.33f : 880f; // D5 → A5: the shop's quiet "yes"
                // u restarts at 0.14 s, so the second tone begins with a fresh envelope and phase
                // and is heard as a second attack, not a slide.
                float u = t < 0.14f ? t : t - 0.14f;
                float env = Mathf.Exp(-9f * u);
                return Mathf.Sin(Mathf.PI * 2 * f * u) * env * 0.8f;
            });
            Deny = Synth("deny", 0.22f, t =>
            {
                float env = Mathf.Exp(-14f * t);
                // The sign of a 150 Hz sine is a 150 Hz square wave.
                return Mathf.Sign(Mathf.Sin(Mathf.PI * 2 * 150 * t)) * 0.6f * env;
            });
            nz = 0f;
            Deploy = Synth("deploy", 0.85f, t =>
            {
                float env = Mathf.Clamp01(t * 4f) * Mathf.Exp(-2.2f * t);
                // Rises from 150 to 1000 and holds once t·1.3 reaches 1, near 0.77 s.
                float f = 150f + 850f * Mathf.Clamp01(t * 1.3f);
                float tone = Mathf.Sin(Mathf.PI * 2 * f * t);
                float n = Noise(ref nz, 0.08f) * 0.3f;
                return (tone * 0.7f + n) * env;
            });
        }

        void BuildAmbience()
        {
            // Warm pad: three soft low sines (root, fifth, octave) under a slow
            // swell. Loops so the night never "rests".
            var ambClip = Synth("amb", 8f, t =>
            {
                // Every component completes a whole number of cycles in the 8 s clip (the 0.125 Hz
                // swell once; 55, 82.5 and 110 Hz 440, 660 and 880 times; the 0.25 Hz phase wobble
                // twice), so the loop seam has no click.
                float lfo = 0.72f + 0.28f * Mathf.Sin(Mathf.PI * 2 * 0.125f * t); // slow swell/breathe
                float a = Mathf.Sin(Mathf.PI * 2 * 55f * t) * 0.5f;  // A1 root
                float b = Mathf.Sin(Mathf.PI * 2 * 82.5f * t) * 0.30f; // E2 fifth
                float c = Mathf.Sin(Mathf.PI * 2 * 110f * t + Mathf.Sin(Mathf.PI * 2 * 0.25f * t)) * 0.22f;
                return (a + b + c) * lfo;
            });
            var ambGo = new GameObject("Ambient"); ambGo.transform.SetParent(transform, false);
            _ambient = ambGo.AddComponent<AudioSource>();
            _ambient.clip = ambClip; _ambient.loop = true; _ambient.volume = 0f; _ambient.Play();

            // Chaos layer: dissonant tremolo that swells with Chaos.
            var chaosClip = Synth("chaos", 4f, t =>
            {
                // In 4 s the three tones complete 440, 660 and 881 cycles, so this loop also joins
                // cleanly; 220.25 Hz sits 0.25 Hz off twice 110 Hz, which gives a slow beat.
                float f1 = Mathf.Sin(Mathf.PI * 2 * 110f * t) * 0.4f;
                float f2 = Mathf.Sin(Mathf.PI * 2 * 165f * t) * 0.3f;
                float f3 = Mathf.Sin(Mathf.PI * 2 * 220.25f * t) * 0.2f;
                return f1 + f2 + f3;
            });
            var chaosGo = new GameObject("ChaosLayer"); chaosGo.transform.SetParent(transform, false);
            _chaos = chaosGo.AddComponent<AudioSource>();
            _chaos.clip = chaosClip; _chaos.loop = true; _chaos.volume = 0f; _chaos.Play();
        }

        void Update()
        {
            var rm = RunManager.I;
            // Unscaled time keeps the fades moving even while the time scale is 0.
            float dt = Time.unscaledDeltaTime;
            bool running = rm != null && rm.State == RunState.Running;
            // Chaos maps linearly onto 0..1 and saturates at 80; e.g. Chaos 40 gives 0.5.
            float chaosT = rm != null ? Mathf.Clamp01(rm.Chaos / 80f) : 0f;
            // The 0.25 + 0.75·Sfx factor keeps the beds at a quarter level even with effects at 0;
            // e.g. a running game with master 0.55 and Sfx 1 targets 0.075·0.55 ≈ 0.041.
            float targetAmb = (running ? 0.075f : 0.035f) * _master * (0.25f + 0.75f * Settings.Sfx);
            float targetCha = chaosT * 0.10f * _master * (0.25f + 0.75f * Settings.Sfx);
            // Lerp by dt·1.4 closes that fraction of the remaining gap each frame, an exponential
            // approach to the target.
            _ambient.volume = Mathf.Lerp(_ambient.volume, targetAmb, dt * 1.4f);
            _chaos.volume = Mathf.Lerp(_chaos.volume, targetCha, dt * 1.4f);

            if (_music != null)
            {
                // Music fades toward its own level, scaled by master and the Music setting.
                float target = 0.30f * _master * Settings.Music;
                // MoveTowards is a linear ramp at 0.11 per second: going from 0 to 0.165 (master
                // 0.55, Music 1) takes 1.5 s.
                _music.volume = Mathf.MoveTowards(_music.volume, target, dt * 0.11f);
            }
        }

        /// <summary>Play a clip with subtle random pitch; `vol` is the per-sound
        /// balance knob.</summary>
        public static void Play(AudioClip c, float vol = 1f, float pitch = 1f)
        {
            if (I == null || c == null || I._pool == null) return;
            // Voices are taken strictly in turn, whether or not the chosen one is still sounding.
            var s = I._pool[I._next];
            I._next = (I._next + 1) % I._pool.Length;
            // The pitch is set on the voice's source and clamped to 0.5–2.
            s.pitch = Mathf.Clamp(pitch, 0.5f, 2f);
            // Final gain is clamped to 1; e.g. Shoot's 0.26 with master 0.55 and Sfx 1 gives
            // 0.26·0.55·1.7 ≈ 0.243.
            s.PlayOneShot(c, Mathf.Clamp01(vol * I._master * 1.7f * Settings.Sfx));
        }

        /// <summary>
        /// The `if (I)` checks use Unity's object truth test, so these helpers also do nothing
        /// after the instance has been destroyed.
        /// </summary>
        public static void PlayShoot() { if (I) Play(I.Shoot, 0.26f, Random.Range(0.93f, 1.08f)); }
        public static void PlayHit() { if (I) Play(I.Hit, 0.16f, Random.Range(0.90f, 1.15f)); }
        public static void PlayKill(bool big) { if (I) Play(big ? I.KillBig : I.Kill, big ? 0.55f : 0.34f, Random.Range(0.92f, 1.06f)); }

        /// <summary>
        /// Pickup streak shared across calls: the count of quick successive pickups and the time of
        /// the last one.
        /// </summary>
        static int _streak; static float _streakTime;
        public static void PlayPickup()
        {
            if (I == null) return;
            // A gap of more than 1.2 s of unscaled time resets the streak, so the first pickup
            // after a pause plays at pitch 1.035.
            if (Time.unscaledTime - _streakTime > 1.2f) _streak = 0;
            // Each quick pickup raises the pitch by 0.035, capped at 12 steps, for a maximum of 1
            // + 12·0.035 = 1.42.
            _streak = Mathf.Min(12, _streak + 1);
            _streakTime = Time.unscaledTime;
            Play(I.Pickup, 0.18f, 1f + _streak * 0.035f);
        }
        public static void PlayLevelUp() { if (I) Play(I.LevelUp, 0.55f); }
        public static void PlayExtract() { if (I) Play(I.Extract, 0.75f); }
        public static void PlayDamage() { if (I) Play(I.Damage, 0.5f, Random.Range(0.94f, 1.05f)); }
        public static void PlayWarden() { if (I) Play(I.Warden, 0.8f); }
        public static void PlayClick() { if (I) Play(I.Click, 0.22f); }
        public static void PlayBuy() { if (I) Play(I.Buy, 0.42f); }
        public static void PlayDeny() { if (I) Play(I.Deny, 0.32f); }

        // ── Enemy role cues ──
        public static void PlayEnemyShot() { if (I) Play(I.Shoot, 0.15f, Random.Range(0.58f, 0.68f)); }          // lobbed: dull, distant
        /// <summary>
        /// Play clamps the requested 0.45–0.55 range, so any draw under 0.5 plays at 0.5.
        /// </summary>
        public static void PlayFuse() { if (I) Play(I.Hit, 0.12f, Random.Range(0.45f, 0.55f)); }                // low static crackle
        public static void PlayBoom() { if (I) Play(I.KillBig, 0.62f, Random.Range(0.50f, 0.60f)); }             // heavier low burst
        public static void PlayBlink() { if (I) Play(I.Extract, 0.16f, Random.Range(1.7f, 2f)); }                // high airy hop
        /// <summary>
        /// A fixed pitch of 1.35 with no random variation.
        /// </summary>
        public static void PlayWindow() { if (I) Play(I.LevelUp, 0.3f, 1.35f); }                                 // shield ring
        public static void PlayDeploy() { if (I) Play(I.Deploy, 0.6f); }
    }
}
