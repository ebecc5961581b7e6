/*
 * Loads the plugin, applies Harmony patches, starts a one-time asynchronous load of an MP3 and
 * creates a hidden object that lives across scenes and carries the voice listener. The listener
 * scares locally owned cats within 15 units of the local speaker in two cases: a Windows keyword
 * recognizer hears a shoo word, or the voice stays loud. Loudness is read through reflection from
 * the game's Photon Voice recorder, or else from a direct microphone capture. CatAggroManager maps
 * each enemy to the cat it is aggroed on, with an expiry time, and a prefix on the enemy nav
 * agent's SetDestination sends the enemy to that cat. All shared state lives in static fields.
 */
using BepInEx;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using HarmonyLib;
using BepInEx.Logging;
using Photon.Realtime;

namespace MyRepoMod
{
    [BepInPlugin("MyRepoMod", "MyRepoMod", "1.0.0")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static and hiding the base logger so static helpers can log; it is null until Awake
        /// runs, which is why other code calls it with ?.
        /// </summary>
        internal static new ManualLogSource Logger;
        internal static Plugin Instance;

        /// <summary>
        /// The same id is used for the attribute patches and for the manual patches applied in
        /// Awake.
        /// </summary>
        private readonly Harmony _harmony = new Harmony("MyRepoMod");
        /// <summary>
        /// Stays null if no MP3 is found or loading fails.
        /// </summary>
        internal static AudioClip HardstyleClip;
        /// <summary>
        /// Set before the coroutine starts and never reset, so a failed load is not retried in this
        /// session.
        /// </summary>
        private static bool _audioLoadStarted;
        private static GameObject _persistentVoiceHost;

        /// <summary>
        /// Instance must be set before StartAudioLoadIfNeeded, which returns early while Instance
        /// is null; Logger is set before any patch code might log.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;
            // Applies the attribute-declared patches in this assembly first; the manual patches
            // after it need runtime type lookups.
            _harmony.PatchAll();

            // Применяем патчи для навигации мобов
            CatAggroManager.ApplyNavigationPatches(_harmony);
            OrangeCatShopPatch.ApplyPhotonPoolPatch(_harmony);

            StartAudioLoadIfNeeded();
            EnsurePersistentVoiceListener();
        }

        /// <summary>
        /// Idempotent: later calls return at once while the host object exists.
        /// </summary>
        internal static void EnsurePersistentVoiceListener()
        {
            if (_persistentVoiceHost != null) return;

            _persistentVoiceHost = new GameObject("MyRepoMod_PersistentVoiceListener");
            // HideAndDontSave keeps the host out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps the listener alive through level changes.
            _persistentVoiceHost.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(_persistentVoiceHost);
            _persistentVoiceHost.AddComponent<CatVoiceListener>();
        }

        /// <summary>
        /// The coroutine runs on the plugin MonoBehaviour, so it needs a live Instance and would
        /// stop if that object were destroyed.
        /// </summary>
        internal static void StartAudioLoadIfNeeded()
        {
            if (_audioLoadStarted || HardstyleClip != null || Instance == null) return;
            _audioLoadStarted = true;
            Instance.StartCoroutine(LoadHardstyleTrackCoroutine());
        }

        /// <summary>
        /// Returns the first existing file in this order: game root, parent of the BepInEx root,
        /// BepInEx root, plugin folder. Returns null if none exists.
        /// </summary>
        private static string FindMp3Path()
        {
            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string bepRoot = Paths.BepInExRootPath ?? string.Empty;
            // An empty BepInEx root leaves this candidate empty instead of calling GetParent on
            // it.
            string repoRoot = string.IsNullOrEmpty(bepRoot) ? string.Empty : Directory.GetParent(bepRoot)?.FullName ?? string.Empty;
            string gameRoot = Paths.GameRootPath ?? string.Empty;

            string[] candidates =
            {
                Path.Combine(gameRoot, "HardstyleKiller.mp3"),
                Path.Combine(repoRoot, "HardstyleKiller.mp3"),
                Path.Combine(bepRoot, "HardstyleKiller.mp3"),
                Path.Combine(pluginDir, "HardstyleKiller.mp3")
            };

            foreach (string path in candidates)
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) return path;
            }

            return null;
        }

        /// <summary>
        /// Finds the file, requests it as an MPEG clip, and on success publishes the clip in
        /// HardstyleClip and hands it to the cats active at that moment. A missing file ends
        /// quietly, while a failed request is logged.
        /// </summary>
        private static IEnumerator LoadHardstyleTrackCoroutine()
        {
            string mp3Path = FindMp3Path();
            if (string.IsNullOrEmpty(mp3Path))
            {
                yield break;
            }

            // Converts the absolute path to a file URI, escaping characters such as spaces,
            // because UnityWebRequest expects a URI rather than a plain path.
            string uri = new Uri(mp3Path).AbsoluteUri;
            // using disposes the request once the clip has been taken from its download handler.
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG))
            {
                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    Plugin.Logger.LogError($"Ошибка загрузки HardstyleKiller.mp3 ({mp3Path}): {req.error}");
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip != null)
                {
                    clip.name = "HardstyleKiller";
                    HardstyleClip = clip;
                    // Cats spawned before the load finished would otherwise never receive the
                    // clip.
                    foreach (CatPoseController cat in CatPoseController.ActiveCats)
                    {
                        if (cat != null)
                            cat.AttachBattleClip(clip);
                    }
                }
            }
        }

        /// <summary>
        /// Test key: X makes every cat the local player owns attack its nearest valuable.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.X))
            {
                foreach (CatPoseController cat in CatPoseController.ActiveCats)
                {
                    if (cat != null && cat.IsOwnedByLocalPlayer())
                    {
                        cat.ForceAttackNearestValuableForTest();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Posts a status line to the game's chat by finding its chat manager through reflection. When
    /// nothing matches, the message only goes to the log.
    /// </summary>
    public static class LocalChatNotifier
    {
        private static Type _chatManagerType;
        private static FieldInfo _chatInstanceField;
        private static MethodInfo _chatAddMethod;
        private static bool _chatReflectionInit;

        /// <summary>
        /// The flag is set before the lookups, so a failed lookup is not retried on later calls.
        /// </summary>
        private static void InitChatReflection()
        {
            if (_chatReflectionInit) return;
            _chatReflectionInit = true;

            _chatManagerType = AccessTools.TypeByName("ChatManager");
            if (_chatManagerType != null)
            {
                _chatInstanceField = AccessTools.Field(_chatManagerType, "instance");
                // Takes the first method whose first parameter is a string and whose name contains
                // Chat, Message, Add or Local. Reflection order decides which one wins when
                // several match.
                _chatAddMethod = _chatManagerType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m =>
                    {
                        ParameterInfo[] ps = m.GetParameters();
                        return ps.Length >= 1 && ps[0].ParameterType == typeof(string) &&
                               (m.Name.Contains("Chat") || m.Name.Contains("Message") || m.Name.Contains("Add") || m.Name.Contains("Local"));
                    });
            }
        }

        /// <summary>
        /// Fills every parameter after the message by type: a Color gets green when enabled and red
        /// when disabled, a bool gets false, and anything else gets its declared default or null.
        /// Any exception from the lookup or the call is swallowed, so chat failures never break the
        /// key toggle.
        /// </summary>
        public static void ShowVoiceStatus(bool enabled)
        {
            string msg = enabled ? "Реакция котов на голос: ВКЛЮЧЕНА" : "Реакция котов на голос: ОТКЛЮЧЕНА";
            Plugin.Logger?.LogInfo(msg);

            InitChatReflection();
            try
            {
                if (_chatInstanceField != null && _chatAddMethod != null)
                {
                    // Read with a null target, so this only works if instance is a static field.
                    object instance = _chatInstanceField.GetValue(null);
                    if (instance != null)
                    {
                        ParameterInfo[] ps = _chatAddMethod.GetParameters();
                        object[] invokeArgs = new object[ps.Length];
                        invokeArgs[0] = msg;

                        for (int i = 1; i < ps.Length; i++)
                        {
                            if (ps[i].ParameterType == typeof(Color))
                            {
                                invokeArgs[i] = enabled ? new Color(0.45f, 1f, 0.45f, 1f) : new Color(1f, 0.42f, 0.42f, 1f);
                            }
                            else if (ps[i].ParameterType == typeof(bool))
                            {
                                invokeArgs[i] = false;
                            }
                            else
                            {
                                invokeArgs[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                            }
                        }
                        _chatAddMethod.Invoke(instance, invokeArgs);
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Scares nearby owned cats from the voice. Keyword recognition runs where the Windows speech
    /// system is supported, and amplitude detection runs every frame whatever the platform. N
    /// toggles both.
    /// </summary>
    public class CatVoiceListener : MonoBehaviour
    {
        /// <summary>
        /// Static so every listener shares the same on or off state.
        /// </summary>
        public static bool VoiceReactionEnabled { get; private set; } = true;

        /// <summary>
        /// Used with low confidence, so loose matches also fire.
        /// </summary>
        private readonly string[] _shooWords = { "брысь", "кыш", "фу", "пошёл вон", "уйди", "shoo", "scat" };
        private UnityEngine.Windows.Speech.KeywordRecognizer _recognizer;
        private float _nextHealthCheckTime;
        /// <summary>
        /// Starts far in the past so the 1.5 s cooldown does not block the first loud-voice
        /// trigger.
        /// </summary>
        private float _lastTriggerTime = -10f;

        private string _activeMicName;
        private AudioClip _micClip;
        /// <summary>
        /// Last read position in the looping mic clip; it is compared with the write head to find
        /// new samples.
        /// </summary>
        private int _lastMicSamplePos;
        /// <summary>
        /// Caps how many new samples are measured per frame at 2048.
        /// </summary>
        private readonly float[] _sampleBuffer = new float[2048];

        /// <summary>
        /// Seconds of continuous loudness, reset by any quiet frame.
        /// </summary>
        private float _loudVoiceDuration;
        /// <summary>
        /// RMS threshold; the peak threshold is 2.4 times this, 0.1008.
        /// </summary>
        private const float ShoutAmpThreshold = 0.042f;

        private static Type _recorderType;
        private static PropertyInfo _recorderLevelMeterProp;
        private static PropertyInfo _recorderRecordingEnabledProp;
        private static PropertyInfo _levelMeterAvgProp;
        private static PropertyInfo _levelMeterPeakProp;
        
        private static Type _voiceChatType;
        private static FieldInfo _voiceChatInstanceField;
        private static FieldInfo _voiceChatRecorderField;

        /// <summary>
        /// Static cache, so the recorder found by one listener is reused by all of them.
        /// </summary>
        private static Component _cachedRecorder;
        private static float _nextRecorderSearchTime;
        private static bool _voiceReflectionInit;

        /// <summary>
        /// Runs once. Each lookup may stay null, and every use checks for that.
        /// </summary>
        private static void InitVoiceReflection()
        {
            if (_voiceReflectionInit) return;
            _voiceReflectionInit = true;

            _recorderType = AccessTools.TypeByName("Photon.Voice.Unity.Recorder");
            if (_recorderType != null)
            {
                _recorderLevelMeterProp = AccessTools.Property(_recorderType, "LevelMeter");
                _recorderRecordingEnabledProp = AccessTools.Property(_recorderType, "RecordingEnabled");
            }

            _voiceChatType = AccessTools.TypeByName("PlayerVoiceChat");
            if (_voiceChatType != null)
            {
                _voiceChatInstanceField = AccessTools.Field(_voiceChatType, "instance");
                if (_recorderType != null)
                {
                    // Takes the first instance field of the recorder type on the voice chat class.
                    _voiceChatRecorderField = _voiceChatType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(f => f.FieldType == _recorderType);
                }
            }
        }

        /// <summary>
        /// A cached recorder is reused while its object is active. Otherwise a search runs at most
        /// every 1.5 s, and between searches this returns null even if a recorder exists.
        /// </summary>
        private Component GetActiveGameRecorder()
        {
            InitVoiceReflection();
            if (_recorderType == null) return null;

            if (_cachedRecorder != null && _cachedRecorder.gameObject != null && _cachedRecorder.gameObject.activeInHierarchy)
            {
                return _cachedRecorder;
            }

            if (Time.unscaledTime < _nextRecorderSearchTime) return null;
            _nextRecorderSearchTime = Time.unscaledTime + 1.5f;

            if (_voiceChatInstanceField != null && _voiceChatRecorderField != null)
            {
                Component vcInstance = _voiceChatInstanceField.GetValue(null) as Component;
                if (vcInstance != null)
                {
                    Component rec = _voiceChatRecorderField.GetValue(vcInstance) as Component;
                    if (rec != null)
                    {
                        _cachedRecorder = rec;
                        return _cachedRecorder;
                    }
                }
            }

            // Last resort is a scene-wide search for an active recorder; the result may be null,
            // which also clears the cache.
            _cachedRecorder = UnityEngine.Object.FindObjectOfType(_recorderType) as Component;
            return _cachedRecorder;
        }

        /// <summary>
        /// Returns false when there is no recorder, no LevelMeter property or no meter, or when
        /// RecordingEnabled is not a true bool. Returns true even if the amplitude properties are
        /// missing, leaving both outputs at 0.
        /// </summary>
        private bool TryReadGameVoiceAmplitude(out float avgAmp, out float peakAmp)
        {
            avgAmp = peakAmp = 0f;
            Component recorder = GetActiveGameRecorder();
            if (recorder == null || _recorderLevelMeterProp == null) return false;

            if (_recorderRecordingEnabledProp != null)
            {
                object enabledObj = _recorderRecordingEnabledProp.GetValue(recorder);
                if (!(enabledObj is bool enabled) || !enabled) return false;
            }

            object meter = _recorderLevelMeterProp.GetValue(recorder);
            if (meter == null) return false;

            // Resolved lazily from the meter's runtime type and cached statically after the first
            // success.
            if (_levelMeterAvgProp == null) _levelMeterAvgProp = AccessTools.Property(meter.GetType(), "CurrentAvgAmp");
            if (_levelMeterPeakProp == null) _levelMeterPeakProp = AccessTools.Property(meter.GetType(), "CurrentPeakAmp");

            if (_levelMeterAvgProp != null && _levelMeterAvgProp.GetValue(meter) is float a) avgAmp = a;
            if (_levelMeterPeakProp != null && _levelMeterPeakProp.GetValue(meter) is float p) peakAmp = p;

            return true;
        }

        /// <summary>
        /// Without speech support, the direct microphone is opened at once; ProcessVoiceAmplitude
        /// also opens it later on demand.
        /// </summary>
        private void Start()
        {
            InitVoiceReflection();
            if (UnityEngine.Windows.Speech.PhraseRecognitionSystem.isSupported)
            {
                UnityEngine.Windows.Speech.PhraseRecognitionSystem.OnError += OnSpeechSystemError;
                InitRecognizer();
            }
            else
            {
                StartCurrentDefaultMicIfSafe();
            }
        }

        /// <summary>
        /// Disposes any old recognizer before making a new one. On failure the error is logged and
        /// _recognizer may stay null, which the 3 s health check in Update retries.
        /// </summary>
        private void InitRecognizer()
        {
            try
            {
                DisposeRecognizerOnly();
                if (UnityEngine.Windows.Speech.PhraseRecognitionSystem.Status == UnityEngine.Windows.Speech.SpeechSystemStatus.Stopped)
                {
                    // Restarts a stopped phrase system, because a keyword recognizer cannot run
                    // while it is stopped.
                    UnityEngine.Windows.Speech.PhraseRecognitionSystem.Restart();
                }

                _recognizer = new UnityEngine.Windows.Speech.KeywordRecognizer(_shooWords, UnityEngine.Windows.Speech.ConfidenceLevel.Low);
                _recognizer.OnPhraseRecognized += OnPhraseRecognized;
                _recognizer.Start();
            }
            catch (Exception ex)
            {
                Plugin.Logger?.LogError($"[CatVoice] Ошибка KeywordRecognizer: {ex.Message}");
            }
        }

        /// <summary>
        /// The device is only ended when the game has no recorder, so shutting down never cuts off
        /// a microphone the game may be using.
        /// </summary>
        private void StopDirectMicOnly()
        {
            if (!string.IsNullOrEmpty(_activeMicName) && GetActiveGameRecorder() == null)
            {
                if (Microphone.IsRecording(_activeMicName)) Microphone.End(_activeMicName);
            }
            _micClip = null;
        }

        /// <summary>
        /// The first device is treated as the default.
        /// </summary>
        private void StartCurrentDefaultMicIfSafe()
        {
            string[] devices = Microphone.devices;
            if (devices == null || devices.Length == 0) return;

            string defaultDevice = devices[0];
            // When the game's recorder exists and records, the device is left to it. Only the name
            // is stored and _micClip stays null, so no second Microphone.Start is made.
            Component recorder = GetActiveGameRecorder();
            if (recorder != null && (_recorderRecordingEnabledProp == null || _recorderRecordingEnabledProp.GetValue(recorder) is true))
            {
                _activeMicName = defaultDevice;
                _micClip = null;
                return;
            }

            // Ends the previously opened device only when switching to a different one.
            if (!string.IsNullOrEmpty(_activeMicName) && _activeMicName != defaultDevice && Microphone.IsRecording(_activeMicName))
            {
                Microphone.End(_activeMicName);
            }

            _activeMicName = defaultDevice;
            // A looping 1 s clip at 16000 Hz, so the ring buffer holds 16000 samples.
            _micClip = Microphone.Start(_activeMicName, true, 1, 16000);
            _lastMicSamplePos = 0;
        }

        /// <summary>
        /// Toggling clears the loudness timer so a shout in progress does not carry over.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.N))
            {
                VoiceReactionEnabled = !VoiceReactionEnabled;
                _loudVoiceDuration = 0f;
                LocalChatNotifier.ShowVoiceStatus(VoiceReactionEnabled);
            }

            if (!VoiceReactionEnabled) return;

            // Every 3 s, the recognizer is rebuilt if it is missing, stopped or the phrase system
            // is not running.
            if (UnityEngine.Windows.Speech.PhraseRecognitionSystem.isSupported && Time.unscaledTime >= _nextHealthCheckTime)
            {
                _nextHealthCheckTime = Time.unscaledTime + 3.0f;
                if (_recognizer == null || !_recognizer.IsRunning || UnityEngine.Windows.Speech.PhraseRecognitionSystem.Status != UnityEngine.Windows.Speech.SpeechSystemStatus.Running)
                {
                    InitRecognizer();
                }
            }

            ProcessVoiceAmplitude();
        }

        /// <summary>
        /// Each frame, measures loudness only if an owned, active cat is within 15 units. The game
        /// recorder's meter is preferred; otherwise new samples from the direct mic clip are turned
        /// into RMS and peak values. Loudness that lasts 0.05 s triggers a scare, with at most one
        /// trigger every 1.5 s.
        /// </summary>
        private void ProcessVoiceAmplitude()
        {
            if (!VoiceReactionEnabled || CatPoseController.ActiveCats.Count == 0) return;

            bool hasActiveOwnedNearbyCat = false;
            Vector3 localSpeaker = CatPoseController.GetLocalSpeakerPosition();
            for (int i = 0; i < CatPoseController.ActiveCats.Count; i++)
            {
                CatPoseController cat = CatPoseController.ActiveCats[i];
                if (cat == null || !cat.gameObject.activeInHierarchy || !cat.IsOwnedByLocalPlayer()) continue;
                if (Vector3.Distance(cat.transform.position, localSpeaker) <= 15f)
                {
                    hasActiveOwnedNearbyCat = true;
                    break;
                }
            }

            // No eligible cat means no reading and a reset timer, so loudness cannot build up
            // while away from cats.
            if (!hasActiveOwnedNearbyCat)
            {
                _loudVoiceDuration = 0f;
                return;
            }

            float avg = 0f;
            float peak = 0f;

            if (TryReadGameVoiceAmplitude(out float gameAvg, out float gamePeak))
            {
                // Only the clip reference is dropped; the microphone itself is not ended here.
                if (_micClip != null) _micClip = null;
                avg = gameAvg;
                peak = gamePeak;
            }
            else
            {
                if (_micClip == null) StartCurrentDefaultMicIfSafe();
                if (_micClip == null || string.IsNullOrEmpty(_activeMicName)) return;

                // If recording stopped, it is restarted and this frame is skipped, because the
                // position restarts at 0.
                if (!Microphone.IsRecording(_activeMicName))
                {
                    _micClip = Microphone.Start(_activeMicName, true, 1, 16000);
                    _lastMicSamplePos = 0;
                    return;
                }

                int writePos = Microphone.GetPosition(_activeMicName);
                // A negative or unchanged write head means no new data.
                if (writePos < 0 || writePos == _lastMicSamplePos) return;

                int clipSamples = _micClip.samples;
                // Handles wrap-around. Example: last 15900 and write 100 in a 16000-sample clip
                // give 16000 - 15900 + 100 = 200 new samples.
                int deltaSamples = (writePos >= _lastMicSamplePos) ? (writePos - _lastMicSamplePos) : (clipSamples - _lastMicSamplePos + writePos);
                // Below 128 samples the read position is left unchanged, so the samples keep
                // building up for a later frame.
                if (deltaSamples < 128) return;

                int samplesToRead = Mathf.Min(deltaSamples, _sampleBuffer.Length);
                // Starts samplesToRead before the write head, wrapping around the ring. Example:
                // write 100 and 200 samples give (100 - 200 + 16000) % 16000 = 15900. If more than
                // 2048 samples arrived, only the newest 2048 are measured.
                int readStartPos = (writePos - samplesToRead + clipSamples) % clipSamples;

                // GetData fills the whole buffer, but only the first samplesToRead values are
                // measured below.
                _micClip.GetData(_sampleBuffer, readStartPos);
                _lastMicSamplePos = writePos;

                float sum = 0f;
                float localPeak = 0f;
                for (int i = 0; i < samplesToRead; i++)
                {
                    float s = _sampleBuffer[i];
                    float absS = Mathf.Abs(s);
                    if (absS > localPeak) localPeak = absS;
                    sum += s * s;
                }
                // RMS over the new samples. samplesToRead is at least 128 here, so there is no
                // division by zero.
                avg = Mathf.Sqrt(sum / samplesToRead);
                peak = localPeak;
            }

            if (avg >= ShoutAmpThreshold || peak >= (ShoutAmpThreshold * 2.4f))
            {
                _loudVoiceDuration += Time.unscaledDeltaTime;
                // The timer is not reset after a trigger, so a shout that keeps going fires again
                // every 1.5 s.
                if (_loudVoiceDuration >= 0.05f && (Time.unscaledTime - _lastTriggerTime) >= 1.5f)
                {
                    _lastTriggerTime = Time.unscaledTime;
                    ScareOwnedNearbyCats();
                }
            }
            else
            {
                _loudVoiceDuration = 0f;
            }
        }

        private void OnSpeechSystemError(UnityEngine.Windows.Speech.SpeechError errorCode)
        {
            Plugin.Logger?.LogError($"[CatVoice] Ошибка системы речи Windows: {errorCode}");
        }

        /// <summary>
        /// Recognized keywords scare at once, without the loudness timer or the cooldown.
        /// </summary>
        private void OnPhraseRecognized(UnityEngine.Windows.Speech.PhraseRecognizedEventArgs args)
        {
            if (!VoiceReactionEnabled) return;
            ScareOwnedNearbyCats();
        }

        /// <summary>
        /// Uses the same filter as the eligibility check: non-null, active, locally owned and
        /// within 15 units of the speaker.
        /// </summary>
        private void ScareOwnedNearbyCats()
        {
            if (!VoiceReactionEnabled) return;
            Vector3 localSpeaker = CatPoseController.GetLocalSpeakerPosition();
            foreach (CatPoseController cat in CatPoseController.ActiveCats)
            {
                if (cat == null || !cat.gameObject.activeInHierarchy || !cat.IsOwnedByLocalPlayer()) continue;
                if (Vector3.Distance(cat.transform.position, localSpeaker) <= 15f)
                {
                    cat.TriggerShooReaction(localSpeaker);
                }
            }
        }

        /// <summary>
        /// Errors from stopping or disposing are swallowed; the field is cleared either way so the
        /// next init starts fresh.
        /// </summary>
        private void DisposeRecognizerOnly()
        {
            if (_recognizer != null)
            {
                try
                {
                    if (_recognizer.IsRunning) _recognizer.Stop();
                    _recognizer.OnPhraseRecognized -= OnPhraseRecognized;
                    _recognizer.Dispose();
                }
                catch { }
                _recognizer = null;
            }
        }

        private void OnDestroy()
        {
            // PhraseRecognitionSystem.OnError is a static event, so without this unsubscribe it
            // would keep a handler on a destroyed listener.
            UnityEngine.Windows.Speech.PhraseRecognitionSystem.OnError -= OnSpeechSystemError;
            DisposeRecognizerOnly();
            StopDirectMicOnly();
        }
    }

    /// <summary>
    /// Static map from enemies to the cat each is aggroed on. Entries expire by Time.time and are
    /// removed lazily when read or when their cat is cleared.
    /// </summary>
    public static class CatAggroManager
    {
        private sealed class AggroEntry
        {
            public CatPoseController Cat;
            public float ExpiresAt;
        }

        /// <summary>
        /// Keyed by the instance id of the enemy component.
        /// </summary>
        private static readonly Dictionary<int, AggroEntry> EnemyAggroMap = new Dictionary<int, AggroEntry>();
        private static Type _enemyType;

        public static void ApplyNavigationPatches(Harmony harmony)
        {
            // If the Enemy type is not found, the prefix below always returns without changing
            // anything.
            _enemyType = AccessTools.TypeByName("Enemy");
            
            Type agentType = AccessTools.TypeByName("EnemyNavMeshAgent");
            if (agentType != null)
            {
                // Patches only the single-Vector3 overload of SetDestination.
                var setDestMethod = AccessTools.Method(agentType, "SetDestination", new Type[] { typeof(Vector3) });
                if (setDestMethod != null)
                {
                    var prefix = new HarmonyMethod(typeof(CatAggroManager), nameof(PrefixEnemySetDestination));
                    harmony.Patch(setDestMethod, prefix: prefix);
                }
            }
        }

        /// <summary>
        /// Sitting cats and cats below their flee HP are ignored. A black cat's live claim cannot
        /// be taken by a non-black cat, but it can be taken by another black cat or once it
        /// expires. Black cats hold aggro 1.85 times as long: the default 3.5 s becomes 6.475 s.
        /// </summary>
        public static void RegisterAggro(Component enemy, CatPoseController cat, float duration = 3.5f)
        {
            if (enemy == null || cat == null || cat.IsSitting || cat.currentHp < cat.FleeHpThreshold) return;
            int id = enemy.GetInstanceID();

            if (EnemyAggroMap.TryGetValue(id, out AggroEntry existing))
            {
                if (existing.Cat != null && existing.Cat != cat)
                {
                    if (existing.Cat.Breed == CatBreed.Black && cat.Breed != CatBreed.Black && Time.time <= existing.ExpiresAt)
                    {
                        return;
                    }
                }
            }

            float appliedDuration = (cat.Breed == CatBreed.Black) ? (duration * 1.85f) : duration;
            EnemyAggroMap[id] = new AggroEntry { Cat = cat, ExpiresAt = Time.time + appliedDuration };
        }

        public static void ClearAggroForCat(CatPoseController cat)
        {
            if (cat == null) return;
            // Keys are copied to a list first, because the dictionary cannot be changed while it
            // is being enumerated.
            var toRemove = EnemyAggroMap.Where(kvp => kvp.Value.Cat == cat).Select(kvp => kvp.Key).ToList();
            foreach (int key in toRemove) EnemyAggroMap.Remove(key);
        }

        /// <summary>
        /// An entry is dropped and false returned when it has expired or its cat is null, inactive,
        /// sitting or below flee HP; otherwise the cat is returned.
        /// </summary>
        public static bool TryGetAggroCat(Component enemy, out CatPoseController cat)
        {
            cat = null;
            if (enemy == null) return false;

            if (EnemyAggroMap.TryGetValue(enemy.GetInstanceID(), out AggroEntry entry))
            {
                if (Time.time > entry.ExpiresAt || entry.Cat == null || !entry.Cat.gameObject.activeInHierarchy || entry.Cat.IsSitting || entry.Cat.currentHp < entry.Cat.FleeHpThreshold)
                {
                    EnemyAggroMap.Remove(enemy.GetInstanceID());
                    return false;
                }
                cat = entry.Cat;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A void prefix, so the original SetDestination still runs, but with __0, its first
        /// argument, replaced by the aggro cat's position. The Enemy component is found on the
        /// agent's object or any of its parents.
        /// </summary>
        private static void PrefixEnemySetDestination(Component __instance, ref Vector3 __0)
        {
            if (__instance == null || _enemyType == null) return;
            Component enemy = __instance.GetComponentInParent(_enemyType);
            if (enemy != null && TryGetAggroCat(enemy, out CatPoseController cat))
            {
                __0 = cat.transform.position;
            }
        }
    }
}
