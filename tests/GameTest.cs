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

        protected GameTest() { StandInGame.Echo = false; StandInGame.Output.Clear(); }

        protected static Player Boot(string folder, string character = "Ragnar")
        {
            StandInGame.Boot(folder, typeof(MarketPlugin).Assembly, character);
            return Player.m_localPlayer;
        }
        protected Player Boot(string character = "Ragnar") { return Boot(Folder, character); }

        /// <summary>Places a Market Stall from the Hammer's pieces 2 m ahead, as the build command does.</summary>
        protected static GameObject BuildStall(Player player)
        {
            var prefab = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Single(x => x.GetComponent<Piece>().m_name == "Market Stall");
            return player.PlacePiece(prefab, player.transform.position + player.transform.forward * 2f, player.transform.rotation);
        }

        protected static void Frames(int count = 1) { for (int i = 0; i < count; i++) Engine.Frame(StandInGame.FrameSeconds); }

        public void Dispose()
        {
            Engine.Reset();
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
