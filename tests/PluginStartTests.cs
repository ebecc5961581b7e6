/*
 * Checks that loading the plug-in installs each Harmony patch under the MyRepoMod id and builds
 * the cats by the time StatsManager starts. After a level scene loads, exactly one voice listener
 * exists, under a fixed name.
 */
using HarmonyLib;
using MyRepoMod;
using UnityEngine;
using Xunit;

public class PluginStartTests
{
    [Fact]
    public void J1_AwakeAppliesEveryPatchAndKeepsTheVoiceListener()
    {
        Host.Load();

        // The StatsManager patch built the cats; every other patch is in place.
        Assert.Contains("Item White Cat", StatsManager.instance.itemDictionary.Keys);
        string[] patched = { "StatsManager:Start", "ShopManager:GetAllItemsFromStatsManager", "EnemyNavMeshAgent:SetDestination", "Photon.Pun.DefaultPool:Instantiate", "ItemAttributes:SetValue", "ItemAttributes:Start", "PhysGrabObjectImpactDetector:DestroyObject" };
        foreach (string method in patched)
        {
            // Harmony lists the owner ids of each patched method; MyRepoMod must be among them.
            Assert.Contains("MyRepoMod", Harmony.GetPatchInfo(AccessTools.Method(method)).Owners);
        }

        HostDriver.LoadScene("Level");
        var listener = Object.FindObjectsOfType<CatVoiceListener>();
        Assert.Single(listener);
        Assert.Equal("MyRepoMod_PersistentVoiceListener", listener[0].name);
    }
}
