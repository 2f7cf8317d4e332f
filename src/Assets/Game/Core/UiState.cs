using UnityEngine;

namespace Meltavik
{
    /// <summary>Single source of truth for "is a modal screen open", so Esc and
    /// pause handling ask one place instead of per-panel flags.</summary>
    public static class UiState
    {
        /// <summary>
        /// Blocking covers every modal; Paused is true only for the pause menu.
        /// </summary>
        public static bool Blocking => FeedbackPanel.IsOpen || PauseMenu.IsOpen ||
                                       Onboarding.IsOpen || RunSummary.IsOpen;
        public static bool Paused => PauseMenu.IsOpen;

        static int _escFrame = -1;

        /// <summary>Consume Esc for the close-what's-open chain: true at most once
        /// per frame, so the first surface that asks handles it and the others
        /// yield instead of double-firing.</summary>
        public static bool EscapePressed()
        {
            // GetKeyDown is true only on the press frame, so a held key doesn't repeat.
            if (!Input.GetKeyDown(KeyCode.Escape)) return false;
            // Later callers in the same frame get false once the first caller has taken the press.
            if (_escFrame == Time.frameCount) return false;
            _escFrame = Time.frameCount;
            return true;
        }
    }
}
