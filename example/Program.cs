// The start: plays the game's and BepInEx's part. It brings up a small world, loads the plug-in,
// then reads one command a line from standard input and prints what the game would show.
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace ScrollOfEscape.Example
{
    /// <summary>
    /// All commands share this state: traders by prefab name, one chest that drop fills and "use …
    /// chest" empties, the loaded plug-in for its Config, and the current player, which relog
    /// replaces.
    /// </summary>
    internal static class Program
    {
        private static readonly Dictionary<string, Trader> Traders = new Dictionary<string, Trader>();
        private static readonly Inventory Chest = new Inventory();
        private static BaseUnityPlugin plugin;
        private static Player player;

        /// <summary>
        /// Steps follow the game's order. The plug-in is loaded before BuildWorld creates the
        /// ZNetScene, ObjectDB and other instances. LoadVanillaPrefabs then raises the load events
        /// and registers the plug-in's custom items into that world. Only after that is the first
        /// player spawned, so it starts in the complete world.
        /// </summary>
        private static void Main()
        {
            // Takes the first class with [BepInPlugin] that LoadPlugins finds in the assembly
            // holding Plugin; if none is found, indexing the empty list throws before any world
            // exists.
            plugin = Chainloader.LoadPlugins(typeof(Plugin).Assembly)[0];
            BuildWorld();
            PrefabManager.LoadVanillaPrefabs();
            Spawn(null);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Runs of spaces are dropped, so "spawn  Wood   5" gives three words and a blank
                // line gives none, which the check below skips.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length > 0)
                    {
                        // The first word picks the command and the rest become its arguments, e.g.
                        // "buy Haldor Wood" calls Run("buy", ["Haldor", "Wood"]).
                        Run(words[0], words.Skip(1).ToArray());
                    }
                }
                catch (Exception ex) when (ex is KeyNotFoundException || ex is IndexOutOfRangeException || ex is FormatException)
                {
                    // Missing arguments (IndexOutOfRangeException), unknown names
                    // (KeyNotFoundException) and bad numbers (FormatException) are printed after
                    // the line and the loop reads on; any other exception ends the program.
                    Console.WriteLine(line + ": " + ex.Message);
                }
            }
        }

        private static void BuildWorld()
        {
            // The singletons come first because Item below adds every prefab to ObjectDB.instance
            // and ZNetScene.instance.
            ZNetScene.instance = new ZNetScene();
            ObjectDB.instance = new ObjectDB();
            ZoneSystem.instance = new ZoneSystem();
            RandEventSystem.instance = new RandEventSystem();
            Game.instance = new Game();

            // MooseHide alone gets an icon and a renderer, so only "item MooseHide" prints icon
            // and model colour lines.
            GameObject hide = Item("MooseHide", 50, true);
            hide.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { Icon("MooseHide") };
            hide.AddComponent<Renderer>().sharedMaterials = new[] { new Material { color = new Color(0.45f, 0.3f, 0.2f) } };
            foreach (string name in new[] { "LeatherScraps", "Feathers", "GreydwarfEye", "SurtlingCore", "Coins", "Wood" })
            {
                Item(name, 50, true);
            }

            Item("CopperOre", 30, false);
            // These GameObjects carry the internal names that CraftingStations gives Workbench and
            // Forge, so a recipe naming either station can find one by name.
            new GameObject("piece_workbench").AddComponent<CraftingStation>();
            new GameObject("forge").AddComponent<CraftingStation>();
            // Effect prefabs go into ZNetScene only, not ObjectDB, so they can be found by name
            // but are not items.
            foreach (string name in new[] { "fx_GP_Activation", "vfx_Potion_eitr_minor", "vfx_odin_despawn" })
            {
                var effect = new GameObject(name);
                effect.AddComponent<ZNetView>();
                ZNetScene.instance.m_prefabs.Add(effect);
            }

            foreach (string name in new[] { "Haldor", "Hildir", "BogWitch" })
            {
                var prefab = new GameObject(name);
                prefab.AddComponent<Trader>().m_items.Add(new Trader.TradeItem
                {
                    m_prefab = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_stack = 10, m_price = 5
                });
                // The instance, not the prefab, is stored, so the trader and buy commands work on
                // the clone, keyed by the prefab's name; each offers 10 Wood for 5 coins.
                Traders[name] = UnityEngine.Object.Instantiate(prefab).GetComponent<Trader>();
            }

            // The first bed also sets the player profile's custom spawn point to (100, 0, 50).
            Bed(new Vector3(100f, 0f, 50f));
        }

        /// <summary>
        /// Registers the prefab in both ObjectDB and ZNetScene, so Prefab and GetItemPrefab both
        /// see it. The shared name is "$item_" plus the lower-case name, e.g. Coins gives
        /// "$item_coins", the key Buy counts coins by.
        /// </summary>
        private static GameObject Item(string name, int stack, bool teleportable)
        {
            var prefab = new GameObject(name);
            ItemDrop.ItemData.SharedData shared = prefab.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_maxStackSize = stack;
            shared.m_teleportable = teleportable;
            shared.m_value = 1;
            ObjectDB.instance.m_items.Add(prefab);
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        // A 16 x 16 icon: an opaque disc, light at the top, on a transparent ground.
        private static Sprite Icon(string name)
        {
            var pixels = new byte[16 * 16 * 4];
            for (int i = 0; i < 256; i++)
            {
                // Pixel i lies in row i / 16 and column i % 16; x and y are measured from the
                // centre, e.g. i = 0 gives x = -8, y = -8.
                int x = i % 16 - 8;
                int y = i / 16 - 8;
                // Grey rises with the row: row 0 gets 60 and row 15 gets 60 + 15 * 12 = 240.
                byte shade = (byte)(60 + i / 16 * 12);
                pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = shade;
                // Alpha is 255 inside radius √30: x = 5, y = 2 gives 29 and is opaque, while x =
                // 5, y = 3 gives 34 and is transparent, as are all four corners.
                pixels[i * 4 + 3] = (byte)(x * x + y * y < 30 ? 255 : 0);
            }

            var texture = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            texture.LoadRawTextureData(pixels);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>
        /// Each call adds a bed and moves the profile's spawn point to it; earlier beds stay.
        /// </summary>
        private static void Bed(Vector3 position)
        {
            new GameObject("bed").AddComponent<Bed>().transform.position = position;
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(position);
        }

        // After a relog the character keeps its custom data, inventory and place.
        private static void Spawn(Player previous)
        {
            player = new GameObject("Player").AddComponent<Player>();
            if (previous != null)
            {
                // A new dictionary is made so the new player does not share the old one's custom
                // data.
                player.m_customData = new Dictionary<string, string>(previous.m_customData);
                player.GetInventory().GetAllItems().AddRange(previous.GetInventory().GetAllItems());
                player.transform.position = previous.transform.position;
                UnityEngine.Object.Destroy(previous.gameObject);
            }

            // m_localPlayer is set before OnSpawned, so anything OnSpawned reads through it gets
            // the new player.
            Player.m_localPlayer = player;
            player.OnSpawned();
        }

        private static void Run(string command, string[] args)
        {
            switch (command)
            {
                case "spawn":
                    // "spawn Name [count]" adds by ZNetScene prefab name, one when no count is
                    // given.
                    player.GetInventory().AddItem(Prefab(args[0]), args.Length > 1 ? int.Parse(args[1]) : 1);
                    break;
                case "use":
                    // "use Name chest" takes the item from the shared chest; any other second
                    // word, or none, uses the player's inventory.
                    Inventory from = args.Length > 1 && args[1] == "chest" ? Chest : player.GetInventory();
                    player.ConsumeItem(from, Find(from, args[0]));
                    break;
                case "drop":
                    // Find throws before anything is removed when the player lacks the item, so
                    // the chest gains nothing; otherwise one leaves the inventory and a new one of
                    // the same prefab enters the chest.
                    player.GetInventory().RemoveOneItem(Find(player.GetInventory(), args[0]));
                    Chest.AddItem(Prefab(args[0]), 1);
                    break;
                case "wait":
                    // Each frame stands for 0.1 s of game time and sleeps 0.1 s of real time, so
                    // "wait 2.5" runs 25 frames. "wait 0.25" rounds 2.5 to even and runs 2. Zero
                    // or negative waits run none.
                    for (int frames = (int)Math.Round(Number(args[0]) * 10); frames > 0; frames--)
                    {
                        player.UpdateFrame(0.1f);
                        MonoBehaviour.UpdateCoroutines();
                        Thread.Sleep(100);
                    }

                    break;
                case "jump":
                case "move":
                    // "move x z" sends a ground vector with y 0; "jump" sends no movement and sets
                    // only the jump flag.
                    Vector3 move = command == "move" ? new Vector3(Number(args[0]), 0f, Number(args[1])) : Vector3.zero;
                    player.SetControls(move, false, false, false, false, false, false, command == "jump", false, false, false, false);
                    break;
                case "hit":
                    player.Damage(Number(args[0]));
                    break;
                case "sit":
                case "stand":
                    player.m_attached = command == "sit";
                    break;
                case "bed":
                    if (args[0] == "remove")
                    {
                        // "bed remove" destroys every bed, and this code leaves the profile's
                        // spawn point where it was; "bed x z" adds one at that ground position.
                        UnityEngine.Object.FindObjectsByType<Bed>(FindObjectsSortMode.None).ToList()
                            .ForEach(bed => UnityEngine.Object.Destroy(bed.gameObject));
                    }
                    else
                    {
                        Bed(new Vector3(Number(args[0]), 0f, Number(args[1])));
                    }

                    break;
                case "setkey":
                    ZoneSystem.instance.SetGlobalKey(args[0], args.Length > 1 ? args[1] : "");
                    break;
                case "event":
                case "stopevent":
                    RandEventSystem.instance.m_bossEvent = command == "event" ? new RandomEvent() : null;
                    break;
                case "dungeon":
                    // Only "dungeon on" puts the player inside; any other word puts it outside.
                    player.m_inInterior = args[0] == "on";
                    break;
                case "trader":
                    foreach (Trader.TradeItem offer in Traders[args[0]].GetAvailableItems())
                    {
                        Console.WriteLine(args[0] + " sells " + offer.m_prefab.name + " x" + offer.m_stack + " for " + offer.m_price + " coins");
                    }

                    break;
                case "buy":
                    Buy(Traders[args[0]], args[1]);
                    break;
                case "craft":
                    Craft(args[0]);
                    break;
                case "item":
                    Describe(Prefab(args[0]));
                    break;
                case "status":
                    Status();
                    break;
                case "set":
                case "sync":
                    // The setting is named "Section.Key" and the value is the rest of the line
                    // joined by single spaces, e.g. "set A.B 1 2" gives section A, key B, value "1
                    // 2". A name without a dot makes name[1] throw IndexOutOfRangeException.
                    string[] name = args[0].Split('.');
                    string value = string.Join(" ", args.Skip(1));
                    // Config's indexer gives null for a setting that was never bound, which
                    // becomes a KeyNotFoundException here.
                    ConfigEntryBase entry = plugin.Config[name[0], name[1]]
                        ?? throw new KeyNotFoundException("no setting " + args[0]);
                    // set changes the value locally. sync passes it through ApplyServerValue as if
                    // from the server, which leaves settings not flagged admin-only unchanged.
                    // Either way the held value is printed last, so rejected or clamped text shows
                    // what was actually kept.
                    if (command == "set")
                    {
                        entry.SetSerializedValue(value);
                    }
                    else if (!SynchronizationManager.ApplyServerValue(entry, value))
                    {
                        Console.WriteLine(args[0] + " is not synced by the server");
                    }

                    Console.WriteLine(args[0] + " = " + entry.GetSerializedValue());
                    break;
                case "relog":
                    // relog builds a new player from the current one, keeping custom data, items
                    // and place.
                    Spawn(player);
                    break;
                case "language":
                    Localization.instance.SetLanguage(args[0]);
                    break;
                default:
                    Console.WriteLine("Unknown command: " + command);
                    break;
            }
        }

        private static float Number(string text)
        {
            // Invariant culture makes "1.5" parse the same whatever the system's locale.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        private static GameObject Prefab(string name)
        {
            // Looks up ZNetScene, so effect prefabs are found as well as items; an unknown name
            // throws KeyNotFoundException, which Main reports.
            return ZNetScene.instance.GetPrefab(name) ?? throw new KeyNotFoundException("no item " + name);
        }

        private static ItemDrop.ItemData Find(Inventory inventory, string name)
        {
            // Matches on the drop prefab's name and takes the first stack found.
            return inventory.GetAllItems().Find(item => item.m_dropPrefab.name == name)
                ?? throw new KeyNotFoundException("no " + name + " there");
        }

        private static void Buy(Trader trader, string name)
        {
            Trader.TradeItem offer = trader.GetAvailableItems().Find(item => item.m_prefab.name == name)
                ?? throw new KeyNotFoundException(name + " is not sold there");
            Inventory inventory = player.GetInventory();
            // Coins are counted by the shared name Item gave them; with fewer than the price, e.g.
            // 3 coins for a price of 5, nothing changes.
            if (inventory.CountItems("$item_coins") < offer.m_price)
            {
                Console.WriteLine("Not enough coins");
                return;
            }

            // On success the price is removed and the whole offered stack is added, e.g. 5 coins
            // for 10 Wood.
            inventory.RemoveItem("$item_coins", offer.m_price);
            inventory.AddItem(offer.m_prefab.gameObject, offer.m_stack);
            Console.WriteLine("Bought " + name + " x" + offer.m_stack + " for " + offer.m_price + " coins");
        }

        private static void Craft(string name)
        {
            // The recipe is found by the prefab name of the item it makes, and is printed even
            // when it cannot be crafted.
            Recipe recipe = ObjectDB.instance.m_recipes.Find(r => r.m_item.name == name)
                ?? throw new KeyNotFoundException("no recipe for " + name);
            Console.WriteLine("Recipe " + name + ": " + (recipe.m_enabled ? "enabled" : "disabled")
                + ", station " + (recipe.m_craftingStation == null ? "none" : recipe.m_craftingStation.name + " level " + recipe.m_minStationLevel)
                + ", needs " + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount))
                + ", makes " + recipe.m_amount);
            Inventory inventory = player.GetInventory();
            // Every resource is checked before any is removed, so a disabled recipe or one short
            // of any resource takes nothing; resources are counted by their shared name, as Buy
            // counts coins.
            if (!recipe.m_enabled || recipe.m_resources.Any(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount))
            {
                Console.WriteLine("Cannot craft " + name);
                return;
            }

            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
            }

            inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
            Console.WriteLine("Crafted " + name + " x" + recipe.m_amount);
        }

        private static void Describe(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Console.WriteLine(Localization.instance.Localize(shared.m_name) + ": " + Localization.instance.Localize(shared.m_description));
            Console.WriteLine("type " + shared.m_itemType + ", stack " + shared.m_maxStackSize + ", weight "
                + shared.m_weight.ToString(CultureInfo.InvariantCulture) + ", value " + shared.m_value
                + ", teleportable " + shared.m_teleportable + ", food " + shared.m_food);
            if (shared.m_icons.Length > 0)
            {
                Sprite icon = shared.m_icons[0];
                byte[] pixels = icon.texture.GetRawTextureData();
                // Byte offset of the centre pixel: for the 16 × 16 MooseHide icon it is (8 * 16 +
                // 8) * 4 = 544, pixel 136 of Icon, which prints 156,156,156,255. The first four
                // bytes are pixel 0 and print 60,60,60,0.
                int middle = (icon.texture.height / 2 * icon.texture.width + icon.texture.width / 2) * 4;
                Console.WriteLine("icon " + icon.name + " " + icon.texture.width + "x" + icon.texture.height
                    + ", middle pixel " + string.Join(",", pixels.Skip(middle).Take(4)) + ", corner pixel " + string.Join(",", pixels.Take(4)));
            }

            // true includes inactive children; each renderer prints the colour of its first shared
            // material.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Console.WriteLine("model colour " + renderer.sharedMaterials[0].color);
            }
        }

        private static void Status()
        {
            Console.WriteLine("position " + player.transform.position + ", emote " + (player.m_emote ?? "none"));
            foreach (StatusEffect effect in player.GetSEMan().GetStatusEffects())
            {
                // Time left is m_ttl minus m_time to one decimal, e.g. 60 and 12.34 give 47.7s
                // left.
                Console.WriteLine("status " + Localization.instance.Localize(effect.m_name) + ", "
                    + (effect.m_ttl - effect.m_time).ToString("0.0", CultureInfo.InvariantCulture) + "s left");
            }

            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                Console.WriteLine("inventory " + item.m_dropPrefab.name + " x" + item.m_stack);
            }
        }
    }
}
