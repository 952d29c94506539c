/*
 * Keeps one world's marketplace of listings, offers and pending item claims in a binary file under
 * the BepInEx config folder, and applies each trade action to those lists. Each mutating action
 * first checks its request id against a persisted journal, so a repeated request returns a message
 * instead of being applied twice. A successful action ends in Commit, which records the id, drops
 * inactive listings and offers, and rewrites the whole file. Actions hand over goods and coins
 * only by adding Claims for a recipient, which MarkCollected later clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace ValheimMarket
{
    internal sealed class MarketStore
    {
        /// <summary>
        /// Written first in every save; Open throws on any other value.
        /// </summary>
        private const int Format = 1;
        private readonly string path;
        /// <summary>
        /// Ids of requests already applied; saved with the market so retries are recognized after a
        /// reload.
        /// </summary>
        private readonly HashSet<Guid> completed = new HashSet<Guid>();
        internal readonly List<Listing> Listings = new List<Listing>();
        internal readonly List<Offer> Offers = new List<Offer>();
        internal readonly List<Claim> Claims = new List<Claim>();

        private MarketStore(string file) { path = file; }

        /// <summary>
        /// A missing file gives an empty store. The read order must match Save: format, listings,
        /// offers, claims, then the journal count and its ids.
        /// </summary>
        internal static MarketStore Open(long worldId)
        {
            var directory = Path.Combine(Paths.ConfigPath, "ValheimMarket");
            Directory.CreateDirectory(directory);
            var store = new MarketStore(Path.Combine(directory, worldId + ".market"));
            if (!File.Exists(store.path)) return store;
            using (var input = File.OpenRead(store.path))
            using (var reader = new BinaryReader(input))
            {
                if (reader.ReadInt32() != Format) throw new InvalidDataException("Unsupported market save format");
                store.Listings.AddRange(MarketCodec.ReadList(reader, Listing.Read));
                store.Offers.AddRange(MarketCodec.ReadList(reader, Offer.Read));
                store.Claims.AddRange(MarketCodec.ReadList(reader, Claim.Read));
                var count = reader.ReadInt32();
                // Counts outside 0–1,000,000 are rejected before the loop runs.
                if (count < 0 || count > 1000000) throw new InvalidDataException("Invalid transaction journal");
                for (var i = 0; i < count; i++) store.completed.Add(MarketCodec.ReadGuid(reader));
            }
            return store;
        }

        /// <summary>
        /// Writes the whole market to a temporary file and flushes it to disk before the swap, so
        /// the data is written before it replaces the save.
        /// </summary>
        private void Save()
        {
            var temporary = path + ".tmp";
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(output))
            {
                writer.Write(Format);
                MarketCodec.WriteList(writer, Listings, (target, value) => value.Write(target));
                MarketCodec.WriteList(writer, Offers, (target, value) => value.Write(target));
                MarketCodec.WriteList(writer, Claims, (target, value) => value.Write(target));
                writer.Write(completed.Count);
                foreach (var id in completed) MarketCodec.WriteGuid(writer, id);
                writer.Flush();
                output.Flush(true);
            }
            if (File.Exists(path))
            {
                // File.Replace keeps the previous save as .bak; where that is unsupported, the
                // same backup and swap happen in separate copy, delete and move steps.
                try { File.Replace(temporary, path, path + ".bak"); }
                catch (PlatformNotSupportedException) { File.Copy(path, path + ".bak", true); File.Delete(path); File.Move(temporary, path); }
            }
            else File.Move(temporary, path);
        }

        /// <summary>
        /// Actions mutate the lists first and call this last. An exception thrown earlier skips it,
        /// so nothing is saved and the id is not recorded, and the same request can be retried.
        /// </summary>
        private string Commit(Guid requestId, string result)
        {
            completed.Add(requestId);
            // Find methods already ignore inactive entries; this purge keeps them out of the file.
            Listings.RemoveAll(value => !value.Active);
            Offers.RemoveAll(value => !value.Active);
            Save();
            return result;
        }

        internal bool WasCompleted(Guid requestId) { return completed.Contains(requestId); }
        internal Listing FindListing(Guid id) { return Listings.FirstOrDefault(value => value.Id == id && value.Active); }
        internal Offer FindOffer(Guid id) { return Offers.FirstOrDefault(value => value.Id == id && value.Active); }
        internal Claim FindClaim(Guid id) { return Claims.FirstOrDefault(value => value.Id == id && !value.Collected); }

        /// <summary>
        /// Errors are InvalidDataException messages. The price must be 1–1,000,000, and a seller
        /// with 20 active listings is refused a 21st.
        /// </summary>
        internal string CreateListing(Guid requestId, long seller, string sellerName, ItemBlob item, int price)
        {
            if (WasCompleted(requestId)) return "Already posted";
            item.Validate();
            if (price < 1 || price > 1000000) throw new InvalidDataException("Gold price must be 1–1,000,000");
            if (Listings.Count(value => value.Active && value.Seller == seller) >= 20)
                throw new InvalidDataException("Shop is full (20 listings)");
            Listings.Add(new Listing { Id = Guid.NewGuid(), Seller = seller, SellerName = sellerName,
                Item = item, GoldPrice = price });
            return Commit(requestId, "Listing posted");
        }

        /// <summary>
        /// The offered item is held inside the Offer. The listing's seller is copied onto it so
        /// reject and cancel can check and address claims without the listing, and a listing takes
        /// at most 10 active offers.
        /// </summary>
        internal string MakeOffer(Guid requestId, Guid listingId, long buyer, string buyerName, ItemBlob item)
        {
            if (WasCompleted(requestId)) return "Offer already posted";
            var listing = FindListing(listingId) ?? throw new InvalidDataException("Listing is unavailable");
            if (listing.Seller == buyer) throw new InvalidDataException("You cannot offer on your own listing");
            item.Validate();
            if (Offers.Count(value => value.Active && value.ListingId == listingId) >= 10)
                throw new InvalidDataException("This listing has too many offers");
            Offers.Add(new Offer { Id = Guid.NewGuid(), ListingId = listingId, Seller = listing.Seller,
                Buyer = buyer, BuyerName = buyerName, Item = item });
            return Commit(requestId, "Offer sent");
        }

        internal string Buy(Guid requestId, Guid listingId, long buyer, int paidCoins)
        {
            if (WasCompleted(requestId)) return "Purchase already completed";
            var listing = FindListing(listingId) ?? throw new InvalidDataException("Listing is unavailable");
            if (listing.Seller == buyer) throw new InvalidDataException("You cannot buy your own listing");
            // The payment must equal the listed price exactly.
            if (paidCoins != listing.GoldPrice) throw new InvalidDataException("Price changed");
            listing.Active = false;
            AddClaim(listing.Seller, buyer, listing.Item);
            // The seller is both shop owner and recipient of the coin claims, split into stacks by
            // AddCoins.
            AddCoins(listing.Seller, listing.Seller, paidCoins);
            ReturnOtherOffers(listing.Id, Guid.Empty);
            return Commit(requestId, "Purchased. Delivering your item to inventory");
        }

        /// <summary>
        /// The payout comes from NpcMerchant.Quote and is claimed to the seller under the shop
        /// owner's id; no stock is changed here.
        /// </summary>
        internal string SellToNpc(Guid requestId, long shopOwner, long seller, ItemBlob item)
        {
            if (WasCompleted(requestId)) return "Already sold";
            item.Validate();
            var coins = NpcMerchant.Quote(item, shopOwner);
            AddCoins(shopOwner, seller, coins);
            return Commit(requestId, "Sold to Edda. Delivering coins to your inventory");
        }

        /// <summary>
        /// The stock entry comes from the caller, not from Listings. It is checked for owner and
        /// price and is not deactivated or removed here.
        /// </summary>
        internal string BuyFromNpc(Guid requestId, long buyer, Listing stock, int paidCoins)
        {
            if (WasCompleted(requestId)) return "Purchase already completed";
            if (stock == null || !NpcMerchant.IsOwner(stock.Seller) || paidCoins != stock.GoldPrice)
                throw new InvalidDataException("Edda's stock or price changed");
            stock.Item.Validate();
            AddClaim(stock.Seller, buyer, stock.Item);
            return Commit(requestId, "Purchased. Delivering goods to your inventory");
        }

        /// <summary>
        /// Swaps the goods: the listing's item goes to the buyer, the offered item to the seller,
        /// and every other active offer goes back to its buyer.
        /// </summary>
        internal string AcceptOffer(Guid requestId, Guid offerId, long seller)
        {
            if (WasCompleted(requestId)) return "Offer already accepted";
            var offer = FindOffer(offerId) ?? throw new InvalidDataException("Offer is unavailable");
            var listing = FindListing(offer.ListingId) ?? throw new InvalidDataException("Listing is unavailable");
            if (listing.Seller != seller) throw new InvalidDataException("This is not your listing");
            offer.Active = false;
            listing.Active = false;
            AddClaim(seller, offer.Buyer, listing.Item);
            AddClaim(seller, seller, offer.Item);
            ReturnOtherOffers(listing.Id, offer.Id);
            return Commit(requestId, "Offer accepted. Goods are ready to collect");
        }

        internal string RejectOffer(Guid requestId, Guid offerId, long seller)
        {
            if (WasCompleted(requestId)) return "Offer already rejected";
            var offer = FindOffer(offerId) ?? throw new InvalidDataException("Offer is unavailable");
            // Checked against the seller stored on the offer; the offered item goes back to the
            // buyer.
            if (offer.Seller != seller) throw new InvalidDataException("This is not your offer to reject");
            offer.Active = false;
            AddClaim(seller, offer.Buyer, offer.Item);
            return Commit(requestId, "Offer rejected");
        }

        internal string CancelListing(Guid requestId, Guid listingId, long seller)
        {
            if (WasCompleted(requestId)) return "Listing already canceled";
            var listing = FindListing(listingId) ?? throw new InvalidDataException("Listing is unavailable");
            if (listing.Seller != seller) throw new InvalidDataException("This is not your listing");
            listing.Active = false;
            AddClaim(seller, seller, listing.Item);
            // The item goes back to the seller and every pending offer on the listing goes back to
            // its buyer.
            ReturnOtherOffers(listingId, Guid.Empty);
            return Commit(requestId, "Listing canceled. Collect your item");
        }

        internal string CancelOffer(Guid requestId, Guid offerId, long buyer)
        {
            if (WasCompleted(requestId)) return "Offer already canceled";
            var offer = FindOffer(offerId) ?? throw new InvalidDataException("Offer is unavailable");
            if (offer.Buyer != buyer) throw new InvalidDataException("This is not your offer");
            offer.Active = false;
            AddClaim(offer.Seller, buyer, offer.Item);
            return Commit(requestId, "Offer canceled. Collect your item");
        }

        /// <summary>
        /// This has no request journal. A repeated call finds no uncollected claim and returns
        /// silently, and so does a call from a player who is not the recipient.
        /// </summary>
        internal void MarkCollected(Guid claimId, long recipient)
        {
            var claim = FindClaim(claimId);
            if (claim == null || claim.Recipient != recipient) return;
            claim.Collected = true;
            Claims.RemoveAll(value => value.Collected);
            Save();
        }

        /// <summary>
        /// Buy and CancelListing pass Guid.Empty as except to return every active offer;
        /// AcceptOffer passes the accepted offer's id.
        /// </summary>
        private void ReturnOtherOffers(Guid listingId, Guid except)
        {
            foreach (var offer in Offers.Where(value => value.Active && value.ListingId == listingId && value.Id != except).ToList())
            {
                offer.Active = false;
                // The offer's stored seller becomes the claim's shop owner and the buyer gets the
                // item back.
                AddClaim(offer.Seller, offer.Buyer, offer.Item);
            }
        }

        private void AddClaim(long shopOwner, long recipient, ItemBlob item)
        {
            Claims.Add(new Claim { Id = Guid.NewGuid(), ShopOwner = shopOwner, Recipient = recipient, Item = item });
        }

        /// <summary>
        /// Splits the amount into claims of at most one full coin stack each. With a hypothetical
        /// maximum of 50, an amount of 120 becomes 50, 50 and 20; an amount of zero or less adds
        /// nothing.
        /// </summary>
        private void AddCoins(long shopOwner, long recipient, int amount)
        {
            var prefab = ObjectDB.instance.GetItemPrefab("Coins");
            if (prefab == null) throw new InvalidDataException("Coin item is unavailable");
            var max = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            var source = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            source.m_dropPrefab = prefab;
            while (amount > 0)
            {
                var next = Math.Min(amount, max);
                // Built as a one-item blob from the cloned coin data, then its Stack is set to
                // this chunk's size.
                var coins = ItemBlob.FromItem(source, 1);
                coins.Stack = next;
                AddClaim(shopOwner, recipient, coins);
                amount -= next;
            }
        }
    }
}
