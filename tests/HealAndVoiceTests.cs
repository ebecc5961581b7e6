/*
 * Tests the White cat's healing of a nearby player while it sits, and the cats' reaction to voice:
 * a spoken shoo word or a loud microphone signal makes the local player's own cats flee, and N
 * switches that reaction off and on. Own makes the local player a cat's owner and leaves it
 * sitting. Voice presses N only when the switch differs from the wanted state. Each voice test
 * restores the switch, the chat manager and the microphone table in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using MyRepoMod;
using UnityEngine;
using Xunit;

public class HealAndVoiceTests
{
    [Fact]
    public void J17_SittingWhiteCatHealsTheNearbyPlayerEveryThreeSeconds()
    {
        Scenes.Level level = Host.Level();
        HostDriver.Run(7f);
        // Healed at once, 3 s and 6 s later (30 to 33); the Orange and Black cats as near do not heal.
        Assert.Equal(33, level.Health.health);
        // Moved out of the cat's reach: 3.5 s later there is no more healing.
        level.Player.transform.position = new Vector3(0f, 0f, -4f);
        HostDriver.Run(3.5f);
        Assert.Equal(33, level.Health.health);
    }

    [Fact]
    public void J18_ShooWordScaresTheLocalPlayersCatsAndNTurnsItOffAndOn()
    {
        Scenes.Level level = Host.Level();
        CatPoseController white = Host.Cat(CatBreed.White), black = Host.Cat(CatBreed.Black);
        ChatManager chatBefore = ChatManager.instance;
        bool voiceBefore = CatVoiceListener.VoiceReactionEnabled;
        try
        {
            Voice(true);
            ChatManager chat = new GameObject("Chat").AddComponent<ChatManager>();
            // Only the owned cat reacts; Black, unowned, keeps sitting.
            Own(white);
            float near = Vector3.Distance(white.transform.position, level.Player.transform.position);
            HostDriver.Say("кыш");
            HostDriver.Run(2f);
            float far = Vector3.Distance(white.transform.position, level.Player.transform.position);
            Assert.False(white.IsSitting);
            // It has run more than 2 m farther from the owner.
            Assert.True(far > near + 2f);
            Assert.True(black.IsSitting);
            // The flee ends after 2.2 s and the cat comes back to its owner.
            HostDriver.Run(2f);
            // Now more than 1 m closer than at its farthest.
            Assert.True(Vector3.Distance(white.transform.position, level.Player.transform.position) < far - 1f);

            // Sits it again for the switched-off check.
            white.TogglePose();
            int lines = ManualLogSource.Lines.Count;
            Voice(false);
            HostDriver.Say("shoo");
            // With the reaction off, shoo leaves the cat sitting.
            Assert.True(white.IsSitting);
            Voice(true);
            // Each switch shows one chat message, off first and then on, and logs one line.
            Assert.Equal(new[] { "Реакция котов на голос: ОТКЛЮЧЕНА", "Реакция котов на голос: ВКЛЮЧЕНА" }, chat.shownMessages);
            Assert.Equal(2, ManualLogSource.Lines.Skip(lines).Count(l => l.Contains("Реакция котов на голос")));

            // A stopped recogniser is rebuilt within 3 s.
            HostDriver.StopSpeech();
            // 3.1 s is past the 3 s rebuild window, so scat is heard again.
            HostDriver.Run(3.1f);
            HostDriver.Say("scat");
            Assert.False(white.IsSitting);
        }
        finally
        {
            Voice(voiceBefore);
            ChatManager.instance = chatBefore;
        }
    }

    [Fact]
    public void WhiteCatHealsUpToFortyOnlyAndNotADeadPlayer()
    {
        Scenes.Level level = Host.Level();
        level.Health.health = 39;
        HostDriver.Run(3.5f);
        Assert.Equal(40, level.Health.health);
        level.Health.health = 0;
        HostDriver.Run(3.5f);
        Assert.Equal(0, level.Health.health);
    }

    [Fact]
    public void LoudVoiceMustLastFiftyMillisecondsAndTriggersAtMostEveryOneAndAHalfSeconds()
    {
        Host.Level();
        CatPoseController white = Host.Cat(CatBreed.White);
        // The host's table of plugged microphones, copied so finally can restore it.
        var plugged = (Dictionary<string, Func<float, float>>)AccessTools.Field(typeof(Microphone), "Plugged").GetValue(null);
        var pluggedBefore = plugged.ToList();
        bool voiceBefore = CatVoiceListener.VoiceReactionEnabled;
        float loudFrom = 0f, loudTo = 0f, width = 0.01f;
        try
        {
            Voice(true);
            // The signal is 0.3 inside the loud window only where t modulo 0.1 is below width:
            // width 0.01 gives 0.01 s blips every 0.1 s, width 1 is constant.
            HostDriver.PlugMicrophone(Microphone.devices.FirstOrDefault() ?? "Microphone", t => t >= loudFrom && t < loudTo && t % 0.1f < width ? 0.3f : 0f);
            Own(white);
            // 1.6 s lets the 1.5 s cooldown of any earlier trigger run out.
            HostDriver.Run(1.6f);
            // Blips of 0.01 s every 0.1 s never add up; 0.05 s of loud voice does.
            loudFrom = Time.unscaledTime;
            loudTo = loudFrom + 0.6f;
            HostDriver.Run(0.7f);
            // Six 0.01 s blips stay apart and never add up to 0.05 s in a row.
            Assert.True(white.IsSitting);
            width = 1f;
            loudFrom = Time.unscaledTime;
            loudTo = loudFrom + 3f;
            // 0.06 s of constant voice passes the 0.05 s need, and the cat flees.
            HostDriver.Run(0.06f);
            Assert.False(white.IsSitting);
            white.TogglePose();
            HostDriver.Run(1f);
            // Still loud, but one second after the trigger the cooldown blocks it.
            Assert.True(white.IsSitting);
            HostDriver.Run(0.6f);
            // 1.6 s after the first trigger it fires again.
            Assert.False(white.IsSitting);

            // The game's recorder is read while it records; once it stops (push-to-talk idle),
            // the microphone is read again.
            loudTo = Time.unscaledTime;
            white.TogglePose();
            PlayerVoiceChat voiceChat = new GameObject("VoiceChat").AddComponent<PlayerVoiceChat>();
            voiceChat.recorder = voiceChat.gameObject.AddComponent<Photon.Voice.Unity.Recorder>();
            voiceChat.recorder.RecordingEnabled = true;
            // Waits out the cooldown while the recorder records.
            HostDriver.Run(1.6f);
            loudTo = Time.unscaledTime + 3f;
            HostDriver.Run(0.1f);
            Assert.False(white.IsSitting);
            loudTo = Time.unscaledTime;
            white.TogglePose();
            // Stopping the recorder hands reading back to the microphone.
            voiceChat.recorder.RecordingEnabled = false;
            HostDriver.Run(1.6f);
            Assert.True(white.IsSitting);
            loudTo = Time.unscaledTime + 3f;
            HostDriver.Run(0.2f);
            Assert.False(white.IsSitting);
        }
        finally
        {
            plugged.Clear();
            foreach (var device in pluggedBefore) plugged.Add(device.Key, device.Value);
            Voice(voiceBefore);
            // Lets the last trigger's cooldown run out for whoever comes next.
            HostDriver.Run(1.5f);
        }
    }

    // The local player takes the cat (it stands) and sits it again.
    private static void Own(CatPoseController cat)
    {
        // Stands the cat, which claims it, waits 0.4 s, then sits it.
        cat.TogglePose();
        HostDriver.Run(0.4f);
        cat.TogglePose();
    }

    private static void Voice(bool on)
    {
        // N flips the switch, so it is pressed only when the state differs.
        if (CatVoiceListener.VoiceReactionEnabled == on) return;
        HostDriver.PressKey(KeyCode.N);
        HostDriver.RunFrame(1f / 60f);
    }
}
