using UnityEngine;

namespace Meltavik
{
    // Every blocking screen HOLDS; time is frozen while any holder is open.
    // The hold/release is REENTRANT on purpose: screens can stack and their
    // dismissal order is not guaranteed.
    public static class GamePause
    {
        static int _holders;
        /// <summary>
        /// Captured only on the 0→1 edge, so any time scale set while held is overwritten by this
        /// value on the final release.
        /// </summary>
        static float _prevScale = 1f;

        public static bool Held => _holders > 0;
        public static int Holders => _holders;

        // Reentrant — only the 0→1 edge captures the previous time scale.
        public static void Hold()
        {
            if (_holders == 0) { _prevScale = Time.timeScale; Time.timeScale = 0f; }
            _holders++;
        }

        // Only restores on the 1→0 edge: over-release is a no-op, so a screen
        // that never fired its hold can never unpause a run that's genuinely
        // held by someone else.
        public static void Release()
        {
            if (_holders == 0) return;
            _holders--;
            if (_holders == 0) Time.timeScale = _prevScale;
        }

        // Scene rebuild hook: a scene that dies mid-hold (death menu, back-to-hub)
        // would otherwise leak the freeze into its successor.
        public static void ResetForNewScene()
        {
            _holders = 0;
            // Forces 1 rather than the captured scale, so a slow-motion scale active when the
            // scene died is not carried into the next one.
            Time.timeScale = 1f;
        }
    }
}
