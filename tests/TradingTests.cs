/*
 * Drives the player market through the market window as a player would. Login switches the local
 * player by name. Each test then checks the status line, the screen text and inventory counts.
 * RagnarPosts is the shared setup: Ragnar gets 30 Wood, builds a stall and posts 10 of them at a
 * price. That leaves 20 Wood when the listing succeeds and 30 when it is refused.
 */
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using ValheimMarket;
using Xunit;

namespace Tests
{
    /// <summary>The player market's jobs, driven through the market window as a player drives it.</summary>
    public class TradingTests : GameTest
    {
        /// <summary>Ragnar builds a stall and posts 10 Wood for the price; the window stays open.</summary>
        private Player RagnarPosts(string price = "25")
        {
            var player = Boot();
            StandInGame.Give("Wood", 30);
            BuildStall(player);
            Open();
            Post("Wood", "10", price);
            return player;
        }

        [Fact]
        public void PostingAListingTakesTheItemsAndShowsIt()
        {
            RagnarPosts();
            Assert.Equal("Listing posted", Status);
            Assert.Equal(20, Count("Wood"));
            Assert.Contains("YOUR LISTINGS\nWood\n10 for 25 coins\n[Cancel]", Ui.Screen());
        }

        [Fact]
        public void PostingRefusesWrongInputWithTheCodesMessages()
        {
            // A price of 0 is refused and no Wood is taken.
            RagnarPosts("0");
            Assert.Equal("Gold price must be 1–1,000,000", Status);
            Assert.Equal(30, Count("Wood"));
            Click("Post listing");
            Assert.Equal("Select an item", Status);
            // The quantity field gets text that is not a number.
            Click("Wood"); Type(1, "ten"); Click("Post listing");
            Assert.Equal("Enter valid numbers", Status);
            // 31 is more Wood than the 30 held.
            Click("Wood"); Type(1, "31"); Type(2, "5"); Click("Post listing");
            Assert.Equal("Select an unequipped item and valid quantity", Status);
            // Because the zero-price listing failed, these 20 one-Wood listings fill the shop. The
            // 21st is refused, and 30 − 20 = 10 Wood remain.
            for (int i = 0; i < 20; i++) Post("Wood", "1", "5");
            Post("Wood", "1", "5");
            Assert.Equal("Shop is full (20 listings)", Status);
            Assert.Equal(10, Count("Wood"));

            // Bjorn has no stall of his own, so My Shop only tells him to visit one he built.
            Login("Bjorn");
            Open();
            Click("My Shop");
            Assert.Contains("Visit a stall you built to manage your shop.", Ui.Screen());
        }

        [Fact]
        public void BrowseListsTheShopsLoadsAnotherAndSearches()
        {
            RagnarPosts();
            StandInGame.Give("Stone", 5);
            Post("Stone", "5", "7");
            var bjorn = Login("Bjorn");
            // Bjorn moves away before building, so his stall is separate from Ragnar's.
            bjorn.Move(new Vector3(60f, 0f, 30f));
            Frames();
            StandInGame.Give("Flint", 3);
            BuildStall(bjorn);
            Open();
            Post("Flint", "3", "9");
            Click("Browse");
            // The number in brackets is each shop's listing count: Ragnar's Wood and Stone,
            // Bjorn's Flint.
            Assert.Contains("[Ragnar  (2)]", Ui.Screen());
            Assert.Contains("[Bjorn  (1)]", Ui.Screen());
            Click("Ragnar");
            var screen = Ui.Screen();
            Assert.Contains("Visit this stall near 20, 32 to trade or collect.", screen);
            Assert.Contains("Wood\n×10", screen);
            Assert.Contains("Stone\n×5", screen);
            // Typing "sto" into the search field filters Ragnar's listings down to Stone.
            Type(1, "sto");
            Frames();
            Assert.DoesNotContain("Wood\n×10", Ui.Screen());
            Assert.Contains("Stone\n×5", Ui.Screen());
        }

        [Fact]
        public void BuyingPaysTheSellerAtHisStallInCoinStacks()
        {
            RagnarPosts("1500");
            Login("Bjorn");
            // 999 + 400 = 1399 coins, short of the 1500 price, so the buy is refused and nothing
            // is taken.
            StandInGame.Give("Coins", 999); StandInGame.Give("Coins", 400);
            Open();
            Click("Buy");
            Assert.Equal("Not enough coins", Status);
            Assert.Equal(1399, Count("Coins"));
            StandInGame.Give("Coins", 200);
            // With 1599 coins the buy goes through, leaving 99 and delivering the 10 Wood.
            Click("Buy");
            Assert.Equal(99, Count("Coins"));
            Assert.Equal(10, Count("Wood"));
            Assert.Contains("No listings here yet", Ui.Screen());

            Login("Ragnar");
            Open();
            // The 1500 coins paid reach Ragnar when he opens the window, split into stacks of 999
            // and 501.
            Assert.Equal(new[] { 999, 501 }, Player.m_localPlayer.GetInventory().GetAllItems().Where(x => x.m_shared.m_name == "Coins").Select(x => x.m_stack));
        }

        [Fact]
        public void AnOfferIsSentAndAcceptedAndTheOtherOffersGoBack()
        {
            RagnarPosts();
            // Each buyer offers 5 of 8 items for the Wood listing, so 3 stay with each until the
            // offer is settled.
            foreach (var (buyer, item) in new[] { ("Bjorn", "Stone"), ("Ulf", "Flint") })
            {
                Login(buyer);
                StandInGame.Give(item, 8);
                Open();
                Click("Offer item");
                Click(item); Type(1, "5"); Click("Send offer");
                Assert.Equal("Offer sent", Status);
                Assert.Equal(3, Count(item));
                Assert.Contains(buyer + " offers ×5 for Wood", Ui.Screen());
            }
            Login("Ragnar");
            Open();
            Click("Offers");
            Assert.Contains("Bjorn offers ×5 for Wood", Ui.Screen());
            // Accepting Bjorn's offer gives Ragnar 5 Stone and Bjorn the 10 Wood, and Ulf's 5
            // Flint go back so he has 8 again.
            Click("Accept");
            Assert.Equal(5, Count("Stone"));
            Login("Bjorn");
            Open();
            Assert.Equal(10, Count("Wood"));
            Login("Ulf");
            Open();
            Assert.Equal(8, Count("Flint"));
        }

        [Fact]
        public void ARejectedOfferGoesBackToTheBuyer()
        {
            RagnarPosts();
            Login("Bjorn");
            StandInGame.Give("Stone", 8);
            Open();
            Click("Offer item"); Click("Stone"); Type(1, "8"); Click("Send offer");
            Login("Ragnar");
            Open();
            Click("Offers"); Click("Reject");
            Assert.Equal("Offer rejected", Status);
            // Rejecting gives Ragnar nothing; all 8 Stone return to Bjorn.
            Assert.Equal(0, Count("Stone"));
            Login("Bjorn");
            Open();
            Assert.Equal(8, Count("Stone"));
        }

        [Fact]
        public void CancellingReturnsTheListingItsOffersAndAnOffer()
        {
            RagnarPosts();
            StandInGame.Give("Stone", 4);
            Post("Stone", "4", "3");
            Login("Bjorn");
            StandInGame.Give("Flint", 6);
            Open();
            Click("Offer item"); Click("Flint"); Type(1, "2"); Click("Send offer");
            // The second Offer item button targets the Stone listing. After offers of 2 and 4
            // Flint, Bjorn has 0 left, and cancelling the second offer returns 4.
            Click("Browse"); Click("Offer item", 2); Click("Flint"); Type(1, "4"); Click("Send offer");
            Click("Cancel", 2);
            Assert.Equal(4, Count("Flint"));
            Login("Ragnar");
            Open();
            // Cancelling the Wood listing returns its 10 Wood to Ragnar's 20 and sends Bjorn's
            // 2-Flint offer back, so Bjorn has 6 again.
            Click("My Shop"); Click("Cancel");
            Assert.Equal(30, Count("Wood"));
            Login("Bjorn");
            Open();
            Assert.Equal(6, Count("Flint"));
        }

        [Fact]
        public void CollectDeliversWhatWaitsAndKeepsItWhileTheInventoryIsFull()
        {
            RagnarPosts();
            Login("Bjorn");
            StandInGame.Give("Coins", 50);
            // Single hammers fill the inventory so the bought Wood cannot be delivered.
            for (int i = 0; i < 31; i++) StandInGame.Give("Hammer", 1);
            Open();
            Click("Buy");
            Assert.Equal("Inventory is full", Status);
            Click("Collect");
            // The undelivered Wood waits in the Collect view.
            Assert.Contains("×10  •  Wood\n[Collect]", Ui.Screen());
            // Freeing one slot lets the second Collect button deliver all 10 Wood.
            Player.m_localPlayer.GetInventory().RemoveItem("Hammer", 1);
            Click("Collect", 2);
            Assert.Equal("Collected", Status);
            Assert.Equal(10, Count("Wood"));
            Assert.Contains("Nothing to collect", Ui.Screen());
        }
    

        [Fact]
        public void TheMarketIsReadBackAndABadSaveIsNotLoaded()
        {
            RagnarPosts();
            Login("Ragnar");
            Open();
            Click("My Shop");
            Assert.Contains("YOUR LISTINGS\nWood\n10 for 25 coins", Ui.Screen());
            // The market save for this world is overwritten with a short byte array, and the next
            // login reports the save as unavailable instead of loading it.
            File.WriteAllBytes(Path.Combine(Folder, "config", "ValheimMarket", ZNet.WorldUID + ".market"), new byte[] { 2, 0, 0, 0, 0, 0, 0, 0 });
            Login("Ragnar");
            Open();
            Assert.Contains("Market save is unavailable", Ui.Screen());
        }
    }
}
