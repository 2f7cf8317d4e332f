using UnityEngine;

namespace Meltavik
{
    /// Tiny PlayerPrefs-backed settings: audio mix, display, run sharing and
    /// the anonymous tester id. Game-owned keys only.
    public static class Settings
    {
        /// <summary>
        /// These are the stored key names. Renaming one drops the value already saved under it.
        /// </summary>
        const string KMusic = "vf_music";
        const string KSfx = "vf_sfx";
        const string KFullscreen = "vf_fullscreen";
        const string KShareRuns = "vf_share_runs";
        const string KTester = "vf_tester";

        static bool _fullscreenApplied;

        // Ephemeral in-process id: one generated id per process when
        // QaEphemeral is set, persisted otherwise.
        static string _testerMemory;
        public static bool QaEphemeral; // tester-feedback pipeline QA

        public static float Music
        {
            // The value is clamped on read too, so an out-of-range stored value still comes back
            // within 0..1.
            get { return Mathf.Clamp01(PlayerPrefs.GetFloat(KMusic, 0.7f)); }
            set { PlayerPrefs.SetFloat(KMusic, Mathf.Clamp01(value)); PlayerPrefs.Save(); }
        }

        public static float Sfx
        {
            get { return Mathf.Clamp01(PlayerPrefs.GetFloat(KSfx, 0.85f)); }
            set { PlayerPrefs.SetFloat(KSfx, Mathf.Clamp01(value)); PlayerPrefs.Save(); }
        }

        public static bool Fullscreen
        {
            // Until a value is saved, the preference mirrors the current screen mode.
            get { return PlayerPrefs.GetInt(KFullscreen, Screen.fullScreen ? 1 : 0) == 1; }
            set { PlayerPrefs.SetInt(KFullscreen, value ? 1 : 0); PlayerPrefs.Save(); ApplyFullscreen(); }
        }

        /// Idempotent reapply of the saved fullscreen preference.
        public static void ApplyFullscreen()
        {
            bool want = PlayerPrefs.GetInt(KFullscreen, Screen.fullScreen ? 1 : 0) == 1;
            if (Screen.fullScreen != want) Screen.fullScreen = want;
            // The flag is set even when no change was needed.
            _fullscreenApplied = true;
        }

        public static void Apply() { ApplyFullscreen(); }
        public static bool Applied { get { return _fullscreenApplied; } }

        /// Anonymous run metrics sharing: on by default.
        public static bool ShareRuns
        {
            // Any nonzero stored value counts as on.
            get { return PlayerPrefs.GetInt(KShareRuns, 1) != 0; }
            set { PlayerPrefs.SetInt(KShareRuns, value ? 1 : 0); PlayerPrefs.Save(); }
        }

        /// Compact tester id — lazy-generated, PlayerPrefs-persisted,
        /// game-owned; ephemeral in-process memory when QaEphemeral is set.
        /// Always the 8-hex shape.
        public static string TesterId
        {
            get
            {
                // The ephemeral id is never written to PlayerPrefs and lasts until the process
                // ends or ResetIdentity.
                if (QaEphemeral)
                {
                    if (_testerMemory == null) _testerMemory = NewTesterId();
                    return _testerMemory;
                }
                string id = PlayerPrefs.GetString(KTester, "");
                // Uppercase hex is accepted as stored. An empty or malformed value is replaced and
                // saved.
                if (IsHex8(id)) return id;
                id = NewTesterId();
                PlayerPrefs.SetString(KTester, id);
                PlayerPrefs.Save();
                return id;
            }
        }

        /// Identity reset: wipe the persisted id + any ephemeral memory so the
        /// next TesterId read regenerates. No persisted key is ever cleared
        /// under QaEphemeral — its memory dies with the process.
        public static void ResetIdentity()
        {
            _testerMemory = null;
            if (!QaEphemeral) { PlayerPrefs.DeleteKey(KTester); PlayerPrefs.Save(); }
            // Reading TesterId here generates the new id immediately, and persists it unless
            // QaEphemeral is set.
            Trace.Log("SETTINGS identity reset tester=" + TesterId);
        }

        static string NewTesterId()
        {
            // Two 16-bit draws make the full 32 bits.
            int hi = Random.Range(0, 1 << 16);
            int lo = Random.Range(0, 1 << 16);
            return ((uint)((hi << 16) | lo)).ToString("x8");
        }

        static bool IsHex8(string value)
        {
            if (value == null || value.Length != 8) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!ok) return false;
            }
            return true;
        }
    }
}
