/*
 * Defines one trader with a stall per biome, each keyed by a negative owner id. Regions pick which
 * BuyRules and StockRules apply. Quote prices items the player sells, and Stock builds the day's
 * listings for sale. Both check ObjectDB, so anything whose prefab is absent is neither bought nor
 * offered. Stock listings and their ids are deterministic for a given world, day and owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValheimMarket
{
    static class NpcMerchant
    {
        internal const string Name = "Edda the Trader";
        /// <summary>
        /// Each rule pays Coins for every full Bundle of the prefab; a region buys an item only if
        /// its Buys list names it and a rule here exists.
        /// </summary>
        internal static readonly BuyRule[] BuyRules = new[]
        {
            new BuyRule("Wood", 5, 1), new BuyRule("Stone", 5, 1), new BuyRule("Flint", 3, 1),
            new BuyRule("Resin", 4, 1), new BuyRule("LeatherScraps", 3, 2), new BuyRule("Raspberry", 3, 1),
            new BuyRule("Blueberries", 3, 1), new BuyRule("Mushroom", 3, 1), new BuyRule("Carrot", 5, 2),
            new BuyRule("Turnip", 5, 2), new BuyRule("Onion", 5, 2), new BuyRule("Barley", 5, 3), new BuyRule("Flax", 5, 3)
        };
        /// <summary>
        /// Amount is the stack size of one listing and Price its gold cost.
        /// </summary>
        readonly static StockRule[] Wares =
        {
            new StockRule("CarrotSeeds", 3, 45), new StockRule("TurnipSeeds", 3, 60),
            new StockRule("OnionSeeds", 3, 75), new StockRule("BeechSeeds", 5, 35),
            new StockRule("FirCone", 5, 40), new StockRule("PineCone", 5, 50),
            new StockRule("Barley", 5, 100), new StockRule("Flax", 5, 100),
            new StockRule("CopperOre", 3, 90), new StockRule("TinOre", 3, 90)
        };
        /// <summary>
        /// Owner ids run from -1 to -6 so they never equal 0, which OwnerForBiome returns for a
        /// biome with no region.
        /// </summary>
        internal readonly static Region[] Regions =
        {
            new Region(-1, (int)Heightmap.Biome.Meadows, "Meadows", "Fresh fields, honest work. What have you brought?", new[] { "Wood", "Stone", "Flint", "Raspberry", "Mushroom", "LeatherScraps", "Carrot" }, new[] { "CarrotSeeds", "BeechSeeds", "FirCone", "PineCone" }, new string[0]),
            new Region(-2, (int)Heightmap.Biome.BlackForest, "Black Forest", "The forest is generous, if you survive it.", new[] { "Wood", "Stone", "Resin", "Blueberries", "Mushroom", "Carrot" }, new[] { "CarrotSeeds", "TurnipSeeds", "BeechSeeds", "FirCone", "PineCone" }, new[] { "CopperOre", "TinOre" }),
            new Region(-3, (int)Heightmap.Biome.Swamp, "Swamp", "Keep your boots dry and your coin close.", new[] { "Wood", "Stone", "Resin", "Turnip", "Carrot" }, new[] { "TurnipSeeds", "OnionSeeds", "FirCone", "PineCone" }, new[] { "CopperOre", "TinOre" }),
            new Region(-4, (int)Heightmap.Biome.Mountain, "Mountain", "Cold hands, warm trade. Show me your harvest.", new[] { "Wood", "Stone", "Onion", "Turnip" }, new[] { "OnionSeeds", "PineCone", "FirCone", "TurnipSeeds" }, new[] { "CopperOre", "TinOre" }),
            new Region(-5, (int)Heightmap.Biome.Plains, "Plains", "A hard field makes a fine bargain.", new[] { "Wood", "Stone", "Barley", "Flax", "Onion" }, new[] { "OnionSeeds", "Barley", "Flax", "PineCone" }, new[] { "CopperOre", "TinOre" }),
            new Region(-6, (int)Heightmap.Biome.Mistlands, "Mistlands", "The mist hides plenty. I pay for useful things.", new[] { "Wood", "Stone", "Barley", "Flax", "Onion" }, new[] { "OnionSeeds", "Barley", "Flax", "CarrotSeeds" }, new[] { "CopperOre", "TinOre" })
        };

        internal sealed class BuyRule
        {
            internal readonly string Prefab; internal readonly int Bundle, Coins;
            internal BuyRule(string prefab, int bundle, int coins) { Prefab = prefab; Bundle = bundle; Coins = coins; }
        }
        internal sealed class StockRule
        {
            internal readonly string Prefab; internal readonly int Amount, Price;
            internal StockRule(string prefab, int amount, int price) { Prefab = prefab; Amount = amount; Price = price; }
        }
        internal sealed class Region
        {
            internal readonly long Owner; internal readonly int Biome;
            internal readonly string Label, Greeting; internal readonly string[] Buys, Seeds, Ores;
            internal Region(long owner, int biome, string label, string greeting, string[] buys, string[] seeds, string[] ores)
            { Owner = owner; Biome = biome; Label = label; Greeting = greeting; Buys = buys; Seeds = seeds; Ores = ores; }
        }
        internal static bool IsOwner(long owner) => Regions.Any(x => x.Owner == owner);
        internal static long OwnerForBiome(int biome) => Regions.FirstOrDefault(x => x.Biome == biome)?.Owner ?? 0;
        internal static Region ForOwner(long owner) => Regions.FirstOrDefault(x => x.Owner == owner);
        internal static string ShopName(long owner) => Name + " • " + (ForOwner(owner)?.Label ?? "Unknown region");
        /// <summary>
        /// Gives the time two game days ahead in milliseconds: at gameSeconds 100 and a 1800-second
        /// day, 100000 + 3600000 = 3700000. The checked block makes overflow throw rather than
        /// wrap.
        /// </summary>
        internal static long RespawnAtMilliseconds(double gameSeconds, long dayLengthSeconds)
        {
            checked { return (long)(gameSeconds * 1000.0) + 2000L * dayLengthSeconds; }
        }
        internal static BuyRule BuyRuleFor(string prefab, long owner)
        {
            var region = ForOwner(owner);
            if (region == null || !region.Buys.Contains(prefab)) return null;
            // Returns null even for a listed item when its prefab is missing from ObjectDB.
            return BuyRules.FirstOrDefault(x => x.Prefab == prefab && ObjectDB.instance?.GetItemPrefab(x.Prefab) != null);
        }
        internal static int Quote(ItemBlob item, long owner)
        {
            item.Validate();
            var rule = BuyRuleFor(item.Prefab, owner);
            // Rejects partial bundles, items above quality 1, cheated items, and items carrying
            // custom data. For Carrot (bundle 2, 2 coins), a stack of 10 earns 10 / 2 * 2 = 10
            // coins, while a stack of 9 is refused.
            if (rule == null || item.Stack % rule.Bundle != 0 || item.Quality != 1 || item.Cheated || item.CustomData.Count != 0)
                throw new InvalidDataException("This trader buys only full bundles of local materials and crops");
            return checked(item.Stack / rule.Bundle * rule.Coins);
        }
        internal static List<Listing> Stock(long worldId, int gameDay, long owner)
        {
            var region = ForOwner(owner); if (region == null) return new List<Listing>();
            // Folds the 64-bit world id into 32 bits and mixes in the day and owner, so every
            // client reaches the same shuffle for that day and the stock changes when the day
            // does.
            var random = new Random((int)(worldId ^ (worldId >> 32)) ^ gameDay * 397 ^ (int)owner * 7919);
            // At most three seed wares and two ore wares are listed, so Meadows, which has no
            // ores, offers three at most.
            var seeds = region.Seeds.Select(FindWare).Where(Available).OrderBy(x => random.Next()).Take(3);
            var ores = region.Ores.Select(FindWare).Where(Available).OrderBy(x => random.Next()).Take(2);
            return seeds.Concat(ores).Select(x => new Listing { Id = StockId(worldId, gameDay, owner, x.Prefab), Seller = owner, SellerName = ShopName(owner), Item = NewItem(x.Prefab, x.Amount), GoldPrice = x.Price }).ToList();
        }
        static StockRule FindWare(string prefab) => Wares.FirstOrDefault(x => x.Prefab == prefab);
        /// <summary>
        /// A ware is offered only when its prefab exists with an ItemDrop whose max stack can hold
        /// the listing's Amount in one stack.
        /// </summary>
        static bool Available(StockRule rule) { var d = rule == null ? null : ObjectDB.instance?.GetItemPrefab(rule.Prefab)?.GetComponent<ItemDrop>(); return d != null && d.m_itemData.m_shared.m_maxStackSize >= rule.Amount; }
        static ItemBlob NewItem(string prefab, int amount)
        {
            var drop = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>();
            // Clones the prefab's item data so the shared prefab is not changed when the stack is
            // set.
            var data = drop.m_itemData.Clone(); data.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab); data.m_stack = amount;
            return ItemBlob.FromItem(data, amount);
        }
        static Guid StockId(long worldId, int gameDay, long owner, string prefab)
        {
            // MD5 produces exactly 16 bytes, which Guid needs, so one world, day, owner and prefab
            // always yields the same listing id.
            using (var md5 = MD5.Create()) return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(worldId + ":" + gameDay + ":" + owner + ":" + prefab)));
        }
    }
}
