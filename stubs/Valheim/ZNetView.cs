// Stand-in for the game (Valheim): links a GameObject to its ZDO. Awake takes the ZDO that ZNetScene
// hands it (an instance made for an existing ZDO), or else makes a new one owned by this session.
// RPCs go to the view of the ZDO's owner, which is this process whenever this session owns it.
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // Set by ZNetScene right before it instantiates an object for an existing ZDO.
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;

    [System.NonSerialized] public ZDO m_zdo;
    private readonly Dictionary<int, System.Action<long, object[]>> m_functions = new Dictionary<int, System.Action<long, object[]>>();

    private void Awake()
    {
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_useInitZDO = false;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }

        if (m_zdo != null && ZNetScene.instance)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    // The owner keeps the ZDO's position with the object, so a new instance appears where it was.
    private void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsOwner())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance)
        {
            ZNetScene.instance.RemoveInstance(m_zdo, this);
        }
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    // Detaches the ZDO: destroying the object afterwards leaves the ZDO in the world.
    public void ResetZDO()
    {
        m_zdo = null;
    }

    public void Register(string name, System.Action<long> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);

    public void Register<T>(string name, System.Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);

    public void Register<T, U>(string name, System.Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0], (U)args[1]);

    public void Register<T, U, V>(string name, System.Action<long, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0], (U)args[1], (V)args[2]);

    // Sends to the owner's view; with this session as owner it runs here, at once.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        long owner = m_zdo.GetOwner();
        if (owner != 0L && owner != ZNet.GetUID())
        {
            // The owner is another peer, which is not this process.
            return;
        }
        HandleRPC(ZNet.GetUID(), method, parameters);
    }

    public void HandleRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out System.Action<long, object[]> function))
        {
            function(sender, parameters ?? new object[0]);
        }
    }
}
