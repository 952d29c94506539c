/*
 * Drives MarketStore, ItemBlob and MarketCodec directly, with no window or network. Each refusal
 * surfaces as an InvalidDataException whose message is compared, while a repeat of a request id
 * returns a message string instead. Reopening the store shows that completed purchases and claims
 * persist.
 */
using System;
using System.IO;
using ValheimMarket;
using Xunit;

namespace Tests
{
    /// <summary>The rules that trading rests on: the store's refusals and repeats, item blobs and the codec's limits.</summary>
    public class RuleTests : GameTest
    {
        /// <summary>
        /// Runs the action and returns the message of the InvalidDataException it must throw; any
        /// other outcome fails the test.
        /// </summary>
        private static string Refusal(Func<string> action) { return Assert.Throws<InvalidDataException>(() => action()).Message; }

        [Fact]
        public void TheStoreRefusesWhatItsRulesForbidAndAppliesARepeatOnce()
        {
            Boot();
            var store = MarketStore.Open(1L);
            var posted = Guid.NewGuid();
            // The arguments are the request id, seller id 10, seller name, 5 Wood and a price of
            // 30; sending the same id again gives Already posted rather than a second listing.
            Assert.Equal("Listing posted", store.CreateListing(posted, 10, "Ragnar", Blob("Wood", 5), 30));
            Assert.Equal("Already posted", store.CreateListing(posted, 10, "Ragnar", Blob("Wood", 5), 30));
            var listing = Assert.Single(store.Listings).Id;
            Assert.Equal("You cannot buy your own listing", Refusal(() => store.Buy(Guid.NewGuid(), listing, 10, 30)));
            // Buyer 20 quoting 29 against the listed 30 is refused.
            Assert.Equal("Price changed", Refusal(() => store.Buy(Guid.NewGuid(), listing, 20, 29)));
            Assert.Equal("You cannot offer on your own listing", Refusal(() => store.MakeOffer(Guid.NewGuid(), listing, 10, "Ragnar", Blob("Stone", 1))));
            // Ten offers from player 20 are accepted; an eleventh is refused.
            for (int i = 0; i < 10; i++) store.MakeOffer(Guid.NewGuid(), listing, 20 + i, "Bjorn", Blob("Stone", 1));
            Assert.Equal("This listing has too many offers", Refusal(() => store.MakeOffer(Guid.NewGuid(), listing, 40, "Ulf", Blob("Stone", 1))));
            var offer = store.Offers[0].Id;
            Assert.Equal("This is not your offer to reject", Refusal(() => store.RejectOffer(Guid.NewGuid(), offer, 20)));
            Assert.Equal("This is not your offer", Refusal(() => store.CancelOffer(Guid.NewGuid(), offer, 10)));
            Assert.Equal("This is not your listing", Refusal(() => store.CancelListing(Guid.NewGuid(), listing, 20)));
            // A Hammer of quality 4 cannot be listed.
            var upgraded = Blob("Hammer", 1); upgraded.Quality = 4;
            Assert.Equal("Unsupported item or stack", Refusal(() => store.CreateListing(Guid.NewGuid(), 10, "Ragnar", upgraded, 5)));

            var bought = Guid.NewGuid();
            // Buying clears every offer on the listing and leaves twelve claims.
            store.Buy(bought, listing, 20, 30);
            Assert.Empty(store.Offers);
            Assert.Equal(12, store.Claims.Count);
            // A fresh Open of store 1 reads back the completed purchase and the claims, and a
            // repeat of that purchase returns a message instead of buying again.
            var reopened = MarketStore.Open(1L);
            Assert.True(reopened.WasCompleted(bought));
            Assert.Equal(12, reopened.Claims.Count);
            Assert.Equal("Purchase already completed", reopened.Buy(bought, listing, 20, 30));
        }

        [Fact]
        public void ASaveWithABadJournalCountIsNotLoaded()
        {
            Boot();
            // Writes a store file for id 2 whose last written count is -1; opening it must fail
            // with the journal message.
            File.WriteAllBytes(Path.Combine(Folder, "config", "ValheimMarket", "2.market"), MarketCodec.Encode(w => { w.Write(1); w.Write(0); w.Write(0); w.Write(0); w.Write(-1); }));
            Assert.Equal("Invalid transaction journal", Assert.Throws<InvalidDataException>(() => MarketStore.Open(2L)).Message);
        }

        [Fact]
        public void ItemBlobsKeepTheirLimits()
        {
            Boot();
            // An amount of 0 fails as the blob is made, while 51 Wood is made and only fails
            // validation.
            Assert.Throws<InvalidDataException>(() => Blob("Wood", 0));
            Assert.Throws<InvalidDataException>(() => Blob("Wood", 51).Validate());
            var rune = Blob("Stone", 2);
            // A custom value of 4093 characters fails and one of 4092 passes; the round trip
            // through the codec keeps its full length and the stack of 2.
            rune.CustomData["rune"] = new string('x', 4093);
            Assert.Throws<InvalidDataException>(() => rune.Validate());
            rune.CustomData["rune"] = new string('x', 4092);
            rune.Validate();
            var copy = MarketCodec.Decode(MarketCodec.Encode(rune.Write), ItemBlob.Read).ToItem();
            Assert.Equal(4092, copy.m_customData["rune"].Length);
            Assert.Equal(2, copy.m_stack);
            Assert.Throws<InvalidDataException>(() => new ItemBlob { Prefab = "Gold" }.ToItem());
            // Overwrites the last four bytes of a written blob with 257, which must make decoding
            // fail.
            var tooMany = MarketCodec.Encode(w => { new ItemBlob { Prefab = "Wood" }.Write(w); w.Seek(-4, SeekOrigin.End); w.Write(257); });
            Assert.Throws<InvalidDataException>(() => MarketCodec.Decode(tooMany, ItemBlob.Read));
        }

        [Fact]
        public void TheCodecRefusesBadCountsAndShortIds()
        {
            // List counts of -1 and 10001 are both refused.
            Assert.Throws<InvalidDataException>(() => MarketCodec.Decode(MarketCodec.Encode(w => w.Write(-1)), r => MarketCodec.ReadList(r, x => x.ReadInt32())));
            Assert.Throws<InvalidDataException>(() => MarketCodec.Decode(MarketCodec.Encode(w => w.Write(10001)), r => MarketCodec.ReadList(r, x => x.ReadInt32())));
            // Fifteen bytes are one short of a 16-byte Guid, so reading it runs off the end.
            Assert.Throws<EndOfStreamException>(() => MarketCodec.Decode(new byte[15], MarketCodec.ReadGuid));
        }
    }
}
