// Stand-in for the Unity player: does what a player does with scene 0 (one GameObject holding
// GameBootstrap), runs the frame loop, and plays an input script (see README) in place of a person.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace MeltavikPlayer
{
    public sealed class PlayerHost
    {
        readonly TextWriter _out;
        readonly string _dataPath;
        readonly int _width = 1280, _height = 720;
        readonly string _executeMethod;
        readonly Dictionary<string, string> _hosts = new Dictionary<string, string>();
        bool _quit;

        public PlayerHost(string[] args, TextWriter output = null)
        {
            _out = output ?? Console.Out;
            _dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garrevia", "Meltavik");
            for (int i = 0; i + 1 < args.Length; i++)
            {
                string v = args[i + 1];
                switch (args[i])
                {
                    case "-datapath": _dataPath = Path.GetFullPath(v); i++; break;
                    case "-screen-width": _width = int.Parse(v, CultureInfo.InvariantCulture); i++; break;
                    case "-screen-height": _height = int.Parse(v, CultureInfo.InvariantCulture); i++; break;
                    case "-executeMethod": _executeMethod = v; i++; break;
                    case "-hosts":
                        foreach (string pair in v.Split(','))
                        {
                            int eq = pair.IndexOf('=');
                            if (eq > 0) _hosts[pair.Substring(0, eq)] = pair.Substring(eq + 1);
                        }
                        i++;
                        break;
                }
            }
        }

        public int? ExitCode { get { return _quit ? StandIn.ExitCode : (int?)null; } }

        /// <summary>Scene 0, or the -executeMethod method in its place.</summary>
        public void Start()
        {
            StandIn.Out = _out;
            StandIn.Boot(_dataPath, _width, _height);
            UnityEngine.Networking.UnityWebRequest.HostMap.Clear();
            foreach (var kv in _hosts) UnityEngine.Networking.UnityWebRequest.HostMap[kv.Key] = kv.Value;
            StandIn.Scene0 = () => new GameObject("GameBootstrap").AddComponent<Meltavik.GameBootstrap>();
            _quit = false;
            if (_executeMethod == null) { StandIn.LoadScene0(); return; }

            int dot = _executeMethod.LastIndexOf('.');
            // In Unity, -executeMethod is an Editor-only option. This host also runs it as a
            // player, calling the named static method in place of scene 0. It splits the name at
            // its last dot into a type name and a method name, and a method that throws is logged
            // and quits with code 1.
            Type type = typeof(Meltavik.GameBootstrap).Assembly.GetType(_executeMethod.Substring(0, dot), true);
            MethodInfo m = type.GetMethod(_executeMethod.Substring(dot + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            try { m.Invoke(null, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); Application.Quit(1); }
            _quit = true;
        }

        /// <summary>One line of the input script; false once the game has quit.</summary>
        public bool Command(string line)
        {
            if (_quit) return false;
            string[] p = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0 || p[0].StartsWith("#")) return true;
            string arg = p.Length > 1 ? p[1] : "";
            string[] a = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (p[0])
            {
                case "wait": Frames(Seconds(a[0])); break;
                case "press": StandIn.KeyDown(Key(a[0])); Frames(1); StandIn.KeyUp(Key(a[0])); Frames(1); break;
                case "down": StandIn.KeyDown(Key(a[0])); Frames(1); break;
                case "up": StandIn.KeyUp(Key(a[0])); Frames(1); break;
                case "hold": StandIn.KeyDown(Key(a[0])); Frames(Seconds(a[1])); StandIn.KeyUp(Key(a[0])); Frames(1); break;
                case "mouse": StandIn.MouseMove(Num(a[0]), Num(a[1])); Frames(1); break;
                case "click":
                    StandIn.MouseMove(Num(a[0]), Num(a[1]));
                    StandIn.KeyDown(KeyCode.Mouse0); Frames(1);
                    StandIn.KeyUp(KeyCode.Mouse0); Frames(1);
                    break;
                case "type": foreach (char c in arg) StandIn.KeyDown(KeyCode.None, c); Frames(1); break;
                case "screen": _out.Write(Screen()); _out.Flush(); break;
                case "quit": Quit(); break;
                default: _out.WriteLine("[player] unknown command: " + line); break;
            }
            return !_quit;
        }

        /// <summary>Start, every line of the script, then quit at its end: the exit code.</summary>
        public int Run(TextReader script)
        {
            Start();
            string line;
            while (!_quit && (line = script.ReadLine()) != null) Command(line);
            return Quit();
        }

        /// <summary>As a player's window close: OnApplicationQuit, Application.quitting, objects destroyed.</summary>
        public int Quit()
        {
            if (!_quit)
            {
                _quit = true;
                StandIn.Shutdown();
            }
            return StandIn.ExitCode;
        }

        /// <summary>As kill -9: everything dropped, no quit callbacks, nothing saved.</summary>
        public void Kill()
        {
            _quit = true;
            StandIn.Reset();
        }

        public string Screen()
        {
            var sb = new System.Text.StringBuilder();
            foreach (string l in StandIn.ScreenLines()) sb.Append(l).Append('\n');
            return sb.ToString();
        }

        void Frames(int n)
        {
            for (int i = 0; i < n && !_quit; i++)
            {
                StandIn.Frame();
                if (StandIn.QuitRequested) Quit();
            }
        }

        /// <summary>
        /// Script durations become a whole number of fixed-length frames, at least one, so time
        /// advances in simulated steps rather than by the wall clock as in a Unity player.
        /// </summary>
        static int Seconds(string s) { return Math.Max(1, (int)Math.Round(Num(s) / StandIn.FrameTime)); }
        static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        static KeyCode Key(string s) { return (KeyCode)Enum.Parse(typeof(KeyCode), s, true); }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            return new PlayerHost(args).Run(Console.In);
        }
    }
}
