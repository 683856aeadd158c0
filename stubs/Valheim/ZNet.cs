// Stand-in for the game (Valheim): the network session. This process is the server and the only
// client; GetUID is this session's id.
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_uid;

    public static long GetUID() => s_uid;

    // Patched by name ("Awake"): one overload. Creates the ZDO manager and the routed RPCs.
    private void Awake()
    {
        instance = this;
        if (s_uid == 0L)
        {
            s_uid = new System.Random().NextInt64(1L, long.MaxValue);
        }
        new ZDOMan(s_uid);
        new ZRoutedRpc(true);
    }

    public bool IsServer() => true;

    // No server peer: this process is the server.
    public ZNetPeer GetServerPeer() => null;

    public double GetTimeSeconds() => Time.time;
}

public class ZNetPeer
{
    public long m_uid;
}
