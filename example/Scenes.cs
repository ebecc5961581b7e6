// The example's scenes: a shop and a level laid out on the stand-ins as the game lays them out,
// with the objects the plug-in works on. The tests build on them too.
using Photon.Pun;
using UnityEngine;

/// <summary>
/// The example and the tests both use these builders: LoadPlugin first, BuildShop in the shop
/// scene, then BuildLevel once the level scene is loaded.
/// </summary>
public static class Scenes
{
    public sealed class Level
    {
        public GameObject Player;
        public PlayerHealth Health;
        public EnemyHealth Enemy;
        public ValuableObject Valuable;
        public Rigidbody Drawer;
    }

    // BepInEx adds the plug-in to its manager object, kept across scene loads.
    public static void LoadPlugin()
    {
        // The BepInEx paths hang off the app's base directory, so the plug-in folder is
        // BaseDirectory/BepInEx/plugins.
        HostDriver.SetGameRoot(System.AppContext.BaseDirectory);
        var loader = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(loader);
        loader.AddComponent<MyRepoMod.Plugin>();
    }

    /// <summary>
    /// The box is parented first, without keeping its world position. The position set afterwards
    /// is a world position either way.
    /// </summary>
    public static GameObject Box(string name, Vector3 position, Vector3 size, Transform parent = null)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    public static Item MakeItem(string name, SemiFunc.itemType type, GameObject prefab, float price)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        // Drops the prefix, so Item Grenade becomes Grenade, the name that ItemAttributes.Start
        // copies in.
        item.itemName = name.Replace("Item ", string.Empty);
        item.itemType = type;
        item.value = ScriptableObject.CreateInstance<Value>();
        // Min and max are equal, so the price rolled in ItemAttributes.Start is always exactly
        // this one: 40 gives $40.
        item.value.valueMin = price;
        item.value.valueMax = price;
        item.prefab = new PrefabRef();
        item.prefab.SetPrefab(prefab, "Items/" + name);
        return item;
    }

    // A grabbable item as the game builds them: attributes, grab object, view, body, grab
    // collider, impact detector and a renderer.
    public static GameObject MakeItemObject(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<ItemAttributes>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>();
        Box("Collider", position, new Vector3(0.3f, 0.3f, 0.3f), go.transform).AddComponent<PhysGrabObjectCollider>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<MeshRenderer>();
        return go;
    }

    public static void BuildShop()
    {
        var cam = new GameObject("Main Camera");
        cam.AddComponent<Camera>();
        cam.transform.position = new Vector3(0f, 1.6f, -3f);
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(20f, 1f, 20f));

        // The game's item prefabs are assets: inactive, and kept for the whole run.
        var stats = new GameObject("StatsManager");
        Object.DontDestroyOnLoad(stats);
        StatsManager statsManager = stats.AddComponent<StatsManager>();
        GameObject grenade = MakeItemObject("Item Grenade", Vector3.zero);
        // Inactive, so the prefab itself never starts or updates. It is kept across loads like the
        // StatsManager that holds it.
        grenade.SetActive(false);
        Object.DontDestroyOnLoad(grenade);
        statsManager.itemDictionary["Item Grenade"] = MakeItem("Item Grenade", SemiFunc.itemType.item, grenade, 40f);

        // Two other items on the shelf; the cats take their places.
        string[] shelf = { "Item Health Pack", "Item Gun" };
        for (int i = 0; i < shelf.Length; i++)
        {
            // The shelf top is at y 0.7 (centre 0.35, height 0.7). The items stand at x -0.5 and
            // 0.5 with origins at y 0.9, so their 0.3 m colliders clear the shelf.
            GameObject onShelf = MakeItemObject(shelf[i], new Vector3(i - 0.5f, 0.9f, 1f));
            Item item = MakeItem(shelf[i], i == 0 ? SemiFunc.itemType.value_variation : SemiFunc.itemType.item, onShelf, 30f);
            // Linking the item lets ItemAttributes.Start give the shelf object its name and price.
            onShelf.GetComponent<ItemAttributes>().item = item;
            statsManager.itemDictionary[shelf[i]] = item;
        }
        Box("Shelf", new Vector3(0f, 0.35f, 1f), new Vector3(3f, 0.7f, 0.6f));
        // On its first frame, ShopManager.Start copies every item in the StatsManager dictionary
        // into potentialItems, so all the entries above are included.
        new GameObject("ShopManager").AddComponent<ShopManager>();
    }

    public static Level BuildLevel()
    {
        var level = new Level();
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f));
        Box("Wall", new Vector3(-4f, 1f, 2f), new Vector3(0.3f, 2f, 5f));

        level.Player = new GameObject("Player");
        level.Player.layer = LayerMask.NameToLayer("Player");
        // The first avatar created becomes PlayerAvatar.instance in its Awake.
        PlayerAvatar avatar = level.Player.AddComponent<PlayerAvatar>();
        avatar.playerName = "You";
        level.Health = level.Player.AddComponent<PlayerHealth>();
        level.Health.health = 30;
        level.Player.AddComponent<PhotonView>();
        level.Player.AddComponent<PhysGrabber>().playerAvatar = avatar;
        var cam = new GameObject("Main Camera");
        // The camera rides on the player at an eye height of 1.6 m; Program.Look finds it through
        // Camera.main and aims it.
        cam.transform.SetParent(level.Player.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        cam.AddComponent<Camera>();

        // The bought cats, spawned near the player as the game spawns bought items.
        string[] bought = { "Item Orange Cat", "Item Black Cat", "Item White Cat" };
        Vector3[] spots = { new Vector3(1.5f, 0.05f, 1.5f), new Vector3(-1.5f, 0.05f, 1.5f), new Vector3(0.8f, 0.05f, -1.2f) };
        for (int i = 0; i < bought.Length; i++)
        {
            // BuildShop does not add these keys, so they must be in the dictionary by now or the
            // indexer throws KeyNotFoundException. StatsManager.instance survives the scene load
            // because its object is kept.
            Item item = StatsManager.instance.itemDictionary[bought[i]];
            // Prefabs may be inactive, like the grenade, so each copy is activated.
            Object.Instantiate(item.prefab.Prefab, spots[i], Quaternion.identity).SetActive(true);
        }

        // A 1.6 m tall box at z 10. Raising the collider centre by 0.8 puts the bottom of the box
        // at its origin, on the floor top at y 0.
        GameObject enemy = Box("Enemy", new Vector3(0f, 0f, 10f), new Vector3(0.8f, 1.6f, 0.8f));
        enemy.GetComponent<BoxCollider>().center = new Vector3(0f, 0.8f, 0f);
        enemy.AddComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeRotation;
        enemy.AddComponent<Enemy>();
        level.Enemy = enemy.AddComponent<EnemyHealth>();
        level.Enemy.health = 40;
        enemy.AddComponent<UnityEngine.AI.NavMeshAgent>().speed = 1.2f;
        // Enemy.Update sends its chase target's position to this component, which passes it on to
        // the NavMeshAgent added above.
        enemy.AddComponent<EnemyNavMeshAgent>();
        // A trigger 0.5 m in front of the enemy at 1 m height, marked as an attack collider.
        GameObject claw = Box("Claw", new Vector3(0f, 1f, 10.5f), new Vector3(0.3f, 0.3f, 0.3f), enemy.transform);
        claw.GetComponent<BoxCollider>().isTrigger = true;
        claw.AddComponent<HurtCollider>();

        // Centre 0.25 and height 0.5, so the vase sits on the floor.
        GameObject vase = Box("Vase", new Vector3(-2.5f, 0.25f, 4f), new Vector3(0.4f, 0.5f, 0.4f));
        vase.AddComponent<Rigidbody>();
        vase.AddComponent<PhysGrabObjectImpactDetector>();
        level.Valuable = vase.AddComponent<ValuableObject>();
        level.Valuable.dollarValueCurrent = 1000f;

        GameObject cabinet = Box("Cabinet", new Vector3(3f, 0.5f, 3.55f), new Vector3(1f, 1f, 0.6f));
        Rigidbody cabinetBody = cabinet.AddComponent<Rigidbody>();
        // Kinematic, so the cabinet stays put as the anchor of the drawer's joint.
        cabinetBody.isKinematic = true;
        // The drawer starts 0.55 m in front of the cabinet centre (3.55 - 3), at the point
        // Program's report measures from.
        GameObject drawer = Box("Drawer", new Vector3(3f, 0.5f, 3f), new Vector3(0.8f, 0.3f, 0.5f));
        level.Drawer = drawer.AddComponent<Rigidbody>();
        level.Drawer.drag = 5f;
        ConfigurableJoint joint = drawer.AddComponent<ConfigurableJoint>();
        joint.axis = Vector3.forward;
        joint.connectedBody = cabinetBody;

        return level;
    }
}
