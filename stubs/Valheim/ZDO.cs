// Stand-in for the game (Valheim): a networked object's data, typed values by key hash, owner,
// prefab, position and rotation. Every change of a value counts DataRevision up.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    // Each value type has its own key space, as a key may hold an int and a long apart.
    private readonly Dictionary<(int, System.Type), object> m_values = new Dictionary<(int, System.Type), object>();

    public uint DataRevision { get; private set; }

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public static KeyValuePair<int, int> GetHashZDOID(string name)
    {
        return new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    }

    private T Get<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue((hash, typeof(T)), out object value) ? (T)value : defaultValue;
    }

    private void SetValue<T>(int hash, T value)
    {
        (int, System.Type) key = (hash, typeof(T));
        if (m_values.TryGetValue(key, out object old) && Equals(old, value))
        {
            return;
        }
        m_values[key] = value;
        DataRevision++;
    }

    public void Set(int hash, int value) => SetValue(hash, value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(int hash, float value) => SetValue(hash, value);
    // Bools are kept as ints, so GetInt reads them too.
    public void Set(int hash, bool value) => SetValue(hash, value ? 1 : 0);
    public void Set(int hash, string value) => SetValue(hash, value ?? "");
    public void Set(int hash, Vector3 value) => SetValue(hash, value);
    public void Set(int hash, byte[] value) => SetValue(hash, value);
    /// <summary>
    /// The game keeps a ZDOID as two longs, with its user id under the pair's Key and its counter
    /// under the Value; this stub keeps the whole ZDOID under the Key alone and never uses the
    /// Value.
    /// </summary>
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) => SetValue(hashPair.Key, id);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair) => Get(hashPair.Key, ZDOID.None);

    public bool RemoveByteArray(int hash)
    {
        bool removed = m_values.Remove((hash, typeof(byte[])));
        if (removed)
        {
            DataRevision++;
        }
        return removed;
    }

    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZNet.GetUID();

    public void SetOwner(long uid)
    {
        if (m_owner != uid)
        {
            m_owner = uid;
            DataRevision++;
        }
    }

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public override string ToString() => "ZDO " + m_uid;
}
