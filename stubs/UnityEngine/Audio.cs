// Stand-in for the Unity engine's audio: clips that keep their length, sources that keep their settings, and
// the listener's global volume, written from the game's callers. It plays no sound.
using System;
using System.IO;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        int _samples, _frequency;
        public float length { get { return _frequency > 0 ? _samples / (float)_frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, _samples = lengthSamples, _frequency = frequency };
        }

        public bool SetData(float[] data, int offsetSamples) { return true; }

        /// <summary>Reads a RIFF/WAVE file: channels and rate from "fmt ", the length from "data".</summary>
        internal static AudioClip FromWav(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            int ch = 1, rate = 44100, bits = 16;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    ch = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (id == "data")
                {
                    size = Math.Min(size, b.Length - body);
                    int frames = size / (ch * bits / 8);
                    return Create(Path.GetFileNameWithoutExtension(path), frames, ch, rate, false);
                }
                pos = body + size + (size & 1);
            }
            return null;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public float spatialBlend;
        public bool playOnAwake = true;

        public void Play() { }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>The global volume every source is heard at.</summary>
        public static float volume { get; set; } = 1f;
    }
}
