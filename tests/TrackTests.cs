/*
 * Checks how Plugin finds and loads its track by resetting Plugin's private static clip and load
 * flag through Harmony reflection, running the host, then reading the result back. The first test
 * checks that the loaded clip reaches every cat's AudioSource, including a cat spawned later. The
 * second test plants unreadable files to prove which folder is searched first. Each test saves the
 * statics and path properties it touches and restores them in finally.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MyRepoMod;
using UnityEngine;
using Xunit;

public class TrackTests
{
    /// <summary>
    /// Reload and both tests always reset these two fields together before asking for a new load.
    /// </summary>
    private static readonly Traverse Clip = Traverse.Create(typeof(Plugin)).Field("HardstyleClip");
    private static readonly Traverse Started = Traverse.Create(typeof(Plugin)).Field("_audioLoadStarted");

    // Forgets the track and loads it again; returns the lines it logged.
    private static string[] Reload()
    {
        // Counting lines first lets the return skip output from earlier tests, so callers see only
        // this load's log.
        int logged = ManualLogSource.Lines.Count;
        Clip.SetValue(null);
        Started.SetValue(false);
        Traverse.Create(typeof(Plugin)).Method("StartAudioLoadIfNeeded").GetValue();
        // Runs the host briefly so the started load can finish before its log lines are collected.
        HostDriver.Run(0.05f);
        return ManualLogSource.Lines.Skip(logged).ToArray();
    }

    [Fact]
    public void J2_TrackIsLoadedAndHandedToEveryCat()
    {
        Host.Level();
        object clip = Clip.GetValue(), started = Started.GetValue();
        try
        {
            Clip.SetValue(null);
            Started.SetValue(false);
            // There is no explicit start call here, so the running level must trigger the load by
            // itself.
            HostDriver.Run(0.1f);

            var loaded = Clip.GetValue<AudioClip>();
            Assert.Equal("HardstyleKiller", loaded.name);
            Assert.True(loaded.samples > 0);
            Assert.All(Object.FindObjectsOfType<CatPoseController>(), c => Assert.Same(loaded, c.GetComponent<AudioSource>().clip));
            // A cat spawned after the clip exists must also receive it, not only the cats present
            // when loading finished.
            GameObject late = Object.Instantiate(StatsManager.instance.itemDictionary["Item White Cat"].prefab.Prefab);
            HostDriver.Run(0.05f);
            Assert.Same(loaded, late.GetComponent<AudioSource>().clip);
        }
        finally
        {
            Clip.SetValue(clip);
            Started.SetValue(started);
        }
    }

    [Fact]
    public void TrackSearchOrder_FirstExistingFileWins_BadFileLogsError_NoFileNothing()
    {
        Host.Load();
        string[] paths = { "GameRootPath", "BepInExRootPath", "PluginPath" };
        object[] saved = paths.Select(p => AccessTools.Property(typeof(Paths), p).GetValue(null)).ToArray();
        object clip = Clip.GetValue(), started = Started.GetValue();
        string root = Directory.CreateTempSubdirectory().FullName;
        string shipped = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "HardstyleKiller.mp3");
        try
        {
            // A mod manager keeps BepInEx outside the game: game root, BepInEx root's parent,
            // BepInEx root, then the plug-in folder (which holds the shipped track).
            HostDriver.SetGameRoot(Path.Combine(root, "game"));
            AccessTools.Property(typeof(Paths), "BepInExRootPath").SetValue(null, Path.Combine(root, "profile", "BepInEx"));
            string[] order = { Path.Combine(root, "game"), Path.Combine(root, "profile"), Path.Combine(root, "profile", "BepInEx") };
            foreach (string dir in order)
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "HardstyleKiller.mp3"), "not an mp3");
            }
            foreach (string dir in order)
            {
                string bad = Path.Combine(dir, "HardstyleKiller.mp3");
                // Files are deleted in folder order, so each reload's error must name the first
                // remaining file. For example, on the second pass the game copy is gone and the
                // profile copy is reported.
                Assert.Contains(Reload(), l => l.StartsWith("[Error") && l.Contains(bad));
                Assert.Null(Clip.GetValue());
                File.Delete(bad);
            }

            // With every planted file gone, the shipped track in the plug-in folder loads without
            // logging anything.
            Assert.Empty(Reload());
            Assert.NotNull(Clip.GetValue());

            File.Move(shipped, shipped + ".hidden");
            // When no file exists anywhere, there is no clip, and unlike a bad file, no log line.
            Assert.Empty(Reload());
            Assert.Null(Clip.GetValue());
        }
        finally
        {
            // The shipped track is restored first so that a failed assertion cannot leave it
            // hidden for other tests.
            if (File.Exists(shipped + ".hidden")) File.Move(shipped + ".hidden", shipped);
            Directory.Delete(root, true);
            for (int i = 0; i < paths.Length; i++) AccessTools.Property(typeof(Paths), paths[i]).SetValue(null, saved[i]);
            Clip.SetValue(clip);
            Started.SetValue(started);
        }
    }
}
