// Stand-in for the Unity engine's audio: clips that keep their samples, sources that keep their settings and
// play state, and the listener's global volume, written from the game's callers. It plays no sound.
using System;
using System.IO;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? samples / (float)frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                _data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            Array.Copy(data, 0, _data, at, Math.Min(data.Length, _data.Length - at));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            Array.Copy(_data, at, data, 0, Math.Min(data.Length, _data.Length - at));
            return true;
        }

        /// <summary>Reads a RIFF/WAVE file: channels and rate from "fmt ", 16-bit PCM samples from "data".</summary>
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
                    var clip = Create(Path.GetFileNameWithoutExtension(path), frames, ch, rate, false);
                    if (bits == 16)
                        for (int i = 0; i < frames * ch; i++) clip._data[i] = BitConverter.ToInt16(b, body + i * 2) / 32768f;
                    return clip;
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

        bool _playing;
        float _playEnd, _oneShotEnd;

        /// <summary>True after Play until the clip's length (over the pitch) has passed, or for ever when looping;
        /// also while a one-shot is sounding.</summary>
        public bool isPlaying
        {
            get
            {
                float now = Time.unscaledTime;
                return (_playing && clip != null && (loop || now < _playEnd)) || now < _oneShotEnd;
            }
        }

        static float Duration(AudioClip c, float pitch) { return c.length / Math.Max(0.01f, Math.Abs(pitch)); }

        public void Play()
        {
            _playing = true;
            _playEnd = clip != null ? Time.unscaledTime + Duration(clip, pitch) : 0f;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            _oneShotEnd = Math.Max(_oneShotEnd, Time.unscaledTime + Duration(clip, pitch));
        }
    }

    public sealed class AudioListener : Behaviour
    {
        /// <summary>The global volume every source is heard at.</summary>
        public static float volume { get; set; } = 1f;
    }
}
