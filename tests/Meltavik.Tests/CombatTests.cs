/*
 * Drives a deployed run frame by frame through PlayerHost commands and checks combat numbers.
 * StartRun deploys on a new data dir and seeds Unity's random. Run then advances the game in 0.1 s
 * slices, deleting each enemy not passed in keep at every slice, so that only the foes a test
 * places act. Spawn, Post, Cell and InSight place those foes on open cells picked per layout.
 * Tests set switches such as GodMode, AutoPick, AutoAim and Pc.Damage before waiting, and each
 * test ends with host.Quit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeltavikPlayer;
using UnityEngine;
using Xunit;
using K = Meltavik.Enemy.Kind;
using UObject = UnityEngine.Object;

namespace Meltavik.Tests
{
    // Combat in a deployed run: the swarm (spawning, kinds, pathing, bolts,
    // blasts, the Warden, salvage orbs), level-ups and every augment's effect.
    public class CombatTests
    {
        static RunManager Rm => RunManager.I;
        static PlayerController Pc => PlayerController.I;
        static ArenaGrid Arena => GameBootstrap.Arena;
        static Vector3 Ship => Pc.transform.position;
        static float Dist(Vector3 a, Vector3 b) => ArenaGrid.GroundDistance(a, b);

        // A deployed run on a new data dir (`hangar` runs before DEPLOY), seeded.
        static PlayerHost StartRun(Action hangar = null)
        {
            // Seeding after the deploy makes the spawns from here on repeat from run to run.
            var host = Fresh.Deploy(Fresh.Dir(), hangar);
            UnityEngine.Random.InitState(5);
            return host;
        }

        // Frames in 0.1 s slices until `done`, the natural swarm removed except `keep`.
        static bool Run(PlayerHost host, float seconds, Func<bool> done, params Enemy[] keep)
        {
            // Each slice first destroys foes not in keep and then waits 0.1 s. It returns true as
            // soon as done holds and false if time runs out; with a null done it returns true
            // after the whole span.
            for (float t = 0f; t < seconds; t += 0.1f)
            {
                foreach (Enemy e in Rm.Enemies) if (e != null && !keep.Contains(e)) UObject.Destroy(e.gameObject);
                host.Command("wait 0.1");
                if (done != null && done()) return true;
            }
            return done == null;
        }

        static Enemy Spawn(K kind, Vector3 at, float hp = 0f, bool elite = false)
        {
            // The foe is moved onto at in x and z, keeping the height SpawnNear gave it; a
            // positive hp sets both hp and maxHp.
            Enemy e = Rm.SpawnNear(kind, at, 1f, elite);
            e.transform.position = new Vector3(at.x, e.transform.position.y, at.z);
            if (hp > 0f) e.hp = e.maxHp = hp;
            return e;
        }

        /// <summary>
        /// A brute with 100000 hp and zero speed makes a fixed target whose lost hp measures the
        /// damage dealt to it.
        /// </summary>
        static Enemy Post(Vector3 at) { Enemy e = Spawn(K.Brute, at, 1e5f); e.speed = 0f; return e; }

        // The first open cell centre that passes `ok` (each layout has its own).
        static Vector3 Cell(Func<Vector3, bool> ok) =>
            Enumerable.Range(0, 36 * 36).Select(n => Arena.Center(n % 36, n / 36)).First(c => Arena.NearestWalkable(c) == c && ok(c));

        /// <summary>
        /// Cell scans the 36 by 36 grid row by row, so n = 40 gives cell (4,1); a centre counts as
        /// open when NearestWalkable returns it unchanged, and First throws if no cell passes.
        /// InSight picks an open cell between min and max metres from the ship with a clear line to
        /// it.
        /// </summary>
        static Vector3 InSight(float min, float max) => Cell(c => Dist(c, Ship) >= min && Dist(c, Ship) <= max && Arena.LineOfSight(c, Ship));

        /// <summary>
        /// Waits 0.02 s first, then reads the whole trace from the persistent data path.
        /// </summary>
        static string Trace(PlayerHost host) { host.Command("wait 0.02"); return File.ReadAllText(Path.Combine(Application.persistentDataPath, "vf-trace.txt")); }

        [Fact]
        public void ChaosSpawnsChasersAndBrutesFirstThenEveryKindWithElites()
        {
            var host = StartRun();
            // GodMode keeps the ship alive. look always returns false, so Run spends the full 20 s
            // collecting each foe seen in any slice before it is deleted.
            RunManager.GodMode = true;
            var seen = new HashSet<Enemy>();
            Func<bool> look = () => { seen.UnionWith(Rm.Enemies.Where(e => e != null)); return false; };
            Run(host, 20f, look);
            Assert.InRange(seen.Count, 17, 23);     // about one a second
            Assert.All(seen, e => Assert.Contains(e.kind, new[] { K.Chaser, K.Brute }));

            Rm.RunTime = 200f;                      // late run: every kind, batches of 3, 10% elites
            seen.Clear();
            Run(host, 10f, look);
            foreach (K k in new[] { K.Chaser, K.Brute, K.Spitter, K.Bomber, K.Flayer }) Assert.Contains(seen, e => e.kind == k);
            Assert.DoesNotContain(seen, e => e.kind == K.Warden);
            Assert.True(seen.Count >= 50);
            // plain is a fresh foe of the same kind. With the hp scale of 2.8 from the note, the
            // elite's maxHp must exceed 2.8 × 2.8 = 7.84 times the plain one's.
            Enemy elite = seen.First(e => e.elite), plain = Enemy.Create(elite.kind, Vector3.zero, 1f, null);
            Assert.Equal(plain.lootValue * 3f, elite.lootValue, 3);
            Assert.True(elite.maxHp > plain.maxHp * 2.8f * 2.8f);  // x2.8 over hp scale 2.8
            host.Quit();
        }

        [Fact]
        public void ChaserFollowsTheFlowFieldRoundWallsAndFlayerBlinksIn()
        {
            var host = StartRun();
            // With zero damage, the ship's own shots cannot kill the chaser before it makes
            // contact.
            Pc.Damage = 0f;
            host.Command("wait 0.5");
            // The chaser starts hidden from the ship, at least 7.5 m away and 6 to 12 path cells
            // out, so reaching the ship means following the flow round walls; failure messages
            // name the layout.
            Enemy chaser = Spawn(K.Chaser, Cell(c => !Arena.LineOfSight(c, Ship) && Dist(c, Ship) >= 7.5f && Arena.PathCells(c) is >= 6 and <= 12));
            Assert.True(Run(host, 15f, () => Dist(chaser.transform.position, Ship) < chaser.radius + 0.62f, chaser), Arena.Name);
            Run(host, 0.3f, null, chaser);
            // The hull starts at 100, so 93 means 7 damage landed in total.
            Assert.Equal(93f, Pc.Hp);                // one contact, then its cooldown

            Enemy flayer = Spawn(K.Flayer, Cell(c => Arena.PathCells(c) >= 14));
            Vector3 last = flayer.transform.position;
            Assert.True(Run(host, 5f, () =>
            {
                // A move of over 3 m between two slices counts as the blink, and last then holds
                // the landing point.
                bool jump = Dist(flayer.transform.position, last) > 3f;
                last = flayer.transform.position;
                return jump;
            }, flayer), Arena.Name);
            Assert.InRange(Dist(last, Ship), 2.8f, 6f);   // behind the ship, 3.4 m clear, then closing
            host.Quit();
        }

        [Fact]
        public void SpitterBoltHitsTheShipAndAWallStopsABolt()
        {
            var host = StartRun();
            Pc.Damage = 0f;
            host.Command("wait 0.7");
            Enemy spitter = Spawn(K.Spitter, InSight(10f, 13f));
            Assert.True(Run(host, 8f, () => Pc.Hp < 100f, spitter), Arena.Name);
            // The hit costs 9 + 6 × 0.6 = 12.6, leaving 87.4 hull.
            Assert.Equal(100f - (9f + 6f * 0.6f), Pc.Hp, 3);
            UObject.Destroy(spitter.gameObject);
            Run(host, 1.5f, null);
            float hp = Pc.Hp;

            Vector3 behind = Cell(c => !Arena.LineOfSight(c, Ship) && Dist(c, Ship) < 20f) + Vector3.up * 0.95f;
            // The bolt starts 0.95 m up on a cell with no sight of the ship and is aimed straight
            // at it; after 2 s it must be gone and the hull unchanged.
            EnemyBolt bolt = EnemyBolt.Spawn(behind, Ship - behind, 11.5f, 12.6f, 5f, new Color(0f, 1f, 0f), K.Spitter);
            Run(host, 2f, null);
            Assert.True(bolt == null);
            Assert.Equal(hp, Pc.Hp);
            host.Quit();
        }

        [Fact]
        public void BomberFusesNearTheShipAndKilledBombersChainTheirBlasts()
        {
            var host = StartRun();
            Pc.Damage = 0f;
            host.Command("wait 0.7");
            Enemy fused = Spawn(K.Bomber, InSight(7f, 9f));
            Assert.True(Run(host, 6f, () => Pc.Hp < 100f, fused), Arena.Name);
            // The fused bomber's blast costs 30 hull, taking it from 100 to 70.
            Assert.Equal(70f, Pc.Hp);
            Assert.True(fused == null, "the fused bomber outlived its blast");

            // On one line: ship 0, A 1, B 3 (A's 24 kills B, whose blast reaches the ship), C -3.
            Vector3 x = Vector3.right;
            Enemy a = Spawn(K.Bomber, Ship + x), b = Spawn(K.Bomber, Ship + x * 3f, 20f);
            Enemy c = Spawn(K.Bomber, Ship - x * 3f), chaser = Spawn(K.Chaser, Ship + x * 2f);
            int kills = Rm.Kills;
            // Killing A sets off A and then B, which has 20 hp. The hull drops from 70 to 10,
            // matching two 30-point blasts, and the kill count rises by exactly two. C, 4 m from A
            // and 6 m from B, keeps its full hp.
            a.TakeDamage(999f);
            Assert.Equal(10f, Pc.Hp);
            Assert.Equal(kills + 2, Rm.Kills);
            Assert.Equal(c.maxHp, c.hp);
            Assert.Equal(chaser.maxHp, chaser.hp);   // blasts only hurt bombers
            host.Quit();
        }

        [Fact]
        public void WardenBreachesAtChaos80ThenShiftsPhasesAndDropsItsHoard()
        {
            var host = StartRun();
            RunManager.GodMode = true; RunManager.AutoPick = true; Pc.Damage = 0f;
            // At one short of 80, the single kill below must tip chaos over and bring the Warden
            // in, 7 to 19 m from the ship.
            Rm.Chaos = 79f;
            Spawn(K.Chaser, Ship + Vector3.right * 8f).TakeDamage(999f);
            Assert.True(Rm.WardenSpawned);
            Enemy w = Rm.Enemies.Single(e => e != null && e.kind == K.Warden);
            Assert.InRange(Dist(w.transform.position, Ship), 7f, 19f);

            // Losing 40% of max hp moves the Warden to phase 2, which shows as a bolt appearing
            // within 7 s and a BOSS phase=2 trace line.
            w.TakeDamage(w.maxHp * 0.4f);
            Assert.True(Run(host, 7f, () => UObject.FindFirstObjectByType<EnemyBolt>() != null, w));
            Assert.Contains("BOSS phase=2", Trace(host));

            // A further 30%, 70% lost in all, moves it to phase 3, which brings at least four
            // chasers and exactly one bomber.
            w.TakeDamage(w.maxHp * 0.3f);
            Assert.Contains("BOSS phase=3", Trace(host));
            Assert.True(Rm.Enemies.Count(e => e != null && e.kind == K.Chaser) >= 4);
            Assert.Single(Rm.Enemies, e => e != null && e.kind == K.Bomber);

            // Orbs listed before the killing blow are set aside, so only the hoard is counted: 19
            // orbs worth 114.
            var before = new HashSet<LootOrb>(Rm.Orbs);
            w.TakeDamage(1e6f);
            var hoard = Rm.Orbs.Where(o => !before.Contains(o)).ToList();
            Assert.Equal(7 + 12, hoard.Count);      // 42 loot in 7 orbs, and the 12-orb burst
            Assert.Equal(42f + 72f, hoard.Sum(o => o.value), 2);
            // A kill after the Warden's death must not bring back a live Warden.
            Spawn(K.Chaser, Ship + Vector3.right * 8f).TakeDamage(999f);
            Assert.DoesNotContain(Rm.Enemies, e => e != null && e.hp > 0f && e.kind == K.Warden);
            host.Quit();
        }

        [Fact]
        public void KillsDropSalvageOrbsThatTheShipPullsInWithinItsRadius()
        {
            var host = StartRun();
            Run(host, 0.7f, null);
            // A huge XpNext keeps these kills from opening a level-up, which would set the time
            // scale to 0.
            Rm.XpNext = 1e9f;
            Spawn(K.Brute, Ship + Vector3.right * 2f).TakeDamage(999f);
            Spawn(K.Chaser, Ship + Vector3.left * 2f, 0f, true).TakeDamage(999f);
            Spawn(K.Chaser, Ship + Vector3.forward * 12f).TakeDamage(999f);
            Assert.Equal(5 + 3 + 1, Rm.Orbs.Distinct().Count());
            Assert.Equal(5 + 3 + 1, Rm.Orbs.Count);   // each orb listed once
            // Two seconds let the two drops 2 m from the ship be pulled in, while the one 12 m
            // ahead lies outside the pull radius.
            Run(host, 2f, null);
            Assert.Equal(8f, Rm.SalvageCarried, 3);   // brute 5 + elite chaser 3; the far orb stays
            Assert.Single(Rm.Orbs, o => o != null);
            host.Quit();
        }

        [Fact]
        public void KillXpOpensThreeDistinctOffersAndKeysPickAfterTheLock()
        {
            var host = StartRun();
            Run(host, 0.5f, null);
            Spawn(K.Brute, Ship + Vector3.right * 8f).TakeDamage(999f);   // 9 xp
            host.Command("wait 0.02");
            // The level-up pauses time and shows three distinct offers; the run is at level 2 with
            // 3 xp and needs 17 for the next.
            Assert.Equal(RunState.LevelUp, Rm.State);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal(new[] { 2f, 3f, 17f }, new[] { Rm.Level, Rm.Xp, Rm.XpNext });
            Assert.Equal(3, Rm.Offer.Select(o => o.Id).Distinct().Count());

            string title = Rm.Offer[1].Title;
            // Alpha2 picks the second offer, index 1, but only after the lock has passed; 0.6 s
            // later the same key takes it and time resumes.
            host.Command("press Alpha2");            // inside the 0.5 s lock
            Assert.Equal(RunState.LevelUp, Rm.State);
            host.Command("wait 0.6");
            host.Command("press Alpha2");
            Assert.Equal(RunState.Running, Rm.State);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(new[] { title }, Rm.TakenTitles);
            Assert.Contains("AUGMENT " + title, File.ReadAllText(Path.Combine(Application.persistentDataPath, "Player.log")));   // the player log

            // Relics join the pool only once the banked total reaches their gate.
            Assert.Equal(13, Rm.RollUpgrades(16).Select(o => o.Id).Distinct().Count());
            // Rolling 16 gives 13 distinct ids before the gate and all 16 once the banked total is
            // 1100.
            Meta.Total = 1100;
            Assert.Equal(16, Rm.RollUpgrades(16).Select(o => o.Id).Distinct().Count());
            host.Quit();
        }

        [Fact]
        public void KillTimeAugmentsRepairAndDetonateWithoutChainDetonation()
        {
            var host = StartRun();
            // These upgrades measure as 1.1 hull repaired per kill and a 9-damage blast, per the
            // asserts below.
            Pc.ApplyUpgrade(UpgradeId.VampiricPlating, out _);
            Pc.ApplyUpgrade(UpgradeId.ExplosiveRounds, out _);
            Pc.Hp = 50f;
            Vector3 o = Ship + Vector3.forward * 10f, x = Vector3.right;
            Enemy a = Spawn(K.Chaser, o), b = Spawn(K.Chaser, o + x * 2f, 5f);
            Enemy c = Spawn(K.Chaser, o + x * 4f), d = Spawn(K.Brute, o - x * 2f);
            // a is at o, b is 2 m east with 5 hp, c is 4 m east and the brute d is 2 m west. The
            // blast kills b, takes 9 from d and misses c, and the two kills repair 2 × 1.1, from
            // 50 to 52.2.
            a.TakeDamage(999f);
            Assert.Equal(2, Rm.Kills);                // b fell in the 2.6 m blast
            Assert.Equal(50f + 2 * 1.1f, Pc.Hp, 3);
            Assert.Equal(d.maxHp - 9f, d.hp, 3);
            Assert.Equal(c.maxHp, c.hp);              // b's death did not detonate
            host.Quit();
        }

        [Fact]
        public void HitTimeAugmentsPierceCritAndChain()
        {
            var host = StartRun();
            // The natural swarm is removed at once, so nothing else sits on the bolt's path.
            foreach (Enemy e in Rm.Enemies.ToList()) UObject.DestroyImmediate(e.gameObject);
            Pc.ApplyUpgrade(UpgradeId.Pierce, out _);
            // s is an open cell with a clear line from 1 m west of it to 10 m east, the path the
            // bolts travel.
            Vector3 x = Vector3.right, s = Cell(c => Arena.LineOfSight(c - x, c + x * 10f));
            Enemy corpse = Spawn(K.Chaser, s + x, 5f);
            Enemy[] line = { Spawn(K.Brute, s + x * 2f, 1000f), Spawn(K.Brute, s + x * 4f, 1000f), Spawn(K.Brute, s + x * 6f, 1000f) };
            // Each call fires a fresh bolt east from s with the ship's speed, damage and pierce;
            // Step moves it, and a false result is read as the bolt being spent.
            Func<Projectile> shoot = () => Projectile.Spawn(s, x, Pc.ProjSpeed, Pc.Damage, 1f, Pc.Pierce, 0.3f);
            shoot().Step(0.05f);                     // kills the chaser, through pierce into the first
            Assert.True(corpse.hp <= 0f);
            // the chaser stays listed until the frame ends; the next bolt passes it by
            Assert.False(shoot().Step(0.3f));        // the first, the second through pierce, spent
            // Damage is 12 a hit: the first brute took two hits, the second one hit and the third
            // none.
            Assert.Equal(new[] { 976f, 988f, 1000f }, line.Select(e => e.hp));

            for (int i = 0; i < 6; i++) Pc.ApplyUpgrade(UpgradeId.CritMatrix, out _);
            Assert.Equal(0.85f, Pc.CritChance);
            for (int i = 0; i < 8; i++) shoot().Step(0.3f);
            // Eight shots deal 96 without crits, and each crit adds 1.4 × 12 = 16.8. So six crits
            // would leave 976 − 96 − 100.8 = 779.2, giving crits = 6.
            float crits = (976f - line[0].hp - 8 * 12f) / (12f * 1.4f);   // a crit hits 2.4x
            Assert.Equal(Math.Round(crits), crits, 3);
            Assert.InRange(crits, 4f, 8f);
            foreach (Enemy e in line) UObject.DestroyImmediate(e.gameObject);

            // The bolt hits one at 1; foes at 4, 6.5, 8.5: each arc goes on to the nearest next one.
            Pc.ApplyUpgrade(UpgradeId.ChainLightning, out _);
            Enemy hit = Spawn(K.Brute, s + x, 1000f);
            // The brutes stand at 4, 6.5 and 8.5 m, gaps of 3, 2.5 and 2 m from the struck foe
            // onward; each arc must deal 0.55 of the hit's damage.
            Enemy[] arc = new[] { 4f, 6.5f, 8.5f }.Select(k => Spawn(K.Brute, s + x * k, 1000f)).ToArray();
            Projectile.Spawn(s + x * 0.5f, x, Pc.ProjSpeed, Pc.Damage, 1f, 0, 0.3f).Step(0.05f);
            float dealt = 1000f - hit.hp;
            Assert.True(dealt >= 12f, "no hit");
            Assert.All(arc, e => Assert.Equal(dealt * 0.55f, 1000f - e.hp, 2));

            // With one foe left in reach the arc stops there: it never strikes a foe twice.
            foreach (Enemy e in arc.Skip(1)) UObject.DestroyImmediate(e.gameObject);
            float hitHp = hit.hp, arcHp = arc[0].hp;
            // With only arc[0] left, it loses exactly one 0.55 share of the hit.
            Projectile.Spawn(s + x * 0.5f, x, Pc.ProjSpeed, Pc.Damage, 1f, 0, 0.3f).Step(0.05f);
            dealt = hitHp - hit.hp;
            Assert.True(dealt >= 12f, "no hit");
            Assert.Equal(dealt * 0.55f, arcHp - arc[0].hp, 2);

            // Twelve bolts landed, most through pierce on two foes: twelve shots hit, and the run record holds.
            RunTelemetry.OnShotsFired(12);
            // After the 12 shots are reported, OnDeath ends the run, and LastRecord must validate
            // with no error.
            Rm.OnDeath();
            Assert.Null(RunTelemetry.LastRecord.Validate());
            host.Quit();
        }

        [Fact]
        public void OverclockRaisesFireRateAsHullFallsAndTheSentryDroneShoots()
        {
            var host = StartRun();
            // AutoAim lets the ship fire at the post on its own.
            RunManager.AutoAim = true;
            host.Command("wait 0.7");
            Enemy target = Post(InSight(4f, 7f));
            // lost runs 3 s keeping only the target and returns the hp it lost. At 12 a shot, 2.4
            // shots a second gives 7.2 shots.
            Func<float> lost = () => { float hp = target.hp; Run(host, 3f, null, target); return hp - target.hp; };
            Assert.InRange(lost() / 12f, 6f, 8f);     // 2.4 shots a second
            Pc.ApplyUpgrade(UpgradeId.Overclock, out _);
            Pc.Hp = 50f;
            // 2.4 × 1.45 = 3.48 shots a second, about 10.4 shots in 3 s.
            Assert.InRange(lost() / 12f, 9f, 11f);    // 2.4 x (1 + 0.5 x 0.9)

            Pc.Damage = 0f;                            // only the drone's 4-damage floor lands now
            Pc.ApplyUpgrade(UpgradeId.OrbitalSentry, out _);
            Assert.NotNull(UObject.FindFirstObjectByType<Drone>());
            float drone = lost();
            // With ship damage at 0 only drone hits count: at least two, and the loss must be a
            // whole multiple of 4.
            Assert.True(drone >= 8f && Math.Abs(drone / 4f - Math.Round(drone / 4f)) < 0.01f);
            host.Quit();
        }

        [Fact]
        public void ForgeCapstonesSecondWindVolleyAndWakeWorkInTheRun()
        {
            // Sets vf_tree_T_N to 1 for trees 0 to 2 and nodes 1 to 4; for example, b = 5 gives
            // vf_tree_1_2.
            var host = StartRun(() => { for (int b = 0; b < 12; b++) PlayerPrefs.SetInt("vf_tree_" + b / 4 + "_" + (b % 4 + 1), 1); });
            Assert.True(Pc.SecondWind && Pc.Volley && Pc.HasWake);
            RunManager.AutoAim = true; RunManager.GodMode = true;
            // No crits, so the seeker's damage to t2 is exactly 0.8 of Damage.
            Pc.CritChance = 0f;
            host.Command("wait 0.5");

            // Volley: the 5th shot sends seekers at the two nearest, so the farther one is hit too.
            Vector3 near = InSight(4f, 6f);
            // t2 is in sight 8 to 14 m out and more than 40 degrees off t1's bearing, so the
            // ship's aim stays on the nearer t1.
            Enemy t1 = Post(near), t2 = Post(Cell(c => Arena.LineOfSight(c, Ship) && Dist(c, Ship) is > 8f and < 14f
                && Vector3.Angle(c - Ship, near - Ship) > 40f));
            Run(host, 2.2f, null, t1, t2);
            Assert.Equal(Pc.Damage * 0.8f, 1e5f - t2.hp, 2);

            // Wake: a dash leaves a ring that burns what stands in it.
            Pc.Damage = 0f;
            // t3 stands 1 m to the ship's right, given by Vector3.Cross(up, forward), where the
            // dash's ring forms.
            Enemy t3 = Post(Ship + Vector3.Cross(Vector3.up, Pc.transform.forward));
            host.Command("press Space");
            Assert.NotNull(UObject.FindFirstObjectByType<Wake>());
            Run(host, 2.2f, null, t1, t2, t3);
            // 36 × 0.2 = 7.2 damage a pulse, so 2 s of pulses gives 10 pulses, checked with slack
            // from 9 to 11.01.
            Assert.InRange((1e5f - t3.hp) / 7.2f, 9f, 11.01f);   // 36/s in 0.2 s pulses for 2 s

            // Second wind: the first lethal hit leaves a quarter hull and a grace window.
            RunManager.GodMode = false;
            // The first lethal hit is absorbed and the hull is set to a quarter of MaxHp; a second
            // 999 inside the grace window leaves the run Running.
            Pc.TakeDamage(999f);
            Assert.Equal(Pc.MaxHp * 0.25f, Pc.Hp);
            Pc.TakeDamage(999f);
            Assert.Equal(RunState.Running, Rm.State);
            host.Command("press Space");                // a dash keeps the longer window
            host.Command("wait 0.5");
            Pc.TakeDamage(999f);
            Assert.Equal(RunState.Running, Rm.State);
            // 1.5 s more takes the run past the window, so the next lethal hit ends it in Dead.
            Run(host, 1.5f, null);
            Pc.TakeDamage(999f);
            Assert.Equal(RunState.Dead, Rm.State);
            Assert.Contains("CAPSTONE second wind", Trace(host));
            host.Quit();
        }
    }
}
