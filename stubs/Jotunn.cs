// Stand-in for the Jotunn mod library (Jotunn, Jotunn.Managers, Jotunn.Entities, Jotunn.Configs, Jotunn.Utils): prefab cloning, item/recipe/status-effect registration into the game databases - not the library.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    // The library's own plug-in entry; adding it first lets plug-ins with a hard dependency on it load.
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Jotunn");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
    }
}

namespace Jotunn.Configs
{
    // Prefab names of the crafting stations.
    public static class CraftingStations
    {
        public const string Forge = "forge", GaldrTable = "piece_magetable";
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
        public RequirementConfig(string item = "", int amount = 1, int amountPerLevel = 0, bool recover = false)
        { Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover; }
        // Null when the item prefab is not in ObjectDB.
        public Piece.Requirement GetRequirement()
        {
            // Looks the item up in ObjectDB at call time. The real library puts a mock item in
            // place when the item is missing and resolves it once the game databases exist.
            var drop = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(Item)?.GetComponent<ItemDrop>();
            return drop == null ? null : new Piece.Requirement { m_resItem = drop, m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover };
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        // Writes name and description into the item's shared data.
        public void Apply(GameObject prefab)
        {
            var shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared == null) return;
            if (!string.IsNullOrEmpty(Name)) shared.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) shared.m_description = Description;
        }

        // A game recipe for the item; ingredients or a station missing from the databases are left out with a warning.
        public Recipe GetRecipe(ItemDrop item)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name; recipe.m_item = item; recipe.m_minStationLevel = MinStationLevel;
            if (!string.IsNullOrEmpty(CraftingStation))
            {
                recipe.m_craftingStation = ZNetScene.instance?.GetPrefab(CraftingStation)?.GetComponent<CraftingStation>();
                if (recipe.m_craftingStation == null) Main.Log.LogWarning("Crafting station " + CraftingStation + " for " + item.name + " not found");
            }
            var list = new List<Piece.Requirement>();
            foreach (var r in Requirements ?? new RequirementConfig[0])
            {
                var req = r.GetRequirement();
                if (req != null) list.Add(req); else Main.Log.LogWarning("Requirement " + r.Item + " for " + item.name + " not found");
            }
            recipe.m_resources = list.ToArray();
            return recipe;
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }
        public Recipe Recipe { get; set; }
        // Clones basePrefabName under the new name and applies the config; ItemPrefab is null when the base is missing.
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemConfig = itemConfig;
            ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            itemConfig?.Apply(ItemPrefab);
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public bool FixReference { get; set; }
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; FixReference = fixReference; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        /// <summary>
        /// Nothing in this stub raises the event on its own, so callers must use this. Jotunn
        /// raises it itself once the game's prefabs are loaded.
        /// </summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Clones live under an inactive holder so their components do not wake up as scene objects.
        private GameObject container;
        public Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out var own) && own) return own;
            var p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (!p && ObjectDB.instance != null) p = ObjectDB.instance.GetItemPrefab(name);
            return p ? p : null;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            var original = GetPrefab(baseName);
            if (original == null) { Main.Log.LogError("Cannot clone " + name + ": base prefab " + baseName + " not found"); return null; }
            if (container == null) { container = new GameObject("PrefabContainer"); container.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(container); }
            var clone = UnityEngine.Object.Instantiate(original, container.transform);
            clone.name = name;
            Prefabs[name] = clone;
            return clone;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnVanillaItemsAvailable;
        public static void RaiseVanillaItemsAvailable() => OnVanillaItemsAvailable?.Invoke();

        public List<CustomItem> Items { get; } = new List<CustomItem>();
        public List<CustomStatusEffect> StatusEffects { get; } = new List<CustomStatusEffect>();

        // Puts the prefab into ObjectDB and ZNetScene and its recipe into ObjectDB; false for a
        // broken item or a name that is already registered.
        public bool AddItem(CustomItem item)
        {
            if (item?.ItemPrefab == null || item.ItemDrop == null) { Main.Log.LogError("Cannot add item: no prefab with ItemDrop"); return false; }
            string name = item.ItemPrefab.name;
            if (Items.Any(i => i.ItemPrefab.name == name) || (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(name) != null))
            { Main.Log.LogWarning("Item " + name + " is already registered"); return false; }
            // Needs a live ObjectDB and writes the item and its recipe into it at once. Jotunn's
            // ItemManager instead keeps the item and adds it each time the game builds its
            // ObjectDB.
            if (ObjectDB.instance == null) { Main.Log.LogError("Cannot add item " + name + ": no ObjectDB"); return false; }
            Items.Add(item);
            ObjectDB.instance.m_items.Add(item.ItemPrefab);
            ZNetScene.instance?.AddPrefab(item.ItemPrefab);
            if (item.ItemConfig != null)
            {
                item.Recipe = item.ItemConfig.GetRecipe(item.ItemDrop);
                ObjectDB.instance.m_recipes.Add(item.Recipe);
            }
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect effect)
        {
            var se = effect?.StatusEffect;
            // As in AddItem, the effect is refused here when there is no ObjectDB, where Jotunn
            // would keep it until the ObjectDB is built.
            if (se == null || ObjectDB.instance == null) { Main.Log.LogError("Cannot add status effect: " + (se == null ? "none given" : "no ObjectDB")); return false; }
            if (ObjectDB.instance.m_StatusEffects.Any(s => s && s.name == se.name)) { Main.Log.LogWarning("Status effect " + se.name + " is already registered"); return false; }
            StatusEffects.Add(effect);
            ObjectDB.instance.m_StatusEffects.Add(se);
            return true;
        }
    }
}
