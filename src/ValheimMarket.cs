/*
 * Splits market messages into chunks sent as routed RPCs, reassembles them on the receiving side,
 * and runs the server half of a stall-based marketplace. MarketTransport.Send cuts a byte message
 * into numbered chunks that share one random id, and Receive puts them back together per sender.
 * On the server, Request and ClaimAck messages go to MarketServer.Handle and all other kinds go to
 * the client handler. Handle checks the protocol, the store state, the player's distance to the
 * stall and shop ownership, then applies one store action. It replies with a Result, pending claim
 * grants and a fresh Snapshot. Collecting an item takes two steps: a ClaimGrant is sent to the
 * peer and recorded, and only a matching ClaimAck from that same peer marks the claim as
 * collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ValheimMarket
{
    internal static class MarketTransport
    {
        private const string Rpc = "VM_MarketChunk_1";
        private const int ChunkSize = 3500;
        /// <summary>
        /// Reassembly state for one message. Parts is sized from the first chunk's count, Count is
        /// how many distinct slots are filled, and Created is the age used for the 30-second purge.
        /// </summary>
        private sealed class Assembly { internal byte[][] Parts; internal int Count; internal DateTime Created = DateTime.UtcNow; }
        /// <summary>
        /// Keyed by "sender:id", so two peers that send the same message id never share an entry.
        /// </summary>
        private static readonly Dictionary<string, Assembly> incoming = new Dictionary<string, Assembly>();
        internal static void Register()
        {
            // Clearing first drops any half-built messages left from an earlier registration.
            incoming.Clear();
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, Receive);
        }
        internal static void Send(long peer, byte[] data)
        {
            if (data.Length > 1048576) throw new InvalidDataException("Market message is too large");
            // The "N" Guid format gives 32 hex characters, which is what Receive checks for. The
            // chunk count rounds up and is never below one, so 7001 bytes become (7001+3499)/3500
            // = 3 chunks of 3500, 3500 and 1 bytes, and empty data still goes out as a single
            // empty chunk.
            string id = Guid.NewGuid().ToString("N"); int count = Math.Max(1, (data.Length + ChunkSize - 1) / ChunkSize);
            for (int i = 0; i < count; ++i) {
                // Only the last chunk can be shorter than ChunkSize.
                int n = Math.Min(ChunkSize, data.Length - i * ChunkSize); byte[] part = new byte[n];
                Buffer.BlockCopy(data, i * ChunkSize, part, 0, n);
                ZPackage package = new ZPackage(); package.Write(id); package.Write(i); package.Write(count); package.Write(part);
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, Rpc, package);
            }
        }
        private static void Receive(long sender, ZPackage pkg)
        {
            try {
                string id = pkg.ReadString(); int index = pkg.ReadInt(), count = pkg.ReadInt(); byte[] part = pkg.ReadByteArray();
                // Drops chunks with bad headers instead of throwing. With at most 300 chunks of
                // 3500 bytes, one message can reach 1,050,000 bytes, which is why the joined
                // length is checked again below.
                if (id.Length != 32 || count < 1 || count > 300 || index < 0 || index >= count || part.Length > ChunkSize) return;
                string key = sender + ":" + id;
                // The first chunk that arrives, whatever its index, creates the entry and fixes
                // its slot count.
                if (!incoming.TryGetValue(key, out Assembly pending)) incoming[key] = pending = new Assembly { Parts = new byte[count][] };
                // A chunk whose count differs from the entry's throws the whole partial message
                // away.
                if (pending.Parts.Length != count) { incoming.Remove(key); return; }
                // A repeated index keeps the first copy and is not counted twice, so Count only
                // reaches count once every slot is filled.
                if (pending.Parts[index] == null) { pending.Parts[index] = part; ++pending.Count; }
                if (pending.Count != count) return;
                // The entry is removed before dispatch, so a late duplicate chunk starts a new
                // entry and can't trigger a second dispatch of the same message.
                incoming.Remove(key);
                using (MemoryStream stream = new MemoryStream()) {
                    foreach (byte[] item in pending.Parts) stream.Write(item, 0, item.Length);
                    byte[] data = stream.ToArray();
                    if (data.Length > 1048576) return;
                    // The first byte is the message kind. An empty message is read as kind 0.
                    WireKind kind = (WireKind)(data.Length == 0 ? 0 : data[0]);
                    // Only a server sends Request and ClaimAck to MarketServer. Every other kind,
                    // and every message on a client, goes to the client handler.
                    if (ZNet.instance != null && ZNet.instance.IsServer() &&
                        (kind == WireKind.Request || kind == WireKind.ClaimAck)) MarketPlugin.Server?.Handle(sender, data);
                    else MarketPlugin.Client?.Handle(sender, data);
                }
                // Runs only after a message has been fully assembled and dispatched. Any partial
                // message older than 30 seconds is then dropped, whoever sent it.
                foreach (string stale in incoming.Where(x => (DateTime.UtcNow - x.Value.Created).TotalSeconds > 30).Select(x => x.Key).ToList()) incoming.Remove(stale);
            } catch (Exception ex) { MarketPlugin.Instance.Log.LogWarning("Invalid market packet: " + ex.Message); }
        }
    }

    internal sealed class MarketServer
    {
        /// <summary>
        /// store stays null when Open throws, and failed is set after a storage error. In both
        /// cases requests are answered with "Market save is unavailable".
        /// </summary>
        private readonly MarketStore store; private readonly long worldId; private bool failed;
        /// <summary>
        /// Maps each claim id to the peer it was last granted to. A ClaimAck is accepted only from
        /// that peer.
        /// </summary>
        private readonly Dictionary<Guid, long> claimGrants = new Dictionary<Guid, long>();
        internal MarketServer(long worldId)
        {
            this.worldId = worldId;
            try { store = MarketStore.Open(worldId); }
            catch (Exception ex) { MarketPlugin.Instance.Log.LogError("Market save could not be loaded: " + ex); }
        }

        internal void Handle(long sender, byte[] data)
        {
            // Stays empty for non-Request kinds, which carry no request id. Any error reply then
            // echoes Guid.Empty.
            Guid requestId = Guid.Empty;
            // Set once the store may have changed. After that point an exception no longer sends a
            // failure Result and no longer marks the store as failed.
            bool completed = false;
            try {
                using (MemoryStream stream = new MemoryStream(data))
                using (BinaryReader r = new BinaryReader(stream)) {
                    // The request id is read before the version check, so a version mismatch is
                    // still answered against the right id.
                    WireKind kind = (WireKind)r.ReadByte(); int version = r.ReadInt32(); if (kind == WireKind.Request) requestId = MarketCodec.ReadGuid(r);
                    if (version != MarketCodec.Protocol) throw new InvalidDataException("Incompatible market mod version");
                    if (store == null || failed) { if (kind == WireKind.Request) SendResult(sender, requestId, false, "Market save is unavailable"); return; }
                    if (kind == WireKind.ClaimAck) {
                        Guid ack = MarketCodec.ReadGuid(r); long recipient = MarketPlugin.PlayerIdForSender(sender);
                        // Completes a collection only when this sender holds the current grant for
                        // the claim and maps to a player. Any other ack is ignored silently.
                        if (claimGrants.TryGetValue(ack, out long granted) && granted == sender && recipient != 0) {
                            // The shop owner is read before MarkCollected so the sender can then
                            // get a refreshed snapshot of that shop.
                            long owner = store.FindClaim(ack)?.ShopOwner ?? 0; store.MarkCollected(ack, recipient); completed = true; claimGrants.Remove(ack);
                            SendResult(sender, ack, true, "Collected"); if (owner != 0) SendSnapshot(sender, owner);
                        }
                        return;
                    }
                    if (kind != WireKind.Request) throw new InvalidDataException("Unknown market message");
                    // Fields are read in a fixed order: action, stall ZDOID (user id and uint id),
                    // selected seller, entity id, amount, and then an optional item behind a bool
                    // flag.
                    MarketAction action = (MarketAction)r.ReadByte(); ZDOID stallZdo = new ZDOID(r.ReadInt64(), r.ReadUInt32());
                    long selectedSeller = r.ReadInt64();
                    Guid entityId = MarketCodec.ReadGuid(r);
                    int amount = r.ReadInt32(); ItemBlob blob = r.ReadBoolean() ? ItemBlob.Read(r) : null;
                    long actor = MarketPlugin.PlayerIdForSender(sender); if (actor == 0) throw new InvalidDataException("Player is not ready");
                    ZDO station = RequireNearbyStall(sender, stallZdo);
                    bool isNpcStall = station.GetPrefab() == MarketPlugin.NpcStallPrefab.GetStableHashCode();
                    // An NPC stall's shop comes from WorldNpcManager. A player stall's shop is the
                    // stall's creator id.
                    long shopOwner = isNpcStall ? WorldNpcManager.ShopFor(station) : station.GetLong(ZDOVars.s_creator, 0);
                    if (isNpcStall && shopOwner == 0) throw new InvalidDataException("This trader is still preparing the stall");
                    // When the NPC merchant is disabled, players can still browse and collect at
                    // NPC stalls but can't trade there.
                    if (isNpcStall && !MarketPlugin.EnableNpcMerchant.Value && action != MarketAction.Snapshot && action != MarketAction.Collect) throw new InvalidDataException("NPC merchant is disabled on this server");
                    if (action == MarketAction.Snapshot) {
                        // A selected seller of 0 means the shop of the stall being used. Claim
                        // grants are sent only when the snapshot is for that stall's own shop.
                        long snapshotOwner = selectedSeller == 0 ? shopOwner : selectedSeller;
                        if (snapshotOwner == shopOwner) GrantClaims(sender, shopOwner, actor);
                        SendSnapshot(sender, snapshotOwner); return;
                    }
                    // A request id the store already reports as completed is not run again. The
                    // sender gets a success Result, its claims and a snapshot, so a resent request
                    // is answered without repeating the trade.
                    if (store.WasCompleted(requestId)) { completed = true; SendResult(sender, requestId, true, "Already processed"); GrantClaims(sender, shopOwner, actor); SendSnapshot(sender, shopOwner); return; }
                    // Collect skips the alive and hostile checks, so goods already owed can be
                    // picked up while the trader is gone.
                    if (isNpcStall && action != MarketAction.Collect && !WorldNpcManager.IsAliveAt(station)) throw new InvalidDataException("The trader will return after two in-game days");
                    if (isNpcStall && action != MarketAction.Collect && WorldNpcManager.IsHostileAt(station)) throw new InvalidDataException("Edda refuses to trade while hostile");
                    string result;
                    switch (action) {
                        case MarketAction.SellToNpc:
                            if (!isNpcStall || blob == null) throw new InvalidDataException("Visit Edda's stall with goods to sell");
                            result = store.SellToNpc(requestId, shopOwner, actor, blob); break;
                        case MarketAction.CreateListing:
                            if (isNpcStall || shopOwner != actor) throw new InvalidDataException("Only the shop owner may post here");
                            if (blob == null) throw new InvalidDataException("Select an item");
                            result = store.CreateListing(requestId, actor, MarketPlugin.PlayerNameForSender(sender), blob, amount); break;
                        case MarketAction.Buy:
                            // The NPC item is looked up by entity id in the stock generated for
                            // this world, game day and shop.
                            if (isNpcStall) result = store.BuyFromNpc(requestId, actor, NpcMerchant.Stock(worldId, WorldNpcManager.GameDay, shopOwner).FirstOrDefault(x => x.Id == entityId), amount);
                            else { RequireListingShop(entityId, shopOwner); result = store.Buy(requestId, entityId, actor, amount); }
                            break;
                        case MarketAction.MakeOffer:
                            if (isNpcStall) throw new InvalidDataException("Edda does not barter");
                            RequireListingShop(entityId, shopOwner);
                            if (blob == null) throw new InvalidDataException("Select an item");
                            result = store.MakeOffer(requestId, entityId, actor, MarketPlugin.PlayerNameForSender(sender), blob); break;
                        case MarketAction.AcceptOffer: RequireOfferShop(entityId, shopOwner); result = store.AcceptOffer(requestId, entityId, actor); break;
                        case MarketAction.RejectOffer: RequireOfferShop(entityId, shopOwner); result = store.RejectOffer(requestId, entityId, actor); break;
                        case MarketAction.CancelListing: RequireListingShop(entityId, shopOwner); result = store.CancelListing(requestId, entityId, actor); break;
                        case MarketAction.CancelOffer: RequireOfferShop(entityId, shopOwner); result = store.CancelOffer(requestId, entityId, actor); break;
                        case MarketAction.Collect:
                            Claim claim = store.FindClaim(entityId);
                            if (claim == null || claim.ShopOwner != shopOwner || claim.Recipient != actor) throw new InvalidDataException("This collection is unavailable");
                            // Collect changes nothing here. It only records a grant and sends the
                            // item, and the claim is marked collected when the ClaimAck comes
                            // back.
                            SendClaimGrant(sender, claim);
                            return;
                        default: throw new InvalidDataException("Unknown market action");
                    }
                    // After a successful action the sender gets the Result, any claims still
                    // waiting for it at this shop, and an updated snapshot.
                    completed = true; SendResult(sender, requestId, true, result); GrantClaims(sender, shopOwner, actor); SendSnapshot(sender, shopOwner);
                }
            } catch (Exception ex) {
                // Storage faults mark the server as failed for all later requests.
                // EndOfStreamException is left out because BinaryReader throws it for a truncated
                // message, not for a storage fault.
                if (!completed && ((ex is IOException && !(ex is EndOfStreamException)) || ex is UnauthorizedAccessException)) failed = true;
                MarketPlugin.Instance.Log.LogWarning("Market request failed: " + ex.Message);
                if (!completed) SendResult(sender, requestId, false, ex.Message);
            }
        }

        /// <summary>
        /// A listing that doesn't exist gives a null Seller, which never equals owner, so it throws
        /// the same error as a listing from another shop.
        /// </summary>
        private void RequireListingShop(Guid id, long owner) { if (store.FindListing(id)?.Seller != owner) throw new InvalidDataException("Visit the selling stall"); }
        private void RequireOfferShop(Guid id, long owner) { if (store.FindOffer(id)?.Seller != owner) throw new InvalidDataException("Visit the selling stall"); }

        /// <summary>
        /// Accepts only valid ZDOs whose prefab is a player stall or an NPC stall. For the host's
        /// own requests it uses the local player's position, and for remote peers their reference
        /// position. It rejects requests made more than 8 units from the stall.
        /// </summary>
        private ZDO RequireNearbyStall(long sender, ZDOID id)
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            if (zdo == null || !zdo.IsValid() || (zdo.GetPrefab() != MarketPlugin.StallPrefab.GetStableHashCode() && zdo.GetPrefab() != MarketPlugin.NpcStallPrefab.GetStableHashCode())) throw new InvalidDataException("Market stall is unavailable");
            Vector3 playerPosition;
            if (sender == ZNet.GetUID()) {
                if (Player.m_localPlayer == null) throw new InvalidDataException("Player is not ready");
                playerPosition = Player.m_localPlayer.transform.position;
            } else {
                ZNetPeer peer = ZNet.instance.GetPeer(sender);
                if (peer == null || peer.m_characterID.IsNone()) throw new InvalidDataException("Player is not ready");
                playerPosition = peer.m_refPos;
            }
            if (Vector3.Distance(playerPosition, zdo.GetPosition()) > 8f) throw new InvalidDataException("Move closer to the market stall");
            return zdo;
        }

        private List<ZDO> AllStalls()
        {
            List<ZDO> stalls = WorldNpcManager.All(MarketPlugin.StallPrefab); stalls.AddRange(WorldNpcManager.All(MarketPlugin.NpcStallPrefab)); return stalls;
        }

        private void GrantClaims(long peer, long shopOwner, long recipient)
        {
            // Grants every uncollected claim that this shop owes this recipient.
            foreach (Claim claim in store.Claims.Where(x => !x.Collected && x.ShopOwner == shopOwner && x.Recipient == recipient).ToList()) SendClaimGrant(peer, claim);
        }

        private void SendClaimGrant(long peer, Claim claim)
        {
            // A new grant for the same claim replaces the stored peer, so only the latest receiver
            // can acknowledge it.
            claimGrants[claim.Id] = peer;
            MarketTransport.Send(peer, MarketCodec.Encode(w => { w.Write((byte)WireKind.ClaimGrant); w.Write(MarketCodec.Protocol); MarketCodec.WriteGuid(w, claim.Id); claim.Item.Write(w); }));
        }

        private void SendSnapshot(long peer, long selectedOwner)
        {
            List<ZDO> stalls = AllStalls(); long actor = MarketPlugin.PlayerIdForSender(peer);
            // Uses the local player's position for the host, otherwise the peer's reference
            // position, and the origin if the peer is unknown. Distance sorting and the 9-unit
            // nearby-NPC check depend on it.
            Vector3 position = peer == ZNet.GetUID() && Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : ZNet.instance.GetPeer(peer)?.m_refPos ?? Vector3.zero;
            MarketSnapshot snapshot = new MarketSnapshot { ShopOwner = selectedOwner, NpcEnabled = MarketPlugin.EnableNpcMerchant.Value };
            List<ZDO> npcStalls = stalls.Where(x => x.GetPrefab() == MarketPlugin.NpcStallPrefab.GetStableHashCode()).ToList();
            // The set of site keys that have an NPC character with health above 0. It decides
            // whether each NPC stall has a living trader.
            var livingSites = new HashSet<string>(WorldNpcManager.All(MarketPlugin.NpcCharacterPrefabName).Where(x => x.GetFloat(ZDOVars.s_health, 1f) > 0).Select(x => x.GetString(WorldNpcManager.SiteKey, "")));
            if (npcStalls.Count > 0) {
                foreach (var group in npcStalls.GroupBy(WorldNpcManager.ShopFor).Where(x => NpcMerchant.IsOwner(x.Key))) {
                    // The stall shown for an NPC shop is one with a living trader if there is one,
                    // and otherwise the nearest.
                    ZDO representative = group.OrderBy(x => livingSites.Contains(x.GetString(WorldNpcManager.SiteKey, "")) ? 0 : 1).ThenBy(x => Vector3.Distance(position, x.GetPosition())).First();
                    bool traderIsAlive = snapshot.NpcEnabled && group.Any(x => livingSites.Contains(x.GetString(WorldNpcManager.SiteKey, "")));
                    // When the trader isn't alive, or NPC trading is disabled, the shop is listed
                    // with 0 listings.
                    snapshot.Shops.Add(new ShopSummary { Owner = group.Key, Name = NpcMerchant.ShopName(group.Key), Listings = traderIsAlive ? NpcMerchant.Stock(worldId, WorldNpcManager.GameDay, group.Key).Count : 0, NearestStall = representative.GetPosition() });
                }
                // NPC status fields are filled only when a stall of the selected shop lies within
                // 9 units of the player.
                ZDO selectedNpc = npcStalls.Where(x => WorldNpcManager.ShopFor(x) == selectedOwner && Vector3.Distance(position, x.GetPosition()) < 9f).OrderBy(x => Vector3.Distance(position, x.GetPosition())).FirstOrDefault();
                if (selectedNpc != null) {
                    snapshot.NpcHereAlive = snapshot.NpcEnabled && livingSites.Contains(selectedNpc.GetString(WorldNpcManager.SiteKey, ""));
                    snapshot.NpcHostileHere = snapshot.NpcHereAlive && WorldNpcManager.IsHostileAt(selectedNpc);
                    snapshot.NpcRespawnDays = WorldNpcManager.DaysUntilReturn(selectedNpc);
                }
            }
            // Player stalls are grouped by creator. Stalls with creator 0 are left out.
            foreach (var group in stalls.Where(x => x.GetPrefab() == MarketPlugin.StallPrefab.GetStableHashCode()).GroupBy(x => x.GetLong(ZDOVars.s_creator, 0)).Where(x => x.Key != 0)) {
                ZDO representative = group.OrderBy(x => Vector3.Distance(position, x.GetPosition())).First();
                Listing seller = store.Listings.FirstOrDefault(x => x.Active && x.Seller == group.Key);
                // The shop name comes from any active listing by that seller, otherwise "Your
                // shop" for the viewer's own shop, otherwise "Viking" followed by the owner id.
                snapshot.Shops.Add(new ShopSummary { Owner = group.Key, Name = seller?.SellerName ?? (group.Key == actor ? "Your shop" : "Viking " + group.Key), Listings = store.Listings.Count(x => x.Active && x.Seller == group.Key), NearestStall = representative.GetPosition() });
            }
            // Listings and offers are sent only when the selected owner has a stall in the world.
            // NPC stock is added only while a trader is alive at one of its stalls.
            if (snapshot.Shops.Any(x => x.Owner == selectedOwner)) {
                if (NpcMerchant.IsOwner(selectedOwner)) { if (snapshot.NpcEnabled && npcStalls.Any(x => WorldNpcManager.ShopFor(x) == selectedOwner && livingSites.Contains(x.GetString(WorldNpcManager.SiteKey, "")))) snapshot.Listings.AddRange(NpcMerchant.Stock(worldId, WorldNpcManager.GameDay, selectedOwner)); } else snapshot.Listings.AddRange(store.Listings.Where(x => x.Active && x.Seller == selectedOwner));
                // Offers at the selected shop are limited to those where the viewer is the buyer
                // or the seller.
                snapshot.Offers.AddRange(store.Offers.Where(x => x.Active && x.Seller == selectedOwner && (x.Buyer == actor || x.Seller == actor)));
            }
            // Claims owed to the viewer by the selected shop are included even when that shop has
            // no stalls.
            snapshot.Claims.AddRange(store.Claims.Where(x => !x.Collected && x.ShopOwner == selectedOwner && x.Recipient == actor));
            MarketTransport.Send(peer, MarketCodec.Encode(w => { w.Write((byte)WireKind.Snapshot); w.Write(MarketCodec.Protocol); snapshot.Write(w); }));
        }

        private static void SendResult(long peer, Guid requestId, bool ok, string message)
        {
            // A Result holds the kind, protocol, request id, success flag and message. A null
            // message is sent as an empty string.
            MarketTransport.Send(peer, MarketCodec.Encode(w => { w.Write((byte)WireKind.Result); w.Write(MarketCodec.Protocol); MarketCodec.WriteGuid(w, requestId); w.Write(ok); w.Write(message ?? ""); }));
        }

    }
}
