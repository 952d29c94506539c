// Stand-in for the host game's network layer: ZNet (host or client of a remote server, peers,
// network time), ZRoutedRpc, ZPackage, the ZDO records and ZDOMan, ZNetView and ZNetScene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A deterministic 32-bit FNV-1a hash of the text, the same on every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public long m_playerID;
    public string m_playerName;
    public Vector3 m_refPos;
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The fixed world id of the stand-in world.</summary>
    public const long WorldUID = 1357924680L;
    private static long uid;
    /// <summary>The world's clock, kept with the world when the game leaves and joins again.</summary>
    internal static double worldTime;
    /// <summary>Set before the object wakes: false joins as a client of the remote server peer.</summary>
    public bool m_isServer = true;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();

    public static long GetUID() { return uid; }
    public bool IsServer() { return m_isServer; }
    /// <summary>
    /// Every world has this one id here, while the game gives each world its own.
    /// </summary>
    public long GetWorldUID() { return WorldUID; }
    public List<ZNetPeer> GetPeers() { return peers; }
    public ZNetPeer GetPeer(long peerUid) { return peers.FirstOrDefault(x => x.m_uid == peerUid); }
    public double GetTimeSeconds() { return worldTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        uid = 100000L + new System.Random().Next(1, 899999);
        ZRoutedRpc.instance = new ZRoutedRpc();
        if (ZDOMan.instance == null) ZDOMan.instance = new ZDOMan();
    }

    private void Update() { worldTime += Time.deltaTime; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        peers.Clear();
        ZRoutedRpc.instance = null;
        instance = null;
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream(); stream.Write(data, 0, data.Length); stream.Position = 0;
        writer = new BinaryWriter(stream); reader = new BinaryReader(stream);
    }
    public void Write(string value) { stream.Seek(0, SeekOrigin.End); writer.Write(value); }
    public void Write(int value) { stream.Seek(0, SeekOrigin.End); writer.Write(value); }
    public void Write(byte[] value) { stream.Seek(0, SeekOrigin.End); writer.Write(value.Length); writer.Write(value); }
    public string ReadString() { return reader.ReadString(); }
    public int ReadInt() { return reader.ReadInt32(); }
    public byte[] ReadByteArray() { var count = reader.ReadInt32(); if (count < 0 || count > stream.Length) throw new EndOfStreamException(); return reader.ReadBytes(count); }
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> handlers = new Dictionary<string, Action<long, ZPackage>>();
    /// <summary>Calls addressed to another peer, in order, for that peer to take (a test plays the remote side from it).</summary>
    public readonly List<(long Target, string Method, ZPackage Package)> Outbox = new List<(long, string, ZPackage)>();

    /// <summary>
    /// The handler gets the package itself cast to T, so T can only be ZPackage here, while the
    /// game reads typed arguments out of the call.
    /// </summary>
    public void Register<T>(string name, Action<long, T> handler) { handlers[name] = (sender, package) => handler(sender, (T)(object)package); }

    /// <summary>A call to this peer is handled at once; one to another peer waits in the outbox.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only the first argument is sent, and it must be a ZPackage. Any target other than this
        // peer goes to the outbox, so a call to everybody is not handled here at once, unlike the
        // game, which also runs it on the sender.
        var package = new ZPackage(((ZPackage)parameters[0]).GetArray());
        if (targetPeerID == ZNet.GetUID()) Deliver(ZNet.GetUID(), methodName, package);
        else Outbox.Add((targetPeerID, methodName, package));
    }

    /// <summary>Hands a call that arrived from a peer to its handler.</summary>
    public void Deliver(long sender, string methodName, ZPackage package)
    {
        if (handlers.TryGetValue(methodName, out var handler)) handler(sender, new ZPackage(package.GetArray()));
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None { get { return new ZDOID(0, 0); } }
    public bool IsNone() { return UserID == 0 && ID == 0; }
    public bool Equals(ZDOID other) { return UserID == other.UserID && ID == other.ID; }
    public override bool Equals(object other) { return other is ZDOID id && Equals(id); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

/// <summary>A world record: typed values under stable hashes, position, rotation, prefab and owner.</summary>
public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid;
    public bool Persistent, Distant;
    public ObjectType Type;
    internal bool valid = true;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private int prefab;
    private long owner;

    public bool IsValid() { return valid; }
    public Vector3 GetPosition() { return position; }
    public void SetPosition(Vector3 value) { position = value; }
    public Quaternion GetRotation() { return rotation; }
    public void SetRotation(Quaternion value) { rotation = value; }
    public int GetPrefab() { return prefab; }
    public void SetPrefab(int hash) { prefab = hash; }
    public long GetOwner() { return owner; }
    public void SetOwner(long peer) { owner = peer; }
    public bool IsOwner() { return owner == ZNet.GetUID(); }

    private T Get<T>(int hash, T fallback) { return values.TryGetValue(hash, out var value) && value is T typed ? typed : fallback; }
    public void Set(int hash, object value) { values[hash] = value; }
    public void Set(string name, object value) { values[name.GetStableHashCode()] = value; }
    public int GetInt(int hash, int fallback = 0) { return Get(hash, fallback); }
    public int GetInt(string name, int fallback = 0) { return Get(name.GetStableHashCode(), fallback); }
    public long GetLong(int hash, long fallback = 0) { return Get(hash, fallback); }
    public long GetLong(string name, long fallback = 0) { return Get(name.GetStableHashCode(), fallback); }
    public float GetFloat(int hash, float fallback = 0f) { return Get(hash, fallback); }
    public bool GetBool(int hash, bool fallback = false) { return Get(hash, fallback); }
    public bool GetBool(string name, bool fallback = false) { return Get(name.GetStableHashCode(), fallback); }
    public string GetString(string name, string fallback = "") { return Get(name.GetStableHashCode(), fallback); }
}

/// <summary>The world's records. They stay when the game leaves the world and are there again when it joins.</summary>
public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint nextId;
    public IEnumerable<ZDO> All { get { return objects.Values.ToList(); } }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.GetUID(), ++nextId) };
        zdo.SetPosition(position); zdo.SetPrefab(prefabHash); zdo.SetOwner(ZNet.GetUID());
        objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) { return objects.TryGetValue(id, out var zdo) ? zdo : null; }
    public void DestroyZDO(ZDO zdo) { zdo.valid = false; objects.Remove(zdo.m_uid); }
    /// <summary>
    /// Here one call adds every matching record and returns true. The game goes through the world a
    /// part at a time over several calls and returns false until it has finished.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(objects.Values.Where(x => x.GetPrefab() == hash));
        index = objects.Count;
        return true;
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO zdo;
    internal override int WakeOrder { get { return -1; } }

    /// <summary>Binds to the record that ZNetScene is creating the object for, else to a new one.</summary>
    private void Awake()
    {
        zdo = ZNetScene.creating;
        if (zdo == null && ZDOMan.instance != null && ZNet.instance != null)
        {
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            zdo.Persistent = m_persistent; zdo.Type = m_type; zdo.Distant = m_distant; zdo.SetRotation(transform.rotation);
        }
        if (zdo != null && ZNetScene.instance != null) ZNetScene.instance.instances[zdo] = this;
    }
    private void OnDestroy() { if (zdo != null && ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) == this) ZNetScene.instance.instances.Remove(zdo); }
    public ZDO GetZDO() { return zdo; }
    public bool IsValid() { return zdo != null && zdo.IsValid(); }
    public bool IsOwner() { return zdo != null && zdo.IsOwner(); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>How near to the player a record must be for its object to be made.</summary>
    public const float ActiveRange = 128f;
    internal static ZDO creating;
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    public GameObject GetPrefab(int hash) { return m_prefabs.FirstOrDefault(x => x != null && x.name.GetStableHashCode() == hash); }
    public ZNetView FindInstance(ZDO zdo) { return instances.TryGetValue(zdo, out var view) && view != null ? view : null; }

    /// <summary>Removes the object and its record.</summary>
    public void Destroy(GameObject target)
    {
        var zdo = target.GetComponent<ZNetView>()?.GetZDO();
        UnityEngine.Object.Destroy(target);
        if (zdo != null) { instances.Remove(zdo); ZDOMan.instance.DestroyZDO(zdo); }
    }

    /// <summary>Makes the objects of the records near the player that have none yet.</summary>
    private void Update()
    {
        if (ZDOMan.instance == null || ZNet.instance == null || Player.m_localPlayer == null) return;
        var near = Player.m_localPlayer.transform.position;
        // Objects are only made here. One whose record moves out of range, or whose player walks
        // away, is kept, while the game removes objects that leave the active area.
        foreach (var zdo in ZDOMan.instance.All)
        {
            if (FindInstance(zdo) != null || Vector3.Distance(zdo.GetPosition(), near) > ActiveRange) continue;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            creating = zdo;
            try { Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
            finally { creating = null; }
        }
    }
}
