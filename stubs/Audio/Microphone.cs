// Stand-in for UnityEngine.Microphone: the devices the host plugs (HostDriver.PlugMicrophone),
// each a signal over unscaled time; a recording fills its clip with that signal as time passes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Microphone
    {
        private sealed class Recording
        {
            public AudioClip clip;
            public bool loop;
            public float startTime;
            public int written;
        }

        private static readonly Dictionary<string, Func<float, float>> Plugged = new Dictionary<string, Func<float, float>>();
        private static readonly Dictionary<string, Recording> Recordings = new Dictionary<string, Recording>();

        public static string[] devices => Plugged.Keys.ToArray();

        internal static void Plug(string name, Func<float, float> signalAtTime) => Plugged[name] = signalAtTime;

        // A null or empty name means the default device, the first plugged.
        internal static string Resolve(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName)) return Plugged.Keys.FirstOrDefault();
            return Plugged.ContainsKey(deviceName) ? deviceName : null;
        }

        internal static float SignalAt(string device, float time) => Plugged[device](time);

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Resolve(deviceName);
            if (device == null)
            {
                Debug.LogError("Microphone: no such device: " + deviceName);
                return null;
            }
            AudioClip clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            Recordings[device] = new Recording { clip = clip, loop = loop, startTime = Time.unscaledTime };
            return clip;
        }

        public static void End(string deviceName)
        {
            string device = Resolve(deviceName);
            if (device != null) Recordings.Remove(device);
        }

        public static bool IsRecording(string deviceName) => Fill(deviceName) != null;

        public static int GetPosition(string deviceName)
        {
            Recording rec = Fill(deviceName);
            return rec == null ? 0 : rec.written % rec.clip.samples;
        }

        // Writes the samples due by now: sample n is the signal at startTime + n / frequency. A
        // clip that does not loop ends the recording once full.
        private static Recording Fill(string deviceName)
        {
            string device = Resolve(deviceName);
            if (device == null || !Recordings.TryGetValue(device, out Recording rec)) return null;
            int size = rec.clip.samples, frequency = rec.clip.frequency;
            int due = (int)((Time.unscaledTime - rec.startTime) * frequency);
            if (!rec.loop) due = Math.Min(due, size);
            for (int n = Math.Max(rec.written, due - size); n < due; n++)
            {
                rec.clip.data[n % size] = SignalAt(device, rec.startTime + (float)n / frequency);
            }
            rec.written = due;
            if (!rec.loop && due >= size)
            {
                Recordings.Remove(device);
                return null;
            }
            return rec;
        }
    }
}
