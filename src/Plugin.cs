/*
 * Adds a consumable scroll item to Valheim through BepInEx and Jotunn; reading it channels for a
 * while and then teleports the local player to their bed spawn. Awake binds server-synced
 * settings, loads icons, registers translations and two status effects, then waits for vanilla
 * prefabs to clone the item. It reapplies the recipe settings whenever items register, config
 * syncs or a setting changes. Harmony patches send a read scroll to Recall.TryStart, and the
 * RecallEffect it adds calls Recall.Complete when its time runs out, unless a jump, damage or
 * movement cancels it first. Completion removes one scroll and stores a real-time cooldown expiry
 * on the character, and further patches add the vendor offer, restore the cooldown icon on spawn
 * and freeze input while channelling.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ScrollOfEscape
{
    /// <summary>
    /// Jotunn's EveryoneMustHaveMod with Minor strictness refuses a connection where one side lacks
    /// the mod or the major or minor version differs.
    /// </summary>
    [BepInPlugin(PluginGuid, "Scroll of Escape", "1.0.0")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake, so every patch from this assembly is registered
        /// under it.
        /// </summary>
        public const string PluginGuid = "local.valheim.scrollofescape";
        /// <summary>
        /// Prefab name of the cloned item; the game recognises the item at use time by the display
        /// token Recall.ItemToken, not by this name.
        /// </summary>
        private const string ItemPrefab = "ScrollOfEscape";
        /// <summary>
        /// AddItem clones this item when the MooseHide lookup returns null.
        /// </summary>
        private const string FallbackPrefab = "LeatherScraps"; // if MooseHide were ever removed
        private const string DefaultStation = "Workbench";
        /// <summary>
        /// Uses the same PrefabName:Amount format that RecallRules.TryParseRequirements reads, and
        /// serves as ApplyRecipe's fallback when the configured list is rejected.
        /// </summary>
        private const string DefaultRequirements = "Feathers:2, GreydwarfEye:3, SurtlingCore:1";

        /// <summary>
        /// Set in Awake; the static Recall class uses it to host the coroutine that checks the bed
        /// after arrival.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries are read at the moment of use rather than cached, so a changed value
        /// applies to the next read or frame.
        /// </summary>
        internal static ConfigEntry<float> ChannelSeconds;
        internal static ConfigEntry<float> CooldownMinutes;
        internal static ConfigEntry<bool> LockMovement;
        internal static ConfigEntry<bool> CancelOnDamage;
        internal static ConfigEntry<bool> AllowInDungeons;
        internal static ConfigEntry<string> ChannelEffects;
        internal static ConfigEntry<string> DepartEffects;
        internal static ConfigEntry<string> ChannelEmote;

        // Vendor listing (the actual way to get one)
        private static ConfigEntry<bool> vendorEnabled;
        /// <summary>
        /// Compared case-insensitively with the trader's object name once any "(Clone)" suffix is
        /// removed.
        /// </summary>
        private static ConfigEntry<string> vendor;
        private static ConfigEntry<int> vendorPrice;
        private static ConfigEntry<string> vendorKey;

        // Optional crafting recipe. Off by default: purchase or admin spawn
        // are the only ways to obtain a Scroll of Escape.
        private static ConfigEntry<bool> craftable;
        private static ConfigEntry<string> station;
        private static ConfigEntry<int> stationLevel;
        private static ConfigEntry<string> requirements;
        private static ConfigEntry<int> amount;

        /// <summary>
        /// Stays null until AddItem runs, and ApplyRecipe and TraderPatch return early while it is
        /// null.
        /// </summary>
        private static CustomItem scroll;
        /// <summary>
        /// One shared offer object is reused on every call, so the reference check in TraderPatch
        /// can keep it from being listed twice.
        /// </summary>
        private static Trader.TradeItem offer;
        /// <summary>
        /// Starts as the embedded sprite and is replaced by UseVanillaIcons when the recoloured
        /// vanilla icon is built.
        /// </summary>
        private static Sprite icon;
        private static Sprite cooldownIcon;
        /// <summary>
        /// Holds the last logged recipe warning, or null after a clean apply, so a problem that is
        /// fixed and then comes back is reported again.
        /// </summary>
        private static string lastRecipeWarning;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            BindConfig();

            // Must run before AddStatusEffects, which copies these sprite references into the
            // effect templates.
            icon = LoadSprite("scroll.png");
            cooldownIcon = LoadSprite("scroll_cooldown.png");

            AddLocalization();
            // The effects must exist before AddItem runs, because UseVanillaIcons writes into
            // Recall.ChannelEffect and Recall.CooldownEffect.
            AddStatusEffects();

            // AddItem unsubscribes itself, so the item is cloned only once.
            PrefabManager.OnVanillaPrefabsAvailable += AddItem;
            // ApplyRecipe returns early until both the registered recipe and ObjectDB exist, so
            // events that arrive earlier have no effect.
            ItemManager.OnItemsRegistered += ApplyRecipe;
            SynchronizationManager.OnConfigurationSynchronized += (sender, args) => ApplyRecipe();
            Config.SettingChanged += (sender, args) => ApplyRecipe();

            // PatchAll picks up every HarmonyPatch class in the assembly, which are the four
            // nested patch classes below.
            new Harmony(PluginGuid).PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Scroll of Escape loaded.");
        }

        // ----- configuration -----

        private void BindConfig()
        {
            vendorEnabled = Bind("Vendor", "Enabled", true,
                "A vendor sells the scroll.");
            // Limited to three accepted names; TraderPatch matches against the trader's game
            // object name.
            vendor = Bind("Vendor", "Trader", "Haldor",
                "Which vendor sells it.",
                new AcceptableValueList<string>("Haldor", "Hildir", "BogWitch"));
            vendorPrice = Bind("Vendor", "Price", 100,
                "Coins per scroll.", new AcceptableValueRange<int>(1, 9999));
            // ZoneSystem.GetGlobalKey checks this key; a blank or whitespace-only value skips the
            // check.
            vendorKey = Bind("Vendor", "RequiredKey", "",
                "World key needed before the vendor offers it, such as " +
                "defeated_eikthyr, defeated_gdking or defeated_bonemass. " +
                "Empty sells it from the start.");

            craftable = Bind("Recipe", "Enabled", false,
                "The scroll can also be crafted with the recipe below.");
            // When CraftingStations.GetInternalName gives null or empty for the chosen value,
            // ApplyRecipe sets no station.
            station = Bind("Recipe", "CraftingStation", DefaultStation,
                "Where the scroll is crafted. None crafts it from the inventory.",
                CraftingStations.GetAcceptableValueList());
            stationLevel = Bind("Recipe", "StationLevel", 2,
                "Crafting station level required.", new AcceptableValueRange<int>(1, 10));
            requirements = Bind("Recipe", "Requirements", DefaultRequirements,
                "Comma-separated PrefabName:Amount pairs. An invalid list falls back to the default.");
            amount = Bind("Recipe", "Amount", 1,
                "Scrolls made per craft.", new AcceptableValueRange<int>(1, 50));

            // Any value that is not above zero makes TryStart call Complete immediately without a
            // channel.
            ChannelSeconds = Bind("Recall", "ChannelSeconds", 10f,
                "Seconds the scroll takes before teleporting. 0 teleports at once.",
                new AcceptableValueRange<float>(0f, 60f));
            // Converted to seconds by Recall.CooldownSeconds; at 0, StartCooldown stores no
            // expiry.
            CooldownMinutes = Bind("Recall", "CooldownMinutes", 10f,
                "Real-time minutes before another scroll can be read. 0 disables the cooldown.",
                new AcceptableValueRange<float>(0f, 1440f));
            LockMovement = Bind("Recall", "LockMovement", true,
                "Hold the player in place while recalling; jump or read the scroll " +
                "again to cancel. When false, moving cancels the recall instead.");
            CancelOnDamage = Bind("Recall", "CancelOnDamage", true,
                "Taking damage during the channel interrupts it.");
            AllowInDungeons = Bind("Recall", "AllowInDungeons", true,
                "Scrolls work inside dungeons and other interiors.");

            // These three are bound with plain Config.Bind, without the admin-only attribute, so
            // each client keeps its own effect and emote choice.
            ChannelEffects = Config.Bind("Effects", "ChannelEffects", "fx_GP_Activation, vfx_Potion_eitr_minor",
                "Comma-separated vanilla effect prefabs attached to the player while recalling. " +
                "They must be networked effects (vfx_/fx_ prefabs); unknown names are skipped.");
            DepartEffects = Config.Bind("Effects", "DepartEffects", "vfx_odin_despawn",
                "Comma-separated vanilla effect prefabs played where the player vanishes.");
            ChannelEmote = Config.Bind("Effects", "ChannelEmote", "kneel",
                "Emote played when the recall starts, such as kneel, bow or cheer. Empty for none.");
        }

        // Settings bound here are admin-only and synced from the server.
        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description,
            AcceptableValueBase range = null)
        {
            // IsAdminOnly makes Jotunn sync the entry from the server and keeps non-admins from
            // changing it.
            return Config.Bind(section, key, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // ----- icons -----

        private static Sprite LoadSprite(string file)
        {
            // Manifest resource names are the default namespace plus the file name, so
            // "scroll.png" is read as "ScrollOfEscape.scroll.png".
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("ScrollOfEscape." + file))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                Texture2D texture = AssetUtils.LoadImage(buffer.ToArray());
                // The sprite covers the whole texture and has a centred pivot.
                return Sprite.Create(texture,
                    new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            }
        }

        private static void AddLocalization()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            // Translations.All maps each language name to its token-to-text dictionary, and each
            // one is added as a whole.
            foreach (KeyValuePair<string, Dictionary<string, string>> language in Translations.All)
            {
                localization.AddTranslation(language.Key, language.Value);
            }
        }

        // ----- status effects -----

        private static void AddStatusEffects()
        {
            // This is a template: TryStart sets the channel length on the instance that
            // SEMan.AddStatusEffect returns, not on this object.
            var channel = ScriptableObject.CreateInstance<RecallEffect>();
            // The name is hashed by NameHash for lookups in ActiveChannel and ShowCooldown, so the
            // two names must differ.
            channel.name = "SE_ScrollOfEscape_Recall";
            channel.m_name = "$se_scrollofescape_recall";
            channel.m_tooltip = "$se_scrollofescape_recall_tooltip";
            channel.m_icon = icon;
            channel.m_ttl = 10f; // rewritten per scroll from ChannelSeconds

            var cooling = ScriptableObject.CreateInstance<StatusEffect>();
            cooling.name = "SE_ScrollOfEscape_Cooldown";
            cooling.m_name = "$se_scrollofescape_cooldown";
            cooling.m_tooltip = "$se_scrollofescape_cooldown_tooltip";
            cooling.m_icon = cooldownIcon;
            // A placeholder value; ShowCooldown sets the real remaining time on the running
            // instance.
            cooling.m_ttl = 60f;

            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(channel, false));
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(cooling, false));
            // Recall holds these references so it can add or find the effects by name hash later.
            Recall.ChannelEffect = channel;
            Recall.CooldownEffect = cooling;
        }

        // ----- the item -----

        /// <summary>
        /// The scroll is a copy of MooseHide, or of leather scraps when that is
        /// missing, turned into a consumable with no effect or value of its own.
        /// </summary>
        private void AddItem()
        {
            // Unsubscribing here stops a later firing of the event from cloning the item a second
            // time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddItem;
            // Runs before the ItemConfig is built, so the Icons array below receives the
            // recoloured sprite when one could be made.
            UseVanillaIcons();

            bool moose = PrefabManager.Instance.GetPrefab("MooseHide") != null;

            // ApplyRecipe overwrites the station, level, amount, ingredients and enabled flag from
            // config once items register; these values only seed the recipe.
            var config = new ItemConfig
            {
                Name = "$item_scrollofescape",
                Description = "$item_scrollofescape_desc",
                Icons = new[] { icon },
                CraftingStation = CraftingStations.GetInternalName(DefaultStation),
                MinStationLevel = 2,
                Amount = 1,
                StackSize = 10,
                Weight = 0.5f
            };
            config.AddRequirement("Feathers", 2);

            string baseItem = moose ? "MooseHide" : FallbackPrefab;
            // Clones the base prefab under the new prefab name with the settings above.
            scroll = new CustomItem(ItemPrefab, baseItem, config);

            // A null ItemDrop means the clone failed; scroll stays set, so TraderPatch checks
            // ItemDrop as well.
            if (scroll.ItemDrop == null)
            {
                Logger.LogError("Base item " + baseItem + " is missing; the scroll was not added.");
                return;
            }

            // MooseHide has no Jotunn colour config, so the recolour is a
            // post-creation patch. Only done for the base item actually found.
            if (moose)
            {
                try
                {
                    // The recolour runs only for the MooseHide clone; if it throws, the dropped
                    // model keeps its original colour and loading continues.
                    VanillaArt.TintModel(scroll.ItemPrefab);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Dropped scroll keeps the hide's color: " + ex.Message);
                }
            }

            ItemDrop.ItemData.SharedData shared = scroll.ItemDrop.m_itemData.m_shared;
            // As a Consumable, using the item goes through Player.ConsumeItem, where ConsumePatch
            // takes over.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_food = 0f;               // it is not food, so no fake stats
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            // Clears the status effect the base item would grant when consumed, so reading the
            // scroll grants none.
            shared.m_consumeStatusEffect = null;
            // Keeps the scroll from counting against Player.IsTeleportable, which Blocker checks
            // before a recall.
            shared.m_teleportable = true;
            shared.m_questItem = false;
            shared.m_value = 0;               // sale price comes only from the vendor entry

            ItemManager.Instance.AddItem(scroll);
        }

        private void UseVanillaIcons()
        {
            try
            {
                Sprite item;
                Sprite cooldown;
                // When TryCreateIcons returns false, the embedded sprites stay on the item and on
                // both effects.
                if (!VanillaArt.TryCreateIcons(out item, out cooldown))
                {
                    Logger.LogWarning("Icon MooseHide was not found; using the built-in scroll icon.");
                    return;
                }

                icon = item;
                // The running effects are created from these templates, so updating the templates
                // is enough.
                Recall.ChannelEffect.m_icon = item;
                Recall.CooldownEffect.m_icon = cooldown;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not recolor the MooseHide icon; using the built-in scroll icon. " +
                    ex.Message);
            }
        }

        // ----- recipe configuration -----

        /// <summary>
        /// Applies the recipe settings to the registered recipe in place, once the
        /// items are registered and again whenever a setting changes or is synced.
        /// </summary>
        private static void ApplyRecipe()
        {
            // Null when AddItem failed or Jotunn has not yet built the recipe.
            Recipe recipe = scroll == null || scroll.Recipe == null ? null : scroll.Recipe.Recipe;
            var db = ObjectDB.instance;
            if (recipe == null || db == null)
            {
                return;
            }

            var problems = new List<string>();

            string stationInternalName = CraftingStations.GetInternalName(station.Value);
            CraftingStation stationPrefab = null;
            // An empty internal name keeps stationPrefab null, so the recipe needs no station.
            if (!string.IsNullOrEmpty(stationInternalName))
            {
                stationPrefab = PrefabManager.Cache.GetPrefab<CraftingStation>(stationInternalName);
                if (stationPrefab == null)
                {
                    problems.Add("crafting station " + station.Value + " was not found; using the Workbench");
                    // If the Workbench lookup also fails, the recipe ends up with no station.
                    stationPrefab = PrefabManager.Cache.GetPrefab<CraftingStation>(
                        CraftingStations.GetInternalName(DefaultStation));
                }
            }

            // On failure the default list is built instead; if that also fails, resources stays
            // null and the recipe keeps its previous ingredients.
            Piece.Requirement[] resources = BuildRequirements(requirements.Value, db, out string error);
            if (resources == null)
            {
                problems.Add("requirements " + error + "; using " + DefaultRequirements);
                resources = BuildRequirements(DefaultRequirements, db, out _);
            }

            // The other fields are still written while the recipe is disabled, so enabling it
            // later picks up the current values.
            recipe.m_enabled = craftable.Value;
            recipe.m_craftingStation = stationPrefab;
            recipe.m_minStationLevel = stationLevel.Value;
            recipe.m_amount = amount.Value;
            if (resources != null)
            {
                recipe.m_resources = resources;
            }

            // Several clients and the server may apply the same rejected list;
            // report the current problem once rather than on every setting event.
            string warning = problems.Count == 0 ? null
                : "Scroll of Escape recipe: " + string.Join("; ", problems) + ".";
            // Every client and the server may run this on each sync, so an unchanged warning is
            // not logged again.
            if (warning != null && warning != lastRecipeWarning)
            {
                Log.LogWarning(warning);
            }

            lastRecipeWarning = warning;
        }

        /// <summary>
        /// Turns the parsed pairs into recipe requirements. For "Feathers:2, GreydwarfEye:3" it
        /// returns two entries, and a single unknown name rejects the whole list with a null
        /// result.
        /// </summary>
        private static Piece.Requirement[] BuildRequirements(string text, ObjectDB db, out string error)
        {
            if (!RecallRules.TryParseRequirements(text, out List<KeyValuePair<string, int>> parsed, out error))
            {
                return null;
            }

            var result = new Piece.Requirement[parsed.Count];
            for (int i = 0; i < parsed.Count; i++)
            {
                // Looks up by prefab name; a name that is missing or has no ItemDrop component
                // counts as unknown.
                GameObject prefab = db.GetItemPrefab(parsed[i].Key);
                ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (item == null)
                {
                    // Worded to follow "requirements " in ApplyRecipe's warning, for example
                    // "requirements name an unknown item 'X'".
                    error = "name an unknown item '" + parsed[i].Key + "'";
                    return null;
                }

                result[i] = new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = parsed[i].Value,
                    m_recover = true
                };
            }

            return result;
        }

        // ----- harmony -----

        /// <summary>Reading the scroll starts the channel instead of anything else.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static class ConsumePatch
        {
            /// <summary>
            /// Returning false skips the vanilla ConsumeItem, and __result false tells the caller
            /// nothing was consumed; the scroll is removed only in Recall.Complete.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(Player __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
            {
                // The item is matched by its shared display token, and any other item passes
                // through to the vanilla method.
                if (item == null || item.m_shared == null || item.m_shared.m_name != Recall.ItemToken)
                {
                    return true;
                }

                __result = false;

                try
                {
                    // The catch keeps an exception from spreading into the game's item-use code
                    // and only logs it.
                    Recall.TryStart(__instance, inventory);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("Reading the scroll failed: " + ex);
                }

                return false; // never fall through to the vanilla consume
            }
        }

        /// <summary>
        /// Adds the scroll to the configured vendor's stock once the required
        /// world key is set.
        /// </summary>
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
        private static class TraderPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Trader __instance, List<Trader.TradeItem> __result)
            {
                // Leaves the stock unchanged when the vendor option is off or the item was never
                // created.
                if (__result == null || !vendorEnabled.Value || scroll == null || scroll.ItemDrop == null)
                {
                    return;
                }

                string name = __instance.gameObject.name;
                // Spawned objects carry a "(Clone)" suffix, so "Name(Clone)" is cut to "Name"
                // before the comparison.
                int split = name.IndexOf("(Clone)", StringComparison.Ordinal);
                if (split >= 0)
                {
                    name = name.Substring(0, split);
                }

                if (!string.Equals(name.Trim(), vendor.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // A null key is treated as empty, so no world key is required.
                string needed = vendorKey.Value == null ? "" : vendorKey.Value.Trim();
                if (needed.Length > 0)
                {
                    var zone = ZoneSystem.instance;
                    // With no ZoneSystem the key cannot be checked, and the offer is left out.
                    if (zone == null || !zone.GetGlobalKey(needed))
                    {
                        return;
                    }
                }

                if (offer == null)
                {
                    // Created on first use with an empty effect list and empty strings.
                    offer = new Trader.TradeItem { m_buyPlayerEffects = new EffectList(), m_tooltip = "", m_name = "" };
                }

                // Rewritten on every call, so a price change shows up the next time the stock is
                // listed.
                offer.m_prefab = scroll.ItemDrop;
                offer.m_stack = 1;
                offer.m_price = vendorPrice.Value;

                // The same offer object is added each time, so this check stops a second copy when
                // the list already holds it.
                if (!__result.Contains(offer))
                {
                    __result.Add(offer);
                }
            }
        }

        /// <summary>
        /// Shows any cooldown time left when the player spawns, for example after
        /// a relog; the expiry is saved on the character in real time.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class SpawnPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                try
                {
                    // Does nothing for players other than the local one.
                    Recall.ShowCooldown(__instance);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Could not show the scroll cooldown: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Holds the player in place while channelled by clearing the frame's
        /// movement and action inputs.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class ControlsPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
                ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold,
                ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
            {
                // Only the local player's input is frozen, and only while LockMovement is on.
                if (!LockMovement.Value || __instance != Player.m_localPlayer || Recall.ChannelEffect == null)
                {
                    return;
                }

                // Null when no channel is running or the channel has already finished or been
                // interrupted.
                RecallEffect channel = Recall.ActiveChannel(__instance);
                if (channel == null)
                {
                    return;
                }

                // Jumping out is the cancel.
                if (jump)
                {
                    // Interrupt ends the channel, but this frame's inputs are still cleared below,
                    // so the jump itself is dropped.
                    channel.Interrupt("$msg_scrollofescape_cancelled");
                }

                // These are by-ref arguments changed before the original SetControls runs, so the
                // player receives neutral input this frame.
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                block = blockHold = jump = crouch = run = autoRun = dodge = false;
            }
        }
    }

    /// <summary>The recall itself: channel bookkeeping and the teleport.</summary>
    internal static class Recall
    {
        /// <summary>
        /// Equals the item's configured Name; CountItems and RemoveItem match items by this same
        /// token.
        /// </summary>
        internal const string ItemToken = "$item_scrollofescape";
        /// <summary>
        /// Key in the player's m_customData, which is saved with the character.
        /// </summary>
        private const string CooldownKey = "ScrollOfEscape.ReadyAtUtcTicks";

        // Distance the player may drift before the recall counts as moved.
        private const float MoveLimit = 1f;

        internal static StatusEffect ChannelEffect;
        internal static StatusEffect CooldownEffect;

        /// <summary>
        /// StopEmote is not public, so it is bound once through AccessTools into a delegate.
        /// </summary>
        private static readonly Action<Player> StopEmote = AccessTools.MethodDelegate<Action<Player>>(
            AccessTools.Method(typeof(Player), "StopEmote"));

        /// <summary>
        /// A field reference lets TryStart write the private auto-run flag directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, bool> AutoRun =
            AccessTools.FieldRefAccess<Player, bool>("m_autoRun");

        /// <summary>
        /// The checks run in a fixed order and the first failure stops the start. The order is:
        /// reading again while channelling cancels the channel, then the scroll must be in the
        /// player's own inventory, the cooldown must have passed, and Blocker must find nothing.
        /// </summary>
        internal static void TryStart(Player player, Inventory inventory)
        {
            // Only the local player may start a recall, and never while dead or already
            // teleporting.
            if (player == null || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting())
            {
                return;
            }

            // Reading a second scroll while a channel runs acts as a cancel and uses nothing.
            RecallEffect active = ActiveChannel(player);
            if (active != null)
            {
                active.Interrupt("$msg_scrollofescape_cancelled");
                return;
            }

            // Using a scroll from a container other than the player's inventory is refused.
            if (inventory != player.GetInventory())
            {
                Say(player, "$msg_scrollofescape_inventory");
                return;
            }

            double remaining = CooldownRemaining(player);
            if (remaining > 0)
            {
                Say(player, "$msg_scrollofescape_cooldown " + RecallRules.FormatDuration(remaining));
                return;
            }

            string blocker = Blocker(player);
            if (blocker != null)
            {
                Say(player, blocker);
                return;
            }

            // The negated test also catches NaN as well as zero and negative values; infinity also
            // goes straight to Complete.
            float seconds = Plugin.ChannelSeconds.Value;
            if (!(seconds > 0f) || float.IsInfinity(seconds))
            {
                Complete(player);
                return;
            }

            // Rebuilt from config on each read and set on the template before AddStatusEffect, so
            // the new instance plays the current effects.
            ChannelEffect.m_startEffects = Effects(Plugin.ChannelEffects.Value, attach: true);

            // If SEMan returns no instance, no channel starts and the player gets no message.
            StatusEffect started = StatusEffects(player).AddStatusEffect(ChannelEffect);
            if (started == null)
            {
                return;
            }

            // With ChannelSeconds 10, the instance completes once its m_time reaches 10.
            started.m_ttl = seconds;
            AutoRun(player) = false; // no auto-run while recalling

            string emote = Plugin.ChannelEmote.Value;
            if (!string.IsNullOrWhiteSpace(emote))
            {
                // The emote is trimmed and lower-cased, so " Kneel" becomes "kneel".
                player.StartEmote(emote.Trim().ToLowerInvariant());
            }

            Say(player, Plugin.LockMovement.Value ? "$msg_scrollofescape_start_locked" : "$msg_scrollofescape_start_move");
        }

        /// <summary>The recall in progress, if there is one.</summary>
        internal static RecallEffect ActiveChannel(Player player)
        {
            // An effect that is finished but not yet removed by SEMan is treated as no channel.
            if (!(StatusEffects(player).GetStatusEffect(ChannelEffect.NameHash()) is RecallEffect effect) || effect.IsDone())
            {
                return null;
            }

            return effect;
        }

        /// <summary>
        /// Why the player cannot be recalled right now: attached, no bed spawn,
        /// portals blocked, a boss active, not teleportable or in a dungeon.
        /// Null means clear to go. Checked both when the channel starts and when
        /// it completes, because conditions can change in between.
        /// </summary>
        private static string Blocker(Player player)
        {
            // The conditions are tested in order and the first message found is returned.
            if (player.IsAttached())
            {
                return "$msg_scrollofescape_busy";
            }

            PlayerProfile profile = Game.instance == null ? null : Game.instance.GetPlayerProfile();
            // HaveCustomSpawnPoint is false when the player has no bed spawn set.
            if (profile == null || !profile.HaveCustomSpawnPoint())
            {
                return "$msg_scrollofescape_nobed";
            }

            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null)
            {
                return "$msg_scrollofescape_busy";
            }

            if (zone.GetGlobalKey(GlobalKeys.NoPortals))
            {
                return "$msg_blocked";
            }

            // Under the no-boss-portals key, a recall is blocked while a boss event runs or while
            // the activeBosses key holds a value above zero.
            if (zone.GetGlobalKey(GlobalKeys.NoBossPortals))
            {
                if ((RandEventSystem.instance != null && RandEventSystem.instance.GetBossEvent() != null)
                    || (zone.GetGlobalKey(GlobalKeys.activeBosses, out float aggro) && aggro > 0f))
                {
                    return "$msg_blockedbyboss";
                }
            }

            // IsTeleportable(false) fails when the inventory holds items that cannot pass a
            // portal.
            if (!player.IsTeleportable(false))
            {
                return "$msg_noteleport";
            }

            if (!Plugin.AllowInDungeons.Value && player.InInterior())
            {
                return "$msg_scrollofescape_dungeon";
            }

            return null;
        }

        /// <summary>Teleports the player to their bed spawn, uses up a scroll and starts the cooldown.</summary>
        internal static void Complete(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                return;
            }

            // Checked again because a bed, key or boss state may have changed during the channel.
            string blocker = Blocker(player);
            if (blocker != null)
            {
                Say(player, blocker);
                return;
            }

            Inventory inventory = player.GetInventory();
            // A scroll dropped or stored during the channel leaves none to spend, so the recall is
            // refused.
            if (inventory.CountItems(ItemToken) < 1)
            {
                // Dropped or moved mid-channel: no item, no teleport.
                Say(player, "$msg_scrollofescape_inventory");
                return;
            }

            // The position is captured before the teleport so the departure effects play where the
            // player stood.
            Vector3 from = player.transform.position;
            Quaternion rotation = player.transform.rotation;
            Vector3 bed = Game.instance.GetPlayerProfile().GetCustomSpawnPoint();

            // A false result leaves the scroll unspent and starts no cooldown.
            if (!player.TeleportTo(bed, rotation, true))
            {
                Say(player, "$msg_scrollofescape_busy");
                return;
            }

            Effects(Plugin.DepartEffects.Value, attach: false).Create(from, rotation);
            // The scroll is removed only after TeleportTo has accepted the move.
            inventory.RemoveItem(ItemToken, 1);
            StartCooldown(player);

            // Once the teleport is over, check that a bed still counts as the spawn point.
            if (Plugin.Instance != null)
            {
                // Coroutines need a MonoBehaviour, and the static Recall class has none, so the
                // plugin hosts it.
                Plugin.Instance.StartCoroutine(CheckBedAfterArrival(player));
            }
        }

        // Forgets the spawn point when, after arrival, no bed counts as the player's current one.
        private static IEnumerator CheckBedAfterArrival(Player player)
        {
            // Waits one frame at a time until the teleport has finished.
            while (player != null && player.IsTeleporting())
            {
                yield return null;
            }

            // Stops if the player is gone, is no longer the local player, or died on arrival.
            if (player == null || player != Player.m_localPlayer || player.IsDead())
            {
                yield break;
            }

            // Searches every loaded Bed; if any reports IsCurrent, the spawn point is still valid.
            foreach (Bed bed in UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None))
            {
                if (bed.IsCurrent())
                {
                    yield break;
                }
            }

            // No current bed was found near the destination, so the saved spawn point is cleared
            // and the player is told.
            Game.instance.GetPlayerProfile().ClearCustomSpawnPoint();
            Say(player, "$msg_scrollofescape_bedgone");
        }

        // ----- effects -----

        /// <summary>
        /// Resolves a list of vanilla effect prefab names into an EffectList,
        /// warning once for each name that cannot be used.
        /// </summary>
        private static EffectList Effects(string names, bool attach)
        {
            var missing = new List<string>();
            // VanillaArt.Effects collects into missing each name it could not use.
            EffectList list = VanillaArt.Effects(names, attach, missing);
            foreach (string name in missing)
            {
                // HashSet.Add returns false for a name already warned about, so each name is
                // logged at most once per session.
                if (WarnedEffects.Add(name))
                {
                    Plugin.Log.LogWarning("Effect " + name + " was not found" + (attach ? " or cannot be attached" : "") + "; skipping it.");
                }
            }
            return list;
        }

        // ----- cooldown (persisted on the character, keyed to real time) -----

        private static readonly Dictionary<long, long> SessionReadyAt = new Dictionary<long, long>();
        private static readonly HashSet<string> WarnedEffects = new HashSet<string>();

        private static double CooldownSeconds
        {
            // For example, 10 minutes gives 600 seconds.
            get { return Plugin.CooldownMinutes.Value * 60d; }
        }

        /// <summary>Seconds until the next scroll, where 0 means ready now.</summary>
        private static double CooldownRemaining(Player player)
        {
            // When the key is missing, stored stays null and the saved expiry counts as 0.
            player.m_customData.TryGetValue(CooldownKey, out string stored);
            long saved = stored == null ? 0L : RecallRules.ParseTicks(stored);
            SessionReadyAt.TryGetValue(PlayerId(), out long session);

            // The later of the saved timestamp and this session's own record wins.
            return RecallRules.CooldownRemaining(Math.Max(saved, session), DateTime.UtcNow.Ticks, CooldownSeconds);
        }

        private static void StartCooldown(Player player)
        {
            double seconds = CooldownSeconds;
            if (!(seconds > 0) || double.IsInfinity(seconds))
            {
                return;
            }

            // Ticks are 100 ns, so a 600 s cooldown adds 6,000,000,000 ticks to the current UTC
            // time.
            long readyAt = DateTime.UtcNow.Ticks + (long)(seconds * TimeSpan.TicksPerSecond);
            // Written with the invariant culture so the stored number does not depend on the
            // client's locale.
            player.m_customData[CooldownKey] = readyAt.ToString(CultureInfo.InvariantCulture);
            SessionReadyAt[PlayerId()] = readyAt;
            ShowCooldown(player, seconds);
        }

        /// <summary>Refreshes the cooldown icon from the saved timestamp, for example after a relog.</summary>
        internal static void ShowCooldown(Player player)
        {
            // The cooldown icon is only managed for the local player.
            if (player != null && player == Player.m_localPlayer)
            {
                ShowCooldown(player, CooldownRemaining(player));
            }
        }

        private static void ShowCooldown(Player player, double seconds)
        {
            // A running cooldown status gets the new TTL and a restarted timer;
            // when no time is left it gets a tiny TTL so it ends at once.
            float ttl = seconds > 0d ? (float)seconds : 0.001f;

            // An existing cooldown status is found by the template's name hash.
            StatusEffect existing = StatusEffects(player).GetStatusEffect(CooldownEffect.NameHash());
            if (existing != null)
            {
                existing.m_ttl = ttl;
                // ResetTime restarts the elapsed time, so the new TTL counts from now.
                existing.ResetTime();
                return;
            }

            // A new status is only started when there is time left.
            if (!(seconds > 0d))
            {
                // At spawn with no time left, no icon is added.
                return;
            }

            StatusEffect started = StatusEffects(player).AddStatusEffect(CooldownEffect);
            if (started != null)
            {
                started.m_ttl = ttl;
            }
        }

        internal static void EndEmote(Player player)
        {
            // StopEmote is called only while an emote is playing.
            if (player != null && player.InEmote())
            {
                StopEmote(player);
            }
        }

        private static SEMan StatusEffects(Player player)
        {
            return player.GetSEMan();
        }

        /// <summary>Cooldowns are per character: each character has its own profile.</summary>
        private static long PlayerId()
        {
            // Returns 0 when there is no game or profile, so all such cases share one session
            // entry.
            PlayerProfile profile = Game.instance == null ? null : Game.instance.GetPlayerProfile();
            return profile == null ? 0L : profile.GetPlayerID();
        }

        private static void Say(Player player, string message)
        {
            // Shows the message in the centre of the screen; the message tokens are translated by
            // the game.
            player.Message(MessageHud.MessageType.Center, message, 0, null);
        }

        /// <summary>True once the player has moved off the starting spot.</summary>
        internal static bool IsMoved(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            // RecallRules.Moved compares the offset on all three axes against MoveLimit.
            return RecallRules.Moved(delta.x, delta.y, delta.z, MoveLimit);
        }
    }

    /// <summary>
    /// A timed status effect that teleports its host when the time runs out.
    /// </summary>
    public sealed class RecallEffect : StatusEffect
    {
        /// <summary>
        /// The position at Setup, which IsMoved measures against when LockMovement is off.
        /// </summary>
        private Vector3 start;
        /// <summary>
        /// Set once the recall has completed or been cancelled; it makes IsDone true and blocks a
        /// second completion.
        /// </summary>
        private bool finished;

        /// <summary>
        /// The damage handler added here is removed again in Stop.
        /// </summary>
        public override void Setup(Character character)
        {
            base.Setup(character);
            start = character.transform.position;
            character.m_onDamaged += OnDamaged;
        }

        public override void Stop()
        {
            if (m_character != null)
            {
                m_character.m_onDamaged -= OnDamaged;
                // The as-cast gives null for a non-player host, which EndEmote ignores.
                Recall.EndEmote(m_character as Player);
            }
            base.Stop();
        }

        private void OnDamaged(float damage, Character attacker)
        {
            // Only positive damage cancels, and only while CancelOnDamage is on.
            if (damage > 0f && Plugin.CancelOnDamage.Value)
            {
                Interrupt("$msg_scrollofescape_interrupted");
            }
        }

        /// <summary>
        /// The base update advances m_time, which the TTL check below compares.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (finished)
            {
                return;
            }

            // A host that is not the local player, or is dead, ends the channel without a
            // teleport.
            if (!(m_character is Player player) || player != Player.m_localPlayer || player.IsDead())
            {
                finished = true;
                return;
            }

            // With LockMovement on the player is held by the controls patch,
            // so movement is only checked when it is off.
            if (!Plugin.LockMovement.Value && Recall.IsMoved(start, player.transform.position))
            {
                Interrupt("$msg_scrollofescape_interrupted");
                return;
            }

            // finished is set before Complete runs, so a later frame cannot teleport again even if
            // the effect is not yet removed.
            if (m_time >= m_ttl)
            {
                finished = true;
                Recall.Complete(player);
            }
        }

        /// <summary>Cancels the recall with a message, such as damage or moving off.</summary>
        internal void Interrupt(string message)
        {
            // Repeated calls, such as a jump and damage in the same frame, show only one message.
            if (finished)
            {
                return;
            }

            finished = true;
            if (m_character != null)
            {
                m_character.Message(MessageHud.MessageType.Center, message, 0, null);
            }
        }

        public override bool IsDone()
        {
            // Returning true as soon as finished is set lets SEMan remove the effect and makes
            // ActiveChannel ignore it.
            return finished || base.IsDone();
        }
    }
}
