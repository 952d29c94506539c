/*
 * Gives 15 Wood, builds a stall and uses it: the builder becomes its owner, its hover text offers
 * the market, and the window opens on the tab row with an empty shop and the ready status.
 */
using StandIn;
using ValheimMarket;
using Xunit;

namespace Tests
{
    public class MarketWindowTests : GameTest
    {
        [Fact]
        public void BuiltStallOpensTheMarketWithThePlayersShop()
        {
            var player = Boot();
            Assert.True(StandInGame.Give("Wood", 15));
            var stall = BuildStall(player).GetComponent<MarketStall>();
            Assert.Equal(player.GetPlayerID(), stall.OwnerId);
            Assert.Contains("Open market", stall.GetHoverText());
            Assert.True(stall.Interact(player, false, false));
            var screen = Ui.Screen();
            Assert.Contains("[Browse] [Edda] [My Shop] [Offers] [Collect]", screen);
            Assert.Contains("[Your shop  (0)]", screen);
            Assert.EndsWith("Market ready", screen);
        }
    }
}
