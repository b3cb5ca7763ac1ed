// Stand-in for the game's characters (creatures, humanoids, the player), their AI, hits, items
// and inventories. The game can't be had here; this keeps the state the plug-in reads and does
// the game's part of a hit, a death, a spawn and an AI update.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public bool m_tamed;

    protected virtual void Awake() { s_characters.Add(this); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_health <= 0f;
    public float GetHealth() => m_health;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();

    /// <summary>Takes the hit's total from health; at 0 the character dies.</summary>
    public void Damage(HitData hit)
    {
        if (IsDead()) return;
        // The whole total comes off health here. The game first applies the target's damage
        // modifiers and armour.
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        m_health = 0f;
        OnDeath();
    }

    protected virtual void OnDeath() { }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_utilityItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) m_utilityItem = item;
        else m_rightItem = item;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public bool m_teleporting;
    public float m_maxCarryWeight = 300f;
    public float m_maxInteractDistance = 5f;
    public readonly Dictionary<string, string> m_uniques = new Dictionary<string, string>();
    private GameObject m_hovering;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public bool IsTeleporting() => m_teleporting;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public GameObject GetHoverObject() => m_hovering;
    public void AddUniqueKeyValue(string key, string value) { m_uniques[key] = value; }

    /// <summary>The game calls this once the local player has spawned into the world.</summary>
    public void OnSpawned() { }

    /// <summary>The local player hovers the first solid thing the camera looks at within reach.</summary>
    private void Update()
    {
        if (this != m_localPlayer || Camera.main == null) return;
        Transform cam = Camera.main.transform;
        m_hovering = Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, LayerMask.GetMask("piece", "Default", "static_solid", "terrain"))
            && Vector3.Distance(hit.point, transform.position) <= m_maxInteractDistance ? hit.collider.gameObject : null;
    }

    /// <summary>Leaves a tombstone with the inventory and, for the local player, a death pin where it died.</summary>
    protected override void OnDeath()
    {
        if (m_inventory.NrOfItems() > 0)
        {
            var grave = new GameObject("Player_tombstone");
            grave.transform.position = transform.position;
            grave.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_owner, m_playerID);
            grave.AddComponent<Container>().GetInventory().MoveAll(m_inventory);
            grave.AddComponent<TombStone>();
        }
        if (this == m_localPlayer && Minimap.instance != null) Minimap.instance.AddPin(transform.position, Minimap.PinType.Death, "", true, false);
    }
}

public class BaseAI : MonoBehaviour
{
    private static readonly int s_solidMask = LayerMask.GetMask("piece", "Default", "static_solid", "terrain");
    protected Character m_character;
    public float m_viewRange = 50f;
    public bool m_alerted;

    protected virtual void Awake() { m_character = GetComponent<Character>(); }

    private void Update() { UpdateAI(Time.deltaTime); }

    protected virtual bool UpdateAI(float dt) => true;

    public void Alert() { m_alerted = true; }

    /// <summary>Tamed creatures fight for the players; any other two factions are enemies.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.m_faction;
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.m_faction;
        return fa != fb;
    }

    /// <summary>Within view range and with nothing solid between the eyes.</summary>
    public bool CanSenseTarget(Character target, bool passiveAggresive)
    {
        Vector3 eye = transform.position + Vector3.up;
        Vector3 toTarget = target.transform.position + Vector3.up - eye;
        if (toTarget.magnitude > m_viewRange) return false;
        return !Physics.Raycast(eye, toTarget, out _, toTarget.magnitude, s_solidMask);
    }
}

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    public float m_alertRange = 9f;
    public bool m_sleeping;

    public bool IsSleeping() => m_sleeping;
    public Character GetTargetCreature() => m_targetCreature;
    private void Wakeup() { m_sleeping = false; }
    private void SetTarget(Character attacker) { m_targetCreature = attacker; }

    /// <summary>An awake creature without a living target takes the nearest enemy it senses within its alert range.</summary>
    protected override bool UpdateAI(float dt)
    {
        if (m_sleeping) return false;
        if (m_targetCreature != null && !m_targetCreature.IsDead()) return true;
        m_targetCreature = null;
        float nearest = m_alertRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d <= nearest && CanSenseTarget(c, false))
            {
                nearest = d;
                m_targetCreature = c;
            }
        }
        return true;
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier;
            m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    private Character m_attacker;
    public DamageTypes m_damage;

    public void SetAttacker(Character attacker) { m_attacker = attacker; }
    public Character GetAttacker() => m_attacker;
    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Utility }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Every item is appended here, with no grid, stacking or limit. The game's inventory puts
    /// items into slots of a fixed grid, and its AddItem returns false when an item can't be
    /// placed.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); }
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public void MoveAll(Inventory fromInventory)
    {
        m_inventory.AddRange(fromInventory.m_inventory);
        fromInventory.m_inventory.Clear();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    private void Awake() { instance = this; }
}
