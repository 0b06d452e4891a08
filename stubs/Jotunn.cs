// Stand-in for the Jotunn library (Main, Logger, Configs, Entities, Managers), not Jotunn itself:
// an item cloned from a game prefab with its recipe, registered in the game's ObjectDB,
// translations kept per language, and the event raised once the game's prefabs exist.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        /// <summary>
        /// Writes to the console here; Jotunn's Logger writes through the BepInEx log instead.
        /// </summary>
        public static void LogWarning(object data) => System.Console.WriteLine("[Warning:  Jotunn] " + data);
    }
}

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
        public bool Recover;
    }

    public class ItemConfig
    {
        public string Name;
        public string Description;
        public bool Enabled = true;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public Recipe Recipe { get; }

        /// <summary>Clones the game's prefab under the new name; without that prefab, ItemPrefab stays null.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject source = ObjectDB.instance?.GetItemPrefab(basePrefabName);
            if (source == null) return;

            ItemPrefab = UnityEngine.Object.Instantiate(source, source.transform.parent);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = itemConfig.Name ?? shared.m_name;
            shared.m_description = itemConfig.Description ?? shared.m_description;
            Recipe = new Recipe
            {
                name = "Recipe_" + name,
                m_item = ItemDrop,
                m_enabled = itemConfig.Enabled,
                m_craftingStation = ObjectDB.instance.GetPrefab(itemConfig.CraftingStation)?.GetComponent<CraftingStation>(),
                m_resources = itemConfig.Requirements.Select(r => new Piece.Requirement
                {
                    m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                    m_amount = r.Amount,
                    m_recover = r.Recover
                }).ToArray()
            };
        }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> languages =
            new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            if (!languages.TryGetValue(language, out var tokens)) languages[language] = tokens = new Dictionary<string, string>();
            foreach (var pair in tokenValue) tokens[pair.Key] = pair.Value;
        }

        public string TryTranslate(string language, string token) =>
            languages.TryGetValue(language, out var tokens) && tokens.TryGetValue(token.TrimStart('$'), out string text) ? text : token;
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>
        /// Here it always returns true and adds straight into the live ObjectDB, so
        /// ObjectDB.instance must already exist. Jotunn's ItemManager checks the item first and can
        /// refuse it by returning false.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ObjectDB.instance.m_recipes.Add(customItem.Recipe);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => localization;
    }
}
