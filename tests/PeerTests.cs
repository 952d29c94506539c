/*
 * Plays the remote side of the market by hand: requests and grants go in through
 * ZRoutedRpc.Deliver as chunked packages, and what the mod sends back is read from the outbox and
 * joined again by Sent. Client tests rejoin Ragnar as a non-host with a peer of uid 1 added as the
 * server; host tests add Ulf as a peer with a player id, a name and a position near the stall. The
 * cases cover resends and repeats, refused deposits and purchases, grants from the wrong peer, a
 * damaged journal and malformed chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using StandIn;
using UnityEngine;
using ValheimMarket;
using Xunit;

namespace Tests
{
    /// <summary>The market between peers: a client of a remote server, and other peers of the host. The test plays the remote side from the outbox.</summary>
    public class PeerTests : GameTest
    {
        /// <summary>
        /// ServerUid is the peer that client requests go to and grants are taken from; UlfUid is
        /// the other player whose requests the tests fake.
        /// </summary>
        private const long ServerUid = 1L, UlfUid = 777L;
        /// <summary>
        /// The remote procedure name every chunk is delivered under.
        /// </summary>
        private const string Rpc = "VM_MarketChunk_1";

        /// <summary>Ragnar builds a stall as host, then joins again as a client of the remote server with 30 Wood.</summary>
        private MarketStall RagnarJoinsAsClient()
        {
            var ragnar = Boot();
            StandInGame.Give("Wood", 30);
            BuildStall(ragnar);
            // Leaving and joining with false puts the same character back as a client, near the
            // stall built while hosting.
            StandInGame.Leave();
            StandInGame.Join("Ragnar", false);
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = ServerUid });
            return NearestStall().GetComponent<MarketStall>();
        }

        private static ItemDrop.ItemData Item(string name) { return Player.m_localPlayer.GetInventory().GetAllItems().First(x => x.m_shared.m_name == name); }

        private static ZPackage Chunk(byte[] data)
        {
            // A complete one-chunk message: a fresh 32-character hex id, index 0, count 1 and the
            // bytes, the same layout Sent reads back.
            var package = new ZPackage(); package.Write(Guid.NewGuid().ToString("N")); package.Write(0); package.Write(1); package.Write(data);
            return package;
        }

        /// <summary>The whole messages sent to the peer, put back together from their chunks, which leave the outbox.</summary>
        private static List<byte[]> Sent(long peer)
        {
            // Each package for the peer is re-read from its byte array as id, index, count and
            // part.
            var chunks = ZRoutedRpc.instance.Outbox.Where(x => x.Target == peer).Select(x => new ZPackage(x.Package.GetArray()))
                .Select(x => (Id: x.ReadString(), Index: x.ReadInt(), Count: x.ReadInt(), Part: x.ReadByteArray())).ToList();
            // Removing them means a later call sees only what was sent since, which the tests use
            // to count resends and acks.
            ZRoutedRpc.instance.Outbox.RemoveAll(x => x.Target == peer);
            // Parts are grouped by message id and joined in index order, so chunks that arrive out
            // of order still give the whole message; the count field is read but not checked.
            return chunks.GroupBy(x => x.Id).Select(x => x.OrderBy(c => c.Index).SelectMany(c => c.Part).ToArray()).ToList();
        }

        /// <summary>The text of the first result among the messages sent to the peer.</summary>
        private static string Result(long peer)
        {
            // The first byte of each message is its kind; only the first Result is decoded.
            var result = Sent(peer).First(x => x[0] == (byte)WireKind.Result);
            // Skips the 21 bytes ahead of the success flag, then prefixes the reason with ok or
            // refused, the form the assertions compare.
            return MarketCodec.Decode(result, r => { r.ReadBytes(21); return (r.ReadBoolean() ? "ok: " : "refused: ") + r.ReadString(); });
        }

        /// <summary>A request as the remote player's MarketClient builds it.</summary>
        private static byte[] Request(Guid id, MarketAction action, MarketStall stall, long shopOwner, Guid entity, int number, ItemBlob item)
        {
            // Calls the private static BuildRequest through reflection, so the bytes are those a
            // real client builds for that stall id, shop owner, entity, number and item.
            return (byte[])typeof(MarketClient).GetMethod("BuildRequest", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { id, action, stall.Id, shopOwner, entity, number, item });
        }

        [Fact]
        public void AnUnansweredRequestGoesOutAgainAndARepeatIsAppliedOnce()
        {
            var stall = RagnarJoinsAsClient();
            // Posting 10 Wood at 25 takes the wood at once, 30 down to 20, before any answer
            // arrives.
            MarketPlugin.Client.Submit(MarketAction.CreateListing, stall.Id, stall.OwnerId, Guid.Empty, 25, Item("Wood"), 10);
            Assert.Equal(20, Count("Wood"));
            var first = ZRoutedRpc.instance.Outbox.Single();
            // With no reply, nothing is resent within 7.5 seconds, but by 8.5 seconds a second
            // copy has gone out with identical bytes.
            StandInGame.Run(7.5f);
            Assert.Single(ZRoutedRpc.instance.Outbox);
            StandInGame.Run(1f);
            var sent = Sent(ServerUid);
            Assert.Equal(2, sent.Count);
            Assert.Equal(sent[0], sent[1]);

            StandInGame.Leave();
            // Back as host, My Shop already shows the listing of 10 for 25.
            StandInGame.Join("Ragnar");
            Open();
            Click("My Shop");
            Assert.Contains("YOUR LISTINGS\nWood\n10 for 25 coins\n[Cancel]", Ui.Screen());
            // Replaying the first package must count as a repeat: the status reads Already
            // processed, one listing remains and the wood stays at 20.
            ZRoutedRpc.instance.Deliver(ZNet.GetUID(), first.Method, first.Package);
            Assert.Equal("Already processed", Status);
            Assert.Single(Ui.Screen().Split('\n'), x => x == "10 for 25 coins");
            Assert.Equal(20, Count("Wood"));
        }

        [Fact]
        public void ARefusedDepositComesBackAndWaitsWhileTheInventoryIsFull()
        {
            var stall = RagnarJoinsAsClient();
            MarketPlugin.Client.Submit(MarketAction.CreateListing, stall.Id, stall.OwnerId, Guid.Empty, 25, Item("Wood"), 30);
            var request = Sent(ServerUid).Single();
            // Thirty-two Hammers fill the inventory, so the returned Wood has no room.
            for (int i = 0; i < 32; i++) StandInGame.Give("Hammer", 1);
            // The server's refusal is built by hand, copying the 16 bytes at offset 5 of the sent
            // request so that it answers that request.
            var refusal = MarketCodec.Encode(w => { w.Write((byte)WireKind.Result); w.Write(MarketCodec.Protocol); w.Write(request, 5, 16); w.Write(false); w.Write("Shop is full (20 listings)"); });
            ZRoutedRpc.instance.Deliver(ServerUid, Rpc, Chunk(refusal));
            // While the inventory is full, the refused 30 Wood waits instead of arriving; freeing
            // one slot lets all of it come back on the next frame.
            Frames();
            Assert.Equal(0, Count("Wood"));
            Player.m_localPlayer.GetInventory().RemoveItem("Hammer", 1);
            Frames();
            Assert.Equal(30, Count("Wood"));
            // A refused request is settled: nine more seconds, past the resend time seen above,
            // send nothing.
            StandInGame.Run(9f);
            Assert.Empty(ZRoutedRpc.instance.Outbox);
        }

        [Fact]
        public void APurchaseRefusedByTheServerGivesTheCoinsBack()
        {
            var ragnar = Boot();
            StandInGame.Give("Wood", 30);
            BuildStall(ragnar);
            Open();
            // Ragnar hosts and lists 10 Wood for 1500.
            Post("Wood", "10", "1500");
            Login("Bjorn");
            // Bjorn gets 999 + 501 = 1500 coins, the listing's price, and opens the stall, so his
            // snapshot holds the listing.
            StandInGame.Give("Coins", 999); StandInGame.Give("Coins", 501);
            Open();
            var stall = NearestStall().GetComponent<MarketStall>();
            var listing = MarketPlugin.Client.Snapshot.Listings.Single().Id;
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = UlfUid, m_playerID = 42, m_playerName = "Ulf", m_refPos = stall.transform.position, m_characterID = new ZDOID(UlfUid, 1) });
            // Ulf, a peer standing at the stall, buys the same listing first at 1500.
            ZRoutedRpc.instance.Deliver(UlfUid, Rpc, Chunk(Request(Guid.NewGuid(), MarketAction.Buy, stall, ragnar.GetPlayerID(), listing, 1500, null)));
            Assert.Equal("ok: Purchased. Delivering your item to inventory", Result(UlfUid));
            // Bjorn's Buy now points at a sold listing: the status sends him to the selling stall,
            // all 1500 coins are back and no Wood arrived.
            Click("Buy");
            Assert.Equal("Visit the selling stall", Status);
            Assert.Equal(1500, Count("Coins"));
            Assert.Equal(0, Count("Wood"));
        }

        [Fact]
        public void AnotherPeersRequestIsHandledForItsPlayerUnlessItIsTooFar()
        {
            var ragnar = Boot();
            StandInGame.Give("Wood", 30);
            var stall = BuildStall(ragnar).GetComponent<MarketStall>();
            Open();
            Post("Wood", "10", "25");
            var listing = MarketPlugin.Client.Snapshot.Listings.Single().Id;
            // Ulf stands 1 m from the stall, and his offer is shown under his own name.
            var ulf = new ZNetPeer { m_uid = UlfUid, m_playerID = 42, m_playerName = "Ulf", m_refPos = stall.transform.position + new Vector3(1f, 0f, 0f), m_characterID = new ZDOID(UlfUid, 1) };
            ZNet.instance.GetPeers().Add(ulf);
            var stone = ObjectDB.instance.GetItemPrefab("Stone").GetComponent<ItemDrop>().m_itemData.Clone();
            // A 3600-character custom value makes the offer too large for one chunk, so Send
            // splits it into two.
            stone.m_stack = 5; stone.m_customData["rune"] = new string('x', 3600);
            var offer = Request(Guid.NewGuid(), MarketAction.MakeOffer, stall, ragnar.GetPlayerID(), listing, 0, ItemBlob.FromItem(stone, 5));

            MarketTransport.Send(UlfUid, offer);
            var chunks = ZRoutedRpc.instance.Outbox.ToList();
            ZRoutedRpc.instance.Outbox.Clear();
            Assert.Equal(2, chunks.Count);
            // Delivering the chunks last-first shows the receiver joins them by index, not by
            // arrival order.
            foreach (var chunk in Enumerable.Reverse(chunks)) ZRoutedRpc.instance.Deliver(UlfUid, chunk.Method, chunk.Package);
            Assert.Equal("ok: Offer sent", Result(UlfUid));
            Open(); Click("Offers");
            Assert.Contains("Ulf offers ×5 for Wood", Ui.Screen());

            var buy = Request(Guid.NewGuid(), MarketAction.Buy, stall, ragnar.GetPlayerID(), listing, 25, null);
            // A Buy request missing its last byte fails to read, and the reader's end-of-stream
            // message comes back as the refusal.
            ZRoutedRpc.instance.Deliver(UlfUid, Rpc, Chunk(buy.Take(buy.Length - 1).ToArray()));
            Assert.StartsWith("refused: Unable to read beyond the end", Result(UlfUid));
            // At 9 m instead of 1 m, the same Buy is refused for distance.
            ulf.m_refPos = stall.transform.position + new Vector3(9f, 0f, 0f);
            ZRoutedRpc.instance.Deliver(UlfUid, Rpc, Chunk(Request(Guid.NewGuid(), MarketAction.Buy, stall, ragnar.GetPlayerID(), listing, 25, null)));
            Assert.Equal("refused: Move closer to the market stall", Result(UlfUid));
        }

        [Fact]
        public void TheClientTakesAGrantOnceAndOnlyFromTheServer()
        {
            RagnarJoinsAsClient();
            var claim = Guid.NewGuid();
            var blob = ItemBlob.FromItem(Item("Wood"), 5);
            var grant = MarketCodec.Encode(w => { w.Write((byte)WireKind.ClaimGrant); w.Write(MarketCodec.Protocol); MarketCodec.WriteGuid(w, claim); blob.Write(w); });
            // A grant from Ulf, who is not the server, is ignored: Wood stays at 30 and no ack is
            // sent.
            ZRoutedRpc.instance.Deliver(UlfUid, Rpc, Chunk(grant));
            Assert.Equal(30, Count("Wood"));
            Assert.Empty(ZRoutedRpc.instance.Outbox);
            // The same grant delivered twice from the server adds its 5 Wood only once, yet each
            // delivery gets a ClaimAck, two in all.
            ZRoutedRpc.instance.Deliver(ServerUid, Rpc, Chunk(grant));
            ZRoutedRpc.instance.Deliver(ServerUid, Rpc, Chunk(grant));
            Assert.Equal(35, Count("Wood"));
            var acks = Sent(ServerUid);
            Assert.Equal(2, acks.Count);
            Assert.All(acks, x => Assert.Equal(WireKind.ClaimAck, (WireKind)x[0]));
        }

        [Fact]
        public void AnUnreadableJournalIsReportedAndNothingIsResent()
        {
            var stall = RagnarJoinsAsClient();
            MarketPlugin.Client.Submit(MarketAction.CreateListing, stall.Id, stall.OwnerId, Guid.Empty, 25, Item("Wood"), 10);
            // The pending-request journal is kept under config/ValheimMarket, named by world uid
            // and player id with a .pending extension.
            var journal = Path.Combine(Folder, "config", "ValheimMarket", ZNet.WorldUID + "_" + Player.m_localPlayer.GetPlayerID() + ".pending");
            // Two damaged contents are tried: a bare four-byte integer, and the real journal cut
            // short by its last byte.
            foreach (var damaged in new[] { BitConverter.GetBytes(1001), File.ReadAllBytes(journal)[..^1] })
            {
                StandInGame.Leave();
                File.WriteAllBytes(journal, damaged);
                StandInGame.Output.Clear();
                StandInGame.Join("Ragnar", false);
                ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = ServerUid });
                Frames();
                // Each rejoin as client must log that the journal could not be read and send
                // nothing from it.
                Assert.Contains(StandInGame.Output, x => x.Contains("Market client journal could not be read"));
                Assert.Empty(ZRoutedRpc.instance.Outbox);
            }
        }

        [Fact]
        public void TheTransportDropsMalformedChunksAndRefusesHugeMessages()
        {
            var stall = BuildStall(Boot()).GetComponent<MarketStall>();
            var request = Request(Guid.NewGuid(), MarketAction.Snapshot, stall, 0, Guid.Empty, 0, null);
            // Four malformed chunks: an id that is not 32 characters, index 1 of a one-chunk
            // message, a count of 301, and a 3501-byte part; none gets an answer.
            foreach (var (id, index, count, size) in new[] { ("short", 0, 1, 10), (new string('a', 32), 1, 1, 10), (new string('b', 32), 0, 301, 10), (new string('c', 32), 0, 1, 3501) })
            {
                var package = new ZPackage(); package.Write(id); package.Write(index); package.Write(count); package.Write(new byte[size]);
                ZRoutedRpc.instance.Deliver(UlfUid, Rpc, package);
            }
            // Chunk 0 of 2 under one id, followed by index 1 under the same id claiming a count of
            // 3, is dropped too.
            var halves = new ZPackage(); halves.Write(new string('d', 32)); halves.Write(0); halves.Write(2); halves.Write(request);
            ZRoutedRpc.instance.Deliver(UlfUid, Rpc, halves);
            var changed = new ZPackage(); changed.Write(new string('d', 32)); changed.Write(1); changed.Write(3); changed.Write(request);
            ZRoutedRpc.instance.Deliver(UlfUid, Rpc, changed);
            Assert.Empty(ZRoutedRpc.instance.Outbox);
            // Only the well-formed single chunk reaches the market and gets a reply; Ulf was never
            // added as a peer in this test.
            ZRoutedRpc.instance.Deliver(UlfUid, Rpc, Chunk(request));
            Assert.Equal("refused: Player is not ready", Result(UlfUid));
            // Send throws on a message of 1048577 bytes, one over 1 MiB.
            Assert.Throws<InvalidDataException>(() => MarketTransport.Send(UlfUid, new byte[1048577]));
        }
    }
}
