// Stand-in for the rest of the host game that src/ calls: build pieces (Piece, WearNTear, Container),
// the world (WorldGenerator, Heightmap, ZoneSystem, EnvMan), the map (Minimap), the camera and
// cursor (GameCamera, ZCursor), Localization, Utils and Game with the player profiles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    public enum AchievementInclusion { Always, Never }
    public static string GetPrefabName(GameObject gameObject) { var name = gameObject.name; int clone = name.IndexOf("(Clone)", StringComparison.Ordinal); return clone < 0 ? name : name.Substring(0, clone); }
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return (float)Math.Sqrt(x * x + z * z); }
}

public sealed class Localization
{
    public static Localization instance { get; } = new Localization();
    /// <summary>Fills in the key names; item and piece names are plain text in the stand-in.</summary>
    public string Localize(string text) { return text.Replace("$KEY_Use", "E"); }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }
    [Flags] public enum UsageTagFlags { None = 0, Ship = 1 }
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_canBeRemoved = true;
    public Sprite m_icon;
    private ZNetView view;

    private void Awake() { view = GetComponent<ZNetView>(); }
    public long GetCreator() { return view?.GetZDO()?.GetLong(ZDOVars.s_creator, 0L) ?? 0L; }
    public void SetCreator(long id) { view?.GetZDO()?.Set(ZDOVars.s_creator, id); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() { return m_canBeRemoved; }
}

public class WearNTear : MonoBehaviour
{
    public bool m_noRoofWear = true;
    public float m_health = 100f;
    private ZNetView view;
    private float nextWear;

    private void Awake() { view = GetComponent<ZNetView>(); }
    public float GetHealth() { return view?.GetZDO()?.GetFloat(ZDOVars.s_health, m_health) ?? m_health; }
    private void SetHealth(float value) { view?.GetZDO()?.Set(ZDOVars.s_health, value); if (value <= 0f) ZNetScene.instance.Destroy(gameObject); }

    /// <summary>Wear comes now and then: every 10 s of game time.</summary>
    private void Update() { if (Time.time < nextWear) return; nextWear = Time.time + 10f; UpdateWear(); }

    /// <summary>A piece with no roof over it loses health in the weather.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWear() { if (m_noRoofWear) SetHealth(GetHealth() - 1f); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) { SetHealth(GetHealth() - hit.m_damage); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Remove(long sender) { ZNetScene.instance.Destroy(gameObject); }
}

public class Container : MonoBehaviour, Hoverable
{
    public string GetHoverText() { return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Open"); }
    public string GetHoverName() { return GetComponent<Piece>()?.m_name ?? "Chest"; }
}

public static class Heightmap
{
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public sealed class World
{
    public sealed class BiomeData { public bool IsReady = true; }
    public BiomeData m_biomeData = new BiomeData();
}

/// <summary>
/// Meadows within 1,800 m of the centre, then five sectors of Black Forest, Swamp, Mountain, Plains
/// and Mistlands out to 10,000 m, ocean beyond; gentle heights above the water level.
/// </summary>
public sealed class WorldGenerator
{
    public static WorldGenerator instance;
    public World m_world = new World();
    private static readonly Heightmap.Biome[] sectors = { Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands };

    public Heightmap.Biome GetBiome(Vector3 point) { return GetBiome(point.x, point.z); }
    public Heightmap.Biome GetBiome(float x, float z)
    {
        double distance = Math.Sqrt(x * x + z * z);
        if (distance < 1800) return Heightmap.Biome.Meadows;
        if (distance >= 10000) return Heightmap.Biome.Ocean;
        double angle = (Math.Atan2(z, x) + 2 * Math.PI) % (2 * Math.PI);
        return sectors[Math.Min(4, (int)(angle / (2 * Math.PI / 5)))];
    }
    public float GetHeight(float x, float z)
    {
        if (GetBiome(x, z) == Heightmap.Biome.Ocean) return ZoneSystem.instance.m_waterLevel - 20f;
        return ZoneSystem.instance.m_waterLevel + 10f + 3f * (float)(Math.Sin(x / 150.0) * Math.Cos(z / 170.0));
    }
}

public class ZoneSystem : MonoBehaviour
{
    public sealed class ZoneLocation { public string m_prefabName; }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; }
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>The world spawn, where the StartTemple stands.</summary>
    public Vector3 m_spawnPoint = new Vector3(20f, 40f, 30f);
    /// <summary>
    /// Always true in this stub, so code that waits for location generation never waits here.
    /// </summary>
    public bool LocationsGenerated { get { return true; } }
    private void Awake() { instance = this; }
    /// <summary>
    /// Each call builds a new list with one entry, the start temple at m_spawnPoint, rather than
    /// the game's full set of placed locations.
    /// </summary>
    public List<LocationInstance> GetLocationList() { return new List<LocationInstance> { new LocationInstance { m_location = new ZoneLocation { m_prefabName = "StartTemple" }, m_position = m_spawnPoint } }; }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    private void Awake() { instance = this; }
    public int GetDay() { return ZNet.instance == null ? 0 : (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec); }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public struct LocationSpriteData { public string m_name; public Sprite m_icon; }
    public sealed class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save, m_doubleSize;
    }
    public static Minimap instance;
    public float m_exploreRadius = 100f;
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public readonly List<PinData> m_pins = new List<PinData>();
    private void Awake() { instance = this; }

    /// <summary>Adds a pin for the location once.</summary>
    public void DiscoverLocation(Vector3 position, PinType type, string name, bool showMap)
    {
        if (!m_pins.Any(x => x.m_name == name && Utils.DistanceXZ(x.m_pos, position) < 1f)) AddPin(position, type, name, true, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_icon = new Sprite { name = "pin_" + type } };
        m_pins.Add(pin);
        return pin;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get { return Cursor.lockState; } set { Cursor.lockState = value; } }
    public static void Show() { Cursor.visible = true; }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    /// <summary>Where the camera looks, in degrees; the mouse turns it.</summary>
    public float m_yaw;
    private void Awake() { instance = this; }
    private void Update() { UpdateCamera(); UpdateMouseCapture(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera() { m_yaw += Input.GetAxis("Mouse X"); }

    /// <summary>In play the game holds the mouse: the cursor is locked and hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture() { ZCursor.LockState = CursorLockMode.Locked; Cursor.visible = false; }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    /// <summary>Each character's saved inventory, by name.</summary>
    private static readonly Dictionary<string, List<ItemDrop.ItemData>> profiles = new Dictionary<string, List<ItemDrop.ItemData>>();
    private void Awake() { instance = this; }

    public void SavePlayerProfile(bool setLogoutPoint, bool closingGame)
    {
        var player = Player.m_localPlayer;
        if (player != null) profiles[player.GetPlayerName()] = player.GetInventory().GetAllItems().Select(x => x.Clone()).ToList();
    }

    internal static void LoadPlayerProfile(Player player)
    {
        if (profiles.TryGetValue(player.GetPlayerName(), out var items)) foreach (var item in items) player.GetInventory().GetAllItems().Add(item.Clone());
    }
    internal static void ClearProfiles() { profiles.Clear(); }
}
