using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LeashMe.Nursery;

/// <summary>
/// Hands out a number for each nursery that no other nursery has on this server. The number is kept on the
/// nursery's ZDO and sent to the ZDO's owner.
/// </summary>
[HarmonyPatch]
internal static class NurseryNumbers
{
    public static readonly int NumberKey = "LeashMe_nurseryNumber".GetStableHashCode();
    private static readonly int PrefabHash = NurseryPiece.PrefabName.GetStableHashCode();
    private const string RequestRpc = "LeashMe_NurseryNumberRequest";

    private static HashSet<int> s_used;
    private static Dictionary<ZDOID, int> s_assigned;

    [HarmonyPatch(typeof(ZNet), "Awake")]
    [HarmonyPostfix]
    private static void ZNetAwakePostfix()
    {
        // The caches are cleared on each ZNet start, so a new world or session reads its ZDOs
        // again.
        s_used = null;
        s_assigned = null;
        ZRoutedRpc.instance.Register<ZDOID>(RequestRpc, RPC_Request);
    }

    /// <summary>Clients only ask; the server is the only place allowed to hand a number out.</summary>
    public static void Request(ZDOID station)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), RequestRpc, station);
    }

    private static void RPC_Request(long sender, ZDOID station)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer())
        {
            return;
        }

        ZDO zdo = ZDOMan.instance.GetZDO(station);
        // Nurseries that already have a number get no reply, so a repeated request cannot change a
        // number.
        if (zdo == null || zdo.GetPrefab() != PrefabHash || zdo.GetInt(NumberKey) != 0)
        {
            return;
        }

        // The reply goes to the ZDO's owner, which stores the number on the ZDO.
        ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), station, NurseryStation.NumberRpc, Assign(station));
    }

    /// <summary>Existing ZDOs are read once. Numbers handed out after that stay taken.</summary>
    private static int Assign(ZDOID station)
    {
        if (s_used == null)
        {
            s_used = new HashSet<int>();
            s_assigned = new Dictionary<ZDOID, int>();
            // Only ZDOs loaded on the server at the first request are scanned; later numbers are
            // added to the set as they are given out.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            {
                int number = zdo.GetPrefab() == PrefabHash ? zdo.GetInt(NumberKey) : 0;
                if (number > 0)
                {
                    s_used.Add(number);
                }
            }
        }

        // A station that asks again before its number is saved gets the same number rather than a
        // new one.
        if (s_assigned.TryGetValue(station, out int existing))
        {
            return existing;
        }

        // Takes the lowest free number from 1 up, so with 1, 2 and 4 in use the next is 3.
        int next = 1;
        while (s_used.Contains(next))
        {
            next++;
        }
        s_used.Add(next);
        s_assigned[station] = next;
        return next;
    }
}
