using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using MeltavikPlayer;
using Xunit;

namespace Meltavik.Tests
{
    /// <summary>Each test is a new start of the game: the game's statics as a new process has them, a new data dir.</summary>
    public static class Fresh
    {
        /// <summary>
        /// A new path under the temp folder, unique by its GUID. The directory itself is not
        /// created here.
        /// </summary>
        public static string Dir() { return Path.Combine(Path.GetTempPath(), "mv-" + Guid.NewGuid()); }

        /// <summary>A started player host on the data dir, the game's statics reset first. The relay host points at a
        /// closed loopback port unless the args point it elsewhere, so no test leaves this machine.</summary>
        public static PlayerHost Host(string dir, TextWriter output = null, params string[] args)
        {
            ResetStatics();
            // The caller's args come after the defaults, so a later -hosts can point the relay at
            // a real port, as the relay tests do.
            var host = new PlayerHost(new[] { "-datapath", dir, "-hosts", "relay.example=127.0.0.1:1" }.Concat(args).ToArray(), output ?? TextWriter.Null);
            host.Start();
            return host;
        }

        /// <summary>A first start on the data dir, the briefing skipped and DEPLOY clicked in the hangar (`hangar` runs
        /// just before the click).</summary>
        public static PlayerHost Deploy(string dir, Action hangar = null)
        {
            var host = Host(dir);
            Assert.True(host.Command("press Escape"));
            hangar?.Invoke();
            Deploy(host);
            return host;
        }

        /// <summary>Clicks DEPLOY in the hangar on screen: the run is on.</summary>
        public static void Deploy(PlayerHost host)
        {
            Assert.True(Click(host, "DEPLOY"));
            Assert.Equal(RunState.Running, RunManager.I.State);
        }

        /// <summary>Clicks the centre of the first thing on screen whose text ends with `text`, then lets 0.1 s run;
        /// false once the game quit.</summary>
        public static bool Click(PlayerHost host, string text) { return Click(host, l => l.EndsWith(" " + text, StringComparison.Ordinal)); }

        /// <summary>The same for the first `screen` line ("kind x,y,w,h text") that `which` accepts.</summary>
        public static bool Click(PlayerHost host, Func<string, bool> which)
        {
            string line = host.Screen().Split('\n').FirstOrDefault(which);
            Assert.True(line != null, "not on screen:\n" + host.Screen());
            // Field 1 is "x,y,w,h", parsed invariant so a comma-decimal culture cannot break it.
            // The click lands at the centre: x 10 and w 100 give 60.
            float[] r = line.Split(' ')[1].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            return host.Command(string.Format(CultureInfo.InvariantCulture, "click {0:0} {1:0}", r[0] + r[2] / 2f, r[1] + r[3] / 2f))
                && host.Command("wait 0.1");
        }

        public static void ResetStatics()
        {
            foreach (Type t in typeof(GameBootstrap).Assembly.GetTypes())
            {
                // Statics of an open generic type cannot be set, so such types are skipped.
                if (t.IsGenericTypeDefinition) continue;
                var fields = t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                foreach (var f in fields)
                    if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                // The static constructor runs again only for types with no readonly statics. Types
                // that have them keep the values from the first start in this process.
                if (t.TypeInitializer != null && !fields.Any(f => f.IsInitOnly)) t.TypeInitializer.Invoke(null, null);
            }
        }
    }
}
