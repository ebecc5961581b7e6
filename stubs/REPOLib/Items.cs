// Stand-in for the REPOLib mod's item registry (REPOLib.Modules.Items): it keeps the items
// registered with it.
using System.Collections.Generic;

namespace REPOLib.Modules
{
    public static class Items
    {
        private static readonly List<ItemAttributes> Registered = new List<ItemAttributes>();

        public static IReadOnlyList<ItemAttributes> RegisteredItems => Registered;

        public static void RegisterItem(ItemAttributes itemAttributes)
        {
            Registered.Add(itemAttributes);
        }
    }
}
