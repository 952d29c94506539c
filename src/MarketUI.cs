/*
 * Runs a modal marketplace window built from Unity UI objects at runtime. Open creates an overlay
 * canvas, looks up fonts and sprites by name, builds the fixed frame and one tab per Page, then
 * asks MarketPlugin.Client for a snapshot of the stall and the selected shop owner. ShowSnapshot
 * accepts data only for the currently selected owner, and Rebuild clears the body area and draws
 * the active page from that snapshot. Buttons send actions through Execute to Client.Submit, and
 * thrown errors are shown through SetMessage. Tick must run every frame to apply deferred
 * rebuilds, close the window when the player walks away or presses Escape, and keep the cursor
 * free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace ValheimMarket
{
    internal sealed class MarketUI
    {
        /// <summary>
        /// Shared palette. These colors serve as text colors, with Gold marking headings and the
        /// active tab and Cream marking plain text, and as flat fallback tints whenever a named
        /// sprite could not be found.
        /// </summary>
        private static readonly Color Wood=new Color(0.40f,0.29f,0.20f,0.98f);
        private static readonly Color Dark=new Color(0.10f,0.11f,0.12f,0.96f);
        private static readonly Color Line=new Color(0.54f,0.36f,0.17f,1f);
        private static readonly Color Gold=new Color(0.94f,0.72f,0.39f,1f);
        private static readonly Color Cream=new Color(0.94f,0.88f,0.76f,1f);

        /// <summary>
        /// The declaration order here is also the tab order, because Open walks Enum.GetValues and
        /// places the tabs 170 px apart, starting at x=35.
        /// </summary>
        private enum Page{Browse,Merchant,MyShop,Offers,Collect}

        private Canvas canvas;
        private GameObject root;
        /// <summary>
        /// Set only when Open finds no current EventSystem. Close destroys only this one, so an
        /// event system that already existed is left in place.
        /// </summary>
        private GameObject ownedEventSystem;
        private RectTransform panel;
        private RectTransform body;
        private TextMeshProUGUI status;
        private TMP_FontAsset font,titleFont;
        private Sprite woodSprite,insetSprite,boxSprite,buttonSprite,buttonHoverSprite,buttonPressedSprite,tabSprite,tabHoverSprite,tabSelectedSprite,fieldSprite,separatorSprite;
        private readonly Dictionary<Page,Button> tabs=new Dictionary<Page,Button>();
        private Page page;
        private MarketStall stall;
        /// <summary>
        /// A null snapshot means data for selectedOwner is still pending. In that state Rebuild
        /// draws only loadError or "Loading..." in place of a page.
        /// </summary>
        private MarketSnapshot snapshot;
        private string loadError,search="";
        /// <summary>
        /// The shop whose data is shown. It can differ from stall.ShopId while browsing remotely,
        /// and the page builders withhold trade buttons in that case.
        /// </summary>
        private long selectedOwner;
        /// <summary>
        /// Shared by the My Shop and Offers pages. It holds an inventory item reference and is
        /// cleared after a successful submit.
        /// </summary>
        private ItemDrop.ItemData selectedItem;
        private TMP_InputField priceField,quantityField;
        private CursorLockMode oldLock;
        private bool oldCursor,opened,waitForMouseRelease,rebuildNextFrame;
        /// <summary>
        /// Close sets this to the frame number, and Open resets it to -1, a value Time.frameCount
        /// never takes, so the check in BlocksGameInput then stays false.
        /// </summary>
        private int closedFrame=-1;
        private Guid selectedOfferListing;
        internal bool IsOpen=>opened&&root!=null;
        /// <summary>
        /// Stays true while the window is open, for the whole frame in which it closed, and
        /// afterwards until every mouse button that was held at close time has been released.
        /// </summary>
        internal bool BlocksGameInput=>IsOpen||waitForMouseRelease||Time.frameCount==closedFrame;

        /// <summary>
        /// Calls Close first so that a second Open tears down any earlier window before building a
        /// new one. The starting page is Merchant for NPC stalls and Browse otherwise, and the
        /// starting shop is the stall's own ShopId. A null stall leaves the current state
        /// untouched.
        /// </summary>
        internal void Open(MarketStall marketStall)
        {
            if(marketStall==null)return;
            Close();closedFrame=-1;stall=marketStall;loadError=null;selectedOwner=stall.ShopId;page=stall.IsNpc?Page.Merchant:Page.Browse;
            // Remembers the game's cursor state so that Close can restore it after ReleaseCursor
            // has changed it.
            oldLock=Cursor.lockState;oldCursor=Cursor.visible;
            // Searches every loaded TMP font for a name containing the given text, ignoring case.
            // The body font falls back to the TMP default, and the title font falls back to the
            // body font.
            font=Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(x=>x.name.IndexOf("Averia",StringComparison.OrdinalIgnoreCase)>=0)??TMP_Settings.defaultFontAsset;
            titleFont=Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(x=>x.name.IndexOf("Norse",StringComparison.OrdinalIgnoreCase)>=0)??font;
            var sprites=Resources.FindObjectsOfTypeAll<Sprite>();
            // Each sprite lookup tries names in order and may end up null. SetSprite then draws a
            // flat colored rectangle, so the window still works without any of these assets.
            woodSprite=FindSprite(sprites,"woodpanel_large")??FindSprite(sprites,"woodpanel_512x512")??FindSprite(sprites,"woodpanel_playerinventory");
            insetSprite=FindSprite(sprites,"panel_bkg_128")??FindSprite(sprites,"panel_bkg");
            boxSprite=FindSprite(sprites,"panel_bkg")??insetSprite;
            buttonSprite=FindSprite(sprites,"button");buttonHoverSprite=FindSprite(sprites,"button_highlight");buttonPressedSprite=FindSprite(sprites,"button_pressed");
            tabSprite=FindSprite(sprites,"button_tab");tabHoverSprite=FindSprite(sprites,"button_tab_hover");tabSelectedSprite=FindSprite(sprites,"button_tab_selected");
            fieldSprite=FindSprite(sprites,"text_field");separatorSprite=FindSprite(sprites,"panel_separator");
            root=new GameObject("ValheimMarketUI",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));
            // Set immediately after root exists, so IsOpen is true from here on.
            opened=true;
            canvas=root.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=250;
            var scaler=root.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With a 1920x1080 reference size and a 0.5 match, scaling follows both screen width
            // and height equally, so the fixed 1250x780 panel keeps its size relative to the
            // screen.
            scaler.referenceResolution=new Vector2(1920,1080);scaler.matchWidthOrHeight=0.5f;
            if(EventSystem.current==null)ownedEventSystem=new GameObject("ValheimMarketEventSystem",typeof(EventSystem),typeof(StandaloneInputModule));
            // A full-screen tint behind the panel. Unlike the decorations drawn through SetSprite,
            // its Image keeps the default raycast target, so clicks that land outside the panel
            // hit it.
            var backdrop=Rect(root.transform,"Backdrop",0,0,0,0,true);backdrop.anchorMin=Vector2.zero;backdrop.anchorMax=Vector2.one;backdrop.offsetMin=Vector2.zero;backdrop.offsetMax=Vector2.zero;
            backdrop.gameObject.AddComponent<Image>().color=new Color(0,0,0,0.62f);

            panel=Rect(root.transform,"Market Panel",0,0,1250,780);panel.anchorMin=panel.anchorMax=new Vector2(.5f,.5f);panel.pivot=new Vector2(.5f,.5f);panel.anchoredPosition=Vector2.zero;
            AddPanel(panel.gameObject,Wood);
            var paper=Rect(panel,"Market parchment",20,18,1210,744);SetSprite(paper.gameObject.AddComponent<Image>(),insetSprite,Dark);
            Text(panel,"MARKETPLACE",43,29,700,60,40,Gold,titleFont);
            Text(panel,stall.IsNpc?"Edda's trading stall":"Player trading stall",46,83,650,28,20,Cream);
            Separator(panel,39,111,1168);
            Button(panel,"✕",1155,25,50,48,Close);

            // One button per Page, with each delegate holding its own page value. Clicking
            // Merchant while a player shop is selected picks the NPC shop in the current snapshot
            // whose NearestStall lies closest to the player and requests its data. If no snapshot
            // or no NPC shop is available, only the page switches, and BuildMerchant takes over
            // the choice.
            tabs.Clear();int x=35;
            foreach(Page item in Enum.GetValues(typeof(Page))){
                Page captured=item;
                tabs[item]=Button(panel,item==Page.MyShop?"My Shop":item==Page.Merchant?"Edda":item.ToString(),x,124,160,44,delegate{
                    page=captured;
                    if(captured==Page.Merchant&&!NpcMerchant.IsOwner(selectedOwner)){
                        var shop=snapshot==null?null:snapshot.Shops.Where(s=>NpcMerchant.IsOwner(s.Owner)).OrderBy(s=>Vector3.Distance(Player.m_localPlayer.transform.position,s.NearestStall)).FirstOrDefault();
                        if(shop!=null){selectedOwner=shop.Owner;snapshot=null;loadError=null;MarketPlugin.Client.RequestSnapshot(stall.Id,selectedOwner);}
                    }
                    Rebuild();
                },item==page?Gold:Cream,true);
                x+=170;
            }
            // The body is the only area Rebuild clears. The title, tabs, separators and status
            // line stay for the window's whole lifetime.
            body=Rect(panel,"Body",30,182,1190,505);
            Separator(panel,39,697,1168);
            // ShowSnapshot compares this status text with the exact loading strings, so changes to
            // those strings must be made in both places.
            status=Text(panel,"Loading market...",45,711,1140,34,18,Cream);
            ReleaseCursor();
            // snapshot is still null at this point, so this first Rebuild shows the loading text
            // until the reply reaches ShowSnapshot.
            MarketPlugin.Client.RequestSnapshot(stall.Id,selectedOwner);Rebuild();
        }
        /// <summary>
        /// Returns at once when already closed, so repeated calls are harmless. It records the
        /// closing frame and whether any mouse button is still held, which is what BlocksGameInput
        /// reads. Destroy runs at the end of the frame, but every reference is cleared at once so
        /// later calls see a closed window. The saved cursor state is restored last.
        /// </summary>
        internal void Close()
        {
            if(!opened)return;
            opened=false;closedFrame=Time.frameCount;
            waitForMouseRelease=UnityEngine.Input.GetMouseButton(0)||UnityEngine.Input.GetMouseButton(1)||UnityEngine.Input.GetMouseButton(2);
            if(root!=null)UnityEngine.Object.Destroy(root);
            if(ownedEventSystem!=null)UnityEngine.Object.Destroy(ownedEventSystem);
            ownedEventSystem=null;tabs.Clear();
            root=null;canvas=null;panel=null;body=null;stall=null;snapshot=null;loadError=null;selectedItem=null;rebuildNextFrame=false;
            Cursor.lockState=oldLock;Cursor.visible=oldCursor;
        }
        /// <summary>
        /// The mouse-release check runs before the IsOpen test so that it still clears after the
        /// window is gone. An opened flag with a missing root means the root was destroyed
        /// elsewhere, and Close then clears the rest of the state. Each open frame applies any
        /// deferred rebuild, then closes the window when the stall or player is gone, the player is
        /// more than 9 units from the stall, or Escape is pressed. Otherwise the cursor is released
        /// again.
        /// </summary>
        internal void Tick()
        {
            if(waitForMouseRelease&&!UnityEngine.Input.GetMouseButton(0)&&!UnityEngine.Input.GetMouseButton(1)&&!UnityEngine.Input.GetMouseButton(2))waitForMouseRelease=false;
            if(opened&&root==null){Close();return;}
            if(!IsOpen)return;
            if(rebuildNextFrame){rebuildNextFrame=false;Rebuild();}
            if(stall==null||Player.m_localPlayer==null||Vector3.Distance(Player.m_localPlayer.transform.position,stall.transform.position)>9f||UnityEngine.Input.GetKeyDown(KeyCode.Escape)){Close();return;}
            ReleaseCursor();
        }
        /// <summary>
        /// Unlocks and shows the cursor through both the game's ZCursor wrapper and Unity's Cursor.
        /// </summary>
        private static void ReleaseCursor(){ZCursor.LockState=CursorLockMode.None;ZCursor.Show();Cursor.visible=true;}
        /// <summary>
        /// Always updates the status line. While no snapshot is loaded, the message also becomes
        /// loadError and the body is redrawn, so a failed load shows its error in place of
        /// "Loading...".
        /// </summary>
        internal void SetMessage(string message){if(status!=null)status.text=message;if(snapshot==null){loadError=message;Rebuild();}}

        /// <summary>
        /// Drops data for any owner other than selectedOwner, which filters out late replies. For
        /// example, after switching from shop A to shop B, a reply carrying ShopOwner A is ignored
        /// and the view waits for B. The status becomes "Market ready" only if it still shows one
        /// of the two loading texts, so other messages stay visible.
        /// </summary>
        internal void ShowSnapshot(MarketSnapshot data)
        {
            if(!IsOpen||data.ShopOwner!=selectedOwner)return;
            snapshot=data;loadError=null;
            if(status!=null&&(status.text=="Loading market..."||status.text=="Retrying market..."))status.text="Market ready";
            Rebuild();
        }

        /// <summary>
        /// First restyles every tab, using Gold text and the selected tab sprite for the active
        /// page. It then destroys all children of the body and draws either the loading text or the
        /// active page. Every page builder assumes a non-null snapshot, which this check
        /// guarantees.
        /// </summary>
        private void Rebuild()
        {
            if(body==null)return;
            foreach(var tab in tabs){
                var text=tab.Value.GetComponentInChildren<TextMeshProUGUI>();
                if(text!=null)text.color=tab.Key==page?Gold:Cream;
                var image=tab.Value.targetGraphic as Image;
                if(image!=null&&tabSelectedSprite!=null)image.sprite=tab.Key==page?tabSelectedSprite:tabSprite;
            }
            foreach(Transform child in body)UnityEngine.Object.Destroy(child.gameObject);
            if(snapshot==null){Text(body,loadError??"Loading...",20,20,1120,70,24,Cream);return;}
            switch(page){
                case Page.Browse:BuildBrowse();break;
                case Page.Merchant:BuildMerchant();break;
                case Page.MyShop:BuildMyShop();break;
                case Page.Offers:BuildOffers();break;
                case Page.Collect:BuildCollect();break;
            }
        }

        /// <summary>
        /// Left column: every shop in the snapshot, with NPC shops first and then sorted by name.
        /// Right column: the selected shop's listings, filtered by the search text.
        /// </summary>
        private void BuildBrowse()
        {
            var shopsPanel=Box(body,"Shops",0,0,310,500);Text(shopsPanel,"SHOPS",18,12,260,40,24,Gold,titleFont);
            RectTransform shops;Scroll(shopsPanel,14,60,282,430,out shops);int y=0;
            foreach(var shop in snapshot.Shops.OrderBy(x=>NpcMerchant.IsOwner(x.Owner)?0:1).ThenBy(x=>x.Name)){
                bool selected=shop.Owner==selectedOwner;long owner=shop.Owner;
                // Choosing a shop clears the snapshot and requests that owner's data, so the page
                // shows loading until ShowSnapshot receives a matching reply.
                Button(shops,shop.Name+"  ("+shop.Listings+")",2,y,258,50,delegate{selectedOwner=owner;snapshot=null;loadError=null;MarketPlugin.Client.RequestSnapshot(stall.Id,owner);Rebuild();},selected?Gold:Cream);
                y+=56;
            }
            // Rows are spaced 56 px apart, and the content height is at least the 430 px viewport.
            // For example, 9 shops give 504 px and scroll, while 3 shops give 168 px, which
            // becomes 430 px with no scrolling.
            shops.sizeDelta=new Vector2(0,Math.Max(y,430));
            var content=Box(body,"Listings",326,0,864,500);
            var currentShop=snapshot.Shops.FirstOrDefault(w=>w.Owner==selectedOwner);
            if(currentShop==null){Text(content,"Shop unavailable",20,20,500,45,24,Gold);return;}
            Text(content,NpcMerchant.IsOwner(currentShop.Owner)?currentShop.Name+" • stock":currentShop.Name+"'s stock",20,10,580,40,25,Gold,titleFont);
            // For a shop other than the one at this stall, gives the nearest stall's x and z
            // coordinates rounded to whole numbers, since trading needs the player at that stall.
            if(selectedOwner!=stall.ShopId){
                string message=string.Format("Visit this stall near {0:0}, {1:0} to trade or collect.",currentShop.NearestStall.x,currentShop.NearestStall.z);
                Text(content,message,20,49,820,32,17,Cream);
            }else Text(content,"You are at this shop.",20,49,780,28,17,Cream);
            // Search text is taken on end-edit rather than on every keystroke. The rebuild is
            // deferred to the next Tick instead of destroying this field from inside its own
            // event.
            Input(content,"Search item...",20,89,340,36,search,value=>{search=value;rebuildNextFrame=true;});
            Button(content,"Refresh",700,89,140,36,Refresh);
            RectTransform listings;Scroll(content,18,139,828,350,out listings);
            // Case-insensitive substring match on the display name. An empty search matches every
            // listing, because IndexOf of "" returns 0.
            var filtered=snapshot.Listings.Where(x=>x.Item.DisplayName().IndexOf(search,StringComparison.OrdinalIgnoreCase)>=0).ToList();
            y=0;
            foreach(var listing in filtered){
                Row(listings,y,808,86,listing.Item);
                Text(listings,"×"+listing.Item.Stack+"   Quality "+listing.Item.Quality,68,y+38,300,25,16,Cream);
                Text(listings,listing.GoldPrice+" coins",466,y+13,155,30,20,Gold);
                // Buy and offer buttons appear only when the player stands at the selected shop's
                // stall and the listing is not the player's own. At an NPC stall they also require
                // the NPC to be alive and not hostile.
                if(selectedOwner==stall.ShopId&&listing.Seller!=Player.m_localPlayer.GetPlayerID()){
                    if(!stall.IsNpc||(snapshot.NpcHereAlive&&!snapshot.NpcHostileHere)){
                        // The listing id and the price shown at render time are copied per row and
                        // sent with the Buy action.
                        var id=listing.Id;int price=listing.GoldPrice;
                        Button(listings,"Buy",640,y+5,148,34,delegate{Execute(delegate{MarketPlugin.Client.Submit(MarketAction.Buy,stall.Id,selectedOwner,id,price,null,0);});});
                        // Switches to the Offers page with this listing preselected as the target.
                        // It is not offered for listings sold by the NPC merchant.
                        if(!NpcMerchant.IsOwner(listing.Seller))Button(listings,"Offer item",640,y+44,148,34,delegate{page=Page.Offers;selectedOfferListing=id;Rebuild();});
                    }
                }
                y+=92;
            }
            if(filtered.Count==0)Text(listings,"No listings here yet",12,12,600,40,20,Cream);
            listings.sizeDelta=new Vector2(0,Math.Max(y,350));
        }

        /// <summary>
        /// When NPC trading is disabled, only a notice appears, plus a Collect shortcut at NPC
        /// stalls.
        /// </summary>
        private void BuildMerchant()
        {
            if(!snapshot.NpcEnabled){
                Text(body,"Edda's trading stall is disabled on this server.",24,24,1100,45,24,Gold);
                if(stall.IsNpc)Button(body,"Collect existing goods",24,85,350,48,()=>{page=Page.Collect;Rebuild();});
                return;
            }
            // Uses the selected owner if it is an NPC shop in the snapshot. Otherwise, when a
            // player shop is selected, it falls back to the NPC shop nearest the player. If the
            // selected owner is an NPC but missing from Shops, npc stays null and the explore
            // notice is shown.
            var npc=snapshot.Shops.FirstOrDefault(s=>s.Owner==selectedOwner&&NpcMerchant.IsOwner(s.Owner));
            if(npc==null&&!NpcMerchant.IsOwner(selectedOwner))npc=snapshot.Shops.Where(s=>NpcMerchant.IsOwner(s.Owner)).OrderBy(s=>Vector3.Distance(Player.m_localPlayer.transform.position,s.NearestStall)).FirstOrDefault();
            if(npc==null){Text(body,"Explore the world to find Edda's regional trading stalls.",24,24,1120,65,23,Gold);return;}
            // Switching owner while drawing clears the snapshot and requests new data. The
            // matching ShowSnapshot reply then triggers the real rebuild.
            if(selectedOwner!=npc.Owner){
                selectedOwner=npc.Owner;snapshot=null;loadError=null;MarketPlugin.Client.RequestSnapshot(stall.Id,selectedOwner);
                Text(body,"Loading Edda's offers...",24,24,900,45,24,Cream);return;
            }
            var region=NpcMerchant.ForOwner(selectedOwner);
            // nearRegion needs the player to be at an NPC stall belonging to the selected region.
            // trades additionally needs the NPC to be alive there and not hostile. Both Sell and
            // Buy buttons depend on trades.
            bool nearRegion=stall.IsNpc&&stall.ShopId==selectedOwner,trades=nearRegion&&snapshot.NpcHereAlive&&!snapshot.NpcHostileHere;
            // The status line is chosen in order: the region greeting when trading is possible,
            // then the hostile notice, then a respawn countdown in in-game days with one decimal
            // when the time is above zero, then an away notice, and finally directions to the
            // region's stall when the player is elsewhere.
            string npcState=trades?region.Greeting:snapshot.NpcHostileHere&&nearRegion?"Edda is hostile and refuses to trade. Collect remains open.":nearRegion?snapshot.NpcRespawnDays>0?"Edda returns in "+snapshot.NpcRespawnDays.ToString("0.0")+" in-game days. Collect remains open.":"Edda is away. Collect remains open.":string.Format("Visit {0} near {1:0}, {2:0} to trade.",region.Label,npc.NearestStall.x,npc.NearestStall.z);
            var selling=Box(body,"Sell to Edda",0,0,586,500);Text(selling,"SELL IN "+region.Label.ToUpperInvariant(),18,10,540,40,25,Gold,titleFont);Text(selling,npcState,18,48,545,32,17,Cream);
            RectTransform raw;Scroll(selling,14,88,558,396,out raw);int rawY=0;
            // Lists unequipped items that have a buy rule for their prefab in this region. Items
            // without a drop prefab, or without a rule, are skipped.
            foreach(var item in Player.m_localPlayer.GetInventory().GetAllItems().Where(x=>!x.m_equipped).ToList()){
                string prefabName=item.m_dropPrefab==null?null:Utils.GetPrefabName(item.m_dropPrefab);
                var rule=prefabName==null?null:NpcMerchant.BuyRuleFor(prefabName,selectedOwner);
                if(rule==null)continue;
                // Whole bundles only, by integer division. For example, a stack of 47 with a
                // bundle of 10 gives 4 bundles, and the button sells 40 items for 4 times the
                // rule's coins, leaving 7. A stack of 7 gives 0 bundles, which shows "Need 10 for
                // …" with no button.
                int bundles=item.m_stack/rule.Bundle;
                var row=Rect(raw,"Material",0,rawY,532,72);
                SetSprite(row.gameObject.AddComponent<Image>(),boxSprite,new Color(0.20f,0.19f,0.17f,0.9f));
                var icon=Rect(row,"Icon",9,11,50,50).gameObject.AddComponent<Image>();
                icon.sprite=item.m_shared.m_icons==null||item.m_shared.m_icons.Length==0?null:item.m_shared.m_icons[0];
                icon.color=icon.sprite==null?Color.clear:Color.white;icon.raycastTarget=false;
                Text(row,Localization.instance.Localize(item.m_shared.m_name)+" ×"+item.m_stack,68,6,250,29,20,Gold);
                Text(row,(bundles==0?"Need ":"")+rule.Bundle+" for "+rule.Coins+" coin"+(rule.Coins==1?"":"s"),68,37,250,26,16,Cream);
                if(trades&&bundles>0){
                    var captured=item;int quantity=bundles*rule.Bundle;
                    Button(row,"Sell "+quantity+"  +"+(bundles*rule.Coins),330,16,188,40,delegate{Execute(delegate{MarketPlugin.Client.Submit(MarketAction.SellToNpc,stall.Id,selectedOwner,Guid.Empty,0,captured,quantity);});});
                }
                rawY+=78;
            }
            if(rawY==0)Text(raw,"Gather wood, stone, berries, or crops to sell.",12,12,510,55,18,Cream);
            raw.sizeDelta=new Vector2(0,Math.Max(rawY,396));

            var shopPanel=Box(body,"Edda's wares",602,0,588,500);
            Text(shopPanel,region.Label.ToUpperInvariant()+" WARES",18,10,390,40,25,Gold,titleFont);Button(shopPanel,"Refresh",443,13,126,34,Refresh);
            // Counts the player's coins by the shared name of the "Coins" item prefab. If ObjectDB
            // or the prefab is missing, the count shown is 0.
            var coinPrefab=ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
            int coinCount=coinPrefab==null?0:Player.m_localPlayer.GetInventory().CountItems(coinPrefab.m_itemData.m_shared.m_name);
            Text(shopPanel,coinCount+" coins • stock changes each in-game day",18,48,535,32,17,Cream);
            RectTransform goods;Scroll(shopPanel,14,88,560,342,out goods);int goodsY=0;
            foreach(var listing in snapshot.Listings){
                Row(goods,goodsY,534,76,listing.Item);
                Text(goods,"×"+listing.Item.Stack+"  •  "+listing.GoldPrice+" coins",68,goodsY+39,275,26,17,Cream);
                if(trades){
                    var id=listing.Id;int price=listing.GoldPrice;
                    Button(goods,"Buy",401,goodsY+18,120,39,delegate{Execute(delegate{MarketPlugin.Client.Submit(MarketAction.Buy,stall.Id,selectedOwner,id,price,null,0);});});
                }
                goodsY+=82;
            }
            if(goodsY==0)Text(goods,"No stock is available today.",12,12,500,40,18,Cream);
            goods.sizeDelta=new Vector2(0,Math.Max(goodsY,342));
            // Collecting needs the Collect page, which enables its buttons only at the selected
            // owner's own stall.
            Button(shopPanel,"Collect purchases and coins",16,440,553,43,delegate{page=Page.Collect;Rebuild();});
        }

        /// <summary>
        /// Works only at a player stall built by the local player. If another shop is selected, it
        /// switches to the player's own shop and reloads before drawing anything.
        /// </summary>
        private void BuildMyShop()
        {
            if(stall.IsNpc||stall.OwnerId!=Player.m_localPlayer.GetPlayerID()){
                Text(body,"Visit a stall you built to manage your shop.",24,24,900,45,24,Gold);return;
            }
            if(selectedOwner!=stall.OwnerId){
                selectedOwner=stall.OwnerId;snapshot=null;loadError=null;MarketPlugin.Client.RequestSnapshot(stall.Id,selectedOwner);
                Text(body,"Loading your shop...",24,24,900,45,24,Cream);return;
            }
            var post=Box(body,"Post a listing",0,0,560,500);Text(post,"POST AN ITEM",18,10,500,40,25,Gold,titleFont);Text(post,"Select an unequipped item",18,50,500,30,17,Cream);
            RectTransform inventory;Scroll(post,16,83,528,250,out inventory);
            int invY=0;
            // Each button stores a reference to its inventory item. The selected one gets a "▶ "
            // prefix on the next rebuild.
            foreach(var item in Player.m_localPlayer.GetInventory().GetAllItems().Where(x=>!x.m_equipped).ToList()){
                var captured=item;
                Button(inventory,(item==selectedItem?"▶ ":"")+Localization.instance.Localize(item.m_shared.m_name)+" ×"+item.m_stack,2,invY,502,38,delegate{selectedItem=captured;Rebuild();});
                invY+=43;
            }
            inventory.sizeDelta=new Vector2(0,Math.Max(invY,250));
            // The fields are recreated on every rebuild, including the one triggered by choosing
            // an item, so they return to 1 and 100. The Post delegate reads whichever fields are
            // current when it is clicked.
            Text(post,"Quantity",18,345,100,32,18,Cream);quantityField=Input(post,"1",120,345,90,33,"1",null);
            Text(post,"Price (coins)",235,345,150,32,18,Cream);priceField=Input(post,"100",390,345,135,33,"100",null);
            // Validation throws InvalidOperationException, which Execute catches and shows through
            // SetMessage. Here the only checks are that an item is selected and that both fields
            // parse as int.
            Button(post,"Post listing",18,403,506,56,delegate{Execute(delegate{
                if(selectedItem==null)throw new InvalidOperationException("Select an item");
                int qty,price;if(!int.TryParse(quantityField.text,out qty)||!int.TryParse(priceField.text,out price))throw new InvalidOperationException("Enter valid numbers");
                MarketPlugin.Client.Submit(MarketAction.CreateListing,stall.Id,selectedOwner,Guid.Empty,price,selectedItem,qty);selectedItem=null;});}
            );
            var current=Box(body,"Your stock",576,0,614,500);Text(current,"YOUR LISTINGS",18,10,570,40,25,Gold,titleFont);
            RectTransform listingParent;Scroll(current,14,58,586,430,out listingParent);
            // Every listing in the snapshot gets a Cancel button, since this page only draws once
            // selectedOwner equals the player's own id.
            int listingY=0;foreach(var listing in snapshot.Listings){Row(listingParent,listingY,562,76,listing.Item);Text(listingParent,listing.Item.Stack+" for "+listing.GoldPrice+" coins",64,listingY+38,290,26,16,Cream);var id=listing.Id;Button(listingParent,"Cancel",424,listingY+18,126,39,delegate{Execute(delegate{MarketPlugin.Client.Submit(MarketAction.CancelListing,stall.Id,selectedOwner,id,0,null,0);});});listingY+=82;}
            listingParent.sizeDelta=new Vector2(0,Math.Max(listingY,430));
        }

        /// <summary>
        /// The left list shows every offer in the snapshot. Accept and Reject appear for the seller
        /// at their own stall, Cancel appears for the buyer at the seller's stall, and rows are
        /// read-only otherwise. When the wanted listing is absent from the snapshot, the generic
        /// word "item" is shown.
        /// </summary>
        private void BuildOffers()
        {
            var offers=Box(body,"Trade offers",0,0,710,500);Text(offers,"TRADE OFFERS",18,10,650,42,26,Gold,titleFont);
            RectTransform rows;Scroll(offers,16,64,678,420,out rows);int y=0;
            foreach(var offer in snapshot.Offers){
                var listing=snapshot.Listings.FirstOrDefault(x=>x.Id==offer.ListingId);
                string wanted=listing==null?"item":listing.Item.DisplayName();
                Row(rows,y,652,88,offer.Item);Text(rows,offer.BuyerName+" offers ×"+offer.Item.Stack+" for "+wanted,65,y+40,400,28,15,Cream);
                var id=offer.Id;
                if(offer.Seller==Player.m_localPlayer.GetPlayerID()&&stall.ShopId==offer.Seller){
                    Button(rows,"Accept",510,y+4,130,36,delegate{Execute(delegate{MarketPlugin.Client.Submit(MarketAction.AcceptOffer,stall.Id,selectedOwner,id,0,null,0);});});
                    Button(rows,"Reject",510,y+46,130,36,delegate{Execute(delegate{MarketPlugin.Client.Submit(MarketAction.RejectOffer,stall.Id,selectedOwner,id,0,null,0);});});
                }else if(offer.Buyer==Player.m_localPlayer.GetPlayerID()&&stall.ShopId==offer.Seller)Button(rows,"Cancel",510,y+25,130,36,delegate{Execute(delegate{MarketPlugin.Client.Submit(MarketAction.CancelOffer,stall.Id,selectedOwner,id,0,null,0);});});
                y+=94;
            }
            if(y==0)Text(rows,"No pending offers",12,12,500,40,20,Cream);
            rows.sizeDelta=new Vector2(0,Math.Max(y,420));
            var make=Box(body,"Make offer",726,0,464,500);Text(make,"PROPOSE AN ITEM",18,10,420,42,24,Gold,titleFont);
            // No offers can be proposed to NPC shops, or to a player shop while standing at a
            // different stall.
            if(NpcMerchant.IsOwner(selectedOwner)){
                Text(make,"Edda does not barter. Use her stall to sell bundles or buy stock.",18,62,410,65,18,Cream);return;
            }
            if(stall.ShopId!=selectedOwner){Text(make,"Visit this seller's stall to make an offer.",18,62,410,60,18,Cream);return;}
            // Only listings the player does not own can be targets. target is null when
            // selectedOfferListing matches none of them, which includes its initial Guid.Empty
            // value.
            var possible=snapshot.Listings.Where(x=>x.Seller!=Player.m_localPlayer.GetPlayerID()).ToList();
            var target=possible.FirstOrDefault(x=>x.Id==selectedOfferListing);
            Text(make,target==null?"Choose a listing below":"For: "+target.Item.DisplayName(),18,58,420,34,17,Cream);
            // listingIndex is a pixel y offset that grows 38 px per row, not a list index.
            RectTransform listings;Scroll(make,16,99,430,115,out listings);int listingIndex=0;
            foreach(var listing in possible){var id=listing.Id;Button(listings,listing.Item.DisplayName()+" ×"+listing.Item.Stack,2,listingIndex,406,33,delegate{selectedOfferListing=id;Rebuild();});listingIndex+=38;}
            listings.sizeDelta=new Vector2(0,Math.Max(listingIndex,115));
            Text(make,"Offer from your inventory",18,222,410,28,17,Cream);
            RectTransform own;Scroll(make,16,255,430,140,out own);int ownY=0;
            foreach(var item in Player.m_localPlayer.GetInventory().GetAllItems().Where(x=>!x.m_equipped).ToList()){var captured=item;Button(own,(item==selectedItem?"▶ ":"")+Localization.instance.Localize(item.m_shared.m_name)+" ×"+item.m_stack,2,ownY,406,32,delegate{selectedItem=captured;Rebuild();});ownY+=36;}
            own.sizeDelta=new Vector2(0,Math.Max(ownY,140));
            Text(make,"Quantity",18,407,95,30,17,Cream);quantityField=Input(make,"1",116,407,80,30,"1",null);
            // Needs a chosen listing id, a selected item and a quantity that parses. The selected
            // item is cleared only after Submit returns without throwing.
            Button(make,"Send offer",212,403,226,48,delegate{Execute(delegate{if(selectedOfferListing==Guid.Empty||selectedItem==null)throw new InvalidOperationException("Choose a listing and an item");int qty;if(!int.TryParse(quantityField.text,out qty))throw new InvalidOperationException("Enter a valid quantity");MarketPlugin.Client.Submit(MarketAction.MakeOffer,stall.Id,selectedOwner,selectedOfferListing,0,selectedItem,qty);selectedItem=null;});});
        }

        /// <summary>
        /// Lists every claim for the selected shop. Collect buttons appear only at that shop's own
        /// stall, and elsewhere the list is informational.
        /// </summary>
        private void BuildCollect()
        {
            Text(body,"READY TO COLLECT",16,8,700,42,27,Gold,titleFont);Text(body,"Goods from this seller's trades are held safely until collected.",18,52,1100,30,18,Cream);
            RectTransform claims;Scroll(body,10,94,1170,396,out claims);int y=0;
            foreach(var claim in snapshot.Claims){
                Row(claims,y,1140,76,claim.Item);Text(claims,"×"+claim.Item.Stack+"  •  "+claim.Item.Prefab,70,y+40,560,28,17,Cream);
                if(stall.ShopId==selectedOwner){var id=claim.Id;Button(claims,"Collect",960,y+16,160,42,delegate{Execute(delegate{MarketPlugin.Client.Submit(MarketAction.Collect,stall.Id,selectedOwner,id,0,null,0);});});}
                y+=82;
            }
            if(y==0)Text(claims,"Nothing to collect",14,14,600,40,20,Cream);
            claims.sizeDelta=new Vector2(0,Math.Max(y,396));
        }

        /// <summary>
        /// Requests fresh data while keeping the current snapshot, so the page stays visible until
        /// ShowSnapshot rebuilds it.
        /// </summary>
        private void Refresh(){if(stall!=null)MarketPlugin.Client.RequestSnapshot(stall.Id,selectedOwner);}
        /// <summary>
        /// Shows "Processing..." and then runs the action. Any exception's message goes to
        /// SetMessage. Success leaves "Processing..." in place until something else sets the
        /// status.
        /// </summary>
        private void Execute(Action action){try{if(status!=null)status.text="Processing...";action();}catch(Exception exc){SetMessage(exc.Message);}}

        /// <summary>
        /// Places a child by its top-left corner, with y measured downward from the parent's top.
        /// For example, y=124 becomes anchoredPosition.y = -124, which is 124 px below the top
        /// edge.
        /// </summary>
        private static RectTransform Rect(Transform parent,string name,float x,float y,float width,float height,bool stretch=false)
        {
            var go=new GameObject(name,typeof(RectTransform));go.transform.SetParent(parent,false);
            var t=go.GetComponent<RectTransform>();
            t.anchorMin=t.anchorMax=new Vector2(0,1);
            t.pivot=new Vector2(0,1);
            t.anchoredPosition=new Vector2(x,-y);
            t.sizeDelta=new Vector2(width,height);
            return t;
        }
        private void AddPanel(GameObject go,Color color){SetSprite(go.AddComponent<Image>(),woodSprite,color);}
        /// <summary>
        /// Returns the first sprite whose name matches exactly, ignoring case, or null.
        /// </summary>
        private static Sprite FindSprite(Sprite[] sprites,string name){return sprites.FirstOrDefault(x=>x.name.Equals(name,StringComparison.OrdinalIgnoreCase));}
        /// <summary>
        /// A sprite with borders is drawn 9-sliced so it stretches without distorting its edges.
        /// With a sprite, the color is white so the art shows unchanged, and without one the
        /// fallback color fills the rect. Raycasting is turned off so decoration never eats clicks,
        /// and callers that need clicks turn it back on.
        /// </summary>
        private static void SetSprite(Image image,Sprite sprite,Color fallback){
            image.sprite=sprite;
            image.type=sprite!=null&&sprite.border.sqrMagnitude>0?Image.Type.Sliced:Image.Type.Simple;
            image.color=sprite==null?fallback:Color.white;
            image.raycastTarget=false;
        }
        private void Separator(Transform parent,float x,float y,float width){
            SetSprite(Rect(parent,"Carved separator",x,y,width,4).gameObject.AddComponent<Image>(),separatorSprite,Line);
        }
        /// <summary>
        /// The outer rect draws the border, and the inner rect is inset 2 px on every side and
        /// returned, so content sits inside the frame. The dark fill is added only when no box
        /// sprite exists.
        /// </summary>
        private RectTransform Box(Transform parent,string name,float x,float y,float width,float height)
        {
            var outer=Rect(parent,name,x,y,width,height);var line=outer.gameObject.AddComponent<Image>();SetSprite(line,boxSprite,Line);
            var inner=Rect(outer,"Inner",2,2,width-4,height-4);
            if(boxSprite==null){var fill=inner.gameObject.AddComponent<Image>();fill.color=Dark;fill.raycastTarget=false;}
            return inner;
        }
        /// <summary>
        /// Wrapped, left-aligned and vertically centered text that does not block clicks. The body
        /// font is used unless customFont is given.
        /// </summary>
        private TextMeshProUGUI Text(Transform parent,string value,float x,float y,float width,float height,int size,Color color,TMP_FontAsset customFont=null){
            var t=Rect(parent,"Text",x,y,width,height).gameObject.AddComponent<TextMeshProUGUI>();
            t.text=value;t.font=customFont??font;t.fontSize=size;t.color=color;t.textWrappingMode=TextWrappingModes.Normal;t.raycastTarget=false;t.alignment=TextAlignmentOptions.MidlineLeft;return t;
        }
        /// <summary>
        /// tab selects the tab sprite set, where pressed and selected both use the selected-tab
        /// sprite. With a sprite the button swaps sprites on hover and press, and without one it
        /// tints. A highlight color above 1 brightens the base color. The caption is centered and
        /// inset 7 px from each side.
        /// </summary>
        private Button Button(Transform parent,string caption,float x,float y,float width,float height,Action click,Color? textColor=null,bool tab=false){
            var rect=Rect(parent,"Button "+caption,x,y,width,height);var image=rect.gameObject.AddComponent<Image>();
            var sprite=tab?tabSprite:buttonSprite;SetSprite(image,sprite,new Color(.27f,.21f,.16f));image.raycastTarget=true;
            var button=rect.gameObject.AddComponent<Button>();
            button.targetGraphic=image;
            if(sprite!=null){
                button.transition=Selectable.Transition.SpriteSwap;
                button.spriteState=new SpriteState{highlightedSprite=tab?tabHoverSprite:buttonHoverSprite,pressedSprite=tab?tabSelectedSprite:buttonPressedSprite,selectedSprite=tab?tabSelectedSprite:buttonHoverSprite,disabledSprite=sprite};
            }else{
                var colors=button.colors;colors.normalColor=Color.white;colors.highlightedColor=new Color(1.15f,1.05f,.85f);
                colors.pressedColor=new Color(.72f,.64f,.52f);button.colors=colors;
            }
            button.onClick.AddListener(delegate{click();});
            Text(rect,caption,7,2,width-14,height-4,18,textColor??Cream).alignment=TextAlignmentOptions.Center;return button;
        }
        /// <summary>
        /// The object stays inactive while the TMP_InputField is wired, so the field is enabled
        /// only once its viewport, text and placeholder are assigned. changed is hooked to
        /// onEndEdit, so it fires when editing ends rather than on each keystroke.
        /// </summary>
        private TMP_InputField Input(Transform parent,string placeholder,float x,float y,float width,float height,string value,Action<string> changed){
            var rect=Rect(parent,"Input",x,y,width,height);rect.gameObject.SetActive(false);
            var bg=rect.gameObject.AddComponent<Image>();
            SetSprite(bg,fieldSprite,new Color(.07f,.05f,.035f));bg.raycastTarget=true;
            var area=Rect(rect,"Text area",4,2,width-8,height-4);area.gameObject.AddComponent<RectMask2D>();
            var ghost=Text(area,placeholder,4,0,width-16,height-4,18,new Color(.66f,.63f,.58f));
            var text=Text(area,"",4,0,width-16,height-4,18,Cream);
            var input=rect.gameObject.AddComponent<TMP_InputField>();
            input.textViewport=area;input.textComponent=text;input.placeholder=ghost;input.targetGraphic=bg;input.text=value;
            if(changed!=null)input.onEndEdit.AddListener(v=>changed(v));
            rect.gameObject.SetActive(true);return input;
        }
        /// <summary>
        /// The viewport is 14 px narrower than the rect to leave room for the 8 px scrollbar at
        /// width-10. Content stretches across the viewport's width, and callers set its height to
        /// the total row height with the viewport height as a minimum. AutoHide hides the bar
        /// whenever the content fits.
        /// </summary>
        private ScrollRect Scroll(Transform parent,float x,float y,float width,float height,out RectTransform content){
            var rect=Rect(parent,"Scroll",x,y,width,height);var background=rect.gameObject.AddComponent<Image>();
            background.color=new Color(0,0,0,.18f);background.raycastTarget=true;
            var viewport=Rect(rect,"Viewport",0,0,width-14,height);viewport.gameObject.AddComponent<RectMask2D>();
            content=Rect(viewport,"Content",0,0,width-14,height);content.anchorMin=new Vector2(0,1);content.anchorMax=new Vector2(1,1);content.sizeDelta=new Vector2(0,height);
            var scroll=rect.gameObject.AddComponent<ScrollRect>();
            scroll.viewport=viewport;scroll.content=content;scroll.horizontal=false;scroll.vertical=true;scroll.movementType=ScrollRect.MovementType.Clamped;scroll.scrollSensitivity=24;
            var bar=Rect(rect,"Scrollbar",width-10,0,8,height);bar.gameObject.SetActive(false);bar.gameObject.AddComponent<Image>().color=new Color(.08f,.09f,.10f,.7f);
            var handle=Rect(bar,"Handle",0,0,8,height);var handleImage=handle.gameObject.AddComponent<Image>();handleImage.color=Gold;
            var barComponent=bar.gameObject.AddComponent<Scrollbar>();
            barComponent.targetGraphic=handleImage;barComponent.handleRect=handle;barComponent.direction=Scrollbar.Direction.BottomToTop;
            scroll.verticalScrollbar=barComponent;scroll.verticalScrollbarVisibility=ScrollRect.ScrollbarVisibility.AutoHide;bar.gameObject.SetActive(true);
            return scroll;
        }
        /// <summary>
        /// Draws a framed row with the item's icon, transparent when the icon is missing, and its
        /// name in gold. The name width is max(100, width-260): a row of 808 gives 548, and a row
        /// of 300 gives 100.
        /// </summary>
        private void Row(Transform parent,int y,float width,float height,ItemBlob item){
            var rect=Rect(parent,"Item row",0,y,width,height);
            SetSprite(rect.gameObject.AddComponent<Image>(),boxSprite,new Color(.20f,.19f,.17f,.9f));
            var icon=Rect(rect,"Icon",8,9,55,55).gameObject.AddComponent<Image>();
            icon.sprite=item.Icon();icon.color=icon.sprite==null?Color.clear:Color.white;icon.raycastTarget=false;
            Text(rect,item.DisplayName(),68,8,Math.Max(100,width-260),29,20,Gold);
        }
    }
}
