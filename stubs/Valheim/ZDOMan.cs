// Stand-in for the game (Valheim): every ZDO of the world by id; this process is the server.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    // A new ZDO, owned by this session.
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
    }
}
