/*
 * Clones the wooden chest into a buildable player market stall and a non-buildable trader stall,
 * and clones a Dverger into a regional trader character, all registered in the scene's prefab
 * list. Static fields hold the shared state: prefabs are set when the scene wakes, the server-side
 * market and NPC manager exist only on the server from network start until shutdown, and the
 * client, UI and NPC manager are ticked every frame. The UI is created on the first stall
 * interaction, and Harmony patches read its flags to suppress player input, attacks, camera
 * updates and mouse capture while it is shown. Stalls skip damage and wear, and only their creator
 * can remove them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimMarket
{
    [BepInPlugin("dev.lanteto.valheimmarket", "Valheim Marketplace", MarketVersion.Value)]
    public sealed class MarketPlugin : BaseUnityPlugin
    {
        internal const string StallPrefab = "VM_MarketStall";
        /// <summary>
        /// Instantiated copies get a suffix added to this name, so code that tells trader stalls
        /// apart matches on it as a prefix rather than by equality.
        /// </summary>
        internal const string NpcStallPrefab = "VM_NpcStall";
        internal const string NpcCharacterPrefabName = "VM_NpcTrader";

        internal static MarketPlugin Instance;
        internal static GameObject Prefab;
        internal static GameObject NpcPrefab;
        internal static GameObject NpcCharacterPrefab;
        internal static WorldNpcManager NpcManager;
        /// <summary>
        /// Exposes the plugin's protected BepInEx logger to the other market classes.
        /// </summary>
        internal ManualLogSource Log { get { return Logger; } }
        internal static ConfigEntry<bool> EnableNpcMerchant;
        internal static MarketServer Server;
        internal static MarketClient Client;
        internal static MarketUI UI;
        private Harmony harmony;

        void Awake()
        {
            Instance = this;
            // Bound once at startup and read by other code through this static entry; it defaults
            // to true.
            EnableNpcMerchant = Config.Bind("NPC Merchant", "Enabled", true, "Allow the server to place regional traders and enable their trades. Enabled by default.");
            Client = new MarketClient();
            harmony = new Harmony("dev.lanteto.valheimmarket");
            harmony.PatchAll();
            Logger.LogInfo("Marketplace loaded without Jotunn");
        }

        void Update()
        {
            if (Client != null) Client.Update();
            if (UI != null) UI.Tick();
            if (NpcManager != null) NpcManager.Tick();
            // Runs every frame, but it returns early until both the stall prefab and ObjectDB
            // exist, and it adds the stall at most once.
            TryAddToHammer();
        }

        void OnDestroy()
        {
            if (UI != null) UI.Close();
            // Passing this instance's id removes only the patches this plugin applied.
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
            Server = null;
            NpcManager = null;
            Instance = null;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ScenePatch
        {
            /// <summary>
            /// A prefix, so the new prefabs are already in m_prefabs when the original Awake runs.
            /// </summary>
            static void Prefix(ZNetScene __instance) { RegisterStall(__instance); }
        }

        internal static void RegisterStall(ZNetScene scene)
        {
            // The scene can wake more than once per session, and this check stops a second set of
            // clones being added.
            if (scene.m_prefabs.Any(x => x != null && x.name == StallPrefab)) return;
            var source = scene.m_prefabs.FirstOrDefault(x => x != null && x.name == "piece_chest_wood");
            if (source == null) { Instance.Logger.LogError("Could not find piece_chest_wood to create a market stall"); return; }

            // The inactive parent keeps the template clones out of the live world; children of an
            // inactive object do not wake until they are instantiated somewhere else.
            var registryRoot = new GameObject("VM_Prefabs"); registryRoot.transform.SetParent(scene.transform, false); registryRoot.SetActive(false);
            var stall = UnityEngine.Object.Instantiate(source, registryRoot.transform); stall.name = StallPrefab; stall.SetActive(true);
            // DestroyImmediate rather than Destroy because Destroy is deferred to the end of the
            // frame, and the trader stall cloned below would otherwise copy the container as well.
            foreach (var container in stall.GetComponentsInChildren<Container>(true)) UnityEngine.Object.DestroyImmediate(container);
            var piece = stall.GetComponent<Piece>(); piece.m_name = "Market Stall"; piece.m_description = "Buy, sell, and barter with other Vikings";
            piece.m_category = Piece.PieceCategory.Furniture; piece.m_usage = Piece.UsageTagFlags.Ship; piece.m_canBeRemoved = true;
            piece.m_icon = LoadStallIcon();
            var decay = stall.GetComponent<WearNTear>(); if (decay != null) decay.m_noRoofWear = false;
            // Persistent, so placed stalls are saved with the world.
            var view = stall.GetComponent<ZNetView>(); if (view != null) view.m_persistent = true;
            var wood = scene.m_prefabs.FirstOrDefault(x => x != null && x.name == "wood_wall");
            // Takes the first shared material that has a texture from the wood wall's renderers;
            // it is null when the wall prefab is absent, and Build receives that null.
            var material = wood?.GetComponentsInChildren<MeshRenderer>(true).SelectMany(x => x.sharedMaterials).FirstOrDefault(x => x != null && x.mainTexture != null);
            // MarketStall is added before the trader copy is made, so both prefabs carry it and
            // tell themselves apart only by name.
            MarketStallModel.Build(stall, material); stall.AddComponent<MarketStall>(); scene.m_prefabs.Add(stall); Prefab = stall;
            var npcStall = UnityEngine.Object.Instantiate(stall, registryRoot.transform);
            npcStall.name = NpcStallPrefab;
            npcStall.GetComponent<Piece>().m_name = "Edda's Trading Stall";
            npcStall.GetComponent<Piece>().m_description = "Sell gathered goods for coins and buy rare necessities";
            MarketStallModel.BuildNpc(npcStall);
            scene.m_prefabs.Add(npcStall); NpcPrefab = npcStall;
            RegisterMerchantCharacter(scene, registryRoot.transform);
            // ObjectDB may not exist yet at this point; the ObjectDB patches below retry the
            // hammer registration.
            TryAddToHammer();
        }

        private static Sprite LoadStallIcon()
        {
            // The resource is raw pixels: 128 × 128 pixels × 4 bytes = 65,536 bytes, with no image
            // header.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("ValheimMarket.StallIcon.rgba"))
            {
                // An exception here propagates out of RegisterStall, so no stall prefab is
                // registered.
                if (stream == null) throw new InvalidOperationException("Market stall icon resource is missing");
                var data = new byte[128 * 128 * 4];
                using (var reader = new System.IO.BinaryReader(stream)) if (reader.Read(data, 0, data.Length) != data.Length) throw new InvalidOperationException("Market stall icon resource is incomplete");
                var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false) { name = "Market stall icon" };
                texture.LoadRawTextureData(data);
                // No mipmaps, and the CPU copy is released because the pixels are never read back.
                texture.Apply(false, true);
                // Covers the whole texture, with the pivot at the centre and 100 pixels per unit.
                return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
            }
        }

        private static void RegisterMerchantCharacter(ZNetScene scene, Transform holder)
        {
            // Names are tried in order, and the first prefab that exists and has both Humanoid and
            // MonsterAI becomes the template.
            var template = new[] { "DvergerRogue", "DvergerMage", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "Dverger" }
                .Select(name => scene.m_prefabs.FirstOrDefault(x => x != null && x.name == name && x.GetComponent<Humanoid>() != null && x.GetComponent<MonsterAI>() != null))
                .FirstOrDefault(x => x != null);
            // Without a template NpcCharacterPrefab stays null, and ConfigureMerchantDrops then
            // does nothing.
            if (template == null) { Instance.Logger.LogError("Could not find a Dverger character for the regional trader"); return; }
            var npc = UnityEngine.Object.Instantiate(template, holder); npc.name = NpcCharacterPrefabName; npc.SetActive(true);
            var character = npc.GetComponent<Character>(); character.m_name = NpcMerchant.Name; character.m_faction = Character.Faction.Dverger;
            // An empty defeat key means killing the trader sets no global key.
            character.m_health = 550f; character.m_group = "VM_NpcTraders"; character.m_boss = false; character.m_defeatSetGlobalKey = "";
            character.m_killedForAchievements = Utils.AchievementInclusion.Never;
            character.m_damageModifiers.m_frost = HitData.DamageModifier.Immune; character.m_damageModifiers.m_poison = HitData.DamageModifier.Resistant;
            // The trader can be provoked into fighting back, but it does not hunt players or
            // attack their buildings.
            var ai = npc.GetComponent<MonsterAI>(); ai.m_aggravatable = true; ai.m_attackPlayerObjects = false; ai.m_enableHuntPlayer = false;
            ai.m_randomMoveRange = 2f; ai.m_maxChaseDistance = 26f;
            if (npc.GetComponent<Talker>() == null) npc.AddComponent<Talker>();
            npc.AddComponent<MarketNpcCharacter>();
            var view = npc.GetComponent<ZNetView>(); if (view != null) view.m_persistent = true;
            var drop = npc.GetComponent<CharacterDrop>() ?? npc.AddComponent<CharacterDrop>();
            // Coins may be missing from the scene list, so ObjectDB is tried second; ObjectDB
            // itself may not exist yet.
            var coins = scene.m_prefabs.FirstOrDefault(x => x != null && x.name == "Coins") ?? ObjectDB.instance?.GetItemPrefab("Coins");
            // An empty list is left on purpose when coins are missing, and ConfigureMerchantDrops
            // fills it in later.
            drop.m_drops = coins == null ? new List<CharacterDrop.Drop>() : new List<CharacterDrop.Drop> { new CharacterDrop.Drop {
                m_prefab = coins, m_amountMin = 15, m_amountMax = 30, m_chance = 1f, m_levelMultiplier = false, m_dontScale = true } };
            if (coins == null) Instance.Logger.LogWarning("Trader coin drops are unavailable: Coins prefab missing");
            scene.m_prefabs.Add(npc); NpcCharacterPrefab = npc;
        }

        internal static void ConfigureMerchantDrops()
        {
            var drop = NpcCharacterPrefab?.GetComponent<CharacterDrop>();
            // Acts only on an empty list, so repeated calls never stack drops; a list already
            // holding the 15–30 coin drop is left as it is.
            if (drop == null || drop.m_drops.Count != 0) return;
            var coins = ObjectDB.instance?.GetItemPrefab("Coins"); if (coins == null) return;
            drop.m_drops = new List<CharacterDrop.Drop> { new CharacterDrop.Drop {
                m_prefab = coins, m_amountMin = 15, m_amountMax = 30, m_chance = 1f, m_levelMultiplier = false, m_dontScale = true } };
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDbPatch
        {
            /// <summary>
            /// ObjectDB now exists, so the hammer registration can succeed.
            /// </summary>
            static void Postfix() { TryAddToHammer(); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class CopyDbPatch
        {
            static void Postfix() { TryAddToHammer(); }
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class NetworkPatch
        {
            static void Postfix(ZNet __instance)
            {
                MarketTransport.Register();
                // Only the server hosts the market and trader placement, keyed by world UID;
                // clients hold null.
                MarketPlugin.Server = __instance.IsServer() ? new MarketServer(__instance.GetWorldUID()) : null;
                MarketPlugin.NpcManager = __instance.IsServer() ? new WorldNpcManager(__instance.GetWorldUID()) : null;
                // Clears the client state from any earlier session before a new connection is
                // used.
                MarketPlugin.Client.Reset();
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ShutdownPatch
        {
            /// <summary>
            /// A prefix, so the UI closes and the state is dropped while the network objects are
            /// still intact.
            /// </summary>
            static void Prefix() { if (UI != null) UI.Close(); Server = null; NpcManager = null; if (Client != null) Client.Reset(); }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class InputPatch
        {
            static void Postfix(ref bool __result)
            {
                // Forcing false makes the player ignore movement and actions while the UI blocks
                // game input.
                if (UI != null && UI.BlocksGameInput) __result = false;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class ControllerInputPatch
        {
            static void Postfix(ref bool __result)
            {
                if (UI != null && UI.BlocksGameInput) __result = false;
            }
        }

        [HarmonyPatch(typeof(Player), "PlayerAttackInput")]
        private static class AttackInputPatch
        {
            /// <summary>
            /// Returning false skips the original method, so no attack fires while the UI blocks
            /// input.
            /// </summary>
            static bool Prefix() { return UI == null || !UI.BlocksGameInput; }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class CameraInputPatch
        {
            /// <summary>
            /// Uses IsOpen rather than BlocksGameInput, so the camera is frozen whenever the UI is
            /// shown.
            /// </summary>
            static bool Prefix() { return UI == null || !UI.IsOpen; }
        }

        [HarmonyPatch(typeof(Minimap), "AddPin")]
        private static class NpcPinPatch
        {
            static void Postfix(Minimap __instance, Minimap.PinData __result) { NpcMapPins.Style(__instance, __result); }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class CursorPatch
        {
            static bool Prefix()
            {
                // With the UI open, the cursor is freed and shown and the game's own mouse capture
                // is skipped.
                if (UI == null || !UI.IsOpen) return true;
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                return false;
            }
        }

        [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
        private static class RemovePiecePatch
        {
            static void Postfix(Piece __instance, ref bool __result)
            {
                if (__instance.GetComponent<MarketStall>() == null) return;
                // Stalls stay removable only when the game already allows it and the local player
                // built the stall; a stall built by another player returns false.
                __result = __result && Player.m_localPlayer != null && __instance.GetCreator() == Player.m_localPlayer.GetPlayerID();
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
        private static class RemoteRemovePatch
        {
            static bool Prefix(WearNTear __instance, long sender)
            {
                var stall = __instance.GetComponent<MarketStall>();
                // The remove request is mapped from its network sender to a player ID; an unknown
                // sender maps to 0, which never matches a real creator, and a stall with creator 0
                // can never be removed this way.
                return stall == null || (stall.OwnerId != 0L && stall.OwnerId == PlayerIdForSender(sender));
            }
        }

        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static class DamagePatch
        {
            /// <summary>
            /// Returning false drops every damage request aimed at a stall.
            /// </summary>
            static bool Prefix(WearNTear __instance) { return __instance.GetComponent<MarketStall>() == null; }
        }

        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        private static class WearPatch
        {
            static bool Prefix(WearNTear __instance) { return __instance.GetComponent<MarketStall>() == null; }
        }

        [HarmonyPatch(typeof(Character), "GetHoverText")]
        private static class MerchantHoverPatch
        {
            static void Postfix(Character __instance, ref string __result)
            {
                var npc = __instance.GetComponent<MarketNpcCharacter>();
                // The trader's own hover text replaces the default character text.
                if (npc != null) __result = npc.HoverText();
            }
        }

        internal static void TryAddToHammer()
        {
            if (Prefab == null || ObjectDB.instance == null) return;
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer");
            var pieces = hammer == null ? null : hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            // Contains stops the player stall being added twice when this runs every frame.
            if (pieces != null && !pieces.m_pieces.Contains(Prefab)) pieces.m_pieces.Add(Prefab);
            // The trader stall is kept out of the hammer so players cannot build it; Remove does
            // nothing if it is absent.
            if (pieces != null && NpcPrefab != null) pieces.m_pieces.Remove(NpcPrefab);
        }

        internal static long PlayerIdForSender(long sender)
        {
            if (ZNet.instance == null) return 0L;
            // A sender equal to this machine's UID is the local host player, who has no peer
            // entry.
            if (sender == ZNet.GetUID()) return Player.m_localPlayer == null ? 0L : Player.m_localPlayer.GetPlayerID();
            // Returns 0 when the peer has disconnected or is unknown.
            var peer = ZNet.instance.GetPeer(sender); return peer == null ? 0L : peer.m_playerID;
        }

        internal static string PlayerNameForSender(long sender)
        {
            // Falls back to "Viking" when there is no local player or no matching peer.
            if (sender == ZNet.GetUID()) return Player.m_localPlayer == null ? "Viking" : Player.m_localPlayer.GetPlayerName();
            var peer = ZNet.instance.GetPeer(sender); return peer == null ? "Viking" : peer.m_playerName;
        }
    }

    /// <summary>
    /// Runtime behaviour of both stall prefabs: hover text, interaction that opens the market UI,
    /// and map pins for trader stalls.
    /// </summary>
    internal sealed class MarketStall : MonoBehaviour, Interactable, Hoverable
    {
        private Piece piece;
        private ZNetView view;
        private float nextNpcPinCheck;
        /// <summary>
        /// The creator's player ID, or 0 if the Piece component is missing.
        /// </summary>
        internal long OwnerId { get { return piece == null ? 0L : piece.GetCreator(); } }
        internal bool IsNpc { get { return gameObject.name.StartsWith(MarketPlugin.NpcStallPrefab, StringComparison.Ordinal); } }
        /// <summary>
        /// Trader stalls resolve their shop from a biome: the biome stored in the ZDO if it is
        /// nonzero, otherwise the biome under the stall from the world generator, otherwise 0. For
        /// example, a stored value of 0 with the generator present uses the biome at the stall's
        /// position. Player stalls use the creator ID.
        /// </summary>
        internal long ShopId { get { return IsNpc ? NpcMerchant.OwnerForBiome(view?.GetZDO()?.GetInt(WorldNpcManager.BiomeKey, 0) is int b && b != 0 ? b : (WorldGenerator.instance == null ? 0 : (int)WorldGenerator.instance.GetBiome(transform.position))) : OwnerId; } }
        internal ZDOID Id { get { return view == null || view.GetZDO() == null ? ZDOID.None : view.GetZDO().m_uid; } }

        private void Awake()
        {
            // Cached once, because the properties above read them on every access.
            piece = GetComponent<Piece>();
            view = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (!IsNpc || Time.unscaledTime < nextNpcPinCheck || Player.m_localPlayer == null || Minimap.instance == null) return;
            // Trader stalls check for map discovery at most once every 2 seconds of unscaled time.
            nextNpcPinCheck = Time.unscaledTime + 2f;
            // Pins are discovered only within the smaller of 90 metres and the minimap's explore
            // radius, measured on the horizontal plane.
            if (view?.GetZDO() == null || Utils.DistanceXZ(Player.m_localPlayer.transform.position, transform.position) > Mathf.Min(90f, Minimap.instance.m_exploreRadius)) return;
            NpcMapPins.Discover(transform.position, ShopId);
        }

        public string GetHoverName() { return IsNpc ? NpcMerchant.Name : "Market Stall"; }
        public float GetHoverOffset() { return 0f; }
        /// <summary>
        /// Localize replaces $KEY_Use with the currently bound use key.
        /// </summary>
        public string GetHoverText() { return Localization.instance.Localize((IsNpc ? NpcMerchant.Name : "Market Stall") + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsNpc ? "Trade with Edda" : "Open market")); }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap from the local player on a stall that has a network ID opens the market;
            // anything else reports the interaction as not handled.
            if (hold || user != Player.m_localPlayer || Id.IsNone()) return false;
            // A trader stall whose shop resolves to 0 shows a message and counts as handled
            // without opening the UI.
            if (IsNpc && ShopId == 0L) { user.Message(MessageHud.MessageType.Center, "The trader is preparing this stall."); return true; }
            // The UI is created on first use and then reused for later stalls.
            if (MarketPlugin.UI == null) MarketPlugin.UI = new MarketUI();
            MarketPlugin.UI.Open(this);
            return true;
        }

        /// <summary>
        /// Using items on a stall is never handled.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }
}
