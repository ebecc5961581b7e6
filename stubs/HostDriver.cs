// The host's driver: the one static class through which the example and the tests do what the
// running game and its player would do (run frames, press keys, load scenes, join a room, plug a
// microphone, say a phrase). Not part of any stand-in's API.
using System;
using UnityEngine;

public static class HostDriver
{
    // Engine
    public static void RunFrame(float seconds) => EngineLoop.RunFrame(seconds);

    public static void Run(float seconds, float frame = 1f / 60f)
    {
        for (float t = 0f; t < seconds - 0.0001f; t += frame) EngineLoop.RunFrame(frame);
    }

    public static void PressKey(KeyCode key) => Input.Press(key);

    public static void LoadScene(string name) => UnityEngine.SceneManagement.SceneManager.LoadScene(name);

    // Audio: a microphone device whose signal is a function of Time.unscaledTime; a phrase the
    // player says; the speech system stopping (with an error reported unless NoError).
    public static void PlugMicrophone(string name, Func<float, float> signalAtTime) => Microphone.Plug(name, signalAtTime);

    public static void Say(string phrase) => UnityEngine.Windows.Speech.KeywordRecognizer.Hear(phrase);

    public static void StopSpeech(UnityEngine.Windows.Speech.SpeechError error = UnityEngine.Windows.Speech.SpeechError.NoError) => UnityEngine.Windows.Speech.PhraseRecognitionSystem.Stop(error);

    // Host: the game's folder (BepInEx's paths follow from it); joining and leaving a Photon room
    // as the local player, the master client or not.
    public static void SetGameRoot(string path) => BepInEx.Paths.SetGameRoot(path);

    public static void JoinRoom(string nickName, bool master = true) => Photon.Pun.PhotonNetwork.JoinRoom(nickName, master);

    public static void LeaveRoom() => Photon.Pun.PhotonNetwork.LeaveRoom();
}
