// Stand-in for Valheim's characters and items (assembly_valheim): Character, Humanoid, Player,
// HitData, Ragdoll, ItemDrop, ObjectDB. The damage path is the game's: Character.Damage ->
// RPC_Damage -> SetHealth -> OnDeath (Player.OnDeath for players).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public float m_health = 100f;
    protected ZNetView m_nview;
    private HitData m_lastHit;
    private float m_currentHealth = -1f;
    internal int m_level = 1;
    protected bool m_dead;

    internal static readonly List<Character> s_characters = new List<Character>();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public float GetHealth() => m_currentHealth < 0f ? m_health : m_currentHealth;
    public float GetMaxHealth() => m_health;
    public int GetLevel() => m_level;
    public bool IsBoss() => m_boss;
    public virtual bool IsDead() => m_dead;
    /// <summary>
    /// Always false in this stub, whatever the creature, unlike the game's Character, which reports
    /// whether a tameable creature is tamed.
    /// </summary>
    public virtual bool IsTamed() => false;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Max(0f, health);
    }

    /// <summary>A hit from anyone: handed to the owner's RPC_Damage (here always this process).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        RPC_Damage(ZNet.instance != null ? ZNet.instance.GetUID() : 0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead() || hit == null) return;
        m_lastHit = hit;
        // The whole total is taken from health: this stub applies no resistances, armour or
        // blocking, unlike the game's Character.
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f && !IsDead()) OnDeath();
    }

    /// <summary>A creature dies: it is gone at the end of the frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        System.Console.WriteLine("[Game] " + name + " died");
        ZNetScene.instance?.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
    private static readonly ItemDrop.ItemData Unarmed = new ItemDrop.ItemData
    {
        m_shared = new ItemDrop.ItemData.SharedData { m_name = "Unarmed", m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon },
    };

    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? Unarmed;

    /// <summary>Holds the item in the right hand (null: bare hands); the ZDO shows it to every machine.</summary>
    internal void EquipRight(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        m_nview?.GetZDO()?.Set(ZDOVars.s_rightItem, item?.m_dropPrefab != null ? ZDOVars.Hash(item.m_dropPrefab.name) : 0);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private string m_playerName = "";
    private Ragdoll m_ragdoll;
    internal float m_deathTime;

    public string GetPlayerName() => m_playerName;
    /// <summary>
    /// Always false in this stub, unlike the game's Player, which reports an ongoing teleport.
    /// </summary>
    public bool IsTeleporting() => false;
    public Ragdoll GetRagdoll() => m_ragdoll;

    internal void SetPlayerName(string playerName)
    {
        m_playerName = playerName;
        m_nview?.GetZDO()?.Set(ZDOVars.s_playerName, playerName);
    }

    private void Update() => TakeInput();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => (Chat.instance == null || !Chat.instance.HasFocus()) && !Menu.IsVisible();

    /// <summary>The body falls as a ragdoll and the player's own model is hidden; Game respawns the player later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        m_dead = true;
        m_deathTime = Time.time;
        var body = new GameObject("Player_ragdoll(Clone)");
        body.transform.position = transform.position;
        m_ragdoll = body.AddComponent<Ragdoll>();
        foreach (Transform child in GetComponentsInChildren<Transform>())
            if (child != transform) child.gameObject.SetActive(false);
        System.Console.WriteLine("[Game] " + m_playerName + " died");
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_ragdoll != null) Destroy(m_ragdoll.gameObject);
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact,
        Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, Incinerator, DrawBridge,
        AshlandsLava,
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;
    public Vector3 m_point;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker)
    {
        ZDO zdo = attacker != null && attacker.GetComponent<ZNetView>() != null ? attacker.GetComponent<ZNetView>().GetZDO() : null;
        m_attacker = zdo != null ? zdo.m_uid : ZDOID.None;
    }

    public override string ToString() => "HitData(" + m_hitType + ", " + GetTotalDamage() + ", attacker " + m_attacker + ")";
}

public class Ragdoll : MonoBehaviour
{
    public Vector3 GetAverageBodyPosition() => transform.position + Vector3.up * 0.3f;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, TwoHandedWeapon, Tool, Torch }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public bool IsWeapon() =>
            m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon ||
            m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Torch;

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            internal HitData.DamageTypes m_damages;
        }
    }
}

/// <summary>The item prefabs, by name hash; a few weapons with their damage kind.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private static readonly string[] Weapons =
    {
        // prefab, name key, kind: s slash, b blunt, p pierce
        "SwordIron", "$item_sword_iron", "s", "SwordBronze", "$item_sword_bronze", "s", "AxeBronze", "$item_axe_bronze", "s",
        "AxeFlint", "$item_axe_flint", "s", "Club", "$item_club", "b", "MaceIron", "$item_mace_iron", "b",
        "KnifeFlint", "$item_knife_flint", "p", "SpearBronze", "$item_spear_bronze", "p", "Bow", "$item_bow", "p",
        "BowFineWood", "$item_bow_finewood", "p", "AtgeirIron", "$item_atgeir_iron", "p", "Torch", "$item_torch", "b",
    };

    private void Awake()
    {
        instance = this;
        for (int i = 0; i < Weapons.Length; i += 3)
        {
            var prefab = new GameObject(Weapons[i]);
            prefab.SetActive(false);
            prefab.transform.SetParent(transform);
            ItemDrop drop = prefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = prefab;
            drop.m_itemData.m_shared.m_name = Weapons[i + 1];
            drop.m_itemData.m_shared.m_itemType = Weapons[i] == "Torch" ? ItemDrop.ItemData.ItemType.Torch
                : Weapons[i].StartsWith("Bow") ? ItemDrop.ItemData.ItemType.Bow : ItemDrop.ItemData.ItemType.OneHandedWeapon;
            char kind = Weapons[i + 2][0];
            ref HitData.DamageTypes d = ref drop.m_itemData.m_shared.m_damages;
            if (kind == 's') d.m_slash = 1f; else if (kind == 'b') d.m_blunt = 1f; else d.m_pierce = 1f;
            m_items.Add(prefab);
        }
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(int hash) => m_items.Find(p => ZDOVars.Hash(p.name) == hash);
    public GameObject GetItemPrefab(string name) => m_items.Find(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
}
