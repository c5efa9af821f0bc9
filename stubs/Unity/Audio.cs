// Stand-in for Unity's audio (AudioClip, AudioSource, Microphone) and particle systems.
// The microphone's one device is the WAV file named by the environment variable STANDIN_MICROPHONE.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool GetData(float[] target, int offsetSamples)
        {
            Array.Copy(data, offsetSamples * channels, target, 0, Math.Min(target.Length, data.Length - offsetSamples * channels));
            return true;
        }

        public bool SetData(float[] source, int offsetSamples)
        {
            Array.Copy(source, 0, data, offsetSamples * channels, Math.Min(source.Length, data.Length - offsetSamples * channels));
            return true;
        }

        /// <summary>Reads a 16-bit PCM WAV file's first channel.</summary>
        internal static AudioClip FromWav(byte[] wav, string name)
        {
            int rate = 0, channels = 1;
            for (var offset = 12; offset + 8 <= wav.Length; offset += 8 + BitConverter.ToInt32(wav, offset + 4))
            {
                var id = Encoding.ASCII.GetString(wav, offset, 4);
                if (id == "fmt ")
                {
                    channels = BitConverter.ToInt16(wav, offset + 10);
                    rate = BitConverter.ToInt32(wav, offset + 12);
                }
                else if (id == "data")
                {
                    var count = Math.Min(BitConverter.ToInt32(wav, offset + 4), wav.Length - offset - 8) / 2 / channels;
                    var clip = Create(name, count, 1, rate, false);
                    for (var i = 0; i < count; i++)
                        clip.data[i] = BitConverter.ToInt16(wav, offset + 8 + i * 2 * channels) / 32768f;
                    return clip;
                }
            }
            throw new InvalidDataException("not a WAV file");
        }
    }

    public class AudioSource : Behaviour
    {
        readonly Stopwatch playing = new Stopwatch();
        public AudioClip clip { get; set; }
        public bool isPlaying => clip != null && playing.IsRunning && playing.Elapsed.TotalSeconds < clip.length;
        public void Play() => playing.Restart();
        public void Stop() => playing.Reset();
    }

    public static class Microphone
    {
        static bool recording;
        static string File => Environment.GetEnvironmentVariable("STANDIN_MICROPHONE");

        public static string[] devices => string.IsNullOrEmpty(File) ? new string[0] : new[] { File };

        /// <summary>A clip of the asked length and rate holding the file's samples, silence past them.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (devices.Length == 0)
            {
                Debug.LogError("Microphone: no device");
                return null;
            }
            // deviceName and loop are ignored here, and the clip is filled at once from the file;
            // Unity records live input and, with loop set, keeps recording over the start of the
            // clip.
            var source = AudioClip.FromWav(System.IO.File.ReadAllBytes(File), "Microphone");
            var input = new float[source.samples];
            source.GetData(input, 0);
            var samples = Enumerable.Range(0, lengthSec * frequency)
                .Select(i => (long)i * source.frequency / frequency)
                .TakeWhile(j => j < input.Length).Select(j => input[j]).ToArray();
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            clip.SetData(samples, 0);
            recording = true;
            return clip;
        }

        public static void End(string deviceName) => recording = false;
        /// <summary>
        /// Stays true until End is called, while in Unity a recording without loop stops on its own
        /// once its clip is full.
        /// </summary>
        public static bool IsRecording(string deviceName) => recording;
    }

    public class ParticleSystem : Component
    {
        internal List<Component> collisions = new List<Component>();

        /// <summary>Unity's default "play on awake": a new system plays.</summary>
        public bool isPlaying { get; private set; } = true;
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;

        /// <summary>Host side: a particle of this system hits the collider; the next frame delivers it.</summary>
        public void Hit(Component collider) => Player.hits.Add((this, collider));

        public int GetCollisionEvents(GameObject other, List<ParticleCollisionEvent> collisionEvents)
        {
            collisionEvents.Clear();
            collisionEvents.AddRange(collisions.Where(c => c.gameObject == other)
                .Select(c => new ParticleCollisionEvent { colliderComponent = c }));
            return collisionEvents.Count;
        }
    }

    public struct ParticleCollisionEvent
    {
        public Component colliderComponent { get; internal set; }
    }
}
