/*
 * Calls NpcMerchant, NpcSitePlanner and WorldNpcManager directly to pin down the trader's rules.
 * Biomes map to owner ids such as -1 for Meadows, and quotes and stock depend on that owner. Stock
 * and site plans are fixed by their seed, and a dead trader comes back only once her time is up
 * and a player is near.
 */
using System;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using ValheimMarket;
using Xunit;

namespace Tests
{
    /// <summary>The rules of the trader: quotes, stock, owners, site planning and respawn timing.</summary>
    public class TraderRuleTests : GameTest
    {
        [Fact]
        public void QuotesPayWholeBundlesOfWhatTheRegionBuys()
        {
            Boot();
            // Owner -1 pays 3 for 15 Wood and 4 for 10 Carrots, but refuses 14 Wood, so only whole
            // bundles are paid for.
            Assert.Equal(3, NpcMerchant.Quote(Blob("Wood", 15), -1));
            Assert.Equal(4, NpcMerchant.Quote(Blob("Carrot", 10), -1));
            Assert.Throws<InvalidDataException>(() => NpcMerchant.Quote(Blob("Wood", 14), -1));
            // Owner -1 refuses Resin while owner -2 pays 1 for 4 of it; items with custom data and
            // the non-owner 7 are refused.
            Assert.Throws<InvalidDataException>(() => NpcMerchant.Quote(Blob("Resin", 4), -1));
            Assert.Equal(1, NpcMerchant.Quote(Blob("Resin", 4), -2));
            var marked = Blob("Wood", 5); marked.CustomData["rune"] = "x";
            Assert.Throws<InvalidDataException>(() => NpcMerchant.Quote(marked, -1));
            Assert.Throws<InvalidDataException>(() => NpcMerchant.Quote(Blob("Wood", 5), 7));
        }

        [Fact]
        public void StockIsTheSameForADayAndKeepsToTheRegionsWares()
        {
            Boot();
            // Seed 5, day 3 and owner -2 give the same ids twice, and at least one of days 4 to 8
            // gives different ones.
            var today = NpcMerchant.Stock(5L, 3, -2).Select(x => x.Id).ToList();
            Assert.Equal(today, NpcMerchant.Stock(5L, 3, -2).Select(x => x.Id));
            Assert.Contains(Enumerable.Range(4, 5), day => !NpcMerchant.Stock(5L, day, -2).Select(x => x.Id).SequenceEqual(today));
            var forest = NpcMerchant.Stock(5L, 3, -2);
            // Owner -2 stocks three seeds or cones and two ores; owner -1 stocks no ore at all.
            Assert.Equal(3, forest.Count(x => x.Item.Prefab.EndsWith("Seeds") || x.Item.Prefab.EndsWith("Cone")));
            Assert.Equal(2, forest.Count(x => x.Item.Prefab.EndsWith("Ore")));
            Assert.All(NpcMerchant.Stock(5L, 3, -1), x => Assert.DoesNotContain("Ore", x.Item.Prefab));
            // Lowering CopperOre's max stack to 2 takes it out of the stock, leaving TinOre as the
            // only ore.
            ObjectDB.instance.GetItemPrefab("CopperOre").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 2;
            Assert.Equal(new[] { "TinOre" }, NpcMerchant.Stock(5L, 3, -2).Select(x => x.Item.Prefab).Where(x => x.EndsWith("Ore")));
            // Owner 42 is no trader, so it has no stock.
            Assert.Empty(NpcMerchant.Stock(5L, 3, 42));
        }

        [Fact]
        public void EachTraderBiomeHasOneOwnerAndOthersNone()
        {
            // Meadows maps to -1 and Mistlands to -6; Ocean has no trader and maps to 0.
            Assert.Equal(-1, NpcMerchant.OwnerForBiome((int)Heightmap.Biome.Meadows));
            Assert.Equal(-6, NpcMerchant.OwnerForBiome((int)Heightmap.Biome.Mistlands));
            Assert.Equal(0, NpcMerchant.OwnerForBiome((int)Heightmap.Biome.Ocean));
            Assert.Equal("Edda the Trader • Swamp", NpcMerchant.ShopName(-3));
            Assert.False(NpcMerchant.IsOwner(42));
        }

        [Fact]
        public void SitesKeepTheirSpacingAndFollowTheWorld()
        {
            // Seed 99 with every point allowed plans 20 sites, the same ones on a second run,
            // different ones for seed 100, and each pair at least MinimumSpacing apart.
            var sites = NpcSitePlanner.Plan(99L, (x, z) => true);
            Assert.Equal(20, sites.Count);
            Assert.Equal(sites.Select(x => (x.X, x.Z)), NpcSitePlanner.Plan(99L, (x, z) => true).Select(x => (x.X, x.Z)));
            Assert.NotEqual(sites.Select(x => (x.X, x.Z)), NpcSitePlanner.Plan(100L, (x, z) => true).Select(x => (x.X, x.Z)));
            foreach (var a in sites) foreach (var b in sites.Where(b => b != a))
                Assert.True(Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z)) >= NpcSitePlanner.MinimumSpacing);
            // A quarter disc of radius 3000 yields between 1 and 19 sites; allowing no point
            // yields none.
            var few = NpcSitePlanner.Plan(99L, (x, z) => x > 0 && z > 0 && x * x + z * z < 3000 * 3000);
            Assert.InRange(few.Count, 1, 19);
            Assert.Empty(NpcSitePlanner.Plan(99L, (x, z) => false));
            // The site planned near a spawn at (100, 200) lies 180 to 550 away, or is null when no
            // point is allowed.
            var near = NpcSitePlanner.PlanNearSpawn(99L, 100, 200, (x, z) => true);
            Assert.InRange(Math.Sqrt((near.X - 100) * (near.X - 100) + (near.Z - 200) * (near.Z - 200)), 180, 550);
            Assert.Null(NpcSitePlanner.PlanNearSpawn(99L, 100, 200, (x, z) => false));
        }

        [Fact]
        public void ADeadTraderWaitsForHerTimeAndForAPlayerNearby()
        {
            var player = Boot();
            var stall = TraderTests.SpawnStall();
            // The expected 3,605,000 ms equals (5 + 2 × 1800) × 1000.
            Assert.Equal(3600000L + 5000L, NpcMerchant.RespawnAtMilliseconds(5, 1800));
            TraderTests.WalkToEddasStall();
            player.Attack(UnityEngine.Object.FindObjectsByType<MarketNpcCharacter>(FindObjectsSortMode.None).Single().gameObject, 1000f);
            Frames();
            Assert.False(WorldNpcManager.IsAliveAt(stall));
            StandInGame.Run(10f);
            // Ten seconds after the kill, just under two days remain.
            Assert.InRange(WorldNpcManager.DaysUntilReturn(stall), 1.99f, 2f);
            player.Move(ZoneSystem.instance.m_spawnPoint);
            // Setting the respawn key to 1 leaves no time to wait, yet with the player at the
            // spawn point the trader stays dead and 0 days are shown.
            stall.Set(WorldNpcManager.RespawnKey, 1L);
            StandInGame.Run(10f);
            Assert.False(WorldNpcManager.IsAliveAt(stall));
            Assert.Equal(0f, WorldNpcManager.DaysUntilReturn(stall));
            // With the player 150 m from the stall, the trader returns within 10 seconds and the
            // respawn key is reset to 0.
            player.Move(stall.GetPosition() + new Vector3(0f, 0f, 150f));
            StandInGame.Run(10f);
            Assert.True(WorldNpcManager.IsAliveAt(stall));
            Assert.Equal(0L, stall.GetLong(WorldNpcManager.RespawnKey, 0L));
        }
    }
}
