// Stand-in for the host game's characters: Character (health, damage and death through its ZDO),
// Humanoid, Player, PlayerController, BaseAI and MonsterAI, Talker, CharacterDrop and HitData.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using StandIn;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public static class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public sealed class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
    public struct DamageModifiers { public DamageModifier m_frost, m_poison; }
    public float m_damage;
    public Character m_attacker;
}

public class Character : MonoBehaviour, Hoverable
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }
    public string m_name = "";
    public Faction m_faction;
    public float m_health = 100f;
    public string m_group = "";
    public bool m_boss;
    public string m_defeatSetGlobalKey = "";
    public Utils.AchievementInclusion m_killedForAchievements;
    public HitData.DamageModifiers m_damageModifiers;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    protected ZNetView m_nview;
    private float health = -1f;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    public virtual bool IsPlayer() { return false; }
    public float GetMaxHealth() { return m_health; }
    public float GetHealth() { var zdo = m_nview?.GetZDO(); return zdo != null ? zdo.GetFloat(ZDOVars.s_health, GetMaxHealth()) : health < 0 ? GetMaxHealth() : health; }
    public void SetHealth(float value) { var zdo = m_nview?.GetZDO(); if (zdo != null) zdo.Set(ZDOVars.s_health, value); else health = value; }
    public void SetLevel(int level) { m_nview?.GetZDO()?.Set(ZDOVars.s_level, level); }
    public bool IsDead() { return GetHealth() <= 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() { return m_name; }
    public string GetHoverName() { return m_name; }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    /// <summary>Takes the hit's damage off the health on the record; at zero the character dies.</summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        SetHealth(Math.Max(0f, GetHealth() - hit.m_damage));
        GetComponent<BaseAI>()?.OnDamaged(hit.m_attacker);
        m_onDamaged?.Invoke(hit.m_damage, hit.m_attacker);
        if (!IsDead()) return;
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null && m_nview != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory(8, 4);
    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private long playerID;
    private string playerName = "";
    private GameObject attackTarget;
    private float attackDamage;
    private Vector3? moveTarget;

    /// <summary>Makes this the local player of the character NAME, with a player id that stays the same for that name.</summary>
    public void SetLocalPlayer(string name)
    {
        playerName = m_name = name;
        playerID = (long)((ulong)(name.GetStableHashCode() & 0x7fffffff) * 4093UL + 1);
        m_localPlayer = this;
    }
    public long GetPlayerID() { return playerID; }
    public string GetPlayerName() { return playerName; }
    public override bool IsPlayer() { return true; }
    public static bool IsPlayerInRange(Vector3 point, float range) { return m_localPlayer != null && Vector3.Distance(m_localPlayer.transform.position, point) <= range; }
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { StandInGame.Print("[Message " + type + "] " + msg); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return true; }

    /// <summary>Walks to the point in the next frame, if the game takes input then.</summary>
    public void Move(Vector3 target) { moveTarget = target; }

    /// <summary>Swings at the target in the next frame; the hit lands through PlayerAttackInput, as the game's attack input does.</summary>
    public void Attack(GameObject target, float damage) { attackTarget = target; attackDamage = damage; }

    private void Update()
    {
        var controller = GetComponent<PlayerController>();
        if (moveTarget.HasValue && TakeInput() && (controller == null || controller.TakeInput())) transform.position = moveTarget.Value;
        moveTarget = null;
        PlayerAttackInput();
        attackTarget = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerAttackInput()
    {
        if (attackTarget == null) return;
        var hit = new HitData { m_damage = attackDamage, m_attacker = this };
        var character = attackTarget.GetComponent<Character>();
        if (character != null) { character.Damage(hit); return; }
        attackTarget.GetComponent<WearNTear>()?.RPC_Damage(ZNet.GetUID(), hit);
    }

    /// <summary>Places a build piece as its creator, as the hammer does.</summary>
    public GameObject PlacePiece(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        var placed = Instantiate(prefab, position, rotation);
        placed.GetComponent<Piece>()?.SetCreator(GetPlayerID());
        return placed;
    }

    /// <summary>Removes a piece with the hammer: the piece must allow it, then the removal goes to the piece's owner.</summary>
    public bool RemovePiece(GameObject target)
    {
        var piece = target.GetComponent<Piece>();
        if (piece == null || !piece.CanBeRemoved()) { Message(MessageHud.MessageType.Center, "Can't remove this"); return false; }
        target.GetComponent<WearNTear>()?.RPC_Remove(ZNet.GetUID());
        return true;
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() { return true; }
}

public class BaseAI : MonoBehaviour
{
    protected ZNetView m_nview;
    private Vector3 patrolPoint;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void SetPatrolPoint() { patrolPoint = transform.position; }
    public bool IsAggravated() { return m_nview?.GetZDO()?.GetBool(ZDOVars.s_aggravated, false) ?? false; }
    internal virtual void OnDamaged(Character attacker) { }
}

public class MonsterAI : BaseAI
{
    public bool m_aggravatable;
    public bool m_attackPlayerObjects = true;
    public bool m_enableHuntPlayer = true;
    public float m_randomMoveRange = 10f;
    public float m_maxChaseDistance;

    /// <summary>A player's hit makes an aggravatable creature hostile, kept on its record.</summary>
    internal override void OnDamaged(Character attacker)
    {
        if (m_aggravatable && attacker != null && attacker.IsPlayer()) m_nview?.GetZDO()?.Set(ZDOVars.s_aggravated, true);
    }
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
    /// <summary>Heard by the local player within 20 m, as the game's chat bubbles are seen.</summary>
    public void Say(Type type, string text)
    {
        if (Player.IsPlayerInRange(transform.position, 20f)) StandInGame.Print((GetComponent<Character>()?.m_name ?? name) + " says: " + text);
    }
}

public class CharacterDrop : MonoBehaviour
{
    public sealed class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true, m_dontScale;
    }
    public List<Drop> m_drops = new List<Drop>();

    private void Start() { var character = GetComponent<Character>(); if (character != null) character.m_onDeath += OnDeath; }

    /// <summary>Drops each item as a stack on the ground, where it can be picked up.</summary>
    private void OnDeath()
    {
        foreach (var drop in m_drops.Where(x => x.m_prefab != null && UnityEngine.Random.Range(0f, 1f) <= x.m_chance))
        {
            var item = Instantiate(drop.m_prefab, transform.position + new Vector3(0.5f, 0f, 0.5f), Quaternion.identity).GetComponent<ItemDrop>();
            item.m_itemData = drop.m_prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_itemData.m_dropPrefab = drop.m_prefab;
            item.m_itemData.m_stack = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
        }
    }
}
