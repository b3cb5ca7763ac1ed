// Stand-in for the game's world objects (build pieces, wards, graves, portals, the spawn system)
// and its session (game, profile, achievements, language). The game can't be had here; this keeps
// their state and does the game's part: damage, access, despawn, portal pairing, cheat checks.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    private long m_creator;

    public void SetCreator(long uid) { m_creator = uid; }
    public bool IsCreator() => Player.m_localPlayer != null && m_creator == Player.m_localPlayer.GetPlayerID();
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) Destroy(gameObject);
    }
}

/// <summary>A ward. It joins the list of all wards when it wakes; its ZDO holds whether it is on.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private readonly List<long> m_permitted = new List<long>();
    private ZNetView m_nview;
    private Piece m_piece;
    public float m_radius = 32f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    /// <summary>Stand-in only: how often the shield has flashed.</summary>
    public int m_shieldFlashes;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() { m_allAreas.Remove(this); }

    public void AddPermitted(long playerID, string playerName) { m_permitted.Add(playerID); }
    private bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
    private bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);
    private void FlashShield(bool flashConnected) { m_shieldFlashes++; }

    /// <summary>False inside an enabled ward that neither the local player made nor permits it.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area.IsEnabled() || Utils.DistanceXZ(area.transform.position, point) > area.m_radius + radius) continue;
            if ((area.m_piece != null && area.m_piece.IsCreator()) || area.IsPermitted(Player.m_localPlayer.GetPlayerID())) continue;
            if (flash) area.FlashShield(false);
            return false;
        }
        return true;
    }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public Character.Faction m_faction = Character.Faction.ForestMonsters;
    }

    /// <summary>Creates the creature at the point.</summary>
    public void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        var go = new GameObject(critter.m_name);
        go.transform.position = spawnPoint;
        go.AddComponent<Character>().m_faction = critter.m_faction;
        go.AddComponent<MonsterAI>();
    }
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();
    public Action m_onTakeAllSuccess;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Moves every item to the character.</summary>
    public bool TakeAll(Humanoid character)
    {
        if (m_inventory.NrOfItems() == 0) return false;
        character.GetInventory().MoveAll(m_inventory);
        m_onTakeAllSuccess?.Invoke();
        return true;
    }
}

/// <summary>A grave: using it takes all its items; once empty it despawns.</summary>
public class TombStone : MonoBehaviour
{
    private Container m_container;

    private void Awake()
    {
        m_container = GetComponent<Container>();
        m_container.m_onTakeAllSuccess = OnTakeAllSuccess;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        return m_container.TakeAll(character);
    }

    private void OnTakeAllSuccess() { }

    private void Update() { UpdateDespawn(); }

    private void UpdateDespawn()
    {
        if (m_container.GetInventory().NrOfItems() == 0) Destroy(gameObject);
    }
}

public class EffectFade : MonoBehaviour { }

/// <summary>A portal. Its tag and its paired portal's id live in its ZDO.</summary>
public class TeleportWorld : MonoBehaviour
{
    private ZNetView m_nview;
    public bool m_allowAllItems;
    public EffectFade m_target_found;
    public MeshRenderer m_model;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag);
    public void SetText(string text) { m_nview.GetZDO().Set(ZDOVars.s_tag, text); }
    public bool HaveTarget() => m_nview.GetZDO().GetZDOID(ZDOVars.s_target) != ZDOID.None;

    /// <summary>True when the paired portal is loaded here.</summary>
    private bool TargetFound()
    {
        ZDOID target = m_nview.GetZDO().GetZDOID(ZDOVars.s_target);
        foreach (ZNetView view in FindObjectsOfType<ZNetView>())
        {
            if (view.IsValid() && view.GetZDO().m_uid == target) return true;
        }
        return false;
    }
}

public class PlayerProfile
{
    public bool m_usedCheats;
    /// <summary>Stand-in only: the cheat flag as last saved with the player's data.</summary>
    public bool m_savedUsedCheats;

    public void SavePlayerData(Player player) { m_savedUsedCheats = m_usedCheats; }
    public void LoadPlayerData(Player player) { m_usedCheats = m_savedUsedCheats; }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();
    /// <summary>Stand-in only: whether cheats were used in this world.</summary>
    public bool m_worldCheated;

    private void Awake() { instance = this; }
    private void OnDestroy() { instance = null; }
    private void Update() { ConnectPortals(); }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>Pairs two unpaired portals that carry the same tag.</summary>
    private void ConnectPortals()
    {
        foreach (ZDO a in ZDO.s_all)
        {
            string tag = a.GetString(ZDOVars.s_tag);
            if (tag == "" || a.GetZDOID(ZDOVars.s_target) != ZDOID.None) continue;
            ZDO b = ZDO.s_all.Find(z => z != a && z.GetString(ZDOVars.s_tag) == tag && z.GetZDOID(ZDOVars.s_target) == ZDOID.None);
            if (b == null) continue;
            a.Set(ZDOVars.s_target, b.m_uid);
            b.Set(ZDOVars.s_target, a.m_uid);
        }
    }
}

public static class Achievements
{
    public static bool CanGetAchievements() => !IsCheatedAtAll();
    public static bool IsCheatedAtAll() => (Game.instance != null && Game.instance.GetPlayerProfile().m_usedCheats) || IsWorldCheated();
    public static bool IsWorldCheated() => Game.instance != null && Game.instance.m_worldCheated;
}

public class Localization
{
    public static Localization instance;
    public string m_language = "English";

    public string GetSelectedLanguage() => m_language;
}
