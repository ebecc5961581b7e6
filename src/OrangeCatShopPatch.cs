/*
 * Builds cat shop items at runtime by cloning an existing game item as a donor, stripping its item
 * scripts, hiding its renderers, attaching the cat model from an asset bundle and fitting a box
 * collider to that model. The black and white variants are clones of the finished orange base with
 * a swapped material. TryRegisterAllCatItems is the central step: it builds prefabs lazily,
 * creates the Item and Value assets, and registers them with REPOLib when that library is loaded,
 * with StatsManager's item dictionary and with Photon's DefaultPool cache. Harmony hooks call it
 * at StatsManager.Start, around ShopManager.GetAllItemsFromStatsManager and before a cat path is
 * instantiated, so lookups find the cats; price postfixes pin cat items to CatShopPrice and a
 * destroy prefix spares living cats. All state lives in static fields and in the CatVariants
 * entries, which are filled in place and shared by every caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace MyRepoMod
{
    /// <summary>
    /// Накладывает кошачью модель из бандла на предмет-шаблон и регистрирует варианты кота в магазине.
    /// Габариты модели рассчитываются через локальные Transform.InverseTransformPoint.
    /// </summary>
    [HarmonyPatch]
    public static class OrangeCatShopPatch
    {
        /// <summary>
        /// Bundle cache: either found among bundles already loaded or loaded once from disk, then
        /// returned directly by GetCatAssetBundle on later calls.
        /// </summary>
        private static UnityEngine.AssetBundle _catBundle;
        /// <summary>
        /// Cat model asset from the bundle, cloned as the "OrangeCatVisual" child of the base
        /// prefab.
        /// </summary>
        private static GameObject _rawCatModel;
        /// <summary>
        /// Orange base prefab built once by BuildBaseOrangeCatPrefab; a non-null value
        /// short-circuits later builds, and the orange variant uses this object directly as its
        /// Prefab.
        /// </summary>
        private static GameObject _baseCatPrefab;
        /// <summary>
        /// Parent of all built prefabs, created inactive with HideAndDontSave and
        /// DontDestroyOnLoad, so the prefabs under it stay inactive in the hierarchy and survive
        /// scene loads while they serve as templates.
        /// </summary>
        private static GameObject _hiddenContainer;

        /// <summary>
        /// Written to ItemAttributes.value and to both ends of the Value range for every cat item.
        /// </summary>
        internal const int CatShopPrice = 25;

        /// <summary>
        /// Reflection handles for Value.valueMin and valueMax, resolved at most once;
        /// _valueFieldsChecked records that the lookup ran, so a null result is not looked up
        /// again.
        /// </summary>
        private static FieldInfo _itemValueMinField;
        private static FieldInfo _itemValueMaxField;
        private static bool _valueFieldsChecked;

        /// <summary>
        /// Per-variant record: Breed through MaterialAssetName are fixed configuration, while
        /// Prefab, ItemAsset and RegisteredInRepoLib start empty and are filled in place by
        /// LoadAndSetupAllPrefabs, TryRegisterAllCatItems and RegisterWithRepoLib.
        /// </summary>
        public sealed class CatVariantDef
        {
            public CatBreed Breed;
            public string DisplayName;
            public string ItemKey;
            public string ResourcePath;
            public string AliasName;
            public string MaterialAssetName;
            public GameObject Prefab;
            public Item ItemAsset;
            public bool RegisteredInRepoLib;
        }

        /// <summary>
        /// Index order matters: DetectVariantFromObject returns [0] as the orange fallback, [1] for
        /// the black material and [2] for the white one. A null MaterialAssetName makes the variant
        /// reuse the base prefab without cloning, and both ResourcePath and AliasName become keys
        /// in Photon's resource cache.
        /// </summary>
        private static readonly CatVariantDef[] CatVariants = new[]
        {
            new CatVariantDef { Breed = CatBreed.Orange, DisplayName = "Orange Cat", ItemKey = "Item Orange Cat", ResourcePath = "Items/OrangeCat", AliasName = "OrangeCat", MaterialAssetName = null },
            new CatVariantDef { Breed = CatBreed.Black,  DisplayName = "Black Cat",  ItemKey = "Item Black Cat",  ResourcePath = "Items/BlackCat",  AliasName = "BlackCat",  MaterialAssetName = "BlackCatMat" },
            new CatVariantDef { Breed = CatBreed.White,  DisplayName = "White Cat",  ItemKey = "Item White Cat",  ResourcePath = "Items/WhiteCat",  AliasName = "WhiteCat",  MaterialAssetName = "WhiteCatMat" }
        };

        // Патчим Photon.Pun.DefaultPool, ItemAttributes и PhysGrabObjectImpactDetector через Harmony
        public static void ApplyPhotonPoolPatch(Harmony harmony)
        {
            // Only the three-argument overload is patched; if it is not found, the prefix is
            // skipped without an error.
            var instantiate = AccessTools.Method(typeof(DefaultPool), "Instantiate", new[] { typeof(string), typeof(Vector3), typeof(Quaternion) });
            if (instantiate != null)
            {
                var prefix = new HarmonyMethod(typeof(OrangeCatShopPatch), nameof(PrefixDefaultPoolInstantiate));
                harmony.Patch(instantiate, prefix: prefix);
            }

            var itemAttributesType = typeof(ItemAttributes);
            // Each listed method that exists on ItemAttributes gets the same postfix, so the cat
            // price is written back after any of them sets value; names that don't exist are
            // skipped.
            var postfixMethods = new[] { "GetValueRPC", "SetValue", "UpdateValue", "ShowValue", "Start", "GetValue" };
            foreach (var methodName in postfixMethods)
            {
                var method = AccessTools.Method(itemAttributesType, methodName);
                if (method != null)
                {
                    var postfix = new HarmonyMethod(typeof(OrangeCatShopPatch), nameof(EnforceCatPricePostfix));
                    harmony.Patch(method, postfix: postfix);
                }
            }

            var impactDetectorType = AccessTools.TypeByName("PhysGrabObjectImpactDetector");
            if (impactDetectorType != null)
            {
                // DestroyObject is preferred and DestroyObjectRPC is the fallback; at most one of
                // them is patched.
                var detectorDestroy = AccessTools.Method(impactDetectorType, "DestroyObject") ?? AccessTools.Method(impactDetectorType, "DestroyObjectRPC");
                if (detectorDestroy != null)
                {
                    var destroyPrefix = new HarmonyMethod(typeof(OrangeCatShopPatch), nameof(PrefixPreventPitDestroy));
                    harmony.Patch(detectorDestroy, prefix: destroyPrefix);
                }
            }
        }

        // =====================================================================
        // ЗАЩИТА ОТ УНИЧТОЖЕНИЯ
        // Запрещаем удаление детектором ударов для живых котов.
        // =====================================================================
        private static bool PrefixPreventPitDestroy(Component __instance)
        {
            if (__instance == null)
            {
                // No physical target to guard against pit damage; proceed
                return true;
            }

            // GetComponentInParent also searches the object itself and its ancestors, so a
            // detector on a child of the cat still finds the controller. Returning false makes
            // Harmony skip the original destroy; cats whose controller reports IsBrokenDead, and
            // objects without a controller, are destroyed normally.
            CatPoseController controller = __instance.GetComponentInParent<CatPoseController>();
            if (controller != null && !controller.IsBrokenDead)
            {
                // Pit detector tried to destroy a living cat; cancel destruction
                return false;
            }

            return true;
        }

        // Postfix навешен на GetValueRPC, SetValue, UpdateValue, ShowValue, GetValue и Start.
        // Он сбрасывает value = CatShopPrice (25$) у предметов кота
        // и перезаписывает ассет Value предмета той же ценой.
        private static void EnforceCatPricePostfix(ItemAttributes __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Non-cat items keep whatever value the original method set; for cat items this
            // postfix runs after the original and overwrites its result.
            if (IsCatItem(__instance))
            {
                __instance.value = CatShopPrice;

                // Дополнительно обновляем ассет цены
                if (__instance.item != null && __instance.item.value != null)
                {
                    ForceValueAssetPrice(__instance.item.value);
                }
            }
        }

        /// <summary>
        /// Жёстко перезаписывает диапазон цены ассета предмета кота значением 25$.
        /// </summary>
        private static void ForceValueAssetPrice(Value valObj)
        {
            if (valObj == null)
            {
                return;
            }

            // Принудительно выставляем цену 25$ независимо от брака ассета
            valObj.valueMin = CatShopPrice;
            valObj.valueMax = CatShopPrice;

            // The flag is set before the lookup, so a field that isn't found stays null and the
            // null-conditional writes below are then skipped.
            if (!_valueFieldsChecked)
            {
                _valueFieldsChecked = true;
                _itemValueMinField = AccessTools.Field(typeof(Value), "valueMin");
                _itemValueMaxField = AccessTools.Field(typeof(Value), "valueMax");
            }

            // Writes the same price a second time through reflection, boxed as float.
            _itemValueMinField?.SetValue(valObj, (float)CatShopPrice);
            _itemValueMaxField?.SetValue(valObj, (float)CatShopPrice);
        }

        /// <summary>
        /// Интерцептор создания сетевых объектов. Перед Photon Instantiate
        /// убеждаемся, что все варианты кота зарегистрированы в пуле.
        /// </summary>
        private static void PrefixDefaultPoolInstantiate(string prefabId)
        {
            // Harmony binds prefabId by name to the first argument of DefaultPool.Instantiate; a
            // null or empty id returns without work.
            if (string.IsNullOrEmpty(prefabId))
            {
                return;
            }

            // Either form of the id counts, for example "Items/BlackCat" or "BlackCat"; any other
            // id leaves the original call untouched.
            bool isVariant = CatVariants.Any(v =>
                v.ResourcePath == prefabId || v.AliasName == prefabId);

            if (isVariant)
            {
                // Running as a prefix means the ResourceCache entries exist before the original
                // Instantiate looks up the id.
                TryRegisterAllCatItems();
                RegisterAllInPhotonPool();
            }
        }

        // Регистрируем предметы вариаций при загрузке статуса
        [HarmonyPatch(typeof(StatsManager), "Start")]
        [HarmonyPostfix]
        private static void RegisterOnStatsStart()
        {
            // Puts the cat items into StatsManager's dictionary as soon as the instance exists;
            // before that, TryRegisterAllCatItems skips the dictionary write.
            TryRegisterAllCatItems();
        }

        // Принудительно гарантируем наличие ВСЕХ вариантов кота в каталоге магазина
        [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
        [HarmonyPrefix]
        private static void EnsureCatsRegisteredBeforeShop()
        {
            // Runs before the shop reads StatsManager's items, so the cat entries are already in
            // the dictionary it reads.
            TryRegisterAllCatItems();
        }

        /// <summary>
        /// Postfix on the same method, so it sees the list the shop has just built.
        /// </summary>
        [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
        [HarmonyPostfix]
        private static void GuaranteeCatsInShop(ShopManager __instance)
        {
            if (__instance == null)
            {
                return;
            }

            // Stops here when the prefabs could not be built, for example when the bundle file or
            // a donor item is missing.
            if (!TryRegisterAllCatItems())
            {
                return;
            }

            // Auto-replenish all variants into the shop every single time
            for (int i = CatVariants.Length - 1; i >= 0; i--)
            {
                Item itemAsset = CatVariants[i].ItemAsset;
                if (itemAsset != null && !__instance.potentialItems.Contains(itemAsset))
                {
                    __instance.potentialItems.Insert(0, itemAsset);
                }
            }

            // Ensure they are physically spawned on the shop shelf / table
            __instance.StartCoroutine(EnsureCatsSpawnedOnShopShelfRoutine());
        }

        private static IEnumerator EnsureCatsSpawnedOnShopShelfRoutine()
        {
            // Waits one second before scanning, so shop items spawned during that time are counted
            // in the check below.
            yield return new WaitForSeconds(1.0f);

            // In a room only the master client spawns, so each missing cat is created once for all
            // players; outside a room the local game spawns them.
            if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient)
            {
                yield break;
            }

            if (!TryRegisterAllCatItems())
            {
                yield break;
            }

            // Snapshot of the ItemAttributes found in the scene at this moment; later steps work
            // only from this array.
            ItemAttributes[] existingAttrs = UnityEngine.Object.FindObjectsOfType<ItemAttributes>()
                .Where(ia => ia != null)
                .ToArray();

            // A variant counts as missing when no existing item matches it by IsVariantMatch, so
            // cats that are already there are not spawned again.
            var missingVariants = CatVariants.Where(v =>
                v.ItemAsset != null &&
                !existingAttrs.Any(ia => IsVariantMatch(ia, v))
            ).ToList();

            if (missingVariants.Count == 0)
            {
                yield break;
            }

            // Чужие предметы магазина заменяются котами на своих местах.
            List<ItemAttributes> otherTypedItems = existingAttrs
                .Where(ia => ia.item != null && !IsCatItem(ia))
                .OrderBy(ia => ia.item.itemType != SemiFunc.itemType.value_variation ? 1 : 0)
                .ToList();

            Camera mainCam = Camera.main;

            for (int i = 0; i < missingVariants.Count; i++)
            {
                var v = missingVariants[i];

                Vector3 targetPos;
                Quaternion targetRot;
                GameObject spawnedObj;

                if (otherTypedItems.Count > 0)
                {
                    var typedItem = otherTypedItems[0];
                    otherTypedItems.RemoveAt(0);

                    targetPos = typedItem.transform.position;
                    targetRot = typedItem.transform.rotation;

                    PhotonView oldPv = typedItem.GetComponent<PhotonView>();
                    // A network destroy is used only when this client owns the view; otherwise the
                    // object is removed locally with Object.Destroy.
                    if (PhotonNetwork.InRoom && oldPv != null && oldPv.IsMine)
                    {
                        PhotonNetwork.Destroy(typedItem.gameObject);
                    }
                    else
                    {
                        UnityEngine.Object.Destroy(typedItem.gameObject);
                    }
                }
                else
                {
                    // Used when no item slots remain: 2 units ahead of the camera and 0.25 up,
                    // spread sideways by (i - 1) * 0.75, which gives -0.75, 0 and 0.75 for i = 0,
                    // 1 and 2. Without a camera the row is centred on (0, 1, 0).
                    Vector3 forwardOffset = mainCam != null
                        ? (mainCam.transform.position + mainCam.transform.forward * 2.0f + Vector3.up * 0.25f)
                        : (Vector3.up * 1.0f);
                    Vector3 horizontalOffset = mainCam != null
                        ? (mainCam.transform.right * (i - 1) * 0.75f)
                        : (Vector3.right * (i - 1) * 0.75f);

                    targetPos = forwardOffset + horizontalOffset;
                    targetRot = Quaternion.identity;
                }

                if (PhotonNetwork.InRoom)
                {
                    // The cache is refreshed right before PhotonNetwork.Instantiate, which
                    // resolves ResourcePath through DefaultPool; offline the variant prefab is
                    // cloned directly.
                    RegisterAllInPhotonPool();
                    spawnedObj = PhotonNetwork.Instantiate(v.ResourcePath, targetPos, targetRot);
                }
                else
                {
                    spawnedObj = UnityEngine.Object.Instantiate(v.Prefab, targetPos, targetRot);
                }

                if (spawnedObj != null)
                {
                    // The clone has no parent, so SetActive(true) makes it active in the scene,
                    // unlike the template kept under the hidden container. Passing v explicitly
                    // skips variant detection.
                    spawnedObj.SetActive(true);
                    ApplyCatItemAttributes(spawnedObj, v);
                }
            }
        }

        /// <summary>
        /// Sets the breed on the pose controller and points ItemAttributes at the variant's Item,
        /// name and price. When any variant still lacks an asset, registration is tried first; the
        /// method returns without changes if the chosen variant still has no ItemAsset.
        /// </summary>
        internal static void ApplyCatItemAttributes(GameObject target, CatVariantDef explicitVariant = null)
        {
            if (target == null)
            {
                return;
            }

            if (CatVariants.Any(v => v.ItemAsset == null))
            {
                TryRegisterAllCatItems();
            }

            CatVariantDef variant = explicitVariant ?? DetectVariantFromObject(target);
            if (variant == null || variant.ItemAsset == null)
            {
                return;
            }

            CatPoseController poseController = target.GetComponent<CatPoseController>();
            if (poseController != null)
            {
                poseController.ApplyBreedConfiguration(variant.Breed);
            }

            ItemAttributes attributes = target.GetComponent<ItemAttributes>();
            if (attributes != null)
            {
                attributes.item = variant.ItemAsset;
                attributes.itemName = variant.DisplayName;
                attributes.value = CatShopPrice;
            }
        }

        /// <summary>
        /// Tries the ItemAttributes match first, then the material name on the visual child, then
        /// the object name, and finally falls back to orange, so the result is never null; a null
        /// target also yields orange.
        /// </summary>
        internal static CatVariantDef DetectVariantFromObject(GameObject target)
        {
            if (target == null)
            {
                return CatVariants[0];
            }

            ItemAttributes ia = target.GetComponent<ItemAttributes>();
            if (ia != null)
            {
                foreach (var v in CatVariants)
                {
                    if (IsVariantMatch(ia, v))
                    {
                        return v;
                    }
                }
            }

            var visual = target.transform.Find("OrangeCatVisual");
            if (visual != null)
            {
                var rend = visual.GetComponentInChildren<Renderer>(true);
                if (rend != null && rend.sharedMaterial != null)
                {
                    string mName = rend.sharedMaterial.name;
                    // Names are matched by substring, ignoring case, so a name such as
                    // "BlackCatMat (Instance)" still matches; white is checked before black, and
                    // orange has no material check, so it falls through to the name test.
                    if (mName.IndexOf("WhiteCatMat", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return CatVariants[2];
                    }
                    if (mName.IndexOf("BlackCatMat", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return CatVariants[1];
                    }
                }
            }

            // For example, "BlackCat(Clone)" becomes "BlackCat" and matches the alias of [1], and
            // "White Cat" matches the display name of [2].
            string clean = target.name.Replace("(Clone)", string.Empty).Trim();
            foreach (var v in CatVariants)
            {
                if (clean.Equals(v.AliasName, StringComparison.OrdinalIgnoreCase) ||
                    clean.Equals(v.DisplayName, StringComparison.OrdinalIgnoreCase))
                {
                    return v;
                }
            }

            return CatVariants[0];
        }

        /// <summary>
        /// Any one of four tests is enough: the same Item reference, the same display name, an Item
        /// asset named with ItemKey, or a CatPoseController on the same object with the same breed.
        /// Null arguments never match.
        /// </summary>
        private static bool IsVariantMatch(ItemAttributes attrs, CatVariantDef v)
        {
            if (attrs == null || v == null)
            {
                return false;
            }

            if (v.ItemAsset != null && attrs.item == v.ItemAsset)
            {
                return true;
            }

            if (attrs.itemName == v.DisplayName)
            {
                return true;
            }

            if (attrs.item != null && attrs.item.name == v.ItemKey)
            {
                return true;
            }

            CatPoseController pose = attrs.GetComponent<CatPoseController>();
            if (pose != null && pose.Breed == v.Breed)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Any CatPoseController on the object marks it as a cat whatever its breed; otherwise each
        /// variant is tested with IsVariantMatch.
        /// </summary>
        internal static bool IsCatItem(ItemAttributes attrs)
        {
            if (attrs == null)
            {
                return false;
            }

            if (attrs.GetComponent<CatPoseController>() != null)
            {
                return true;
            }

            foreach (var v in CatVariants)
            {
                if (IsVariantMatch(attrs, v))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false only when the prefabs cannot be built; otherwise it processes every
        /// variant and returns true. The first call for a variant creates its Item and Value
        /// assets, and later calls only reapply the price, rewrite the prefab attributes and
        /// refresh the dictionary and pool, so repeated calls create no extra assets.
        /// </summary>
        public static bool TryRegisterAllCatItems()
        {
            if (!LoadAndSetupAllPrefabs())
            {
                return false;
            }

            foreach (var variant in CatVariants)
            {
                if (variant.ItemAsset == null)
                {
                    // The new Value gets the price pinned at once, and the prefab reference ties
                    // the variant prefab to ResourcePath, the id Photon later instantiates.
                    Value valObj = ScriptableObject.CreateInstance<Value>();
                    ForceValueAssetPrice(valObj);

                    PrefabRef pRef = new PrefabRef();
                    pRef.SetPrefab(variant.Prefab, variant.ResourcePath);

                    Item item = ScriptableObject.CreateInstance<Item>();
                    item.name = variant.ItemKey;
                    item.itemName = variant.DisplayName;
                    item.itemType = SemiFunc.itemType.value_variation;
                    item.value = valObj;
                    item.prefab = pRef;
                    // Up to 10 of the item in total and at most 1 on offer in the shop at a time.
                    item.maxAmount = 10;
                    item.maxAmountInShop = 1;
                    variant.ItemAsset = item;
                }
                else if (variant.ItemAsset.value != null)
                {
                    ForceValueAssetPrice(variant.ItemAsset.value);
                }

                // The attributes are written onto the prefab itself, so clones spawned from it
                // already carry the right Item, name and price.
                ItemAttributes attrs = variant.Prefab.GetComponent<ItemAttributes>();
                if (attrs != null)
                {
                    attrs.item = variant.ItemAsset;
                    attrs.itemName = variant.DisplayName;
                    attrs.value = CatShopPrice;
                }

                // Registration is retried on each call until one succeeds; after that, the flag
                // prevents registering twice.
                if (!variant.RegisteredInRepoLib)
                {
                    RegisterWithRepoLib(variant, attrs);
                }

                // The indexer adds the entry or overwrites an existing one, so repeated calls
                // don't throw on duplicate keys.
                if (StatsManager.instance != null && StatsManager.instance.itemDictionary != null)
                {
                    StatsManager.instance.itemDictionary[variant.ItemKey] = variant.ItemAsset;
                }
            }

            RegisterAllInPhotonPool();
            return true;
        }

        /// <summary>
        /// REPOLib is reached by reflection, so it is used only when its type is loaded; if it is
        /// absent, the flag stays false and later calls try again. The overload taking
        /// ItemAttributes is preferred, with the Item overload as a fallback, and success sets the
        /// flag.
        /// </summary>
        private static void RegisterWithRepoLib(CatVariantDef variant, ItemAttributes attrs)
        {
            Type t = AccessTools.TypeByName("REPOLib.Modules.Items");
            if (t == null)
            {
                return;
            }

            var regMethods = t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                              .Where(m => m.Name == "RegisterItem")
                              .ToArray();

            var attributesOverload = regMethods.FirstOrDefault(m =>
            {
                var p = m.GetParameters();
                return p.Length == 1 && p[0].ParameterType == typeof(ItemAttributes);
            });

            if (attributesOverload != null && attrs != null)
            {
                attributesOverload.Invoke(null, new object[] { attrs });
                variant.RegisteredInRepoLib = true;
                return;
            }

            var itemOverload = regMethods.FirstOrDefault(m =>
            {
                var p = m.GetParameters();
                return p.Length == 1 && p[0].ParameterType == typeof(Item);
            });

            if (itemOverload != null && variant.ItemAsset != null)
            {
                itemOverload.Invoke(null, new object[] { variant.ItemAsset });
                variant.RegisteredInRepoLib = true;
            }
        }

        private static void RegisterAllInPhotonPool()
        {
            // Only Photon's DefaultPool is updated; any other prefab pool leaves the method
            // without changes.
            if (!(PhotonNetwork.PrefabPool is DefaultPool pool))
            {
                return;
            }

            foreach (var v in CatVariants)
            {
                if (v.Prefab != null)
                {
                    // Both the alias and the path map to the same prefab, so either id resolves,
                    // and the indexer overwrites earlier entries instead of throwing.
                    pool.ResourceCache[v.AliasName] = v.Prefab;
                    pool.ResourceCache[v.ResourcePath] = v.Prefab;
                }
            }
        }

        /// <summary>
        /// Search order: the cached bundle, any loaded bundle that contains an asset named
        /// "OrangeCat", a file named "orangecatbundle" next to this assembly, then the first file
        /// with that name anywhere under the BepInEx plugin folder. An error is logged and null is
        /// returned if none of these works.
        /// </summary>
        private static AssetBundle GetCatAssetBundle()
        {
            if (_catBundle != null)
            {
                return _catBundle;
            }

            foreach (var b in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (b != null && b.Contains("OrangeCat"))
                {
                    _catBundle = b;
                    return _catBundle;
                }
            }

            string guessPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? string.Empty, "orangecatbundle");
            if (!File.Exists(guessPath))
            {
                if (!string.IsNullOrEmpty(Paths.PluginPath) && Directory.Exists(Paths.PluginPath))
                {
                    // If the search finds nothing, ?? keeps the previous path, so the existence
                    // check below fails and logs that path.
                    guessPath = Directory.GetFiles(Paths.PluginPath, "orangecatbundle", SearchOption.AllDirectories).FirstOrDefault() ?? guessPath;
                }
            }

            if (!File.Exists(guessPath))
            {
                Plugin.Logger.LogError("Файл AssetBundle не найден: " + guessPath);
                return null;
            }

            _catBundle = AssetBundle.LoadFromFile(guessPath);
            if (_catBundle == null)
            {
                Plugin.Logger.LogError("Не удалось загрузить orangecatbundle с диска!");
                return null;
            }

            return _catBundle;
        }

        /// <summary>
        /// If LoadAsset returns null, the cache stays null and the next call tries to load the
        /// model again.
        /// </summary>
        private static GameObject GetCatModelFromBundle()
        {
            if (_rawCatModel != null)
            {
                return _rawCatModel;
            }

            AssetBundle bundle = GetCatAssetBundle();
            if (bundle == null)
            {
                return null;
            }

            // Бандл содержит модель (OrangeCat) и материалы — префаб собирается в памяти
            // на основе предмета-шаблона.
            _rawCatModel = bundle.LoadAsset<GameObject>("OrangeCat");
            return _rawCatModel;
        }

        /// <summary>
        /// An empty name returns null without touching the bundle, which is the case for the orange
        /// variant; a material missing from the bundle is logged and also returns null, which
        /// ApplySkinMaterialToVisual treats as no change.
        /// </summary>
        private static Material LoadSkinMaterialFromBundle(string materialAssetName)
        {
            if (string.IsNullOrEmpty(materialAssetName))
            {
                return null;
            }

            AssetBundle bundle = GetCatAssetBundle();
            if (bundle == null)
            {
                return null;
            }

            Material mat = bundle.LoadAsset<Material>(materialAssetName);
            if (mat == null)
            {
                Plugin.Logger.LogError("Материал '" + materialAssetName + "' не найден в orangecatbundle!");
            }

            return mat;
        }

        private static void ApplySkinMaterialToVisual(GameObject prefabRoot, Material skinMat)
        {
            if (prefabRoot == null || skinMat == null)
            {
                // null-параметры оставляют меш со штатным материалом бандла
                return;
            }

            var visualTransform = prefabRoot.transform.Find("OrangeCatVisual");
            if (visualTransform == null)
            {
                return;
            }

            // Includes inactive renderers. A single-slot renderer is covered by sharedMaterial;
            // one with more slots gets an array with the skin in every slot, so 3 slots become
            // [skin, skin, skin].
            foreach (var rend in visualTransform.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null)
                {
                    continue;
                }

                rend.sharedMaterial = skinMat;
                int count = rend.sharedMaterials.Length;
                if (count > 1)
                {
                    Material[] full = new Material[count];
                    for (int j = 0; j < count; j++)
                    {
                        full[j] = skinMat;
                    }

                    rend.sharedMaterials = full;
                }
            }
        }

        /// <summary>
        /// Four fallbacks in order: the first dictionary item of type item with a valid prefab,
        /// then any dictionary item with a valid prefab, then any loaded Item asset of type item,
        /// then any ItemAttributes object that has a PhysGrabObject and a PhotonView. The donor
        /// chosen depends on enumeration order; null is returned if all four fail.
        /// </summary>
        private static GameObject FindTemplatePrefab()
        {
            if (StatsManager.instance != null && StatsManager.instance.itemDictionary != null)
            {
                var it = StatsManager.instance.itemDictionary.Values.FirstOrDefault(i =>
                    i != null && i.itemType == SemiFunc.itemType.item && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab != null);
                if (it != null)
                {
                    return it.prefab.Prefab;
                }

                var any = StatsManager.instance.itemDictionary.Values.FirstOrDefault(i =>
                    i != null && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab != null);
                if (any != null)
                {
                    return any.prefab.Prefab;
                }
            }

            var resIt = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(i =>
                i != null && i.itemType == SemiFunc.itemType.item && i.prefab != null && i.prefab.IsValid() && i.prefab.Prefab != null);
            if (resIt != null)
            {
                return resIt.prefab.Prefab;
            }

            var phys = Resources.FindObjectsOfTypeAll<ItemAttributes>().FirstOrDefault(ia =>
                ia != null && ia.gameObject != null && ia.gameObject.GetComponent<PhysGrabObject>() != null && ia.gameObject.GetComponent<PhotonView>() != null);
            if (phys != null)
            {
                return phys.gameObject;
            }

            return null;
        }

        /// <summary>
        /// A negative layer leaves everything unchanged, and a child named "CatHpBarRoot" keeps its
        /// layer together with its whole subtree.
        /// </summary>
        internal static void SetLayerRecursively(GameObject obj, int layer)
        {
            if (obj == null || layer < 0)
            {
                return;
            }

            obj.layer = layer;
            foreach (Transform child in obj.transform)
            {
                if (child.name != "CatHpBarRoot")
                {
                    SetLayerRecursively(child.gameObject, layer);
                }
            }
        }

        private static Bounds CalculateLocalCatBounds(GameObject root, GameObject catVisual)
        {
            // The mesh-local centre is taken to world space and then into the root's local space,
            // and the size is scaled by lossyScale with absolute values so a negative scale can't
            // give negative extents. For example, size (0.5, 0.4, 1) at lossyScale 0.5 gives
            // (0.25, 0.2, 0.5). A SkinnedMeshRenderer is tried first, then a MeshFilter, then a
            // fixed fallback box.
            SkinnedMeshRenderer smr = catVisual.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (smr != null && smr.sharedMesh != null)
            {
                Bounds localB = smr.localBounds;
                Vector3 worldCenter = smr.transform.TransformPoint(localB.center);
                Vector3 localCenter = root.transform.InverseTransformPoint(worldCenter);
                Vector3 scaledSize = Vector3.Scale(localB.size, smr.transform.lossyScale);
                return new Bounds(localCenter, new Vector3(Mathf.Abs(scaledSize.x), Mathf.Abs(scaledSize.y), Mathf.Abs(scaledSize.z)));
            }

            MeshFilter mf = catVisual.GetComponentInChildren<MeshFilter>(true);
            if (mf != null && mf.sharedMesh != null)
            {
                Bounds b = mf.sharedMesh.bounds;
                Vector3 worldCenter = mf.transform.TransformPoint(b.center);
                Vector3 localCenter = root.transform.InverseTransformPoint(worldCenter);
                Vector3 scaledSize = Vector3.Scale(b.size, mf.transform.lossyScale);
                return new Bounds(localCenter, new Vector3(Mathf.Abs(scaledSize.x), Mathf.Abs(scaledSize.y), Mathf.Abs(scaledSize.z)));
            }

            return new Bounds(new Vector3(0.0f, 0.2f, -0.08f), new Vector3(0.32f, 0.42f, 0.75f));
        }

        private static void StripDonorBehaviorScripts(GameObject prefab)
        {
            // Removes components whose type names start with "ItemUpgrade" or contain "Upgrade",
            // plus the listed donor item behaviours; all other components, including inactive
            // ones, are kept. DestroyImmediate removes them at once, so later steps of the build
            // no longer find them.
            var scripts = prefab.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (var mb in scripts)
            {
                if (mb == null)
                {
                    continue;
                }

                string typeName = mb.GetType().Name;
                if (typeName.StartsWith("ItemUpgrade") ||
                    typeName == "ItemToggle" ||
                    typeName == "ItemBattery" ||
                    typeName == "ItemEquippable" ||
                    typeName == "ItemMine" ||
                    typeName == "ItemGrenade" ||
                    typeName == "ItemDrone" ||
                    typeName == "ItemOrb" ||
                    typeName == "ItemRubberDuck" ||
                    typeName.Contains("Upgrade"))
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
        }

        private static bool BuildBaseOrangeCatPrefab()
        {
            if (_baseCatPrefab != null)
            {
                return true;
            }

            // Steps run in order: load the model, prepare the container, find and clone a donor,
            // strip scripts, hide the donor renderers, add the visual, fit the collider, then set
            // layer, network, physics and controller. A failure in the first steps returns false
            // and leaves _baseCatPrefab null, so a later call tries again.
            GameObject catModel = GetCatModelFromBundle();
            if (catModel == null)
            {
                Plugin.Logger.LogError("Не удалось получить модель OrangeCat из бандла!");
                return false;
            }

            if (_hiddenContainer == null)
            {
                _hiddenContainer = new GameObject("MyRepoMod_HiddenPrefabs");
                _hiddenContainer.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_hiddenContainer);
                _hiddenContainer.SetActive(false);
            }

            GameObject donorTemplate = FindTemplatePrefab();
            if (donorTemplate == null)
            {
                Plugin.Logger.LogError("Не найден предмет-шаблон для создания кота!");
                return false;
            }

            // The clone itself is set active, but under the inactive container it stays inactive
            // in the hierarchy.
            _baseCatPrefab = UnityEngine.Object.Instantiate(donorTemplate, _hiddenContainer.transform);
            _baseCatPrefab.name = "OrangeCat";
            _baseCatPrefab.SetActive(true);

            StripDonorBehaviorScripts(_baseCatPrefab);

            // Donor renderers are disabled, not removed, before the cat visual is added, so only
            // the cat model's renderers stay enabled.
            foreach (var r in _baseCatPrefab.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = false;
            }

            GameObject catVisual = UnityEngine.Object.Instantiate(catModel, _baseCatPrefab.transform);
            catVisual.name = "OrangeCatVisual";
            catVisual.transform.localPosition = Vector3.zero;
            catVisual.transform.localRotation = Quaternion.identity;
            catVisual.transform.localScale = Vector3.one;
            catVisual.SetActive(true);

            // The model's own colliders are removed, so its physical shape comes from the box
            // built below.
            foreach (var c in catVisual.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(c);
            }

            // Вычисляем локальные границы модели относительно корня кошки.
            Bounds localCatBounds = CalculateLocalCatBounds(_baseCatPrefab, catVisual);

            // Worked example with the fallback bounds, centre (0, 0.2, -0.08) and size (0.32,
            // 0.42, 0.75): requiredHeight = max(0.60, 0.52) = 0.60 and boxSize = (max(0.60, 0.56),
            // 0.60, max(0.99, 0.88)) = (0.60, 0.60, 0.99). floorLevel = 0.2 - 0.21 = -0.01, so the
            // box centre y = -0.01 + 0.30 = 0.29.
            float floorLevel = localCatBounds.min.y;
            // Коллайдер строится по габаритам видимой модели с запасом и минимальными размерами,
            // его низ совпадает с низом модели.
            float requiredHeight = Mathf.Max(localCatBounds.size.y + 0.18f, 0.52f);
            Vector3 boxSize = new Vector3(
                Mathf.Max(localCatBounds.size.x + 0.28f, 0.56f),
                requiredHeight,
                Mathf.Max(localCatBounds.size.z + 0.24f, 0.88f)
            );

            Vector3 boxCenter = new Vector3(
                localCatBounds.center.x,
                floorLevel + (requiredHeight * 0.5f),
                localCatBounds.center.z
            );

            // The first PhysGrabObjectCollider is reused: its transform is reset, its colliders
            // are replaced by the new box, and every Collider-typed field on it is pointed at that
            // box through reflection. Any further collider components are removed together with
            // their colliders. When there is none, a new "GrabCollider" child gets the box and the
            // component.
            var existingColliders = _baseCatPrefab.GetComponentsInChildren<PhysGrabObjectCollider>(true);
            if (existingColliders.Length > 0)
            {
                for (int i = 0; i < existingColliders.Length; i++)
                {
                    PhysGrabObjectCollider collComp = existingColliders[i];
                    if (i == 0)
                    {
                        collComp.gameObject.SetActive(true);
                        collComp.enabled = true;
                        collComp.transform.localPosition = Vector3.zero;
                        collComp.transform.localRotation = Quaternion.identity;
                        collComp.transform.localScale = Vector3.one;

                        foreach (var oldBox in collComp.GetComponents<Collider>())
                        {
                            UnityEngine.Object.DestroyImmediate(oldBox);
                        }

                        BoxCollider box = collComp.gameObject.AddComponent<BoxCollider>();
                        box.isTrigger = false;
                        box.center = boxCenter;
                        box.size = boxSize;

                        FieldInfo[] fls = typeof(PhysGrabObjectCollider).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        foreach (var fl in fls)
                        {
                            if (typeof(Collider).IsAssignableFrom(fl.FieldType))
                            {
                                fl.SetValue(collComp, box);
                            }
                        }
                    }
                    else
                    {
                        foreach (var oldBox in collComp.GetComponents<Collider>())
                        {
                            UnityEngine.Object.DestroyImmediate(oldBox);
                        }
                        UnityEngine.Object.DestroyImmediate(collComp);
                    }
                }
            }
            else
            {
                GameObject grabColGO = new GameObject("GrabCollider");
                grabColGO.transform.SetParent(_baseCatPrefab.transform, false);
                BoxCollider box = grabColGO.AddComponent<BoxCollider>();
                box.center = boxCenter;
                box.size = boxSize;
                grabColGO.AddComponent<PhysGrabObjectCollider>();
            }

            // NameToLayer returns -1 for an unknown name, and in that case the donor's own layer
            // is used.
            int physLayer = LayerMask.NameToLayer("PhysGrabObject");
            if (physLayer < 0)
            {
                physLayer = donorTemplate.layer;
            }

            SetLayerRecursively(_baseCatPrefab, physLayer);

            PhotonView pv = _baseCatPrefab.GetComponent<PhotonView>();
            if (pv != null)
            {
                // Takeover lets any client take ownership of the view directly, without the
                // current owner's approval.
                pv.OwnershipTransfer = OwnershipOption.Takeover;
            }

            Rigidbody rb = _baseCatPrefab.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.useGravity = true;
                rb.isKinematic = false;
                rb.mass = 2.0f;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
                // These resets come after the collider changes, so centre of mass and inertia are
                // recomputed from the new box.
                rb.ResetCenterOfMass();
                rb.ResetInertiaTensor();
            }

            PhysGrabObject pgo = _baseCatPrefab.GetComponent<PhysGrabObject>();
            if (pgo != null)
            {
                pgo.rb = rb;
                // centerPoint uses the box centre in root-local coordinates.
                pgo.centerPoint = boxCenter;
            }

            // The controller is added last, once the visual child exists, so visualRoot can be
            // assigned before the orange configuration is applied.
            CatPoseController controller = _baseCatPrefab.AddComponent<CatPoseController>();
            controller.visualRoot = catVisual.transform;
            controller.ApplyBreedConfiguration(CatBreed.Orange);

            return true;
        }

        /// <summary>
        /// Fills each variant's Prefab once. Orange shares the base object, and the others are
        /// cloned from the finished base, so they inherit its collider, physics settings and
        /// controller.
        /// </summary>
        private static bool LoadAndSetupAllPrefabs()
        {
            if (!BuildBaseOrangeCatPrefab())
            {
                return false;
            }

            foreach (var v in CatVariants)
            {
                if (v.Prefab != null)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(v.MaterialAssetName))
                {
                    v.Prefab = _baseCatPrefab;
                    continue;
                }

                GameObject varPrefab = UnityEngine.Object.Instantiate(_baseCatPrefab, _hiddenContainer.transform);
                varPrefab.name = v.AliasName;
                varPrefab.SetActive(true);

                // The clone's controller is pointed at the clone's own visual child before its
                // breed is applied.
                CatPoseController varPose = varPrefab.GetComponent<CatPoseController>();
                Transform varVisual = varPrefab.transform.Find("OrangeCatVisual");
                if (varPose != null)
                {
                    if (varVisual != null)
                    {
                        varPose.visualRoot = varVisual;
                    }

                    varPose.ApplyBreedConfiguration(v.Breed);
                }

                // If the material is missing, the clone still serves as the variant prefab with
                // the bundle's default material.
                Material skinMat = LoadSkinMaterialFromBundle(v.MaterialAssetName);
                ApplySkinMaterialToVisual(varPrefab, skinMat);

                v.Prefab = varPrefab;
            }

            // The pool is updated here as well, so prefab ids resolve even when this runs without
            // the later registration steps.
            RegisterAllInPhotonPool();
            return true;
        }
    }
}
