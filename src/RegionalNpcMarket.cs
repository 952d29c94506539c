/*
 * Places, spawns and tracks regional trader NPCs, each linked to a stall record by a shared site
 * string, and lets players talk to them to open the market UI. WorldNpcManager runs on the server
 * from a throttled Tick. It plans map sites once, places one stall near the world spawn, then
 * walks the stall records. For each stall it spawns a character when one is missing and a player
 * is near, or schedules and performs a respawn after a death. Stall state lives in ZDO fields, so
 * it outlives the manager. MarketNpcCharacter runs on each trader instance and handles chatter,
 * damage and death lines, and the interaction that opens the stall.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimMarket
{
    /// <summary>
    /// Holds only throttle timers and per-instance planning flags; all other state is read from and
    /// written to ZDOs, and site ids already present stop a new instance from duplicating stalls.
    /// </summary>
    internal sealed class WorldNpcManager
    {
        /// <summary>
        /// ZDO field names shared by stall and character records; stall site ids take the forms
        /// "map:&lt;index&gt;", "spawn" or "legacy:&lt;uid&gt;".
        /// </summary>
        internal const string SiteKey  = "vm_npc_site";
        internal const string BiomeKey = "vm_npc_biome";
        internal const string SpawnedKey = "vm_npc_spawned";
        /// <summary>
        /// Absolute server time in milliseconds at which a dead trader may return; 0 means no
        /// respawn is pending.
        /// </summary>
        internal const string RespawnKey = "vm_npc_respawn_ms";

        readonly long worldId;
        float nextTick, nextSpawnSiteRetry;
        bool sitesPlanned, spawnSitePlanned, spawnSiteWarningLogged;
        internal WorldNpcManager(long worldId) => this.worldId = worldId;

        /// <summary>
        /// Falls back to day 0 when no environment manager exists.
        /// </summary>
        internal static int GameDay => EnvMan.instance ? EnvMan.instance.GetDay() : 0;

        // Stalls without a stored biome derive it once and persist it.
        internal static long ShopFor(ZDO stall)
        {
            // A stored 0 means unknown; a derived biome is written only when it maps to a
            // merchant, so an unsupported biome is re-derived on each call and yields 0.
            int biome = stall.GetInt(BiomeKey, 0);
            if (biome == 0 && WorldGenerator.instance != null)
            {
                biome = (int)WorldGenerator.instance.GetBiome(stall.GetPosition());
                if (NpcMerchant.OwnerForBiome(biome) != 0L) stall.Set(BiomeKey, biome);
            }
            return NpcMerchant.OwnerForBiome(biome);
        }
        internal static float DaysUntilReturn(ZDO stall)
        {
            long until = stall.GetLong(RespawnKey, 0L);
            if (until <= 0 || !EnvMan.instance || !ZNet.instance) return 0;
            // Example: until = 3,600,000 ms, server time 1200 s, day length 1200 s gives (3600 -
            // 1200) / 1200 = 2 days; once the time has passed the result is clamped to 0.
            return Mathf.Max(0, (float)((until / 1000.0 - ZNet.instance.GetTimeSeconds()) / EnvMan.instance.m_dayLengthSec));
        }

        internal void Tick()
        {
            // The 10-second timer advances before the readiness checks, so a bail-out below still
            // waits a full interval.
            if (Time.realtimeSinceStartup < nextTick) return;
            nextTick = Time.realtimeSinceStartup + 10f;
            // Requires the server and every game system used below; the biome check blocks only
            // when biome data exists and reports not ready.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !MarketPlugin.NpcPrefab || !MarketPlugin.NpcCharacterPrefab ||
                !ZNetScene.instance || ZDOMan.instance == null || !ZoneSystem.instance ||
                WorldGenerator.instance == null || (WorldGenerator.instance.m_world?.m_biomeData is { } biomeData && !biomeData.IsReady) ||
                !EnvMan.instance || !ObjectDB.instance?.GetItemPrefab("Coins")) return;
            // Drop configuration runs before the enable check, so it applies even while traders
            // are disabled.
            MarketPlugin.ConfigureMerchantDrops();
            if (!MarketPlugin.EnableNpcMerchant.Value)
            {
                // Disabling removes trader characters but keeps the stall records.
                DespawnDisabled();
                return;
            }
            EnsureMapSites();
            EnsureSpawnSite();

            var stalls = All(MarketPlugin.NpcStallPrefab);
            // Site ids that currently have a living character; dead ones (health at or below 0)
            // and empty ids are excluded.
            var sites  = new HashSet<string>(All(MarketPlugin.NpcCharacterPrefabName).Where(IsAlive).Select(x => x.GetString(SiteKey, "")).Where(x => x.Length > 0));
            var players = PlayerPositions();
            foreach (ZDO stall in stalls)
            {
                string site = stall.GetString(SiteKey, "");
                // A stall with no site id gets one built from its own ZDO id, so a spawned
                // character can be matched back to it.
                if (site.Length == 0) stall.Set(SiteKey, site = "legacy:" + stall.m_uid);
                // A stall whose position maps to no merchant is left untouched this tick.
                if (ShopFor(stall) == 0)
                {
                    int biome = (int)WorldGenerator.instance.GetBiome(stall.GetPosition());
                    if (NpcMerchant.OwnerForBiome(biome) == 0L) continue;
                    stall.Set(BiomeKey, biome);
                }
                // A living character marks the stall spawned and ends its processing; any stored
                // respawn time is left as is.
                if (sites.Contains(site)) { stall.Set(SpawnedKey, true); continue; }
                // A stall that has never had a character spawns one only when a player is within
                // 220 units; on failure the flag stays false and the next tick retries.
                if (!stall.GetBool(SpawnedKey, false))
                {
                    if (NearAnyPlayer(stall.GetPosition(), players, 220f) && SpawnCharacter(stall))
                    { stall.Set(SpawnedKey, true); sites.Add(site); }
                    continue;
                }
                // Spawned but with no living character means the trader died or was removed. The
                // first pass stores a respawn time; a later pass spawns once that time has passed
                // and a player is near, then resets it to 0.
                long until = stall.GetLong(RespawnKey, 0L);
                if (until == 0)
                    stall.Set(RespawnKey, until = NpcMerchant.RespawnAtMilliseconds(ZNet.instance.GetTimeSeconds(), EnvMan.instance.m_dayLengthSec));
                else if (NowMilliseconds() >= until && NearAnyPlayer(stall.GetPosition(), players, 220f) && SpawnCharacter(stall))
                { stall.Set(RespawnKey, 0L); sites.Add(site); }
            }
        }

        void EnsureMapSites()
        {
            // Runs once per instance; stalls whose "map:<index>" id already exists are not
            // recreated.
            if (sitesPlanned) return;
            var existing = new HashSet<string>(All(MarketPlugin.NpcStallPrefab).Select(x => x.GetString(SiteKey, "")));
            var sites = NpcSitePlanner.Plan(worldId, Suitable);
            foreach (NpcSitePlanner.Site site in sites)
            {
                string id = "map:" + site.Index;
                if (!existing.Contains(id)) CreateSite(site, id);
            }
            // Fewer sites than TargetCount is logged as a warning but still counts as planned.
            if (sites.Count < NpcSitePlanner.TargetCount) MarketPlugin.Instance.Log.LogWarning($"Only {sites.Count} suitable trader sites found in this world");
            else MarketPlugin.Instance.Log.LogInfo($"Planned {sites.Count} regional trader sites for this world");
            sitesPlanned = true;
        }

        void EnsureSpawnSite()
        {
            // Waits for location generation and honours the retry timer set after a failed search.
            if (spawnSitePlanned || !ZoneSystem.instance.LocationsGenerated || Time.realtimeSinceStartup < nextSpawnSiteRetry) return;
            // An existing "spawn" stall ends the search for the life of this instance.
            if (All(MarketPlugin.NpcStallPrefab).Any(x => x.GetString(SiteKey, "") == "spawn")) { spawnSitePlanned = true; return; }
            // Uses the first StartTemple location's position; if none is found, FirstOrDefault
            // gives Vector3.zero and the search centres on the world origin.
            Vector3 spawn = ZoneSystem.instance.GetLocationList()
                .Where(x => x.m_location != null && x.m_location.m_prefabName == "StartTemple")
                .Select(x => x.m_position).FirstOrDefault();
            // Prefer a nearby meadows site, then any suitable regional site, then any trader-biome
            // land above the water line.
            var site = NpcSitePlanner.PlanNearSpawn(worldId, spawn.x, spawn.z,
                    (x, z) => Suitable(x, z) && WorldGenerator.instance.GetBiome((float)x, (float)z) == Heightmap.Biome.Meadows) ??
                NpcSitePlanner.PlanNearSpawn(worldId, spawn.x, spawn.z, Suitable) ??
                NpcSitePlanner.PlanNearSpawn(worldId, spawn.x, spawn.z,
                    (x, z) => NpcMerchant.OwnerForBiome((int)WorldGenerator.instance.GetBiome((float)x, (float)z)) != 0 &&
                              WorldGenerator.instance.GetHeight((float)x, (float)z) > ZoneSystem.instance.m_waterLevel + 1f);
            if (site == null)
            {
                // Retry later until a site near the world spawn can be placed.
                nextSpawnSiteRetry = Time.realtimeSinceStartup + 120f;
                // The warning is logged on the first failure only; later retries stay silent.
                if (!spawnSiteWarningLogged)
                    MarketPlugin.Instance.Log.LogWarning("No suitable trader site found near the world spawn; retrying");
                spawnSiteWarningLogged = true;
                return;
            }
            // The fixed id "spawn" is what the existence check above looks for on later runs.
            CreateSite(site, "spawn");
            spawnSitePlanned = true;
            MarketPlugin.Instance.Log.LogInfo($"Placed spawn-area trader at {site.X}, {site.Z}");
        }

        /// <summary>
        /// Writes the stall and its character straight into ZDOs without instantiating objects. The
        /// stall is marked spawned with no respawn pending because its character record exists from
        /// the start.
        /// </summary>
        void CreateSite(NpcSitePlanner.Site site, string id)
        {
            // Height comes from the world generator at the site's X/Z, so the stall sits on the
            // generated terrain surface.
            Vector3 position = new Vector3((float)site.X, WorldGenerator.instance.GetHeight((float)site.X, (float)site.Z), (float)site.Z);
            int biome = (int)WorldGenerator.instance.GetBiome(position);
            // Multiplication binds tighter than XOR, so the seed is (int)worldId ^ (Index *
            // 83492791), giving a repeatable yaw in whole degrees from 0 to 359 per world and
            // site.
            Quaternion rotation = Quaternion.Euler(0f, new System.Random((int)worldId ^ site.Index * 83492791).Next(360), 0f);
            var stall = NewRecord(MarketPlugin.NpcPrefab, position, rotation);
            stall.Set(SiteKey, id); stall.Set(BiomeKey, biome); stall.Set(SpawnedKey, true); stall.Set(RespawnKey, 0L);
            // This offset, rotated by the stall's rotation, matches the one in SpawnCharacter, so
            // planned and respawned traders stand at the same spot.
            var npc = NewRecord(MarketPlugin.NpcCharacterPrefab, position + rotation * new Vector3(-1.95f, 0f, -0.35f), rotation);
            npc.Set(SiteKey, id); npc.Set(BiomeKey, biome); npc.Set(ZDOVars.s_level, 4);
        }

        /// <summary>
        /// Accepts a point only in a merchant biome, at least 3 units above water, with level
        /// surroundings; e.g. centre height 40 and a neighbour at 41.7 differ by 1.7 &gt; 1.6, so
        /// the point is rejected.
        /// </summary>
        static bool Suitable(double x, double z)
        {
            float fx = (float)x, fz = (float)z;
            int biome = (int)WorldGenerator.instance.GetBiome(fx, fz);
            if (NpcMerchant.OwnerForBiome(biome) == 0) return false;
            float height = WorldGenerator.instance.GetHeight(fx, fz);
            if (height < ZoneSystem.instance.m_waterLevel + 3f) return false;
            // Cardinal checks require that the surrounding area is the same biome and roughly level.
            Vector2[] offsets = { new(4,0), new(-4,0), new(0,4), new(0,-4) };
            foreach (var o in offsets)
                if ((int)WorldGenerator.instance.GetBiome(fx + o.x, fz + o.y) != biome ||
                    Mathf.Abs(WorldGenerator.instance.GetHeight(fx + o.x, fz + o.y) - height) > 1.6f) return false;
            return true;
        }

        /// <summary>
        /// Builds a ZDO keyed by the stable hash of the prefab name and copies the persistence,
        /// type and distance flags from the prefab's ZNetView; the prefab must carry a ZNetView.
        /// </summary>
        static ZDO NewRecord(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            ZNetView view = prefab.GetComponent<ZNetView>();
            int prefabHash = prefab.name.GetStableHashCode();
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefabHash);
            zdo.Persistent = view.m_persistent;
            zdo.Type = view.m_type;
            zdo.Distant = view.m_distant;
            zdo.SetPrefab(prefabHash);
            zdo.SetRotation(rotation);
            return zdo;
        }

        /// <summary>
        /// Instantiates a live character at the stall offset. If the instance lacks a ZNetView, ZDO
        /// or Character it is destroyed and false is returned, leaving the caller's flags unchanged
        /// so a later tick retries.
        /// </summary>
        static bool SpawnCharacter(ZDO stall)
        {
            Vector3 position = stall.GetPosition() + stall.GetRotation() * new Vector3(-1.95f, 0f, -0.35f);
            GameObject character = UnityEngine.Object.Instantiate(MarketPlugin.NpcCharacterPrefab, position, stall.GetRotation());
            ZNetView view = character.GetComponent<ZNetView>();
            Character trader = character.GetComponent<Character>();
            if (view == null || view.GetZDO() == null || trader == null) { UnityEngine.Object.Destroy(character); return false; }
            // Copying the site id is what lets the living-site scan in Tick and IsAliveAt link
            // this character to its stall.
            view.GetZDO().Set(SiteKey, stall.GetString(SiteKey, ""));
            view.GetZDO().Set(BiomeKey, stall.GetInt(BiomeKey, 0));
            // Level 4 matches planned records, and health is set after the level so the trader
            // starts full.
            trader.SetLevel(4);
            trader.SetHealth(trader.GetMaxHealth());
            character.GetComponent<BaseAI>()?.SetPatrolPoint();
            return true;
        }

        /// <summary>
        /// Stalls that still have a living trader get their spawned flag and respawn time cleared,
        /// so re-enabling goes through the first-spawn path. Every trader record, dead or alive, is
        /// then destroyed.
        /// </summary>
        static void DespawnDisabled()
        {
            var traders = All(MarketPlugin.NpcCharacterPrefabName);
            var sites = new HashSet<string>(traders.Where(IsAlive).Select(x => x.GetString(SiteKey, "")));
            foreach (ZDO stall in All(MarketPlugin.NpcStallPrefab))
                if (sites.Contains(stall.GetString(SiteKey, "")))
                { stall.Set(SpawnedKey, false); stall.Set(RespawnKey, 0L); }
            foreach (ZDO zdo in traders)
            {
                // Ownership is taken first; a loaded instance is destroyed through the scene,
                // otherwise only its ZDO is removed.
                zdo.SetOwner(ZNet.GetUID());
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                if (view != null) ZNetScene.instance.Destroy(view.gameObject); else ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        /// <summary>
        /// Needs both the spawned flag and a living character with the same non-empty site id;
        /// scans all trader records on each call.
        /// </summary>
        internal static bool IsAliveAt(ZDO stall)
        {
            if (stall == null || !stall.GetBool(SpawnedKey, false)) return false;
            string site = stall.GetString(SiteKey, "");
            return site.Length > 0 && All(MarketPlugin.NpcCharacterPrefabName).Any(x => x.GetString(SiteKey, "") == site && IsAlive(x));
        }
        /// <summary>
        /// True when any living character at the stall's site is aggravated; unlike IsAliveAt, the
        /// spawned flag is not consulted.
        /// </summary>
        internal static bool IsHostileAt(ZDO stall)
        {
            if (stall == null) return false;
            string site = stall.GetString(SiteKey, "");
            return All(MarketPlugin.NpcCharacterPrefabName).Any(x => x.GetString(SiteKey, "") == site && IsAlive(x) && x.GetBool(ZDOVars.s_aggravated, false));
        }
        /// <summary>
        /// A missing health field defaults to 1, so such a record counts as alive.
        /// </summary>
        static bool IsAlive(ZDO character) => character.GetFloat(ZDOVars.s_health, 1f) > 0f;
        /// <summary>
        /// Server time in milliseconds, the same unit stored under RespawnKey.
        /// </summary>
        static long NowMilliseconds() => (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
        static bool NearAnyPlayer(Vector3 position, List<Vector3> players, float range) => players.Any(x => Vector3.Distance(x, position) < range);
        static List<Vector3> PlayerPositions()
        {
            // Peer reference positions within 50 units of the origin (squared magnitude 2500) are
            // dropped; the host's own player is added separately.
            var list = ZNet.instance.GetPeers().Select(x => x.m_refPos).Where(x => x.sqrMagnitude > 2500f).ToList();
            if (Player.m_localPlayer) list.Add(Player.m_localPlayer.transform.position);
            return list;
        }

        internal static List<ZDO> All(string prefab)
        {
            var list = new List<ZDO>();
            if (ZDOMan.instance == null || prefab == null) return list;
            int index = 0;
            // The iterative query fills the list across calls, carrying the index, and the loop
            // repeats until it returns true.
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref index));
            return list;
        }
    }

    /// <summary>
    /// Events are subscribed in Start and removed in OnDestroy; chatter and patrol setup run only
    /// on the owning peer.
    /// </summary>
    internal sealed class MarketNpcCharacter : MonoBehaviour, Interactable
    {
        Character character; ZNetView view; Talker talker; float nextTalk, nextIdle;
        void Start()
        {
            character = GetComponent<Character>(); view = GetComponent<ZNetView>(); talker = GetComponent<Talker>();
            // The first idle line comes 25–45 seconds after start, then at most every 90 seconds.
            nextIdle = Time.time + UnityEngine.Random.Range(25f, 45f);
            if (character != null) { character.m_onDamaged += OnDamaged; character.m_onDeath += OnDeath; }
            if (view != null && view.IsOwner()) GetComponent<BaseAI>()?.SetPatrolPoint();
        }
        void Update()
        {
            if (view == null || !view.IsOwner() || Time.time < nextIdle) return;
            // The timer advances even when no player is within 10 units, so a missed slot waits
            // another 90 seconds.
            nextIdle = Time.time + 90f;
            if (!Player.IsPlayerInRange(transform.position, 10f)) return;
            string[] lines = { "Need supplies? Come see what this region offers.", "I pay in coin for honest work.", "Mind the roads. I'll guard the stall." };
            Say(lines[UnityEngine.Random.Range(0, lines.Length)], 8f);
        }
        void OnDestroy()
        {
            if (character != null) { character.m_onDamaged -= OnDamaged; character.m_onDeath -= OnDeath; }
        }

        void OnDamaged(float damage, Character attacker)
        {
            // Damage replies honour the talk cooldown, and each reply blocks further lines for 8
            // seconds.
            if (view == null || !view.IsOwner() || Time.time < nextTalk) return;
            Say(attacker != null && attacker.IsPlayer() ? "You struck a trader. Now defend yourself!" : "Enemies at the stall!", 8f);
        }
        void OnDeath()
        {
            // The death line uses a zero cooldown, so it does not block later lines.
            if (view != null && view.IsOwner()) Say("My stall will wait. I'll return in two days.", 0f);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a direct, non-hold press by the local player on a networked trader is handled.
            if (hold || user != Player.m_localPlayer || view?.GetZDO() == null) return false;
            string site = view.GetZDO().GetString(WorldNpcManager.SiteKey, "");
            if (site.Length == 0) { user.Message(MessageHud.MessageType.Center, "The trader is preparing her stall.", 0); return true; }
            // Picks the loaded NPC stall with a valid id and this character's site id that is
            // nearest the character; the player must then be within 8 units of that stall.
            var stall = UnityEngine.Object.FindObjectsByType<MarketStall>(FindObjectsSortMode.None)
                .Where(x => x.IsNpc && x.Id != ZDOID.None && x.GetComponent<ZNetView>()?.GetZDO()?.GetString(WorldNpcManager.SiteKey, "") == site)
                .OrderBy(x => Vector3.Distance(x.transform.position, transform.position)).FirstOrDefault();
            if (stall == null || Vector3.Distance(user.transform.position, stall.transform.position) > 8f)
            { user.Message(MessageHud.MessageType.Center, "Meet me at my stall to trade.", 0); return true; }
            var region = NpcMerchant.ForOwner(stall.ShopId);
            // Aggravation is checked only after the stall distance check, so a distant player
            // hears the distance message first.
            if (GetComponent<BaseAI>()?.IsAggravated() ?? false)
            {
                user.Message(MessageHud.MessageType.Center, "Edda refuses to trade after your attack.", 0);
                return true;
            }
            // The greeting plays only outside the cooldown and falls back when no region matches;
            // the UI is created lazily and opens either way.
            if (Time.time >= nextTalk) Say(region?.Greeting ?? "Welcome to my stall.", 4f);
            if (MarketPlugin.UI == null) MarketPlugin.UI = new MarketUI();
            MarketPlugin.UI.Open(stall); return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        internal string HoverText() => Localization.instance.Localize(NpcMerchant.Name + "\n[<color=yellow><b>$KEY_Use</b></color>] Talk and trade");

        /// <summary>
        /// Sets the cooldown even when nobody hears the line; without a Talker, the line appears as
        /// a centred message to a local player within 12 units.
        /// </summary>
        void Say(string line, float cooldown)
        {
            nextTalk = Time.time + cooldown;
            if (talker != null) talker.Say(Talker.Type.Normal, line);
            else if (Player.m_localPlayer && Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) < 12f)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, line, 0);
        }
    }
}
