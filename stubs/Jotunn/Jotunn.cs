// Replacement for the Jotunn library: item, recipe, status effect and translation registration,
// its prefab cache, its load events and the receiving side of its config sync.
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
        internal static readonly ManualLogSource Logger = new ManualLogSource("Jotunn");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored; Jotunn uses them to check, when a client connects, that both
        /// sides have the mod in a compatible version.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }

    public static class AssetUtils
    {
        // A texture of the PNG's size, taken from its header: width and height are the big-endian
        // integers at bytes 16 and 20. The pixels are not decoded.
        public static Texture2D LoadImage(byte[] data)
        {
            return new Texture2D(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)),
                BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)), TextureFormat.RGBA32, false);
        }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        internal readonly List<KeyValuePair<string, int>> Requirements = new List<KeyValuePair<string, int>>();

        public string Name { get; set; }
        public string Description { get; set; }
        public Sprite[] Icons { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; }
        public int Amount { get; set; }
        public int StackSize { get; set; }
        public float Weight { get; set; }

        public void AddRequirement(string item, int amount)
        {
            Requirements.Add(new KeyValuePair<string, int>(item, amount));
        }
    }

    public static class CraftingStations
    {
        // Cauldron and Stonecutter are stations that the example's world lacks.
        private static readonly Dictionary<string, string> InternalNames = new Dictionary<string, string>
        {
            ["None"] = "",
            ["Workbench"] = "piece_workbench",
            ["Forge"] = "forge",
            ["Cauldron"] = "piece_cauldron",
            ["Stonecutter"] = "piece_stonecutter"
        };

        /// <summary>
        /// Only five station names are offered, while Jotunn's list covers every crafting station
        /// of the game.
        /// </summary>
        public static AcceptableValueList<string> GetAcceptableValueList()
        {
            return new AcceptableValueList<string>(InternalNames.Keys.ToArray());
        }

        public static string GetInternalName(string name)
        {
            return InternalNames.TryGetValue(name, out string internalName) ? internalName : name;
        }
    }

    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        // A copy of the base prefab under the new name, with the config written onto it.
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            GameObject basePrefab = Managers.PrefabManager.Instance.GetPrefab(basePrefabName);
            if (basePrefab == null)
            {
                Main.Logger.LogError("Base prefab " + basePrefabName + " for item " + name + " was not found.");
                return;
            }

            ItemPrefab = UnityEngine.Object.Instantiate(basePrefab);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            shared.m_name = config.Name;
            shared.m_description = config.Description;
            shared.m_icons = config.Icons;
            shared.m_maxStackSize = config.StackSize;
            shared.m_weight = config.Weight;

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + name;
            recipe.m_item = ItemDrop;
            recipe.m_craftingStation = string.IsNullOrEmpty(config.CraftingStation) ? null
                : Managers.PrefabManager.Cache.GetPrefab<CraftingStation>(config.CraftingStation);
            recipe.m_minStationLevel = config.MinStationLevel;
            recipe.m_amount = config.Amount;
            recipe.m_resources = config.Requirements.Select(requirement => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(requirement.Key)?.GetComponent<ItemDrop>(),
                m_amount = requirement.Value
            }).ToArray();
            Recipe = new CustomRecipe(recipe);
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(Recipe recipe)
        {
            Recipe = recipe;
        }

        public Recipe Recipe { get; }
    }

    public class CustomStatusEffect
    {
        /// <summary>
        /// fixReference is ignored; in Jotunn it asks for mock references on the effect to be
        /// replaced by the real prefabs.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }

    public class CustomLocalization
    {
        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            foreach (KeyValuePair<string, string> word in translations)
            {
                Localization.instance.AddWord(language, word.Key, word.Value);
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static readonly PrefabManager Instance = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        // The game's load as Jotunn follows it, called by the host once ObjectDB and ZNetScene
        // hold the vanilla prefabs: those are announced, then the custom items are registered.
        public static void LoadVanillaPrefabs()
        {
            OnVanillaPrefabsAvailable?.Invoke();
            ItemManager.Instance.Register();
        }

        public GameObject GetPrefab(string name)
        {
            return ZNetScene.instance.GetPrefab(name);
        }

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(prefab => prefab.name == name);
            }
        }
    }

    public class ItemManager
    {
        public static readonly ItemManager Instance = new ItemManager();
        internal readonly List<CustomItem> Items = new List<CustomItem>();
        private readonly List<CustomStatusEffect> statusEffects = new List<CustomStatusEffect>();

        public static event Action OnItemsRegistered;

        public void AddItem(CustomItem item)
        {
            Items.Add(item);
        }

        public void AddStatusEffect(CustomStatusEffect statusEffect)
        {
            statusEffects.Add(statusEffect);
        }

        internal void Register()
        {
            foreach (CustomItem item in Items)
            {
                ObjectDB.instance.m_items.Add(item.ItemPrefab);
                ObjectDB.instance.m_recipes.Add(item.Recipe.Recipe);
                ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
                Main.Logger.LogInfo("Registered item " + item.ItemPrefab.name + " and its recipe");
            }

            // Custom status effects are only logged here; Jotunn adds them to ObjectDB's status
            // effect list.
            foreach (CustomStatusEffect statusEffect in statusEffects)
            {
                Main.Logger.LogInfo("Registered status effect " + statusEffect.StatusEffect.name);
            }

            OnItemsRegistered?.Invoke();
        }
    }

    public class LocalizationManager
    {
        public static readonly LocalizationManager Instance = new LocalizationManager();
        private readonly CustomLocalization localization = new CustomLocalization();

        public CustomLocalization GetLocalization()
        {
            return localization;
        }
    }

    public static class SynchronizationManager
    {
        public static event EventHandler OnConfigurationSynchronized;

        // A server's value for an admin-only setting arriving on the client. Other settings are
        // not synced, and false is returned.
        public static bool ApplyServerValue(ConfigEntryBase entry, string value)
        {
            if (!entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(tag => tag.IsAdminOnly))
            {
                return false;
            }

            entry.SetSerializedValue(value);
            OnConfigurationSynchronized?.Invoke(null, EventArgs.Empty);
            return true;
        }
    }
}
