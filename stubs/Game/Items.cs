// Stand-in for the host game's item classes (StatsManager, ShopManager, Item, Value, PrefabRef,
// SemiFunc.itemType, ItemAttributes, ValuableObject), written from the plug-in's calls.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class SemiFunc
{
    public enum itemType
    {
        item,
        value_variation
    }
}

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class PrefabRef
{
    public GameObject Prefab { get; private set; }
    public string ResourcePath { get; private set; }

    public void SetPrefab(GameObject prefab, string resourcePath)
    {
        Prefab = prefab;
        ResourcePath = resourcePath;
    }

    public bool IsValid() => Prefab != null && !string.IsNullOrEmpty(ResourcePath);
}

public class Item : ScriptableObject
{
    public string itemName;
    public SemiFunc.itemType itemType;
    public Value value;
    public PrefabRef prefab;
    public int maxAmount;
    public int maxAmountInShop;
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class ShopManager : MonoBehaviour
{
    public List<Item> potentialItems = new List<Item>();

    private void Start()
    {
        GetAllItemsFromStatsManager();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        if (StatsManager.instance != null) potentialItems.AddRange(StatsManager.instance.itemDictionary.Values);
    }
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public string itemName;
    public int value;

    // The price is rolled from the item's Value range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (item == null) return;
        itemName = item.itemName;
        if (item.value != null) SetValue(Mathf.RoundToInt(Random.Range(item.value.valueMin, item.value.valueMax)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetValue() => value;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetValue(int newValue)
    {
        value = newValue;
    }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueCurrent;

    public void DollarValueSet(float value)
    {
        dollarValueCurrent = value;
    }
}
