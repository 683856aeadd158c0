// Stand-in for the game (Valheim): a portal. Teleport sends the player to the portal its ZDO links to
// (s_target), in front of it.
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_portal";
    public float m_exitDistance = 1f;
    [System.NonSerialized] public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public ZDOID GetTarget() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetZDOID(ZDOVars.s_target) : ZDOID.None;

    /// <summary>Links this portal to another (both ways).</summary>
    public void SetTarget(TeleportWorld other)
    {
        m_nview.GetZDO().Set(ZDOVars.s_target, other.m_nview.GetZDO().m_uid);
        other.m_nview.GetZDO().Set(ZDOVars.s_target, m_nview.GetZDO().m_uid);
    }

    public bool TargetFound() => ZDOMan.instance.GetZDO(GetTarget()) != null;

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

    public string GetHoverText() => Localization.instance.Localize(m_name + (TargetFound() ? "" : " ( $piece_portal_unconnected )"));

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
