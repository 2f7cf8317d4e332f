using UnityEngine;

namespace Meltavik
{
    // The exit is a timed extraction window that opens at 50s and cycles
    // every 55s thereafter, lasting 12s, warned 5s ahead. Extraction can only
    // be channelled while a window is open.
    public class ExtractionZone : MonoBehaviour
    {
        // The whole cadence, in one place.
        public const float FirstWindow = 50f;
        public const float Cycle = 55f;
        public const float WindowLength = 12f;
        public const float WarningLead = 5f;

        public float radius = 3.2f;
        public float channelTime = 3.5f;
        public float Progress;          // 0..1
        public bool PlayerInside;
        public bool Channeling;

        public bool WindowOpen;         // an extraction window is live now
        public float TimeLeft;          // seconds left in the window (0 if closed)
        public float UntilNext;         // seconds until the next window opens
        public bool WindowSoon;         // closed, and opens within WarningLead

        Vector3 _baseScale;
        float _pulse;
        float _ringPulse;
        bool _wasOpen;
        bool _warned;
        Transform _ring;
        MeshRenderer _ringMr;

        void Awake()
        {
            _baseScale = transform.localScale;
            BuildRing();
        }

        void BuildRing()
        {
            // Without a GameBootstrap no ring is built, and UpdateVisuals then animates the pad
            // alone.
            if (GameBootstrap.I == null) return;
            var go = new GameObject("WindowRing");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            go.AddComponent<MeshFilter>().sharedMesh = VfMesh.Ring(40, 0.92f, 1f);
            _ringMr = go.AddComponent<MeshRenderer>();
            _ringMr.sharedMaterial = GameBootstrap.I.GlowMaterial(new Color(0.36f, 0.96f, 1f), 1.6f);
            _ringMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ringMr.receiveShadows = false;
            _ring = go.transform;
            _ring.gameObject.SetActive(false);
        }

        void Update()
        {
            // The pad pulse runs on unscaled time, so it keeps moving at a time scale of zero.
            // Channel progress below uses scaled time and freezes with it.
            float dt = Time.unscaledDeltaTime;
            _pulse += dt;

            var pc = PlayerController.I;
            var rm = RunManager.I;
            if (pc == null || rm == null) return;

            var p = new Vector3(pc.transform.position.x, 0f, pc.transform.position.z);
            var c = new Vector3(transform.position.x, 0f, transform.position.z);
            PlayerInside = Vector3.Distance(p, c) <= radius;

            UpdateWindow(rm);

            // A channel only runs inside the pad, during a live run, while a
            // window is open and no UI is blocking input.
            bool holding = PlayerInside && rm.IsRunning && WindowOpen && !UiState.Blocking && Input.GetKey(KeyCode.E);
            Channeling = holding;

            if (holding)
            {
                // The 0.5 floor keeps a zero or negative channelTime from dividing by zero. At
                // 3.5, a full channel takes 3.5s of holding.
                Progress += Time.deltaTime / Mathf.Max(0.5f, channelTime);
                if (Progress >= 1f)
                {
                    Progress = 1f;
                    rm.OnExtracted();
                }
            }
            else if (Progress > 0f)
            {
                // Window-aware decay: stepping off mid-channel drains progress
                // at 0.65/s while a window is live, 1.1/s outside it.
                float drain = WindowOpen ? 0.65f : 1.1f;
                // From full, progress drains in about 1.5s at 0.65/s and about 0.9s at 1.1/s.
                Progress = Mathf.Max(0f, Progress - Time.deltaTime * drain);
            }

            UpdateVisuals();
        }

        // Derive the live window from run time — one derivable cadence, no
        // new balance state. Entry/exit are traced on transitions only, not
        // per frame.
        void UpdateWindow(RunManager rm)
        {
            float t = rm.RunTime;
            if (t < FirstWindow)
            {
                WindowOpen = false;
                TimeLeft = 0f;
                UntilNext = FirstWindow - t;
            }
            else
            {
                // For example, t=110 gives phase 5, so the window is open with 7s left. t=120
                // gives phase 15, so it is closed with 40s until the next.
                float phase = Mathf.Repeat(t - FirstWindow, Cycle);
                if (phase < WindowLength)
                {
                    WindowOpen = true;
                    TimeLeft = WindowLength - phase;
                    UntilNext = 0f;
                }
                else
                {
                    WindowOpen = false;
                    TimeLeft = 0f;
                    UntilNext = Cycle - phase;
                }
            }
            // This is also true in the last 5s before the first window, for example at t=45, where
            // UntilNext is 5.
            WindowSoon = !WindowOpen && UntilNext <= WarningLead;

            // _wasOpen starts false, so the first logged transition is an open.
            if (WindowOpen != _wasOpen)
            {
                _wasOpen = WindowOpen;
                Trace.Log("WINDOW " + (WindowOpen ? "open" : "close")
                    + " t=" + t.ToString("0.0")
                    + " salvage=" + Economy.Format(rm.SalvageCarried));
            }
            // _warned only rearms while a window is open, so the warning sound plays once per
            // closed stretch.
            if (WindowSoon && !_warned)
            {
                _warned = true;
                Trace.Log("WINDOW warn t=" + t.ToString("0.0")
                    + " until=" + UntilNext.ToString("0.0"));
                SoundManager.PlayWindow();
            }
            if (WindowOpen) _warned = false;
        }

        void UpdateVisuals()
        {
            // The gold pad breathes faster and brighter while a window is live,
            // so a glance across the arena reads "extractable now".
            float amp = WindowOpen ? 0.035f : 0.015f;
            float s = 1f + Mathf.Sin(_pulse * 2.2f) * amp;
            // Open, the scale swings between 1.015 and 1.085. Closed, it swings between 0.985 and
            // 1.015. Height is never scaled.
            if (WindowOpen) s += 0.05f;
            transform.localScale = new Vector3(_baseScale.x * s, _baseScale.y, _baseScale.z * s);
            transform.Rotate(0f, 20f * Time.unscaledDeltaTime, 0f, Space.World);

            // The cyan window ring snaps on at window open, blinks as a final
            // warning, and snaps off when it closes.
            if (_ring == null) return;
            if (_ring.gameObject.activeSelf != WindowOpen) _ring.gameObject.SetActive(WindowOpen);
            if (!WindowOpen) return;

            _ringPulse += Time.unscaledDeltaTime;
            // A slight wobble, and a blink over the final 3s.
            float snap = 1f + Mathf.Sin(_ringPulse * 6f) * 0.03f;
            float rr = radius * 1.02f * snap;
            _ring.localScale = new Vector3(rr, 1f, rr);
            _ring.Rotate(0f, -70f * Time.unscaledDeltaTime, 0f, Space.Self);
            if (_ringMr != null)
            {
                // The sine has a period of 2π/22, about 0.29s, so in the last 3s the ring
                // alternates roughly every 0.14s. Bright (k=1) gives colour ×1.8 at intensity 2.4,
                // and dim (k=0.25) gives ×1.35 at 1.8.
                float k = TimeLeft > 3f ? 1f : (Mathf.Sin(_ringPulse * 22f) > 0f ? 1f : 0.25f);
                var ring = new Color(0.36f, 0.96f, 1f) * (1.2f + k * 0.6f);
                _ringMr.sharedMaterial = GameBootstrap.I.GlowMaterial(ring, 1.6f + k * 0.8f);
            }
        }
    }
}
