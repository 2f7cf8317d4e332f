/*
 * Drives the hangar and run HUD end to end through a player host: each test boots the game on a
 * fresh data directory seeded with a PlayerPrefs file, clicks screen text found in the host's
 * screen dump, and then checks the static game state (Meta, GameHUD, RunManager) that the click
 * changed. Every test quits the host in a finally block, so a failed assertion does not leave the
 * player running.
 */
using System.IO;
using Meltavik;
using MeltavikPlayer;
using Xunit;

namespace Meltavik.Tests
{
    // GameHUD through the player host: the hangar's Forge and DEPLOY, the run
    // HUD, and the level-up cards, all driven by clicks on what `screen` shows.
    public class GameHudTests
    {
        // A fresh data dir with banked salvage and the briefing already seen,
        // so the hangar is on screen from the first frame.
        static string DataDir(int salvage)
        {
            string dir = Fresh.Dir();
            Directory.CreateDirectory(dir);
            // Each prefs line is tab-separated type, key and value, with "i" marking an int. With
            // salvage 1000 the file sets vf_total to 1000 and sets vf_briefed and vf_tree_migrated
            // to 1, so the first frame is the hangar.
            File.WriteAllText(Path.Combine(dir, "PlayerPrefs.txt"),
                "i\tvf_total\t" + salvage + "\ni\tvf_briefed\t1\ni\tvf_tree_migrated\t1\n");
            return dir;
        }

        static PlayerHost Boot(int salvage, StringWriter log)
        {
            var host = Fresh.Host(DataDir(salvage), log);
            // Half a second of frames lets the hangar draw, so the first screen dump already holds
            // DEPLOY and the Forge rows.
            Assert.True(host.Command("wait 0.5"));
            return host;
        }

        [Fact]
        public void ForgeClickBuysTiersInOrderFromBankedSalvage()
        {
            var host = Boot(1000, new StringWriter());
            try
            {
                Assert.Contains("DEPLOY", host.Screen());
                Assert.True(GameHUD.ForgeOpen);
                Assert.True(Fresh.Click(host, "HULL PLATING"));
                Assert.True(Meta.Owned(Branch.Bulwark, 1));
                // HULL PLATING costs 150: 1000 - 150 = 850.
                Assert.Equal(850, Meta.Total);
                Assert.True(Fresh.Click(host, "PLATE WELD"));   // tier 2 is open once tier 1 is owned
                Assert.True(Meta.Owned(Branch.Bulwark, 2));
                // PLATE WELD costs 400: 850 - 400 = 450. The bought row then reads OWNED.
                Assert.Equal(450, Meta.Total);
                Assert.Contains("OWNED", host.Screen());
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void ForgeClickOnLockedOrUnaffordableTierChangesNothing()
        {
            var host = Boot(500, new StringWriter());
            try
            {
                Assert.True(Fresh.Click(host, "PLATE WELD"));   // affordable but tier 1 is not owned
                Assert.False(Meta.Owned(Branch.Bulwark, 2));
                Assert.Equal(500, Meta.Total);
                Assert.True(Fresh.Click(host, "HULL PLATING"));
                // Buying tier 1 takes 150 from the 500, which leaves 350.
                Assert.Equal(350, Meta.Total);
                Assert.True(Fresh.Click(host, "PLATE WELD"));   // unlocked now, but 400 > 350
                Assert.False(Meta.Owned(Branch.Bulwark, 2));
                Assert.Equal(350, Meta.Total);
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void DeployClickStartsRunAndShowsRunHud()
        {
            var host = Boot(0, new StringWriter());
            try
            {
                Assert.True(Fresh.Click(host, "DEPLOY"));
                Assert.Equal(RunState.Running, RunManager.I.State);
                Assert.False(GameHUD.ForgeOpen);
                // One second of frames, so the clock reads 0:01 and the extraction countdown has
                // one second off it.
                Assert.True(host.Command("wait 1"));
                string screen = host.Screen();
                Assert.Contains("HULL  100 / 100", screen);
                Assert.Contains("LEVEL 1", screen);
                Assert.Contains("SALVAGE", screen);
                Assert.Contains("TIME  0:01", screen);
                // After one second the countdown shows 0:49, which puts the first window at 50 s
                // of run time (50 - 1 = 49).
                Assert.Contains("EXTRACTION IN 0:49", screen);
                Assert.DoesNotContain("THE FORGE", screen);
            }
            finally { host.Quit(); }
        }

        [Fact]
        public void LevelUpCardClickAppliesAugmentOnceChoosable()
        {
            var log = new StringWriter();
            var host = Boot(0, log);
            try
            {
                Assert.True(Fresh.Click(host, "DEPLOY"));
                RunManager.I.Xp = RunManager.I.XpNext;   // the next frame levels up
                Assert.True(host.Command("wait 0.05"));
                Assert.Equal(RunState.LevelUp, RunManager.I.State);
                // A level-up offers exactly three cards. The middle card's title is the one
                // clicked below.
                Assert.Equal(3, RunManager.I.Offer.Count);
                string title = RunManager.I.Offer[1].Title;
                string screen = host.Screen();
                // The keys [1] to [3] are drawn on the cards, so the offer is on screen and not
                // only in RunManager.
                foreach (string key in new[] { "[1]", "[2]", "[3]" }) Assert.Contains(key, screen);

                Assert.True(Fresh.Click(host, title));   // inside the 0.5 s decision lock
                Assert.Equal(RunState.LevelUp, RunManager.I.State);
                // 0.6 s passes the 0.5 s lock, so the same click now takes the card.
                Assert.True(host.Command("wait 0.6"));
                Assert.True(Fresh.Click(host, title));
                Assert.Equal(RunState.Running, RunManager.I.State);
                Assert.Equal(new[] { title }, RunManager.I.TakenTitles);
                // The run goes back to Running with only this title taken, and the choice is
                // written to the host's output as an AUGMENT line.
                Assert.Contains("[MELTAVIK] AUGMENT " + title, log.ToString());
            }
            finally { host.Quit(); }
        }
    }
}
