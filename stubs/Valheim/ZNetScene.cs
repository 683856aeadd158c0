// Stand-in for the game (Valheim): the networked prefabs and the loaded instances. Every area counts
// as loaded, so each frame an instance is made for every ZDO that has none.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Each Update, every ZDO with no live view gets an instance of the prefab whose name hashes to its
/// prefab value. CreateObject hands the ZDO to the new ZNetView's Awake through the static init
/// fields and clears them in finally. ZDOs whose prefab is missing or has no ZNetView go to
/// m_failed and are never retried. Destroy detaches the view before deleting the ZDO.
/// </summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    [System.NonSerialized] public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly HashSet<ZDO> m_failed = new HashSet<ZDO>();
    private readonly List<ZDO> m_missing = new List<ZDO>();

    private void Awake()
    {
        instance = this;
    }

    // Registers a networked prefab, as Jotunn's PrefabManager does.
    public void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab))
        {
            m_prefabs.Add(prefab);
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) =>
        m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(prefab => prefab && prefab.name.GetStableHashCode() == hash);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        ZNetView view = zdo != null ? FindInstance(zdo) : null;
        return view ? view.gameObject : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;
    }

    public bool IsAreaReady(Vector3 point) => true;

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView current) && current == view)
        {
            m_instances.Remove(zdo);
        }
    }

    // Destroys the object and removes its ZDO from the world.
    public void Destroy(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance.DestroyZDO(zdo);
        }
        if (go)
        {
            Object.Destroy(go);
        }
    }

    private void Update()
    {
        CreateMissingInstances();
    }

    // Makes an instance of its prefab for every ZDO that has none (all areas count as loaded).
    public void CreateMissingInstances()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        m_missing.Clear();
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (!m_failed.Contains(zdo) && !FindInstance(zdo))
            {
                m_missing.Add(zdo);
            }
        }
        foreach (ZDO zdo in m_missing)
        {
            if (!CreateObject(zdo))
            {
                m_failed.Add(zdo);
            }
        }
    }

    public bool CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab || !prefab.GetComponent<ZNetView>())
        {
            return false;
        }
        ZNetView.m_initZDO = zdo;
        ZNetView.m_useInitZDO = true;
        try
        {
            GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            return go;
        }
        finally
        {
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
        }
    }
}
