/*
 * Boots the game with the plugin and checks what loading leaves behind: the log line, the merchant
 * setting and its config file, the client, the Harmony patches, and the stall, trader stall and
 * trader prefabs with their pieces and components. The second test then runs scene start-up again
 * to show that nothing is registered twice.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using StandIn;
using UnityEngine;
using ValheimMarket;
using Xunit;

namespace Tests
{
    public class LoadTests : GameTest
    {
        [Fact]
        public void LoaderStartsThePluginWhichBindsTheSettingAndPatches()
        {
            Boot();
            Assert.Contains("[Info   :Valheim Marketplace] Marketplace loaded without Jotunn", StandInGame.Output);
            Assert.True(MarketPlugin.EnableNpcMerchant.Value);
            Assert.NotNull(MarketPlugin.Client);
            // Counts only the methods whose patch owners include the plugin's Harmony id, so
            // patches owned by anything else do not change the expected sixteen.
            var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("dev.lanteto.valheimmarket")).ToList();
            Assert.Equal(16, patched.Count);
            var file = Path.Combine(Folder, "config", "dev.lanteto.valheimmarket.cfg");
            Assert.Contains("Enabled = True", File.ReadAllText(file));

            // Rewriting the config file and booting again shows the setting is read from disk on
            // each boot.
            File.WriteAllText(file, "[NPC Merchant]\nEnabled = false\n");
            Boot();
            Assert.False(MarketPlugin.EnableNpcMerchant.Value);
        }

        [Fact]
        public void SceneStartRegistersTheStallsAndTraderAsSleepingPrefabs()
        {
            Boot();
            var scene = ZNetScene.instance;
            var names = new[] { MarketPlugin.StallPrefab, MarketPlugin.NpcStallPrefab, MarketPlugin.NpcCharacterPrefabName };
            foreach (var name in names)
            {
                var prefab = scene.m_prefabs.Single(x => x.name == name);
                // Each template must sit under an inactive VM_Prefabs parent and have no ZDO of
                // its own.
                Assert.Equal("VM_Prefabs", prefab.transform.parent.name);
                Assert.False(prefab.transform.parent.gameObject.activeSelf);
                Assert.Null(prefab.GetComponent<ZNetView>().GetZDO());
            }
            var stall = MarketPlugin.Prefab;
            Assert.Null(stall.GetComponentsInChildren<Container>(true).FirstOrDefault());
            Assert.Equal("Market Stall", stall.GetComponent<Piece>().m_name);
            Assert.Equal(Piece.PieceCategory.Furniture, stall.GetComponent<Piece>().m_category);
            Assert.Equal(128, stall.GetComponent<Piece>().m_icon.texture.width);
            Assert.Equal(2, stall.GetComponentsInChildren<BoxCollider>(true).Length);
            Assert.NotNull(MarketPlugin.NpcPrefab.transform.Cast<Transform>().SingleOrDefault(x => x.name == "Merchant sign"));
            var trader = MarketPlugin.NpcCharacterPrefab;
            Assert.NotNull(trader.GetComponent<MarketNpcCharacter>());
            Assert.NotNull(trader.GetComponent<Talker>());
            var drop = trader.GetComponent<CharacterDrop>().m_drops.Single();
            // One tuple compare checks all three fields of the single drop: Coins, 15 to 30.
            Assert.Equal(("Coins", 15, 30), (drop.m_prefab.name, drop.m_amountMin, drop.m_amountMax));
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            Assert.Contains(stall, hammer);
            Assert.DoesNotContain(MarketPlugin.NpcPrefab, hammer);

            int count = scene.m_prefabs.Count;
            // Invokes the private Awake through reflection; the prefab count and the single Hammer
            // entry must not change on this second start.
            typeof(ZNetScene).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scene, null);
            Assert.Equal(count, scene.m_prefabs.Count);
            Assert.Single(hammer, stall);
        }
    }
}
