using System;
using System.Globalization;

namespace Meltavik
{
    /// <summary>
    /// Pure, testable accounting rules for the permanent credit ledger.
    ///
    /// Each run's payout is rounded and capped at MaxBankPerRun. Sanitize/Repair
    /// also recover a corrupted or hand-edited save (negative or wildly large
    /// PlayerPrefs) instead of trusting it.
    /// </summary>
    public static class Economy
    {
        /// <summary>Per-run payout ceiling for the permanent bank.</summary>
        public const int MaxBankPerRun = 50000000;

        /// <summary>
        /// The permanent balance must stay comfortably inside int range so
        /// HUD/upgrade maths and PlayerPrefs int round-trips never overflow or
        /// go negative.
        /// </summary>
        public const int MaxBalance = 2000000000;

        /// <summary>
        /// ChaosPercent is chaos * 100, rounded. It is clamped to the same
        /// stays-inside-int contract as the spendable balance.
        /// </summary>
        public const int MaxChaosPercent = 2000000000;

        /// <summary>
        /// Credits banked this run: the run's own end-of-run carried value,
        /// rounded and capped at MaxBankPerRun.
        /// </summary>
        public static int Banked(float carried)
        {
            double c = Finite(carried);
            if (c <= 0.0)
                return 0;
            // Clamping in double before the cast keeps the cast in range. Math.Round rounds halves
            // to even, so 2.5 banks 2.
            if (c >= MaxBankPerRun)
                return MaxBankPerRun;
            return (int)Math.Round(c);
        }

        /// <summary>
        /// The run's carried credit display value (Mathf.RoundToInt-equivalent,
        /// without dragging UnityEngine into this pure module), capped at
        /// MaxBalance so an int cast can never overflow. Non-finite values
        /// read as 0.
        /// </summary>
        public static int Credits(float value)
        {
            double c = Finite(value);
            if (c <= 0.0)
                return 0;
            if (c >= MaxBalance)
                return MaxBalance;
            return (int)Math.Round(c);
        }

        /// <summary>
        /// Add this run's banked credits to the current total, capped at MaxBalance.
        /// </summary>
        public static int Bank(int currentTotal, float carried)
        {
            return Add(Sanitize(currentTotal), Banked(carried));
        }

        /// <summary>Add an already-banked delta, capped.</summary>
        public static int Add(int current, int delta)
        {
            // Summing in long keeps int + int from wrapping. For example, 1,999,999,999 + 5 clamps
            // to 2,000,000,000 instead of going negative. A negative delta floors at 0.
            long sum = (long)Sanitize(current) + delta;
            if (sum <= 0L)
                return 0;
            if (sum >= MaxBalance)
                return MaxBalance;
            return (int)sum;
        }

        /// <summary>Clamp a balance read back from PlayerPrefs into [0, MaxBalance].</summary>
        public static int Sanitize(int stored)
        {
            if (stored < 0)
                return 0;
            if (stored > MaxBalance)
                return MaxBalance;
            return stored;
        }

        /// <summary>
        /// True if <paramref name="stored"/> is outside the valid band and a
        /// clamped replacement was produced (write it back over the prefs key).
        /// </summary>
        public static bool Repair(int stored, out int repaired)
        {
            repaired = Sanitize(stored);
            // Returns true only when clamping changed the value, so an in-range balance is never
            // rewritten.
            return repaired != stored;
        }

        /// <summary>
        /// Compact, invariant-culture credit label (display only).
        /// Boundaries: 999 -> "999", 12345 -> "12,345", 150000 -> "150K",
        /// 1.01M -> "1.0M", 1.00B -> "1.0B".
        /// </summary>
        public static string Format(float value)
        {
            double c = Finite(value);
            if (c <= 0.0)
                return "0";
            // Thresholds run largest first. Each branch assumes the ones above it have already
            // failed.
            if (c >= 1e9)
                return (c / 1e9).ToString("0.0", CultureInfo.InvariantCulture) + "B";
            if (c >= 1e6)
                return (c / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + "M";
            if (c >= 100000.0)
                return (c / 1000.0).ToString("0", CultureInfo.InvariantCulture) + "K";
            // Below 100K stay exact (grouped, comma-separated) — "999" stays
            // "999" and "12345" stays "12,345".
            return ((int)Math.Round(c)).ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>Overload for the permanent (int) credit balance.</summary>
        public static string Format(int value)
        {
            // The int overload never abbreviates. 150000 reads "150,000" here, but "150K" from the
            // float overload.
            return Sanitize(value).ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Chaos percent: chaos * 100 rounded, clamped to
        /// [0, MaxChaosPercent]. Non-finite chaos reads as 0.
        /// </summary>
        public static int ChaosPercent(float chaos)
        {
            // Scaling happens in double and the clamp comes before the cast. For example, 0.125
            // gives 12.5, which rounds to 12.
            double c = Finite(chaos) * 100.0;
            if (c <= 0.0)
                return 0;
            if (c >= MaxChaosPercent)
                return MaxChaosPercent;
            return (int)Math.Round(c);
        }

        private static double Finite(float value)
        {
            // NaN fails every comparison, so without this it would slip past both clamps and reach
            // the int cast.
            if (float.IsNaN(value) || float.IsInfinity(value))
                return 0.0;
            return value;
        }
    }
}
