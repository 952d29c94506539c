/*
 * Runs the client side of a player market: it sends requests to the server peer, keeps a
 * per-world, per-player journal of deposits already taken from the inventory so they can be resent
 * or refunded after a restart, and records granted claim ids so a repeated grant is only
 * acknowledged. Submit and RequestSnapshot send requests, Update resends them, and Handle applies
 * the replies. EnsureLoaded must run before the journal is used, because the file paths stay null
 * until then. ItemBlob, the market record types and MarketCodec define the shared binary format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
namespace ValheimMarket {
 sealed class MarketClient {
  /// <summary>
  /// Entries waiting for a server result, keyed by request id. Each holds the exact request bytes
  /// and, for deposits, what to give back.
  /// </summary>
  readonly Dictionary<Guid,Pending> pending=new Dictionary<Guid,Pending>();
  /// <summary>
  /// Ids of claims already added to the inventory. These are persisted in the receipts file so that
  /// a repeated grant is only acknowledged.
  /// </summary>
  readonly HashSet<Guid> receivedClaims=new HashSet<Guid>();
  /// <summary>
  /// Until EnsureLoaded runs, both paths are null, and SavePending and SaveReceipts then write
  /// nothing.
  /// </summary>
  string journalPath,receiptPath;bool loaded;
  internal MarketSnapshot Snapshot{ get; private set; }
  /// <summary>
  /// A non-null snapshotRequest means a snapshot for snapshotOwner is still awaited. Update resends
  /// it while it is set.
  /// </summary>
  byte[] snapshotRequest;long snapshotOwner;float snapshotLastSent;
  /// <summary>
  /// Clears memory only and leaves the files alone. The next EnsureLoaded reads the files for
  /// whatever world and player are current.
  /// </summary>
  internal void Reset(){ pending.Clear(); receivedClaims.Clear(); Snapshot=null; journalPath=null; receiptPath=null; loaded=false;snapshotRequest=null; }
  internal void Update(){
   if(ZNet.instance==null || Player.m_localPlayer==null)return; EnsureLoaded();
   // The snapshot is retried every 5 seconds, but only while the market UI is open.
   if(snapshotRequest!=null && (MarketPlugin.UI?.IsOpen??false) && Time.realtimeSinceStartup-snapshotLastSent>5f){ MarketTransport.Send(ServerPeer(),snapshotRequest);snapshotLastSent=Time.realtimeSinceStartup;MarketPlugin.UI.SetMessage("Retrying market...");}
   // The loop runs over a copy because TryRefund can remove entries from pending. Rejected entries
   // try a refund on every frame. Other entries resend the same bytes and id after 8 seconds, and
   // a freshly loaded entry (LastSent -100) is resent on the first pass.
   foreach(Pending p in pending.Values.ToList()){
     if(p.RefundOnly)TryRefund(p); else if(Time.realtimeSinceStartup-p.LastSent>8f){ MarketTransport.Send(ServerPeer(),p.Request); p.LastSent=Time.realtimeSinceStartup;}
   }
  }
  /// <summary>
  /// On a server, the server is the local UID. On a client it is the first peer, or 0 when there
  /// are no peers. Handle drops any message whose sender differs from this value.
  /// </summary>
  static long ServerPeer(){ if(ZNet.instance.IsServer())return ZNet.GetUID(); var peers=ZNet.instance.GetPeers(); return peers.Count==0?0:peers[0].m_uid; }
  void EnsureLoaded(){
   if(loaded)return; string dir=Path.Combine(Paths.ConfigPath,"ValheimMarket"); Directory.CreateDirectory(dir);
   // The files are named by world UID and player id, so each character in each world has its own
   // journal and receipts.
   string key=ZNet.instance.GetWorldUID()+"_"+Player.m_localPlayer.GetPlayerID(); journalPath=Path.Combine(dir,key+".pending"); receiptPath=Path.Combine(dir,key+".receipts");
   // Every loaded entry gets LastSent set to -100, so the first Update after loading resends it at
   // once. A count outside 0..1000 is treated as corruption, and a damaged journal is moved to
   // .damaged so that no save overwrites it; the receipts are still read.
   try{ if(File.Exists(journalPath))using(var fs=File.OpenRead(journalPath))using(var r=new BinaryReader(fs)){int c=r.ReadInt32(); if(c<0||c>1000)throw new InvalidDataException("Invalid pending actions");for(int i=0;i<c;i++){var p=new Pending{Id=MarketCodec.ReadGuid(r),RefundOnly=r.ReadBoolean(),Refund=r.ReadBoolean()?ItemBlob.Read(r):null,Request=MarketCodec.ReadBytes(r,r.ReadInt32()),LastSent=-100};pending[p.Id]=p;}}
   }catch(Exception e){MarketPlugin.Instance.Log.LogError("Market client journal could not be read: "+e);File.Move(journalPath,journalPath+".damaged",true);}try{
   // A receipt count outside 0..100000 is rejected. Unlike the journal, a bad receipts file is
   // only logged and is not moved aside.
   if(File.Exists(receiptPath))using(var fs=File.OpenRead(receiptPath))using(var r=new BinaryReader(fs)){int c=r.ReadInt32(); if(c<0||c>100000)throw new InvalidDataException("Invalid receipts");for(int i=0;i<c;i++)receivedClaims.Add(MarketCodec.ReadGuid(r));}
   }catch(Exception e){MarketPlugin.Instance.Log.LogError("Market client journal could not be read: "+e);}loaded=true;
  }
  /// <summary>
  /// Writes the same layout EnsureLoaded reads: count, then for each entry the id, RefundOnly, a
  /// has-refund flag, the refund blob, the request length and the request bytes. The temp file is
  /// flushed to disk before the swap.
  /// </summary>
  void SavePending(){ if(journalPath==null)return; using(var fs=new FileStream(journalPath+".tmp",FileMode.Create,FileAccess.Write))using(var w=new BinaryWriter(fs)){w.Write(pending.Count);foreach(Pending p in pending.Values){MarketCodec.WriteGuid(w,p.Id);w.Write(p.RefundOnly);w.Write(p.Refund!=null);p.Refund?.Write(w);w.Write(p.Request.Length);w.Write(p.Request);}w.Flush();fs.Flush(true);}
    AtomicSwap(journalPath);
   }
  /// <summary>
  /// Layout: count followed by 16 bytes per claim id.
  /// </summary>
  void SaveReceipts(){ if(receiptPath==null)return; using(var fs=new FileStream(receiptPath+".tmp",FileMode.Create,FileAccess.Write))using(var w=new BinaryWriter(fs)){w.Write(receivedClaims.Count);foreach(Guid id in receivedClaims)MarketCodec.WriteGuid(w,id);w.Flush();fs.Flush(true);}
    AtomicSwap(receiptPath);
   }
   /// <summary>
   /// The first save simply moves the temp file into place. Later saves replace the file and keep
   /// the previous one as .bak. Where Replace is unsupported, it copies, deletes and moves instead,
   /// so for a moment no file exists at the path.
   /// </summary>
   static void AtomicSwap(string path){string t=path+".tmp";
    if(!File.Exists(path)){File.Move(t,path);return;}
    try{File.Replace(t,path,path+".bak");}catch(PlatformNotSupportedException){File.Copy(path,path+".bak",true);File.Delete(path);File.Move(t,path);}
   }
  /// <summary>
  /// A snapshot request takes nothing from the inventory and is never journaled. It stays in
  /// snapshotRequest for retries until a matching snapshot arrives.
  /// </summary>
  internal void RequestSnapshot(ZDOID stall,long shopOwner){snapshotOwner=shopOwner;snapshotRequest=BuildRequest(Guid.NewGuid(),MarketAction.Snapshot,stall,shopOwner,Guid.Empty,0,null);snapshotLastSent=Time.realtimeSinceStartup;MarketTransport.Send(ServerPeer(),snapshotRequest);}
  /// <summary>
  /// The steps run in this order: validate, build the request, remove the goods, journal and save
  /// the profile, then send. CreateListing, MakeOffer and SellToNpc deposit an item and use that
  /// same blob as the refund. Buy deposits coins. Any other action has no refund, is not journaled,
  /// and is sent once with no retry.
  /// </summary>
  internal void Submit(MarketAction action,ZDOID stall,long shopOwner,Guid entityId,int number=0,ItemDrop.ItemData inventoryItem=null,int quantity=0){
   if(Player.m_localPlayer==null)return;
   EnsureLoaded(); ItemBlob offered=null,refund=null; var inv=Player.m_localPlayer.GetInventory();
   if(action==MarketAction.CreateListing||action==MarketAction.MakeOffer||action==MarketAction.SellToNpc){
     if(inventoryItem==null||inventoryItem.m_equipped||quantity<1||quantity>inventoryItem.m_stack)throw new InvalidDataException("Select an unequipped item and valid quantity");
     offered=ItemBlob.FromItem(inventoryItem,quantity);offered.Validate();refund=offered;
   }else if(action==MarketAction.Buy){ItemDrop coins=ObjectDB.instance.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
     if(coins==null)throw new InvalidDataException("Coins are unavailable");
     if(number<1||inv.CountItems(coins.m_itemData.m_shared.m_name,-1,false)<number)throw new InvalidDataException("Not enough coins");
     // FromItem rejects an amount larger than the item's stack, so the blob is built for 1 and
     // then set to the price. For example, a price of 250 gives Stack 250, which TryRefund later
     // splits into max-stack chunks.
     var refundCoins=coins.m_itemData.Clone();refundCoins.m_dropPrefab=coins.gameObject;refund=ItemBlob.FromItem(refundCoins,1);refund.Stack=number;
   }
   Guid id=Guid.NewGuid(); var request=BuildRequest(id,action,stall,shopOwner,entityId,number,offered);
   if(refund!=null){
     if(action==MarketAction.Buy){ItemDrop coins=ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>();inv.RemoveItem(coins.m_itemData.m_shared.m_name,number,-1,false);}
     else if(!inv.RemoveItem(inventoryItem,quantity))throw new InvalidDataException("Item changed before deposit");
     // The journal and player profile are saved before sending. If the game stops after the goods
     // are removed, the entry is reloaded on the next EnsureLoaded and resent.
     pending[id]=new Pending{Id=id,Request=request,Refund=refund,LastSent=Time.realtimeSinceStartup};SavePending();Game.instance.SavePlayerProfile(false,false);
   }
   MarketTransport.Send(ServerPeer(),request);
  }
  /// <summary>
  /// Layout: kind byte, protocol, request id, action byte, stall UserID and ID, shop owner, entity
  /// id, number, an item flag and the optional item.
  /// </summary>
  static byte[] BuildRequest(Guid id,MarketAction action,ZDOID stall,long shopOwner,Guid entityId,int number,ItemBlob item)=>MarketCodec.Encode(w=>{w.Write((byte)WireKind.Request);w.Write(MarketCodec.Protocol);MarketCodec.WriteGuid(w,id);w.Write((byte)action);w.Write(stall.UserID);w.Write(stall.ID);w.Write(shopOwner);MarketCodec.WriteGuid(w,entityId);w.Write(number);w.Write(item!=null);item?.Write(w);});
  internal void Handle(long sender,byte[] data){
   if(sender!=ServerPeer())return;
   // Each reply starts with a kind byte and the protocol number. A Result whose id matches a
   // pending entry removes that entry on success; on failure it marks the entry RefundOnly and
   // refunds at once. A ClaimGrant adds the item only once per claim id and acknowledges both new
   // and repeated grants. If the inventory is full, it returns without acknowledging. Any
   // exception is logged and its message is shown.
   try{using(var ms=new MemoryStream(data))using(var r=new BinaryReader(ms)){
    WireKind kind=(WireKind)r.ReadByte(); int protocol=r.ReadInt32(); if(protocol!=MarketCodec.Protocol){MarketPlugin.UI?.SetMessage("Incompatible market mod version");return;}
    // A snapshot for another shop is still shown, but the pending snapshot request stays set and
    // keeps retrying.
    if(kind==WireKind.Snapshot){Snapshot=MarketSnapshot.Read(r);if(Snapshot.ShopOwner==snapshotOwner)snapshotRequest=null;MarketPlugin.UI?.ShowSnapshot(Snapshot);}
    else if(kind==WireKind.Result){Guid id=MarketCodec.ReadGuid(r);bool ok=r.ReadBoolean();string message=r.ReadString();if(pending.TryGetValue(id,out Pending p)){if(ok)pending.Remove(id);else{p.RefundOnly=true;TryRefund(p);}SavePending();}MarketPlugin.UI?.SetMessage(message);}
    else if(kind==WireKind.ClaimGrant){Guid claimId=MarketCodec.ReadGuid(r);ItemBlob item=ItemBlob.Read(r);EnsureLoaded();if (!receivedClaims.Contains(claimId)){var inv=Player.m_localPlayer.GetInventory();ItemDrop.ItemData clone=item.ToItem();if(!inv.CanAddItem(clone,-1)||!inv.AddItem(clone)){MarketPlugin.UI?.SetMessage("Inventory is full");return;}receivedClaims.Add(claimId);Game.instance.SavePlayerProfile(false,false);SaveReceipts();}MarketTransport.Send(ServerPeer(),MarketCodec.Encode(w=>{w.Write((byte)WireKind.ClaimAck);w.Write(MarketCodec.Protocol);MarketCodec.WriteGuid(w,claimId);}));}
   }}catch(Exception e){MarketPlugin.Instance.Log.LogError("Market response failed: "+e);MarketPlugin.UI?.SetMessage(e.Message);}
  }
  /// <summary>
  /// With no refund, the entry is just dropped. With no local player, it waits. Coins are returned
  /// in chunks of the prefab's max stack: for 250 with a max of 100, that is 100, 100, then 50.
  /// After each chunk the profile and journal are saved. A full inventory or an exception leaves
  /// the remainder for the next Update.
  /// </summary>
  void TryRefund(Pending p){if(p.Refund==null){pending.Remove(p.Id);SavePending();return;}var inv=Player.m_localPlayer?.GetInventory();if(inv==null)return;try{while(p.Refund.Stack>0){int stack=Math.Min(ObjectDB.instance.GetItemPrefab(p.Refund.Prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize,p.Refund.Stack);var item=p.Refund.ToItem();item.m_stack=stack;if(!inv.CanAddItem(item,-1)||!inv.AddItem(item))break;p.Refund.Stack-=stack;Game.instance.SavePlayerProfile(false,false);SavePending();}if(p.Refund.Stack==0){pending.Remove(p.Id);SavePending();}}catch(Exception e){MarketPlugin.Instance.Log.LogError("Refund waiting: "+e.Message);}}
  /// <summary>
  /// RefundOnly marks an entry the server rejected. Such entries are no longer resent, only
  /// refunded.
  /// </summary>
  sealed class Pending{internal Guid Id;internal byte[] Request;internal ItemBlob Refund;internal bool RefundOnly;internal float LastSent;}
 }
 /// <summary>
 /// Holds an item by prefab name plus its per-instance values, so it can be stored, sent and
 /// rebuilt with ToItem.
 /// </summary>
 sealed class ItemBlob { internal string Prefab; internal int Stack; internal float Durability; internal int Quality,Variant,WorldLevel; internal long CrafterId; internal string CrafterName; internal bool PickedUp,Cheated; internal Dictionary<string,string> CustomData=new Dictionary<string,string>();
  /// <summary>
  /// The amount must be between 1 and the item's stack. Custom data is copied into a new
  /// dictionary, and a null crafter name becomes an empty string.
  /// </summary>
  internal static ItemBlob FromItem(ItemDrop.ItemData item,int amount){if(item==null||item.m_dropPrefab==null||amount<1||amount>item.m_stack)throw new InvalidDataException("Invalid inventory item");return new ItemBlob{Prefab=Utils.GetPrefabName(item.m_dropPrefab),Stack=amount,Durability=item.m_durability,Quality=item.m_quality,Variant=item.m_variant,WorldLevel=item.m_worldLevel,CrafterId=item.m_crafterID,CrafterName=item.m_crafterName??"",PickedUp=item.m_pickedUp,Cheated=item.m_cheated,CustomData=new Dictionary<string,string>(item.m_customData)};}
  /// <summary>
  /// Starts from a clone of the prefab's default item data, overwrites the stored values, and
  /// always clears m_equipped. It throws if the prefab or its ItemDrop is not found.
  /// </summary>
  internal ItemDrop.ItemData ToItem(){var prefab=ObjectDB.instance?.GetItemPrefab(Prefab);if(prefab==null||prefab.GetComponent<ItemDrop>()==null)throw new InvalidDataException("Unavailable item: "+Prefab);var item=prefab.GetComponent<ItemDrop>().m_itemData.Clone();item.m_dropPrefab=prefab;item.m_stack=Stack;item.m_durability=Durability;item.m_quality=Quality;item.m_variant=Variant;item.m_worldLevel=WorldLevel;item.m_crafterID=CrafterId;item.m_crafterName=CrafterName;item.m_pickedUp=PickedUp;item.m_cheated=Cheated;item.m_customData=new Dictionary<string,string>(CustomData);item.m_equipped=false;return item;}
  /// <summary>
  /// Falls back to the raw prefab name when the prefab is not found.
  /// </summary>
  internal string DisplayName(){var p=ObjectDB.instance?.GetItemPrefab(Prefab);var d=p==null?null:p.GetComponent<ItemDrop>();return d==null?Prefab:Localization.instance.Localize(d.m_itemData.m_shared.m_name);}
  internal Sprite Icon(){var p=ObjectDB.instance?.GetItemPrefab(Prefab);var d=p==null?null:p.GetComponent<ItemDrop>();return d?.m_itemData.m_shared.m_icons?.FirstOrDefault();}
  /// <summary>
  /// The field order must match Read exactly, because the format has no tags.
  /// </summary>
  internal void Write(BinaryWriter w){w.Write(Prefab??"");w.Write(Stack);w.Write(Durability);w.Write(Quality);w.Write(Variant);w.Write(WorldLevel);w.Write(CrafterId);w.Write(CrafterName??"");w.Write(PickedUp);w.Write(Cheated);w.Write(CustomData.Count);foreach(var kv in CustomData){w.Write(kv.Key);w.Write(kv.Value);}}
  /// <summary>
  /// More than 256 custom entries is rejected, and a duplicate key throws from Dictionary.Add.
  /// </summary>
  internal static ItemBlob Read(BinaryReader r){var o=new ItemBlob{Prefab=r.ReadString(),Stack=r.ReadInt32(),Durability=r.ReadSingle(),Quality=r.ReadInt32(),Variant=r.ReadInt32(),WorldLevel=r.ReadInt32(),CrafterId=r.ReadInt64(),CrafterName=r.ReadString(),PickedUp=r.ReadBoolean(),Cheated=r.ReadBoolean()};int n=r.ReadInt32();if(n<0||n>256)throw new InvalidDataException("Invalid item data");for(int i=0;i<n;i++)o.CustomData.Add(r.ReadString(),r.ReadString());return o;}
  /// <summary>
  /// Requires a known prefab, a stack from 1 to the max stack, quality from 1 to max quality, and
  /// at most 4096 characters of custom keys and values combined. For example, 60 of an item with a
  /// max stack of 50 is rejected.
  /// </summary>
  internal void Validate(){var p=ObjectDB.instance?.GetItemPrefab(Prefab);var d=p==null?null:p.GetComponent<ItemDrop>();if(d==null||Stack<1||Stack>d.m_itemData.m_shared.m_maxStackSize||Quality<1||Quality>d.m_itemData.m_shared.m_maxQuality||CustomData.Sum(x=>x.Key.Length+x.Value.Length)>4096)throw new InvalidDataException("Unsupported item or stack");}
 }
 /// <summary>
 /// Write and Read use the same field order, as do those of the other record types below.
 /// </summary>
 sealed class Listing{internal Guid Id;internal long Seller;internal string SellerName;internal ItemBlob Item;internal int GoldPrice;internal bool Active=true;
  internal void Write(BinaryWriter w){MarketCodec.WriteGuid(w,Id);w.Write(Seller);w.Write(SellerName??"");Item.Write(w);w.Write(GoldPrice);w.Write(Active);}
  internal static Listing Read(BinaryReader r)=>new Listing{Id=MarketCodec.ReadGuid(r),Seller=r.ReadInt64(),SellerName=r.ReadString(),Item=ItemBlob.Read(r),GoldPrice=r.ReadInt32(),Active=r.ReadBoolean()};}
 sealed class Offer{internal Guid Id,ListingId;internal long Seller,Buyer;internal string BuyerName;internal ItemBlob Item;internal bool Active=true;
  internal void Write(BinaryWriter w){MarketCodec.WriteGuid(w,Id);MarketCodec.WriteGuid(w,ListingId);w.Write(Seller);w.Write(Buyer);w.Write(BuyerName??"");Item.Write(w);w.Write(Active);}
  internal static Offer Read(BinaryReader r)=>new Offer{Id=MarketCodec.ReadGuid(r),ListingId=MarketCodec.ReadGuid(r),Seller=r.ReadInt64(),Buyer=r.ReadInt64(),BuyerName=r.ReadString(),Item=ItemBlob.Read(r),Active=r.ReadBoolean()};}
 sealed class Claim{internal Guid Id;internal long ShopOwner,Recipient;internal ItemBlob Item;internal bool Collected;
  internal void Write(BinaryWriter w){MarketCodec.WriteGuid(w,Id);w.Write(ShopOwner);w.Write(Recipient);Item.Write(w);w.Write(Collected);}
  internal static Claim Read(BinaryReader r)=>new Claim{Id=MarketCodec.ReadGuid(r),ShopOwner=r.ReadInt64(),Recipient=r.ReadInt64(),Item=ItemBlob.Read(r),Collected=r.ReadBoolean()};}
 /// <summary>
 /// NearestStall is stored as three floats: x, y, z.
 /// </summary>
 sealed class ShopSummary{internal long Owner;internal string Name;internal int Listings;internal Vector3 NearestStall;
  internal void Write(BinaryWriter w){w.Write(Owner);w.Write(Name??"");w.Write(Listings);w.Write(NearestStall.x);w.Write(NearestStall.y);w.Write(NearestStall.z);}
  internal static ShopSummary Read(BinaryReader r)=>new ShopSummary{Owner=r.ReadInt64(),Name=r.ReadString(),Listings=r.ReadInt32(),NearestStall=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle())};}
 /// <summary>
 /// The header fields come first, then the four lists in this order: shops, listings, offers,
 /// claims.
 /// </summary>
 sealed class MarketSnapshot{internal long ShopOwner;internal bool NpcEnabled,NpcHereAlive,NpcHostileHere;internal float NpcRespawnDays;
  internal List<ShopSummary> Shops=new List<ShopSummary>();internal List<Listing> Listings=new List<Listing>();internal List<Offer> Offers=new List<Offer>();internal List<Claim> Claims=new List<Claim>();
  internal void Write(BinaryWriter w){w.Write(ShopOwner);w.Write(NpcEnabled);w.Write(NpcHereAlive);w.Write(NpcHostileHere);w.Write(NpcRespawnDays);
   MarketCodec.WriteList(w,Shops,(x,s)=>s.Write(x));MarketCodec.WriteList(w,Listings,(x,s)=>s.Write(x));MarketCodec.WriteList(w,Offers,(x,s)=>s.Write(x));MarketCodec.WriteList(w,Claims,(x,s)=>s.Write(x));}
  internal static MarketSnapshot Read(BinaryReader r)=>new MarketSnapshot{ShopOwner=r.ReadInt64(),NpcEnabled=r.ReadBoolean(),NpcHereAlive=r.ReadBoolean(),NpcHostileHere=r.ReadBoolean(),NpcRespawnDays=r.ReadSingle(),Shops=MarketCodec.ReadList(r,ShopSummary.Read),Listings=MarketCodec.ReadList(r,Listing.Read),Offers=MarketCodec.ReadList(r,Offer.Read),Claims=MarketCodec.ReadList(r,Claim.Read)};}
 static class MarketCodec{
  /// <summary>
  /// Written into every request and acknowledgement and checked on every reply. A mismatch stops
  /// Handle.
  /// </summary>
  internal const int Protocol=3;
  internal static void WriteGuid(BinaryWriter w,Guid id)=>w.Write(id.ToByteArray());
  /// <summary>
  /// BinaryReader.ReadBytes returns fewer bytes at end of stream, so a short read is turned into an
  /// exception here.
  /// </summary>
  internal static byte[] ReadBytes(BinaryReader r,int count){var b=r.ReadBytes(count);if(b.Length!=count)throw new EndOfStreamException();return b;}
  internal static Guid ReadGuid(BinaryReader r)=>new Guid(ReadBytes(r,16));
  internal static void WriteList<T>(BinaryWriter w,List<T> list,Action<BinaryWriter,T> write){w.Write(list.Count);foreach(T item in list)write(w,item);}
  /// <summary>
  /// Counts outside 0..10000 are rejected before the list is allocated.
  /// </summary>
  internal static List<T> ReadList<T>(BinaryReader r,Func<BinaryReader,T> read){int c=r.ReadInt32();if(c<0||c>10000)throw new InvalidDataException("Invalid market list");var list=new List<T>(c);for(int i=0;i<c;i++)list.Add(read(r));return list;}
  internal static byte[] Encode(Action<BinaryWriter> write){using(var ms=new MemoryStream())using(var w=new BinaryWriter(ms)){write(w);w.Flush();return ms.ToArray();}}
  internal static T Decode<T>(byte[] bytes,Func<BinaryReader,T> read){using(var ms=new MemoryStream(bytes))using(var r=new BinaryReader(ms))return read(r);}
 }
}
