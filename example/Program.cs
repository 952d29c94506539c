// The start: boots the stand-in game with the mod loaded, the way the game does, then plays the
// game's part for a player's typed commands, one a line on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using StandIn;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// Reads one command per line until standard input ends or quit is typed, and lets one game
    /// frame pass after each command.
    /// </summary>
    internal static class Program
    {
        private const string Help = @"Commands:
  help                  list the commands
  login NAME            join the world as character NAME, leaving the current one first
  give ITEM [N]         put N of ITEM into the inventory (Wood, Coins, CarrotSeeds, ...)
  inv                   list the inventory
  equip N               equip or unequip the N-th inventory item
  goto X Z              walk there
  build [PIECE]         place a Market Stall (or another piece of the Hammer) 2 m ahead
  nearby                number what is within 10 m
  use N | hit N [DAMAGE] | remove N
                        press Use on it / attack it / remove it with the hammer
  screen                print the open market window and the cursor state
  click TEXT [N]        click the N-th button whose caption contains TEXT
  type N TEXT           type into field N and finish editing
  esc                   press Escape
  wait SECONDS          let game time pass
  map                   list the map pins
  config KEY VALUE      change a mod setting in game
  quit                  leave; the plugin is destroyed";


        /// <summary>
        /// The first argument names the data folder (default game-data) and the second the
        /// character to join as (default Ragnar); Boot gets the mod's assembly so its plugin is
        /// loaded as at game start.
        /// </summary>
        private static void Main(string[] args)
        {
            var folder = args.Length > 0 ? args[0] : "game-data";
            StandInGame.Boot(folder, typeof(ValheimMarket.MarketPlugin).Assembly, args.Length > 1 ? args[1] : "Ragnar");
            Console.WriteLine("Joined the world as " + Player.m_localPlayer.GetPlayerName() + ". Type help for the commands.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Empty lines and lines starting with # are skipped, so a script of commands can
                // hold comments.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // When commands come from a file or pipe, each is echoed, so the output reads as a
                // transcript.
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                if (!Run(line)) break;
                // This frame lets queued actions take effect, such as a hit, which only lands in
                // the next Player.Update.
                Engine.Frame(StandInGame.FrameSeconds);
            }
        }

        private static bool Run(string line)
        {
            // The line is trimmed and not empty, so words has at least one entry; rest is
            // everything after the command word with its inner spaces kept, for example "Market
            // Stall" from "build Market Stall".
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var rest = line.Substring(words[0].Length).Trim();
            var player = Player.m_localPlayer;
            switch (words[0].ToLowerInvariant())
            {
                case "help": Console.WriteLine(Help); break;
                case "login":
                    if (words.Length < 2) { Console.WriteLine("Usage: login NAME"); break; }
                    StandInGame.Login(words[1]); Console.WriteLine("Joined the world as " + words[1] + "."); break;
                case "give":
                    // A count that does not parse becomes -1 through Number and is passed on to
                    // Give as it is.
                    int amount = words.Length > 2 ? Number(words[2]) : 1;
                    Console.WriteLine(words.Length > 1 && StandInGame.Give(words[1], amount) ? "Got " + amount + " " + words[1] : "Could not give that");
                    break;
                case "inv":
                    var items = player.GetInventory().GetAllItems();
                    if (items.Count == 0) Console.WriteLine("The inventory is empty.");
                    for (int i = 0; i < items.Count; i++)
                        Console.WriteLine((i + 1) + ". " + items[i].m_shared.m_name + " ×" + items[i].m_stack + (items[i].m_quality > 1 ? " quality " + items[i].m_quality : "") + (items[i].m_equipped ? " (equipped)" : ""));
                    break;
                case "equip":
                    // Items are numbered from 1 as inv prints them; a missing or unparsable number
                    // gives an index below zero, which is rejected.
                    var all = player.GetInventory().GetAllItems(); int index = words.Length > 1 ? Number(words[1]) - 1 : -1;
                    if (index < 0 || index >= all.Count) { Console.WriteLine("No such item"); break; }
                    all[index].m_equipped = !all[index].m_equipped;
                    Console.WriteLine(all[index].m_shared.m_name + (all[index].m_equipped ? " equipped" : " unequipped")); break;
                case "goto":
                    if (words.Length < 3) { Console.WriteLine("Usage: goto X Z"); break; }
                    float x = Decimal(words[1]), z = Decimal(words[2]);
                    // The height comes from the terrain at X,Z, so the target stands on the
                    // ground.
                    var destination = new Vector3(x, WorldGenerator.instance.GetHeight(x, z), z);
                    // Move only records the target; this frame is where Player.Update moves there,
                    // and it does so only while both Player and PlayerController take input.
                    player.Move(destination); Engine.Frame(StandInGame.FrameSeconds);
                    // If the player did not reach the target, input was blocked, for example by an
                    // open window; 0.01 m allows for float error.
                    if (Vector3.Distance(player.transform.position, destination) > 0.01f) { Console.WriteLine("You can't move right now."); break; }
                    Console.WriteLine("You are at " + player.transform.position + " in " + WorldGenerator.instance.GetBiome(player.transform.position));
                    break;
                case "build":
                    var name = rest.Length == 0 ? "Market Stall" : rest;
                    // Piece names are compared without regard to case, and the first match in the
                    // Hammer's piece table is used.
                    var prefab = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
                        .FirstOrDefault(p => p.GetComponent<Piece>().m_name.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (prefab == null) { Console.WriteLine("The hammer has no piece called " + name); break; }
                    // PlacePiece records the local player's id as the creator, 2 m ahead along the
                    // facing direction.
                    var placed = player.PlacePiece(prefab, player.transform.position + player.transform.forward * 2f, player.transform.rotation);
                    Console.WriteLine("Built " + placed.GetComponent<Piece>().m_name + " at " + placed.transform.position); break;
                case "nearby": ListNearby(player); break;
                case "use":
                    var used = Target(words);
                    // Only the first Interactable on the object is pressed; no Interactable, or a
                    // false result, prints Nothing happens.
                    if (used != null && !(used.GetComponents<Interactable>().FirstOrDefault()?.Interact(player, false, false) ?? false)) Console.WriteLine("Nothing happens.");
                    break;
                case "hit":
                    var hitTarget = Target(words);
                    // Damage defaults to 10; Attack only records the target, and the hit lands in
                    // the frame run after this command.
                    if (hitTarget != null) player.Attack(hitTarget, words.Length > 2 ? Decimal(words[2]) : 10f);
                    break;
                case "remove":
                    var removed = Target(words);
                    if (removed != null && player.RemovePiece(removed)) Console.WriteLine("Removed.");
                    break;
                case "screen":
                    Console.WriteLine(Ui.IsOpen ? Ui.Screen() : "(no window is open)");
                    Console.WriteLine("Cursor: " + (UnityEngine.Cursor.visible ? "visible" : "hidden") + ", " + (UnityEngine.Cursor.lockState == CursorLockMode.None ? "free" : "locked"));
                    break;
                case "click":
                    int n = 1; var caption = rest;
                    // A number at the end is split off from the caption: "click Buy 2" gives
                    // caption Buy and n 2. A failed TryParse sets n to 0, so the else branch
                    // resets it to 1. With only two words, as in "click 2", the number is kept as
                    // the caption.
                    if (words.Length > 2 && int.TryParse(words[words.Length - 1], out n)) caption = rest.Substring(0, rest.LastIndexOf(' ')); else n = 1;
                    if (!Ui.Click(caption, n)) Console.WriteLine("No button \"" + caption + "\" on the screen");
                    break;
                case "type":
                    // rest starts with the field number, so cutting its length off leaves the
                    // text: "type 1 Hello world" gives field 1 and text "Hello world".
                    if (words.Length < 2 || !Ui.Type(Number(words[1]), rest.Substring(words[1].Length).Trim())) Console.WriteLine("No such field");
                    break;
                case "esc": UnityEngine.Input.PressKey(KeyCode.Escape); break;
                case "wait":
                    var seconds = words.Length > 1 ? Decimal(words[1]) : 1f;
                    StandInGame.Run(seconds); Console.WriteLine("Waited " + seconds + " s (day " + EnvMan.instance.GetDay() + ")"); break;
                case "map":
                    if (Minimap.instance.m_pins.Count == 0) Console.WriteLine("No pins on the map.");
                    foreach (var pin in Minimap.instance.m_pins) Console.WriteLine(pin.m_name + " at " + pin.m_pos + " icon " + pin.m_icon?.name);
                    break;
                case "config":
                    // The first BaseUnityPlugin on the loader's manager object is used, which is
                    // the mod's plugin when it is the only one loaded.
                    var plugin = Chainloader.ManagerObject.GetComponent<BaseUnityPlugin>();
                    // KEY is matched without regard to case and a VALUE word is required; only the
                    // third word is used, so a value with spaces keeps just its first word.
                    var entry = words.Length > 2 ? plugin.Config.Entries.FirstOrDefault(e => e.Key.Equals(words[1], StringComparison.OrdinalIgnoreCase)) : null;
                    if (entry == null) { Console.WriteLine("Usage: config KEY VALUE, with KEY one of " + string.Join(", ", plugin.Config.Entries.Select(e => e.Key))); break; }
                    // Printing Serialized afterwards shows the value actually kept, since a value
                    // that does not parse is refused with a warning.
                    entry.SetSerializedValue(words[2]); Console.WriteLine(entry.Section + " / " + entry.Key + " = " + entry.Serialized); break;
                // Returning false ends the loop in Main, so no further frame runs.
                case "quit": StandInGame.Quit(); return false;
                default: Console.WriteLine("Unknown command; type help"); break;
            }
            return true;
        }

        /// <summary>
        /// -1 marks text that is not a whole number; callers turn it into an out-of-range index.
        /// </summary>
        private static int Number(string text) { return int.TryParse(text, out var value) ? value : -1; }
        /// <summary>
        /// Parses with the invariant culture, so 1.5 means one and a half whatever the system's
        /// locale; text that does not parse gives 0.
        /// </summary>
        private static float Decimal(string text) { return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0f; }

        private static GameObject Target(string[] words)
        {
            // Numbers count from 1 as nearby prints them; the list is rebuilt here, so a number
            // names the same object only while nothing nearby has changed since it was printed.
            int index = words.Length > 1 ? Number(words[1]) - 1 : -1;
            var nearby = Near(Player.m_localPlayer);
            if (index >= 0 && index < nearby.Count) return nearby[index];
            Console.WriteLine("No such thing nearby; type nearby for the list");
            return null;
        }

        /// <summary>Stalls, characters and items on the ground within 10 m, with their hover text.</summary>
        private static List<GameObject> Near(Player player)
        {
            // Keeps top-level objects with a ZNetView, other than the player, at most 10 m away.
            return Engine.AllObjects().Where(o => o.transform.parent == null && o != player.gameObject && o.GetComponent<ZNetView>() != null
                && Vector3.Distance(o.transform.position, player.transform.position) <= 10f).ToList();
        }

        private static void ListNearby(Player player)
        {
            var nearby = Near(player);
            if (nearby.Count == 0) Console.WriteLine("Nothing within 10 m.");
            for (int i = 0; i < nearby.Count; i++)
            {
                var target = nearby[i];
                // The label is the first Hoverable's text, else the Piece name, else the object's
                // name; health comes from WearNTear, else Character, else is left out.
                var hover = target.GetComponents<Hoverable>().FirstOrDefault()?.GetHoverText() ?? target.GetComponent<Piece>()?.m_name ?? target.name;
                var health = target.GetComponent<WearNTear>()?.GetHealth() ?? target.GetComponent<Character>()?.GetHealth();
                // Rich-text tags such as <color=yellow> are stripped and line breaks joined with "
                // | "; distance shows one decimal and health a whole number.
                Console.WriteLine((i + 1) + ". " + Regex.Replace(hover, "<[^>]+>", "").Replace("\n", " | ")
                    + string.Format(CultureInfo.InvariantCulture, "  ({0:0.0} m{1})", Vector3.Distance(target.transform.position, player.transform.position), health.HasValue ? ", health " + health.Value.ToString("0", CultureInfo.InvariantCulture) : ""));
            }
        }
    }
}
