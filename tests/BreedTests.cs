/*
 * Checks how cats get their breed. A spawned cat takes its breed's HP, flee threshold and shop
 * item. OrangeCatShopPatch reads a breed off a bare object by ranked cues. Applying a breed fills
 * HP the first time and later only clamps it. The cues rank as follows: the item, then a material
 * name, then the object name, with Orange as the fallback.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MyRepoMod;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class BreedTests
{
    [Fact]
    public void J8_SpawnedCatsTakeTheirBreed()
    {
        Host.Level();
        HostDriver.Run(0.1f);
        (CatBreed, float, float)[] table = { (CatBreed.Orange, 210f, 45f), (CatBreed.Black, 140f, 70f), (CatBreed.White, 185f, 50f) };
        // Each row holds a breed, its max HP and its flee threshold; a spawned cat starts at full
        // HP, so Black expects (140, 140, 70).
        foreach (var (breed, maxHp, fleeHp) in table)
        {
            CatPoseController cat = Host.Cat(breed);
            Assert.Equal((maxHp, maxHp, fleeHp), (cat.MaxHp, cat.currentHp, cat.FleeHpThreshold));
            var attributes = cat.GetComponent<ItemAttributes>();
            // The item key is "Item " plus the display name, e.g. "Item Black Cat" for the item
            // named "Black Cat".
            Assert.Same(StatsManager.instance.itemDictionary[$"Item {breed} Cat"], attributes.item);
            Assert.Equal(($"{breed} Cat", 25), (attributes.itemName, attributes.value));
        }
    }

    [Fact]
    public void VariantDetection_ItemCuesThenMaterialThenNameElseOrange()
    {
        Host.Load();
        Item white = StatsManager.instance.itemDictionary["Item White Cat"];
        var made = new List<GameObject>();
        // Builds an inactive object with the given name, an optional child box whose renderer
        // carries the named material, and optional ItemAttributes; it then asks the private
        // DetectVariantFromObject for a breed.
        CatBreed Detect(string name, string material, Action<ItemAttributes> item = null)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            made.Add(go);
            if (material != null) Scenes.Box("OrangeCatVisual", Vector3.zero, Vector3.one, go.transform).AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = material };
            if (item != null) item(go.AddComponent<ItemAttributes>());
            var variant = AccessTools.Method(typeof(OrangeCatShopPatch), "DetectVariantFromObject").Invoke(null, new object[] { go });
            return ((OrangeCatShopPatch.CatVariantDef)variant).Breed;
        }

        // Each item cue alone wins over a material and a name that say otherwise.
        Assert.Equal(CatBreed.White, Detect("BlackCat", "BlackCatMat", a => a.item = white));
        Assert.Equal(CatBreed.Black, Detect("WhiteCat", "WhiteCatMat", a => a.itemName = "Black Cat"));
        Item key = ScriptableObject.CreateInstance<Item>();
        key.name = "Item White Cat";
        // A fresh Item that isn't in itemDictionary still counts, through its name alone.
        Assert.Equal(CatBreed.White, Detect("BlackCat", "BlackCatMat", a => a.item = key));
        // A CatPoseController already set to White is an item cue of its own.
        Assert.Equal(CatBreed.White, Detect("BlackCat", "BlackCatMat", a => a.gameObject.AddComponent<CatPoseController>().ApplyBreedConfiguration(CatBreed.White)));
        // Then the material (White checked before Black), then the name, else Orange.
        Assert.Equal(CatBreed.Black, Detect("WhiteCat", "Skin_BlackCatMat", a => a.itemName = "Gun"));
        // The material holds both names; White is checked first, so White wins.
        Assert.Equal(CatBreed.White, Detect("BlackCat", "WhiteCatMat_BlackCatMat"));
        // With no cue from the item or the material ("Fur"), the name decides, even with "(Clone)"
        // added.
        Assert.Equal(CatBreed.White, Detect("WhiteCat(Clone)", "Fur", a => a.itemName = "Gun"));
        // The name's spaced form "Black Cat" is matched too.
        Assert.Equal(CatBreed.Black, Detect("Black Cat", null));
        // With no cue at all, the result is Orange.
        Assert.Equal(CatBreed.Orange, Detect("Cat(Clone)", "Fur", a => a.itemName = "Gun"));
        made.ForEach(Object.DestroyImmediate);
        Object.DestroyImmediate(key);
    }

    [Fact]
    public void BreedTable_FirstConfigurationFillsHp_AChangeClampsIt()
    {
        var go = new GameObject("Cat");
        go.SetActive(false);
        var cat = go.AddComponent<CatPoseController>();
        cat.ApplyBreedConfiguration(CatBreed.Orange);
        // The first configuration fills HP to Orange's 210 maximum.
        Assert.Equal(210f, cat.currentHp);
        cat.currentHp = 100f;
        cat.ApplyBreedConfiguration(CatBreed.Orange);
        // Applying the same breed again keeps the 100 as it is.
        Assert.Equal(100f, cat.currentHp);
        cat.currentHp = 180f;
        cat.ApplyBreedConfiguration(CatBreed.Black);
        // Switching to Black clamps 180 down to Black's 140 maximum.
        Assert.Equal(140f, cat.currentHp);
        cat.ApplyBreedConfiguration(CatBreed.White);
        // White's maximum is 185, so 140 already fits and HP is not refilled.
        Assert.Equal(140f, cat.currentHp);
        Object.DestroyImmediate(go);
    }
}
