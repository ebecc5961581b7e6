// Stand-in for Photon Voice's Recorder (Photon.Voice.Unity) and its level meter: the recorder
// records the default microphone device (the first plugged); the meter measures that device's
// samples over the last half second of unscaled time.
using UnityEngine;

namespace Photon.Voice
{
    public sealed class LevelMeter
    {
        private const float Window = 0.5f;
        private const int Frequency = 16000;
        private readonly Unity.Recorder _recorder;

        internal LevelMeter(Unity.Recorder recorder)
        {
            _recorder = recorder;
        }

        public float CurrentAvgAmp => Measure(false);
        public float CurrentPeakAmp => Measure(true);

        // The mean or the peak of the absolute samples since the window or the recording began.
        private float Measure(bool peak)
        {
            string device = Microphone.Resolve(null);
            if (!_recorder.RecordingEnabled || device == null) return 0f;
            float now = Time.unscaledTime;
            int count = (int)((now - Mathf.Max(now - Window, _recorder.recordingSince)) * Frequency);
            float sum = 0f, max = 0f;
            for (int n = 0; n < count; n++)
            {
                float a = Mathf.Abs(Microphone.SignalAt(device, now - (float)n / Frequency));
                sum += a;
                max = Mathf.Max(max, a);
            }
            return count == 0 ? 0f : peak ? max : sum / count;
        }
    }
}

namespace Photon.Voice.Unity
{
    public sealed class Recorder : Component
    {
        private bool _recordingEnabled;
        internal float recordingSince;

        public bool RecordingEnabled
        {
            get => _recordingEnabled;
            set
            {
                if (value && !_recordingEnabled) recordingSince = Time.unscaledTime;
                _recordingEnabled = value;
            }
        }

        public LevelMeter LevelMeter => new LevelMeter(this);
    }
}
