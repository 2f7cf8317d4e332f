using System;
using System.IO;
using System.Linq;
using System.Reflection;
using MeltavikPlayer;

namespace Meltavik.Tests
{
    /// <summary>Each test is a new start of the game: the game's statics as a new process has them, a new data dir.</summary>
    public static class Fresh
    {
        public static string Dir() { return Path.Combine(Path.GetTempPath(), "mv-" + Guid.NewGuid()); }

        /// <summary>A started player host on the data dir, the game's statics reset first. The relay host points at a
        /// closed loopback port unless the args point it elsewhere, so no test leaves this machine.</summary>
        public static PlayerHost Host(string dir, TextWriter output = null, params string[] args)
        {
            ResetStatics();
            var host = new PlayerHost(new[] { "-datapath", dir, "-hosts", "relay.example=127.0.0.1:1" }.Concat(args).ToArray(), output ?? TextWriter.Null);
            host.Start();
            return host;
        }

        public static void ResetStatics()
        {
            foreach (Type t in typeof(GameBootstrap).Assembly.GetTypes())
            {
                if (t.IsGenericTypeDefinition) continue;
                var fields = t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                foreach (var f in fields)
                    if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                if (t.TypeInitializer != null && !fields.Any(f => f.IsInitOnly)) t.TypeInitializer.Invoke(null, null);
            }
        }
    }
}
