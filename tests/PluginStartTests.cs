using System.Linq;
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

        // The StatsManager and shop patches built the cats and listed them in the shop.
        Assert.Contains("Item White Cat", StatsManager.instance.itemDictionary.Keys);
        var shop = Object.FindObjectOfType<ShopManager>();
        Assert.Equal(3, shop.potentialItems.Count(i => i.itemName.EndsWith(" Cat")));
        string[] patched = { "StatsManager:Start", "ShopManager:GetAllItemsFromStatsManager", "EnemyNavMeshAgent:SetDestination", "Photon.Pun.DefaultPool:Instantiate", "ItemAttributes:SetValue", "ItemAttributes:Start", "PhysGrabObjectImpactDetector:DestroyObject" };
        foreach (string method in patched)
        {
            Assert.Contains("MyRepoMod", Harmony.GetPatchInfo(AccessTools.Method(method)).Owners);
        }

        HostDriver.LoadScene("Level");
        var listener = Object.FindObjectsOfType<CatVoiceListener>();
        Assert.Single(listener);
        Assert.Equal("MyRepoMod_PersistentVoiceListener", listener[0].name);
    }
}
