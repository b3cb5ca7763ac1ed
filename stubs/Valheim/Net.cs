// Stand-in for the game's networked object data (ZDO), its ids and keys, the view that ties a
// ZDO to a GameObject, and the game's small helpers. The game can't be had here; every ZDO lives
// in this process, as on a server, and outlives the view that showed it.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class ZDO
{
    /// <summary>Every ZDO of the world.</summary>
    public static readonly List<ZDO> s_all = new List<ZDO>();
    private static uint s_nextId;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    public ZDOID m_uid;

    public ZDO()
    {
        m_uid = new ZDOID(1L, ++s_nextId);
        s_all.Add(this);
    }

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object v) ? (T)v : defaultValue;

    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);

    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, string value) { m_values[hash] = value; }
    public void Set(int hash, ZDOID value) { m_values[hash] = value; }

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; }
}

public static class ZDOVars
{
    public static readonly int s_enabled = "enabled".GetHashCode();
    public static readonly int s_owner = "owner".GetHashCode();
    public static readonly int s_tag = "tag".GetHashCode();
    public static readonly int s_target = "target".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
        m_zdo.SetPosition(transform.position);
    }

    // The ZDO stays in the world when its object is unloaded.
    private void OnDestroy() { m_zdo = null; }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}
