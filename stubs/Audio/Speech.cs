// Stand-in for UnityEngine.Windows.Speech (PhraseRecognitionSystem, KeywordRecognizer): the
// phrases are the ones the host says (HostDriver.Say); the host can also stop the system
// (HostDriver.StopSpeech).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Windows.Speech
{
    public enum ConfidenceLevel
    {
        High,
        Medium,
        Low,
        Rejected
    }

    public enum SpeechSystemStatus
    {
        Stopped,
        Running,
        Failed
    }

    public enum SpeechError
    {
        NoError,
        UnknownError
    }

    public struct PhraseRecognizedEventArgs
    {
        public readonly string text;

        internal PhraseRecognizedEventArgs(string text)
        {
            this.text = text;
        }
    }

    public static class PhraseRecognitionSystem
    {
        public delegate void ErrorDelegate(SpeechError errorCode);

        public static event ErrorDelegate OnError;

        /// <summary>
        /// Always true in this stub; in Unity it is false on platforms without speech recognition.
        /// </summary>
        public static bool isSupported => true;
        public static SpeechSystemStatus Status { get; private set; } = SpeechSystemStatus.Running;

        public static void Restart() => Status = SpeechSystemStatus.Running;

        // Stops the system and every recogniser; an error other than NoError is reported first.
        internal static void Stop(SpeechError error)
        {
            if (error != SpeechError.NoError) OnError?.Invoke(error);
            Status = SpeechSystemStatus.Stopped;
            KeywordRecognizer.Started.Clear();
        }
    }

    public sealed class KeywordRecognizer : IDisposable
    {
        public delegate void PhraseRecognizedDelegate(PhraseRecognizedEventArgs args);

        internal static readonly List<KeywordRecognizer> Started = new List<KeywordRecognizer>();

        private readonly string[] _keywords;

        public event PhraseRecognizedDelegate OnPhraseRecognized;

        /// <summary>
        /// minimumConfidence is ignored here, so every matching phrase is reported, while Unity
        /// drops results below that confidence.
        /// </summary>
        public KeywordRecognizer(string[] keywords, ConfidenceLevel minimumConfidence)
        {
            _keywords = keywords.ToArray();
        }

        public bool IsRunning => Started.Contains(this);

        public void Start()
        {
            if (!IsRunning) Started.Add(this);
        }

        public void Stop() => Started.Remove(this);

        public void Dispose() => Stop();

        // A phrase is heard while the system runs, by each running recogniser that holds it.
        internal static void Hear(string phrase)
        {
            if (PhraseRecognitionSystem.Status != SpeechSystemStatus.Running) return;
            foreach (KeywordRecognizer recognizer in Started.ToArray())
            {
                string keyword = recognizer._keywords.FirstOrDefault(k => string.Equals(k, phrase, StringComparison.OrdinalIgnoreCase));
                if (keyword != null) recognizer.OnPhraseRecognized?.Invoke(new PhraseRecognizedEventArgs(keyword));
            }
        }
    }
}
