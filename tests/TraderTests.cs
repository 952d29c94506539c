using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using ValheimMarket;
using Xunit;

namespace Tests
{
    /// <summary>Edda, the regional trader: her sites, meeting her, selling, buying, hostility and respawn, and the setting.</summary>
    public class TraderTests : GameTest
    {
        /// <summary>
        /// Single throws unless exactly one stall record carries the site key "spawn", so this also
        /// checks that the spawn-area stall is unique; records without the key read as "" and never
        /// match.
        /// </summary>
        internal static ZDO SpawnStall() { return WorldNpcManager.All("VM_NpcStall").Single(x => x.GetString(WorldNpcManager.SiteKey, "") == "spawn"); }

        /// <summary>Walks to the given distance from the stall of the trader near the world spawn, and lets her objects be made.</summary>
        internal static void WalkToEddasStall(float metres = 3f)
        {
            // The offset is along z only; the default 3 m is close enough to trade, while a test
            // uses 10 m to be near her but too far from the stall.
            Player.m_localPlayer.Move(SpawnStall().GetPosition() + new Vector3(0f, 0f, metres));
            // The three frames let the objects near the player be created before any test looks
            // for them.
            Frames(3);
        }

        private Player AtEddasStall()
        {
            var player = Boot();
            WalkToEddasStall();
            return player;
        }

        /// <summary>
        /// Single throws when there is no trader character or more than one, so a bare call to
        /// Edda() checks that she is present.
        /// </summary>
        private static GameObject Edda() { return Object.FindObjectsByType<MarketNpcCharacter>(FindObjectsSortMode.None).Single().gameObject; }
        /// <summary>
        /// The whole output history is searched, so a line printed earlier in the test still
        /// counts.
        /// </summary>
        private static bool Said(string line) { return StandInGame.Output.Any(x => x.Contains(line)); }

        [Fact]
        public void SitesArePlannedOnceAndMadeWhenAPlayerComesNear()
        {
            Boot();
            // Twenty planned sites plus the spawn-area trader give the 21 stall and 21 trader
            // records checked below.
            Assert.True(Said("Planned 20 regional trader sites for this world"));
            Assert.True(Said("Placed spawn-area trader at"));
            Assert.Equal(21, WorldNpcManager.All("VM_NpcStall").Count);
            Assert.Equal(21, WorldNpcManager.All("VM_NpcTrader").Count);
            var temple = ZoneSystem.instance.GetLocationList().Single().m_position;
            // The spawn stall must lie 120–800 m, measured on the ground plane, from the world's
            // only location.
            Assert.InRange(Utils.DistanceXZ(SpawnStall().GetPosition(), temple), 120f, 800f);
            // No character exists until a player comes near.
            Assert.Empty(Object.FindObjectsByType<MarketNpcCharacter>(FindObjectsSortMode.None));
            WalkToEddasStall();
            Assert.True(NearestStall().GetComponent<MarketStall>().IsNpc);
            Edda();
            // A second login and a further frame leave both counts at 21, showing the sites are
            // planned only once.
            Login("Ragnar");
            Frames();
            Assert.Equal(21, WorldNpcManager.All("VM_NpcStall").Count);
            Assert.Equal(21, WorldNpcManager.All("VM_NpcTrader").Count);
        }

        [Fact]
        public void MeetingEddaAtHerStallAndOnTheMap()
        {
            var player = Boot();
            StandInGame.Give("Wood", 5);
            BuildStall(player);
            Open();
            Click("Edda the Trader • Meadows");
            // Before she is met, the window gives only a position hint and the minimap has no pin.
            Assert.Contains("Visit this stall near 388, -237 to trade or collect.", Ui.Screen());
            Assert.Empty(Minimap.instance.m_pins);
            Click("✕");
            Frames();
            WalkToEddasStall();
            Assert.Equal("Edda the Trader\n[<color=yellow><b>E</b></color>] Trade with Edda", NearestStall().GetComponent<MarketStall>().GetHoverText());
            Assert.Equal("Edda the Trader\n[<color=yellow><b>E</b></color>] Talk and trade", Edda().GetComponent<Character>().GetHoverText());
            // After walking near her, exactly one pin exists, with her title and that icon.
            var pin = Assert.Single(Minimap.instance.m_pins);
            Assert.Equal("Edda the Trader • Meadows", pin.m_name);
            Assert.Equal("Vendor_BlackForest", pin.m_icon.name);
            // Fifty seconds of game time give her time for idle lines; the check passes if any one
            // of the three was said.
            StandInGame.Run(50f);
            Assert.Contains(new[] { "Need supplies?", "I pay in coin", "Mind the roads." }, line => Said(line));

            WalkToEddasStall(10f);
            // At 10 m, Interact still returns true but opens no window, and the last output is the
            // message asking the player to come to the stall.
            Assert.True(Edda().GetComponent<MarketNpcCharacter>().Interact(player, false, false));
            Assert.False(Ui.IsOpen);
            Assert.Equal("[Message Center] Meet me at my stall to trade.", StandInGame.Output.Last());
            WalkToEddasStall();
            Assert.True(Edda().GetComponent<MarketNpcCharacter>().Interact(player, false, false));
            Assert.Contains("SELL IN MEADOWS", Ui.Screen());
        }

        [Fact]
        public void EddaBuysWholeBundlesOfLocalGoodsOnly()
        {
            AtEddasStall();
            StandInGame.Give("Wood", 17);
            StandInGame.Give("Resin", 10);
            Open();
            // With 17 Wood at 5 per coin, only whole bundles count: 15 sell for 3 coins and 2
            // stay. Resin is not offered because she does not buy it.
            Assert.Contains("Wood ×17\n5 for 1 coin\n[Sell 15  +3]", Ui.Screen());
            Assert.DoesNotContain("Resin", Ui.Screen());
            Click("Sell");
            Assert.Equal(2, Count("Wood"));
            Assert.Equal(3, Count("Coins"));
            // The 2 Wood left are less than one bundle, so the row shows what a sale needs instead
            // of a sell button.
            Assert.Contains("Need 5 for 1 coin", Ui.Screen());

            StandInGame.Give("Stone", 10);
            // Marking the Stone as cheated makes her refuse the sale, and all 10 stay in the
            // inventory.
            Player.m_localPlayer.GetInventory().GetAllItems().Single(x => x.m_shared.m_name == "Stone").m_cheated = true;
            Open();
            Click("Sell");
            Assert.Equal("This trader buys only full bundles of local materials and crops", Status);
            Assert.Equal(10, Count("Stone"));
        }

        [Fact]
        public void HerStockIsBoughtForCoinsAndDelivered()
        {
            AtEddasStall();
            StandInGame.Give("Coins", 100);
            Open();
            // One stock line is 5 Pine cones for 50 coins, so buying leaves 50 of the 100 coins.
            Assert.Contains("Pine cone\n×5  •  50 coins\n[Buy]", Ui.Screen());
            Click("Buy");
            Assert.Equal(50, Count("Coins"));
            Assert.Equal(5, Count("Pine cone"));
        }

        [Fact]
        public void HittingMakesHerHostileAndKillingHerBringsHerBackTwoDaysLater()
        {
            var player = AtEddasStall();
            // A 50-damage hit leaves her alive but hostile, so the window still opens.
            player.Attack(Edda(), 50f);
            Frames();
            Assert.True(Said("Edda the Trader says: You struck a trader. Now defend yourself!"));
            Edda().GetComponent<MarketNpcCharacter>().Interact(player, false, false);
            Assert.Equal("[Message Center] Edda refuses to trade after your attack.", StandInGame.Output.Last());
            StandInGame.Give("Coins", 100);
            Open();
            Assert.Contains("Edda is hostile and refuses to trade. Collect remains open.", Ui.Screen());
            Assert.DoesNotContain("[Buy]", Ui.Screen());
            Assert.Contains("[Collect purchases and coins]", Ui.Screen());
            var stall = NearestStall().GetComponent<MarketStall>();
            var ware = MarketPlugin.Client.Snapshot.Listings.First();
            // The buy is submitted directly, bypassing the window that hides [Buy], to check that
            // the refusal also happens there; all 100 coins remain.
            MarketPlugin.Client.Submit(MarketAction.Buy, stall.Id, stall.ShopId, ware.Id, ware.GoldPrice);
            Assert.Equal("Edda refuses to trade while hostile", Status);
            Assert.Equal(100, Count("Coins"));
            Click("✕");

            Frames();
            player.Attack(Edda(), 1000f);
            Frames();
            // The 1000-damage hit kills her, and Single requires exactly one dropped item, which
            // the player picks up.
            var coins = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single();
            Assert.True(coins.Interact(player, false, false));
            // The pickup adds between 15 and 30 coins to the 100 already held.
            Assert.InRange(Count("Coins"), 115, 130);
            StandInGame.Run(11f);
            Open();
            Assert.Contains("Edda returns in 2.0 in-game days. Collect remains open.", Ui.Screen());
            Click("✕");
            // After 11 + 3590 = 3601 seconds she is still absent; 20 more seconds, 3621 in total,
            // bring her back.
            StandInGame.Run(3590f);
            Assert.Empty(Object.FindObjectsByType<MarketNpcCharacter>(FindObjectsSortMode.None));
            StandInGame.Run(20f);
            Edda();
        }

        [Fact]
        public void TheSettingRemovesAndReturnsTheTraders()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "config"));
            // The setting is written to the config file before booting, so the plugin starts with
            // the trader disabled.
            File.WriteAllText(Path.Combine(Folder, "config", "dev.lanteto.valheimmarket.cfg"), "[NPC Merchant]\nEnabled = false\n");
            Boot();
            Assert.False(MarketPlugin.EnableNpcMerchant.Value);
            Assert.Empty(WorldNpcManager.All("VM_NpcTrader"));
            // Turning the setting on at runtime is enough to bring her back after 10 seconds once
            // a player walks near.
            MarketPlugin.EnableNpcMerchant.Value = true;
            StandInGame.Run(10f);
            WalkToEddasStall();
            Edda();

            // Turning it off removes both the live character and her stored record, yet the stall
            // still opens for collecting.
            MarketPlugin.EnableNpcMerchant.Value = false;
            StandInGame.Run(10f);
            Assert.Empty(Object.FindObjectsByType<MarketNpcCharacter>(FindObjectsSortMode.None));
            Assert.Empty(WorldNpcManager.All("VM_NpcTrader"));
            Open();
            Assert.Contains("Edda's trading stall is disabled on this server.\n[Collect existing goods]\nMarket ready", Ui.Screen());
            var stall = NearestStall().GetComponent<MarketStall>();
            // The window lists no stock while she is disabled, so the test computes a listing from
            // the world id, game day and shop id and submits its buy directly.
            var ware = NpcMerchant.Stock(ZNet.WorldUID, WorldNpcManager.GameDay, stall.ShopId).First();
            StandInGame.Give("Coins", ware.GoldPrice);
            MarketPlugin.Client.Submit(MarketAction.Buy, stall.Id, stall.ShopId, ware.Id, ware.GoldPrice);
            Assert.Equal("NPC merchant is disabled on this server", Status);
            // The refused buy keeps every coin given for it.
            Assert.Equal(ware.GoldPrice, Count("Coins"));
            Click("✕");
            MarketPlugin.EnableNpcMerchant.Value = true;
            StandInGame.Run(10f);
            Edda();
        }
    }
}
