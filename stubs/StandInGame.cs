// The stand-in game itself: its boot (plugins, then the scene, then the world joined with a player
// at the spawn point), its frame loop, the world assets that the mod clones or looks up, and the
// output a player sees.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace StandIn
{
    public static class StandInGame
    {
        /// <summary>Every line the player would see: log lines, messages and spoken lines.</summary>
        public static readonly List<string> Output = new List<string>();
        /// <summary>Whether the lines are also written to the console.</summary>
        public static bool Echo = true;
        public const float FrameSeconds = 0.05f;
        private static GameObject sceneRoot;

        public static void Print(string line) { Output.Add(line); if (Echo) Console.WriteLine(line); }

        /// <summary>Boots as the game does: the loader loads the plugins, the scene starts, the world is joined as host.</summary>
        public static void Boot(string folder, Assembly mod, string character = "Ragnar")
        {
            Engine.Reset();
            ZNet.instance = null; ZNetScene.instance = null; ObjectDB.instance = null; ZDOMan.instance = null; ZRoutedRpc.instance = null;
            Player.m_localPlayer = null; WorldGenerator.instance = null; ZNet.worldTime = 0; Game.ClearProfiles();
            Paths.ConfigPath = Path.Combine(folder, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Chainloader.LoadPlugins(mod);
            StartScene();
            Join(character);
        }

        /// <summary>ZNetScene with the vanilla prefabs, then ObjectDB with the items, then the game's managers.</summary>
        private static void StartScene()
        {
            var assets = new GameObject("_Assets"); assets.SetActive(false);
            var items = WorldAssets.Items(assets.transform);
            sceneRoot = new GameObject("_GameMain"); sceneRoot.SetActive(false);
            sceneRoot.AddComponent<ZNetScene>().m_prefabs.AddRange(WorldAssets.Prefabs(assets.transform, items));
            sceneRoot.SetActive(true);
            var database = new GameObject("_ObjectDB"); database.SetActive(false);
            database.AddComponent<ObjectDB>().m_items.AddRange(items);
            database.SetActive(true);
            new GameObject("_Managers", typeof(Game), typeof(ZoneSystem), typeof(EnvMan), typeof(Minimap), typeof(GameCamera));
            Minimap.instance.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = "Vendor_BlackForest", m_icon = new Sprite { name = "Vendor_BlackForest" } });
        }

        /// <summary>Joins the world as host (or as a client of the remote server peer), with the character at the spawn point.</summary>
        public static Player Join(string character, bool asServer = true)
        {
            WorldGenerator.instance = new WorldGenerator();
            var network = new GameObject("_ZNet"); network.SetActive(false);
            network.AddComponent<ZNet>().m_isServer = asServer;
            network.SetActive(true);
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            var spawn = ZoneSystem.instance.m_spawnPoint;
            var body = new GameObject("Player"); body.SetActive(false);
            var player = body.AddComponent<Player>(); body.AddComponent<PlayerController>();
            body.transform.position = new Vector3(spawn.x, WorldGenerator.instance.GetHeight(spawn.x, spawn.z), spawn.z);
            player.SetLocalPlayer(character);
            Game.LoadPlayerProfile(player);
            body.SetActive(true);
            Engine.Frame(FrameSeconds);
            return player;
        }

        /// <summary>Leaves the world: the profile is saved, ZNet shuts down and the world's objects go; the records stay with the world.</summary>
        public static void Leave()
        {
            if (ZNet.instance == null) return;
            Game.instance.SavePlayerProfile(true, false);
            var network = ZNet.instance.gameObject;
            ZNet.instance.Shutdown();
            foreach (var view in Engine.AllObjects().Select(x => x.GetComponent<ZNetView>()).Where(x => x != null).ToList()) UnityEngine.Object.DestroyImmediate(view.gameObject);
            if (Player.m_localPlayer != null) UnityEngine.Object.DestroyImmediate(Player.m_localPlayer.gameObject);
            UnityEngine.Object.DestroyImmediate(network);
            Player.m_localPlayer = null;
            Engine.Frame(FrameSeconds);
        }

        public static Player Login(string character) { Leave(); return Join(character); }

        /// <summary>Leaves the world and closes the game: the plugins are destroyed.</summary>
        public static void Quit() { Leave(); UnityEngine.Object.DestroyImmediate(Chainloader.ManagerObject); }

        /// <summary>Lets game time pass, one frame after another.</summary>
        public static void Run(float seconds)
        {
            for (float passed = 0f; passed < seconds - 1e-4f; passed += FrameSeconds) Engine.Frame(FrameSeconds);
        }

        /// <summary>Puts N of the item into the player's inventory, as picking it up would.</summary>
        public static bool Give(string prefabName, int amount)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            if (prefab == null || amount < 1) return false;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = amount;
            return Player.m_localPlayer.GetInventory().AddItem(item);
        }
    }

    /// <summary>The vanilla prefabs and items that the mod clones or looks up, under an inactive holder so none of them wakes.</summary>
    public static class WorldAssets
    {
        private static GameObject Prefab(Transform holder, string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder, false);
            foreach (var type in components) prefab.AddComponent(type);
            return prefab;
        }

        private static readonly (string Prefab, string Name, int Stack, int Quality)[] items =
        {
            ("Coins", "Coins", 999, 1), ("Hammer", "Hammer", 1, 3), ("Torch", "Torch", 1, 1),
            ("Wood", "Wood", 50, 1), ("Stone", "Stone", 50, 1), ("Flint", "Flint", 50, 1), ("Resin", "Resin", 50, 1),
            ("LeatherScraps", "Leather scraps", 50, 1), ("Raspberry", "Raspberries", 50, 1), ("Blueberries", "Blueberries", 50, 1),
            ("Mushroom", "Mushroom", 50, 1), ("Carrot", "Carrot", 50, 1), ("Turnip", "Turnip", 50, 1), ("Onion", "Onion", 50, 1),
            ("Barley", "Barley", 50, 1), ("Flax", "Flax", 50, 1), ("CarrotSeeds", "Carrot seeds", 100, 1), ("TurnipSeeds", "Turnip seeds", 100, 1),
            ("OnionSeeds", "Onion seeds", 100, 1), ("BeechSeeds", "Beech seeds", 100, 1), ("FirCone", "Fir cone", 50, 1),
            ("PineCone", "Pine cone", 50, 1), ("CopperOre", "Copper ore", 30, 1), ("TinOre", "Tin ore", 30, 1)
        };

        internal static List<GameObject> Items(Transform holder)
        {
            var list = new List<GameObject>();
            foreach (var entry in items)
            {
                var prefab = Prefab(holder, entry.Prefab, typeof(ZNetView), typeof(ItemDrop));
                var data = prefab.GetComponent<ItemDrop>().m_itemData;
                data.m_shared.m_name = entry.Name; data.m_shared.m_maxStackSize = entry.Stack; data.m_shared.m_maxQuality = entry.Quality;
                data.m_dropPrefab = prefab;
                list.Add(prefab);
            }
            list.First(x => x.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new PieceTable();
            return list;
        }

        internal static List<GameObject> Prefabs(Transform holder, List<GameObject> items)
        {
            var wood = new Material(Shader.Find("Standard")) { name = "wood", mainTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "wood_texture" } };
            var chest = Prefab(holder, "piece_chest_wood", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Container), typeof(MeshRenderer), typeof(BoxCollider));
            chest.GetComponent<Piece>().m_name = "Chest"; chest.GetComponent<ZNetView>().m_persistent = true; chest.GetComponent<MeshRenderer>().sharedMaterial = wood;
            var wall = Prefab(holder, "wood_wall", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(MeshRenderer), typeof(BoxCollider));
            wall.GetComponent<Piece>().m_name = "Wood wall"; wall.GetComponent<MeshRenderer>().sharedMaterial = wood;
            var dverger = Prefab(holder, "DvergerRogue", typeof(ZNetView), typeof(Humanoid), typeof(MonsterAI), typeof(CharacterDrop));
            dverger.GetComponent<Humanoid>().m_name = "Dvergr rogue"; dverger.GetComponent<Humanoid>().m_health = 200f;
            var hammer = items.First(x => x.name == "Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            hammer.m_pieces.Add(chest); hammer.m_pieces.Add(wall);
            return new List<GameObject> { chest, wall, dverger, items.First(x => x.name == "Coins") };
        }
    }
}
