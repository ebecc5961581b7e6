// The host's part for the tests: BepInEx loads the plug-in once per process (its patches are
// global and its state static), so every test shares it; each test lays out its own level.
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Host
{
    private static bool _loaded;

    public static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        Scenes.LoadPlugin();
        HostDriver.LoadScene("Shop");
        Scenes.BuildShop();
        HostDriver.Run(2f);
    }

    public static Scenes.Level Level()
    {
        Load();
        HostDriver.LoadScene("Level");
        return Scenes.BuildLevel();
    }

    public static MyRepoMod.CatPoseController Cat(MyRepoMod.CatBreed breed)
    {
        return Object.FindObjectsOfType<MyRepoMod.CatPoseController>().First(c => c.Breed == breed);
    }
}
