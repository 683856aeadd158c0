// Stand-in for the game (Valheim): RPCs routed to a peer, or to an object's view. Everything runs in
// this process, so a call to this session (or to everybody) is delivered at once; the sender is this
// session's id.
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly Dictionary<int, System.Action<long, object[]>> m_functions = new Dictionary<int, System.Action<long, object[]>>();

    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    public void Register<T>(string name, System.Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);

    public long GetServerPeerID() => ZNet.GetUID();

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        // Another peer id names a machine that is not this process: nothing receives the call.
        if (targetPeerID != Everybody && targetPeerID != ZNet.GetUID())
        {
            return;
        }

        long sender = ZNet.GetUID();
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodName.GetStableHashCode(), out System.Action<long, object[]> function))
            {
                function(sender, parameters);
            }
            return;
        }

        ZDO zdo = ZDOMan.instance.GetZDO(targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view)
        {
            view.HandleRPC(sender, methodName, parameters);
        }
    }
}
