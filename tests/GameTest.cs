// Shared set-up for the tests: each boots the stand-in game with the mod, in a folder of its own.
using System;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using ValheimMarket;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public abstract class GameTest : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "vm-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Each test is a new run of the game, so the window that the mod keeps goes too.</summary>
        protected GameTest() { StandInGame.Echo = false; StandInGame.Output.Clear(); MarketPlugin.UI = null; }

        protected static Player Boot(string folder, string character = "Ragnar")
        {
            StandInGame.Boot(folder, typeof(MarketPlugin).Assembly, character);
            return Player.m_localPlayer;
        }
        protected Player Boot(string character = "Ragnar") { return Boot(Folder, character); }

        /// <summary>Places a build piece from the Hammer's pieces 2 m ahead, as the build command does.</summary>
        protected static GameObject Build(Player player, string piece)
        {
            var prefab = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Single(x => x.GetComponent<Piece>().m_name == piece);
            return player.PlacePiece(prefab, player.transform.position + player.transform.forward * 2f, player.transform.rotation);
        }
        protected static GameObject BuildStall(Player player) { return Build(player, "Market Stall"); }

        /// <summary>N of the item as a market item blob, not taken from any inventory.</summary>
        private protected static ItemBlob Blob(string prefab, int amount)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            return ItemBlob.FromItem(item, amount);
        }

        protected static Player Login(string character) { return StandInGame.Login(character); }

        /// <summary>The nearest Market Stall object to the player.</summary>
        protected static GameObject NearestStall()
        {
            var position = Player.m_localPlayer.transform.position;
            return UnityEngine.Object.FindObjectsByType<MarketStall>(FindObjectsSortMode.None).OrderBy(x => Vector3.Distance(x.transform.position, position)).First().gameObject;
        }

        /// <summary>Presses Use on the nearest stall, which opens the market window.</summary>
        protected static void Open() { Assert.True(NearestStall().GetComponent<MarketStall>().Interact(Player.m_localPlayer, false, false)); }

        protected static void Click(string caption, int n = 1) { Assert.True(Ui.Click(caption, n), "no button " + caption + " in\n" + Ui.Screen()); }
        protected static void Type(int field, string text) { Assert.True(Ui.Type(field, text)); }
        protected static string Status { get { return Ui.Screen().Split('\n').Last(); } }
        protected static int Count(string itemName) { return Player.m_localPlayer.GetInventory().CountItems(itemName); }

        /// <summary>My Shop: picks the item, types quantity and price, posts.</summary>
        protected static void Post(string item, string quantity, string price)
        {
            Click("My Shop"); Click(item); Type(1, quantity); Type(2, price); Click("Post listing");
        }

        protected static void Frames(int count = 1) { for (int i = 0; i < count; i++) Engine.Frame(StandInGame.FrameSeconds); }

        public void Dispose()
        {
            Engine.Reset();
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
