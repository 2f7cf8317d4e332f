using System;
using System.IO;
using UnityEngine;

namespace Meltavik
{
    /// <summary>Flight recorder. Writes a timestamped log to
    /// persistentDataPath/vf-trace.txt so anyone — a tester on a phone or on a
    /// desktop — can hand the file back when a build misbehaves.</summary>
    public static class Trace
    {
        static string _path;
        static bool _begun;
        public static string FilePath => _path ?? (_path = Path.Combine(Application.persistentDataPath, "vf-trace.txt"));

        /// <summary>Never throws: a broken trace must not break the game.</summary>
        public static void Log(string msg)
        {
            // Each line opens, appends and closes the file. Nothing is buffered, so lines written
            // before a crash stay on disk.
            try { File.AppendAllText(FilePath, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + msg + "\n"); }
            catch { /* out of space / read-only: losing a log line is fine */ }
        }

        /// <summary>Fresh file per process; the stamp names what is running.</summary>
        public static void Boot()
        {
            // Truncates only on the first Boot in a process; a later Boot appends a new header to
            // the same file.
            if (!_begun) try { File.WriteAllText(FilePath, ""); } catch { }
            _begun = true;
            Log("=== BOOT ===");
            Log("build=" + (Debug.isDebugBuild ? "DEVELOPMENT" : "RELEASE"));
            Log("unity=" + Application.unityVersion);
            Log("screen=" + Screen.width + "x" + Screen.height + " dpi=" + Screen.dpi);
            Log("cmdline=" + Environment.CommandLine);
            Log("save=" + Application.persistentDataPath);
        }
    }
}
