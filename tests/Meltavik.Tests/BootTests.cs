/*
 * Boots scene zero in a fresh data dir and checks the hangar state, the build and hangar log
 * lines, and the boot header on the trace's first line. The assembly attribute turns off xUnit's
 * parallel runs, because these tests share static game state.
 */
using System;
using System.IO;
using MeltavikPlayer;
using Meltavik;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Meltavik.Tests
{
    public class BootTests
    {
        [Fact]
        public void SceneZeroBootsIntoTheHangar()
        {
            string dir = Fresh.Dir();
            var log = new StringWriter();
            var host = Fresh.Host(dir, log);
            host.Command("wait 1");

            Assert.NotNull(GameBootstrap.I);
            Assert.NotNull(GameBootstrap.Arena);
            Assert.Equal(RunState.Hangar, RunManager.I.State);
            Assert.Contains("[MELTAVIK] Build=", log.ToString());
            Assert.Contains("Hangar entered", log.ToString());
            Assert.EndsWith("=== BOOT ===", File.ReadAllLines(Path.Combine(dir, "vf-trace.txt"))[0]);
            Assert.Equal(0, host.Quit());
        }
    }
}
