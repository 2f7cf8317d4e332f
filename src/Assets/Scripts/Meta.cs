/*
 * Persists the Forge's salvage balance, run stats and upgrade ownership in PlayerPrefs, and turns
 * owned upgrades into player stats. Total and Owned run EnsureMigrated first, so an old save is
 * converted once before the balance or any tree key is read through them. Purchases go through
 * TryBuy, which checks order and cost, deducts the balance and marks the tier owned under one
 * save. ApplyTree later reads the highest owned tier per branch and adds the bonuses of that tier
 * and every tier below it.
 */
using UnityEngine;

namespace Meltavik
{
    // The Forge's data layer. Three branches × four tiers, each tier bought
    // in order. Old forge_* levels refund into the balance on first touch
    // (the player paid for them).
    public static class Meta
    {
        const string KTotal = "vf_total", KBest = "vf_best", KRuns = "vf_runs";

        /// <summary>
        /// Reads and writes both pass through Economy.Sanitize, and reading also triggers the
        /// one-time migration so any refund is in the balance before it is first read.
        /// </summary>
        public static int Total { get { EnsureMigrated(); return Economy.Sanitize(PlayerPrefs.GetInt(KTotal, 0)); } set { PlayerPrefs.SetInt(KTotal, Economy.Sanitize(value)); PlayerPrefs.Save(); } }
        public static int RawTotal { get { return PlayerPrefs.GetInt(KTotal, 0); } set { PlayerPrefs.SetInt(KTotal, value); PlayerPrefs.Save(); } } // pre-clamp
        public static int Best { get { return Economy.Sanitize(PlayerPrefs.GetInt(KBest, 0)); } set { PlayerPrefs.SetInt(KBest, Economy.Sanitize(value)); PlayerPrefs.Save(); } }
        public static int Runs { get { return PlayerPrefs.GetInt(KRuns, 0); } set { PlayerPrefs.SetInt(KRuns, value); PlayerPrefs.Save(); } }

        public static readonly Branch[] Branches = { Branch.Bulwark, Branch.Armament, Branch.Drive };
        public static readonly string[] BranchNames = { "BULWARK", "ARMAMENT", "DRIVE" };
        public static readonly string[] BranchBlurb = { "SURVIVE THE SWARM", "MAKE IT DIE FASTER", "MOVE, DASH, COLLECT" };
        public const int TierCount = 4;

        public static readonly TreeNode[,] Tree = BuildTree();

        static TreeNode[,] BuildTree()
        {
            var t = new TreeNode[3, TierCount];
            t[0, 0] = new TreeNode { Branch = Branch.Bulwark, Tier = 1, Glyph = "HUL", Name = "HULL PLATING", Desc = "+12 max hull", Cost = 150 };
            t[0, 1] = new TreeNode { Branch = Branch.Bulwark, Tier = 2, Glyph = "PLT", Name = "PLATE WELD", Desc = "+18 max hull, deploy repaired", Cost = 400 };
            t[0, 2] = new TreeNode { Branch = Branch.Bulwark, Tier = 3, Glyph = "INS", Name = "SALVAGE INSURANCE", Desc = "Dying keeps 25% of the haul", Cost = 900 };
            t[0, 3] = new TreeNode { Branch = Branch.Bulwark, Tier = 4, Glyph = "2ND", Name = "SECOND WIND", Desc = "Survive one lethal hit per run", Cost = 2000 };
            t[1, 0] = new TreeNode { Branch = Branch.Armament, Tier = 1, Glyph = "DMG", Name = "WEAPON CALIBRATION", Desc = "+7% weapon damage", Cost = 150 };
            t[1, 1] = new TreeNode { Branch = Branch.Armament, Tier = 2, Glyph = "OVC", Name = "OVERCHARGE FEED", Desc = "+8% fire rate", Cost = 400 };
            t[1, 2] = new TreeNode { Branch = Branch.Armament, Tier = 3, Glyph = "CRT", Name = "CRIT MATRIX", Desc = "+10% crit chance", Cost = 900 };
            t[1, 3] = new TreeNode { Branch = Branch.Armament, Tier = 4, Glyph = "VLY", Name = "VOLLEY", Desc = "Every 5th shot pierces and seeks", Cost = 2000 };
            t[2, 0] = new TreeNode { Branch = Branch.Drive, Tier = 1, Glyph = "SPD", Name = "SERVO THRUSTERS", Desc = "+5% move speed", Cost = 150 };
            t[2, 1] = new TreeNode { Branch = Branch.Drive, Tier = 2, Glyph = "MAG", Name = "TRACTOR ARRAY", Desc = "+14% pickup radius", Cost = 400 };
            t[2, 2] = new TreeNode { Branch = Branch.Drive, Tier = 3, Glyph = "DSH", Name = "PHASE CAPACITOR", Desc = "-0.06s dash cooldown", Cost = 900 };
            t[2, 3] = new TreeNode { Branch = Branch.Drive, Tier = 4, Glyph = "WAK", Name = "WAKE", Desc = "Dashing leaves a damaging trail", Cost = 2000 };
            return t;
        }

        public static TreeNode Node(Branch b, int tier)
        {
            // Out-of-range input is clamped rather than rejected: tier 0 returns the tier-1 node
            // and tier 7 the tier-4 node. The row index is (int)b, so it relies on the enum values
            // matching the row order in BuildTree.
            int bi = Mathf.Clamp((int)b, 0, Branches.Length - 1);
            int ti = Mathf.Clamp(tier - 1, 0, TierCount - 1);
            return Tree[bi, ti];
        }

        /// <summary>
        /// One PlayerPrefs flag per branch and tier; a nonzero value means owned.
        /// </summary>
        static string Key(Branch b, int tier) { return "vf_tree_" + (int)b + "_" + tier; }
        public static bool Owned(Branch b, int tier) { EnsureMigrated(); return PlayerPrefs.GetInt(Key(b, tier), 0) != 0; }

        // Highest owned tier in a branch — tiers are linear, so this IS the
        // branch's strength; bonus application reads it.
        public static int OwnedTier(Branch b)
        {
            // Scans from the top tier down so the first hit is the highest owned one.
            for (int t = TierCount; t >= 1; t--) if (Owned(b, t)) return t;
            return 0;
        }

        // Tier 1 is the entry; tier n needs n-1.
        public static bool Unlocked(Branch b, int tier) { return tier <= 1 || Owned(b, tier - 1); }
        /// <summary>
        /// Used as a check only; TryBuy repeats the same tests itself rather than calling this.
        /// </summary>
        public static bool CanBuy(Branch b, int tier) { return !Owned(b, tier) && Unlocked(b, tier) && Total >= Node(b, tier).Cost; }

        public static bool TryBuy(Branch b, int tier)
        {
            if (Owned(b, tier) || !Unlocked(b, tier)) return false;
            int c = Node(b, tier).Cost;
            int cur = Total;
            if (cur < c) return false;
            // The cost is deducted with Economy.Add and a negative amount, e.g. a balance of 500
            // buying a 400 tier leaves 100; balance and ownership flag are saved together by the
            // single Save below.
            PlayerPrefs.SetInt(KTotal, Economy.Add(cur, -c));
            PlayerPrefs.SetInt(Key(b, tier), 1);
            PlayerPrefs.Save();
            return true;
        }

        public static bool HasCapstone(Branch b) { return Owned(b, TierCount); }
        /// <summary>
        /// Counts owned tiers across all branches, at most 3 × 4 = 12.
        /// </summary>
        public static int OwnedCount() { int c = 0; for (int b = 0; b < Branches.Length; b++) for (int t = 1; t <= TierCount; t++) if (Owned(Branches[b], t)) c++; return c; }

        // Applies the owned tiers of every branch to the player at deploy.
        public static void ApplyTree(PlayerController p, RunManager rm)
        {
            if (p == null) return;
            // -- Bulwark: survivability
            int bw = OwnedTier(Branch.Bulwark);
            // Tier bonuses stack: owning tier 2 gives 12 + 18 = 30 extra max hull.
            if (bw >= 1) p.MaxHp += 12f;
            if (bw >= 2) p.MaxHp += 18f;
            if (bw >= 3 && rm != null) rm.DeathRetain = 0.25f;
            if (bw >= 4) p.SecondWind = true;
            // Hp is refilled only after every hull bonus is added, so it starts at the raised
            // maximum.
            if (bw >= 1) p.Hp = p.MaxHp; // the purchased hull is there at deploy
            // -- Armament: kill tempo
            int ar = OwnedTier(Branch.Armament);
            // Damage and fire rate are multiplied, so they scale whatever base values were set
            // before this call.
            if (ar >= 1) p.Damage *= 1.07f;
            if (ar >= 2) p.FireRate *= 1.08f;
            // Crit is capped at 0.85: a base of 0.80 ends at 0.85, not 0.90.
            if (ar >= 3) p.CritChance = Mathf.Min(0.85f, p.CritChance + 0.10f);
            if (ar >= 4) p.Volley = true;
            // -- Drive: movement and collection
            int dr = OwnedTier(Branch.Drive);
            if (dr >= 1) p.MoveSpeed *= 1.05f;
            if (dr >= 2) p.PickupRadius *= 1.14f;
            // Cooldown has a floor of 0.35: a base of 0.38 ends at 0.35, not 0.32.
            if (dr >= 3) p.DashCooldown = Mathf.Max(0.35f, p.DashCooldown - 0.06f);
            if (dr >= 4) p.HasWake = true;
        }

        // ---- One-time migration of the old flat Forge: every owned level is
        // refunded into the salvage balance at its old price, and the old
        // vf_forge_* keys are cleared so nothing is refunded twice.
        static readonly int[][] LegacyCosts =
        {
            new[] { 120, 260, 450, 720, 1050 },
            new[] { 150, 300, 520, 800, 1150 },
            new[] { 180, 380, 650 },
            new[] { 140, 300, 520 },
            new[] { 200, 420, 700 },
            new[] { 300, 700, 1300 },
        };
        const string KMigrated = "vf_tree_migrated";
        /// <summary>
        /// Per-launch guard so the PlayerPrefs flag is read at most once per launch; KMigrated is
        /// what stops a second refund across launches.
        /// </summary>
        static bool _migrated;

        public static void EnsureMigrated() { if (_migrated) return; _migrated = true; DoMigrate(); }

        static void DoMigrate()
        {
            if (PlayerPrefs.GetInt(KMigrated, 0) != 0) return;
            int refund = 0;
            for (int i = 0; i < LegacyCosts.Length; i++)
            {
                // The saved level is clamped to the row length, so a negative or oversized value
                // refunds nothing or the whole row without indexing outside it; e.g. level 3 in
                // row 0 refunds 120 + 260 + 450 = 830.
                int owned = Mathf.Clamp(PlayerPrefs.GetInt("vf_forge_" + i, 0), 0, LegacyCosts[i].Length);
                for (int k = 0; k < owned; k++) refund += LegacyCosts[i][k];
                if (owned > 0) PlayerPrefs.SetInt("vf_forge_" + i, 0);
            }
            if (refund > 0)
            {
                // The refund is added to the raw stored balance with Economy.Add.
                PlayerPrefs.SetInt(KTotal, Economy.Add(PlayerPrefs.GetInt(KTotal, 0), refund));
                Debug.Log("[MELTAVIK] Forge migrated — refunded " + refund + " salvage from the old flat upgrades");
            }
            // The flag is written even when nothing was refunded, so fresh saves also skip this
            // scan from then on.
            PlayerPrefs.SetInt(KMigrated, 1);
            PlayerPrefs.Save();
        }
    }
}
