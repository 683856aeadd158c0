// Stand-in for the game (Valheim): a portal. Teleport sends the player to the portal its ZDO links to
// (s_target), in front of it.
using UnityEngine;

public class TeleportWorld : MonoBehaviour
{
    public float m_exitDistance = 1f;
    [System.NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public ZDOID GetTarget() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetZDOID(ZDOVars.s_target) : ZDOID.None;

    // Links this portal to another (both ways).
    public void SetTarget(TeleportWorld other)
    {
        m_nview.GetZDO().Set(ZDOVars.s_target, other.m_nview.GetZDO().m_uid);
        other.m_nview.GetZDO().Set(ZDOVars.s_target, m_nview.GetZDO().m_uid);
    }

    // Patched by name (nameof(Teleport)): one overload.
    public void Teleport(Player player)
    {
        ZDO target = ZDOMan.instance.GetZDO(GetTarget());
        if (target == null)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_portal_notconnected");
            return;
        }
        Quaternion rotation = target.GetRotation();
        Vector3 position = target.GetPosition() + rotation * Vector3.forward * m_exitDistance + Vector3.up;
        player.TeleportTo(position, rotation, true);
    }
}
