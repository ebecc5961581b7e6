/*
 * Covers how the plug-in turns the bundled cat model into three shop items, Orange, Black and
 * White: building prefabs and Item assets, registering them with the item dictionary, Photon's
 * prefab pool and REPOLib, placing them in the shop, pinning their price and logging build
 * failures. CatState snapshots OrangeCatShopPatch's private static fields through reflection and
 * restores them on Dispose, so a test that tears the built cats down leaves the next test with the
 * same objects. Shop builds a small shop scene whose two shelf items the cats replace, and Errors
 * captures the error lines logged during one call.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using MyRepoMod;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Keeps the plug-in's built cats and puts them back on Dispose, destroying what a test built.
internal sealed class CatState : IDisposable
{
    /// <summary>
    /// Read by reflection from a private static field; this is the plug-in's own array, so changing
    /// its entries changes the plug-in's variants.
    /// </summary>
    public static readonly OrangeCatShopPatch.CatVariantDef[] Variants = (OrangeCatShopPatch.CatVariantDef[])AccessTools.Field(typeof(OrangeCatShopPatch), "CatVariants").GetValue(null);
    /// <summary>
    /// The bundle file sits next to the plug-in assembly.
    /// </summary>
    public static readonly string BundleFile = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "orangecatbundle");
    /// <summary>
    /// Order matters: Dispose reads index 0 as the bundle.
    /// </summary>
    private static readonly string[] Fields = { "_catBundle", "_rawCatModel", "_baseCatPrefab" };
    /// <summary>
    /// Values at construction, in the order of Fields.
    /// </summary>
    private readonly object[] _fields = Fields.Select(f => AccessTools.Field(typeof(OrangeCatShopPatch), f).GetValue(null)).ToArray();
    /// <summary>
    /// Prefab and item interleaved per variant, so variant i's pair sits at 2i and 2i+1, where
    /// Dispose reads them back.
    /// </summary>
    private readonly Object[] _built = Variants.SelectMany(v => new Object[] { v.Prefab, v.ItemAsset }).ToArray();
    /// <summary>
    /// The pool in use at construction; tests swap in a fresh DefaultPool.
    /// </summary>
    private readonly IPunPrefabPool _pool = PhotonNetwork.PrefabPool;

    public static void Set(string field, object value) => AccessTools.Field(typeof(OrangeCatShopPatch), field).SetValue(null, value);

    // Forgets the built cats, as a client that never built them (destroying what a test built).
    public void Clear()
    {
        // Destroys only prefabs and items missing from the snapshot, the ones a test built, so the
        // saved ones survive for Dispose.
        foreach (Object made in Variants.SelectMany(v => new Object[] { v.Prefab, v.ItemAsset }).Except(_built)) Object.DestroyImmediate(made);
        Set("_baseCatPrefab", null);
        foreach (var v in Variants) (v.Prefab, v.ItemAsset) = (null, null);
    }

    public void Dispose()
    {
        Clear();
        // Restores the three fields in Fields order from the snapshot.
        for (int i = 0; i < Fields.Length; i++) Set(Fields[i], _fields[i]);
        var bundle = (AssetBundle)_fields[0];
        // Unloads every bundle but the saved one; Unload(false) keeps assets already loaded from
        // them.
        foreach (AssetBundle other in AssetBundle.GetAllLoadedAssetBundles().Where(b => b != bundle)) other.Unload(false);
        // If no bundle was loaded at construction, one is loaded from the file so the plug-in has
        // a bundle again.
        if (bundle == null) Set("_catBundle", AssetBundle.LoadFromFile(BundleFile));
        for (int i = 0; i < Variants.Length; i++)
        {
            Variants[i].Prefab = (GameObject)_built[2 * i];
            Variants[i].ItemAsset = (Item)_built[2 * i + 1];
        }
        PhotonNetwork.PrefabPool = _pool;
        // Runs registration again with the restored variants and pool.
        OrangeCatShopPatch.TryRegisterAllCatItems();
    }
}

public class CatItemTests
{
    /// <summary>
    /// Breed names in CatBreed order; J3 casts index i to CatBreed.
    /// </summary>
    private static readonly string[] Names = { "Orange", "Black", "White" };

    // A shop scene as the host lays it out: a camera, the first-aid kit (value_variation) and the gun.
    private static GameObject[] Shop()
    {
        Host.Load();
        HostDriver.LoadScene("Shop");
        // Camera 1.6 m up at z -3; J4 expects the third cat 2 m in front of it, at z -1.
        new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 1.6f, -3f);
        Scenes.Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));
        // Two shelf items 0.9 m up at x -0.5 and 0.5, z 1.
        var shelf = new[] { "Item Health Pack", "Item Gun" }.Select((name, i) => Scenes.MakeItemObject(name, new Vector3(i - 0.5f, 0.9f, 1f))).ToArray();
        // The object's name is used as the dictionary key, so each shelf item gets its real Item.
        foreach (GameObject go in shelf) go.GetComponent<ItemAttributes>().item = StatsManager.instance.itemDictionary[go.name];
        new GameObject("ShopManager").AddComponent<ShopManager>();
        return shelf;
    }

    private static string[] Errors(Action act)
    {
        // Counts the lines already logged so only those from act are returned.
        int logged = ManualLogSource.Lines.Count;
        act();
        return ManualLogSource.Lines.Skip(logged).Where(l => l.StartsWith("[Error")).ToArray();
    }

    [Fact]
    public void J3_CatItemsAreBuiltAndRegistered()
    {
        Host.Load();
        var pool = ((DefaultPool)PhotonNetwork.PrefabPool).ResourceCache;
        string[] materials = { null, "BlackCatMat", "WhiteCatMat" };
        for (int i = 0; i < 3; i++)
        {
            Item item = StatsManager.instance.itemDictionary[$"Item {Names[i]} Cat"];
            // Every cat is a value_variation item priced 25 to 25, at most 10 owned and 1 per
            // shop.
            Assert.Equal((SemiFunc.itemType.value_variation, 25f, 25f, 10, 1), (item.itemType, item.value.valueMin, item.value.valueMax, item.maxAmount, item.maxAmountInShop));
            GameObject cat = item.prefab.Prefab;
            // Registered in Photon's pool under both the Items/ path and the bare name, so either
            // id spawns it, as J7 uses.
            Assert.Same(cat, pool[$"Items/{Names[i]}Cat"]);
            Assert.Same(cat, pool[$"{Names[i]}Cat"]);
            Assert.Contains(cat.GetComponent<ItemAttributes>(), REPOLib.Modules.Items.RegisteredItems);
            Assert.Equal((CatBreed)i, cat.GetComponent<CatPoseController>().Breed);
            Assert.Equal(2f, cat.GetComponent<Rigidbody>().mass);
            Assert.Equal(OwnershipOption.Takeover, cat.GetComponent<PhotonView>().OwnershipTransfer);
            Assert.Equal(LayerMask.NameToLayer("PhysGrabObject"), cat.layer);
            // The root renderer is hidden; the visible body is the OrangeCatVisual child.
            Assert.False(cat.GetComponent<MeshRenderer>().enabled);
            // Exactly one box collider in the whole hierarchy, inactive children included.
            Assert.Equal(new Vector3(0.56f, 0.52f, 0.88f), Assert.Single(cat.GetComponentsInChildren<BoxCollider>(true)).size);
            Renderer skin = cat.transform.Find("OrangeCatVisual").GetComponentInChildren<Renderer>(true);
            Assert.True(skin.enabled);
            // Orange expects no material name (null); Black and White expect the bundle's
            // BlackCatMat and WhiteCatMat.
            Assert.Equal(materials[i], skin.sharedMaterial?.name);
        }
    }

    [Fact]
    public void J4_ShopListsTheCatsAndPutsThemInPlaceOfItsItems()
    {
        GameObject[] shelf = Shop();
        // At 0.5 s the cats are listed as potential items, but none has spawned yet.
        HostDriver.Run(0.5f);
        Item[] cats = CatState.Variants.Select(v => v.ItemAsset).ToArray();
        Assert.Subset(Object.FindObjectOfType<ShopManager>().potentialItems.ToHashSet(), cats.ToHashSet());
        Assert.Empty(Object.FindObjectsOfType<CatPoseController>());

        // By 1.1 s both shelf items are gone and the cats stand in their places.
        HostDriver.Run(0.6f);
        Assert.All(shelf, s => Assert.True(s == null));
        // The first-aid kit (value_variation) goes first, the gun last; the third cat stands in a row
        // 2 m before the camera.
        Vector3[] spots = { new Vector3(-0.5f, 0f, 1f), new Vector3(0.5f, 0f, 1f), new Vector3(0.75f, 0f, -1f) };
        for (int i = 0; i < 3; i++)
        {
            CatPoseController cat = Host.Cat((CatBreed)i);
            Assert.Same(cats[i], cat.GetComponent<ItemAttributes>().item);
            // Compares on the floor plane only, dropping y, within 0.1 m.
            Assert.True(Vector3.Distance(spots[i], Vector3.Scale(cat.transform.position, new Vector3(1f, 0f, 1f))) < 0.1f, $"{cat.Breed} at {cat.transform.position}");
        }
    }

    [Fact]
    public void J5_CatPriceStaysAt25()
    {
        Host.Level();
        HostDriver.Run(0.05f);
        var cat = Host.Cat(CatBreed.Black).GetComponent<ItemAttributes>();
        // Raising valueMax and asking for 99 still gives 25, and min and max are reset to 25.
        cat.item.value.valueMax = 99f;
        cat.SetValue(99);
        Assert.Equal((25, 25f, 25f), (cat.value, cat.item.value.valueMin, cat.item.value.valueMax));
        cat.value = 7;
        // GetValue also sets the value back to 25.
        cat.GetValue();
        Assert.Equal(25, cat.value);
        cat.value = 7;
        // A frame sets it back even without a call.
        HostDriver.Run(0.05f);
        Assert.Equal(25, cat.value);

        var gun = Scenes.MakeItemObject("Item Gun", Vector3.zero).GetComponent<ItemAttributes>();
        gun.item = StatsManager.instance.itemDictionary["Item Gun"];
        gun.SetValue(40);
        // Other items keep their own prices.
        Assert.Equal(40, gun.value);
    }

    [Fact]
    public void J6_PitDestroysNoLivingCat()
    {
        Scenes.Level level = Host.Level();
        CatPoseController cat = Host.Cat(CatBreed.Orange);
        // Sends both objects to the pit: the living cat stays, the valuable goes.
        cat.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject(true);
        level.Valuable.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject(true);
        HostDriver.Run(0.05f);
        Assert.True(cat != null);
        Assert.True(level.Valuable == null);

        // With 0 hp the cat is removed within the next frames.
        cat.currentHp = 0f;
        HostDriver.Run(0.05f);
        Assert.True(cat == null);
    }

    [Fact]
    public void J7_RemoteSpawnBuildsAndRegistersTheCats()
    {
        Host.Load();
        using var state = new CatState();
        // Joins as a guest that is not the master.
        HostDriver.JoinRoom("Guest", false);
        try
        {
            foreach (var (id, breed) in new[] { ("BlackCat", CatBreed.Black), ("Items/WhiteCat", CatBreed.White) })
            {
                // Each spawn starts as a client that never built the cats, with a fresh pool
                // holding nothing.
                state.Clear();
                PhotonNetwork.PrefabPool = new DefaultPool();
                // Instantiating by id must build the cat on demand; both the bare id and the
                // Items/ id are tried.
                GameObject cat = PhotonNetwork.Instantiate(id, Vector3.zero, Quaternion.identity);
                Assert.Equal(breed, cat.GetComponent<CatPoseController>().Breed);
                Object.DestroyImmediate(cat);
            }
        }
        finally
        {
            HostDriver.LeaveRoom();
        }
    }

    [Fact]
    public void CatBuildErrors_AreLogged_AMissingMaterialLeavesTheModels()
    {
        Host.Load();
        // A temp file for hand-made bundles, and a path to move the real bundle aside.
        string partial = Path.GetTempFileName(), hidden = CatState.BundleFile + ".hidden";
        // A separate Harmony id so UnpatchAll removes only this test's patch.
        var harmony = new Harmony("tests.nodonor");
        using var state = new CatState();
        try
        {
            // Bundle file missing.
            state.Clear();
            CatState.Set("_catBundle", null);
            CatState.Set("_rawCatModel", null);
            // Unloads everything so registration cannot reuse a bundle already loaded.
            foreach (AssetBundle b in AssetBundle.GetAllLoadedAssetBundles()) b.Unload(false);
            File.Move(CatState.BundleFile, hidden);
            // Registration fails and logs an error ending in the bundle path.
            Assert.Contains(Errors(() => Assert.False(OrangeCatShopPatch.TryRegisterAllCatItems())), l => l.EndsWith(CatState.BundleFile));
            File.Move(hidden, CatState.BundleFile);

            // Model missing, then a material missing (White keeps the model's).
            File.WriteAllText(partial, "Material BlackCatMat");
            // A bundle holding only a material fails, and the error names the missing OrangeCat
            // model.
            AssetBundle noModel = AssetBundle.LoadFromFile(partial);
            CatState.Set("_catBundle", noModel);
            Assert.Contains(Errors(() => Assert.False(OrangeCatShopPatch.TryRegisterAllCatItems())), l => l.Contains("OrangeCat"));
            noModel.Unload(false);
            File.WriteAllText(partial, "GameObject OrangeCat\nMaterial BlackCatMat");
            CatState.Set("_catBundle", AssetBundle.LoadFromFile(partial));
            // With the model and BlackCatMat present, registration succeeds but logs the missing
            // WhiteCatMat.
            Assert.Contains(Errors(() => Assert.True(OrangeCatShopPatch.TryRegisterAllCatItems())), l => l.Contains("'WhiteCatMat'"));
            Renderer[] skins = CatState.Variants.Select(v => v.Prefab.transform.Find("OrangeCatVisual").GetComponentInChildren<Renderer>(true)).ToArray();
            Assert.Equal("BlackCatMat", skins[1].sharedMaterial.name);
            // White keeps the same material as Orange, the model's own.
            Assert.Same(skins[0].sharedMaterial, skins[2].sharedMaterial);

            // No donor item.
            state.Clear();
            // FindTemplatePrefab now returns null, so there is no donor item; exactly one error is
            // logged.
            harmony.Patch(AccessTools.Method(typeof(OrangeCatShopPatch), "FindTemplatePrefab"), prefix: new HarmonyMethod(typeof(CatItemTests), nameof(NoDonor)));
            Assert.Single(Errors(() => Assert.False(OrangeCatShopPatch.TryRegisterAllCatItems())));
        }
        finally
        {
            // Puts the bundle back if the test stopped before it did.
            if (File.Exists(hidden)) File.Move(hidden, CatState.BundleFile);
            harmony.UnpatchAll(harmony.Id);
            File.Delete(partial);
        }
    }

    /// <summary>
    /// Harmony prefix: returning false skips the original, so callers get the null set in __result.
    /// </summary>
    private static bool NoDonor(ref GameObject __result)
    {
        __result = null;
        return false;
    }

    [Fact]
    public void ShopPostfix_PutsMissingCatsFirst_SpawnRoutineSkipsNonMaster()
    {
        Host.Load();
        var shop = new GameObject("ShopManager");
        // Inactive, so adding ShopManager does not run its Awake.
        shop.SetActive(false);
        StatsManager stats = StatsManager.instance;
        // Cleared for the call and restored in finally; stats is kept to look the cats up.
        StatsManager.instance = null;
        try
        {
            ShopManager manager = shop.AddComponent<ShopManager>();
            manager.GetAllItemsFromStatsManager();
            // The list is exactly the three cats, in Names order.
            Assert.Equal(Names.Select(n => stats.itemDictionary[$"Item {n} Cat"]), manager.potentialItems);
        }
        finally
        {
            StatsManager.instance = stats;
            Object.DestroyImmediate(shop);
        }

        // Runs once as a plain client and once as master.
        foreach (bool master in new[] { false, true })
        {
            GameObject[] shelf = Shop();
            HostDriver.JoinRoom("Player", master);
            try
            {
                HostDriver.Run(1.2f);
                CatPoseController[] cats = Object.FindObjectsOfType<CatPoseController>();
                // Only the master spawns the three cats and clears the shelf; a plain client
                // leaves the shelf as it is.
                Assert.Equal(master ? 3 : 0, cats.Length);
                Assert.Equal(master, shelf.All(s => s == null));
                // Every spawned cat belongs to the local player.
                Assert.All(cats, c => Assert.Equal(PhotonNetwork.LocalPlayer, c.GetComponent<PhotonView>().Owner));
            }
            finally
            {
                HostDriver.LeaveRoom();
            }
        }
    }
}
