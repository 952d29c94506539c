/*
 * Checks that a Market Stall takes no damage or wear, that only its builder can remove it, and
 * that an open market window holds movement, camera and cursor until it closes and the mouse is
 * released.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using ValheimMarket;
using Xunit;

namespace Tests
{
    /// <summary>Stalls are protected, and the market window owns the input while it is open.</summary>
    public class ProtectionTests : GameTest
    {
        [Fact]
        public void OnlyTheBuilderRemovesAStallAndItNeitherBreaksNorWears()
        {
            var ragnar = Boot();
            var stall = BuildStall(ragnar).GetComponent<WearNTear>();
            var chest = Build(ragnar, "Chest").GetComponent<WearNTear>();
            // The same 30-point hit lands on the stall and on a chest, followed by 30 seconds of
            // running; the chest's drop to between 60 and 68 shows the hits landed, while the
            // stall stays at 100.
            ragnar.Attack(stall.gameObject, 30f); Frames();
            ragnar.Attack(chest.gameObject, 30f); Frames();
            StandInGame.Run(30f);
            Assert.Equal(100f, stall.GetHealth());
            Assert.InRange(chest.GetHealth(), 60f, 68f);

            var bjorn = Login("Bjorn");
            var stallObject = NearestStall();
            // Another player cannot remove the stall by hand, and a remove request from his peer
            // leaves it standing as well.
            Assert.False(bjorn.RemovePiece(stallObject));
            Assert.Equal("[Message Center] Can't remove this", StandInGame.Output.Last());
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 555, m_playerID = bjorn.GetPlayerID(), m_playerName = "Bjorn" });
            stallObject.GetComponent<WearNTear>().RPC_Remove(555);
            Frames();
            Assert.True(stallObject != null);

            var ragnarAgain = Login("Ragnar");
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = 556, m_playerID = ragnarAgain.GetPlayerID(), m_playerName = "Ragnar" });
            var unowned = BuildStall(ragnarAgain);
            // With its creator cleared to 0, a stall resists even Ragnar's remove request, while
            // his first stall can still be removed.
            unowned.GetComponent<Piece>().SetCreator(0L);
            unowned.GetComponent<WearNTear>().RPC_Remove(556);
            Frames();
            Assert.True(unowned != null);
            var own = UnityEngine.Object.FindObjectsByType<MarketStall>(FindObjectsSortMode.None).Single(x => x.gameObject != unowned).gameObject;
            Assert.True(ragnarAgain.RemovePiece(own));
            Frames();
            // Unity's overloaded comparison treats a destroyed object as null, so this checks that
            // the removal happened.
            Assert.True(own == null);
        }

        [Fact]
        public void TheOpenWindowHoldsTheInputUntilTheMouseIsReleased()
        {
            var player = Boot();
            var stall = BuildStall(player);
            var start = player.transform.position;
            Open();
            player.Move(start + new Vector3(1f, 0f, 0f));
            UnityEngine.Input.SetAxis("Mouse X", 15f);
            Frames();
            Assert.Equal(start, player.transform.position);
            Assert.Equal(0f, GameCamera.instance.m_yaw);
            Assert.True(Cursor.visible);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // Escape closes the window while the left button is held, but movement stays blocked
            // until the button is released.
            UnityEngine.Input.SetMouseButton(0, true);
            UnityEngine.Input.PressKey(KeyCode.Escape);
            Frames();
            Assert.False(Ui.IsOpen);
            player.Move(start + new Vector3(1f, 0f, 0f));
            Frames();
            Assert.Equal(start, player.transform.position);
            UnityEngine.Input.SetMouseButton(0, false);
            Frames();
            player.Move(start + new Vector3(1f, 0f, 0f));
            UnityEngine.Input.SetAxis("Mouse X", 15f);
            Frames();
            Assert.Equal(start + new Vector3(1f, 0f, 0f), player.transform.position);
            Assert.Equal(15f, GameCamera.instance.m_yaw);
            Assert.False(Cursor.visible);

            Open();
            // Standing 9.5 m from the stall closes the window.
            player.transform.position = stall.transform.position + new Vector3(9.5f, 0f, 0f);
            Frames();
            Assert.False(Ui.IsOpen);
            player.transform.position = start;
            Open();
            // Destroying the stall closes the window within two frames.
            UnityEngine.Object.Destroy(stall);
            Frames(2);
            Assert.False(Ui.IsOpen);
        }
    }
}
