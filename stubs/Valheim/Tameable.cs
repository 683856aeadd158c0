// Stand-in for the game (Valheim): a tameable creature. Its tamed state is read through its character;
// Command sends "RPC_Command", which starts or stops following and writes s_follow; Interact pets a
// tame and commands it; UseItem takes the saddle item through "RPC_AddSaddle"; m_saddle is the saddle
// child (a Sadle), shown while the ZDO says a saddle is on.
using UnityEngine;

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 600f;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);
    public float m_dropItemVel = 5f;
    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public Character m_character;
    [System.NonSerialized] public MonsterAI m_monsterAI;
    private float m_nextFollowCheck;

    // Patched by name (nameof(Awake)): one overload.
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_nview && m_nview.IsValid())
        {
            m_nview.Register<ZDOID, bool>("Command", RPC_Command);
            m_nview.Register("AddSaddle", RPC_AddSaddle);
            m_nview.Register<Vector3>("RemoveSaddle", RPC_RemoveSaddle);
        }
    }

    private void Update()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return;
        }
        if (m_saddle && m_saddle.gameObject.activeSelf != HaveSaddle())
        {
            m_saddle.gameObject.SetActive(HaveSaddle());
        }
        // A tame loaded while it follows someone finds that player again by name.
        if (m_nview.IsOwner() && m_monsterAI && !m_monsterAI.GetFollowTarget() && Time.time >= m_nextFollowCheck)
        {
            m_nextFollowCheck = Time.time + 1f;
            string follow = m_nview.GetZDO().GetString(ZDOVars.s_follow);
            if (follow.Length > 0)
            {
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player.GetPlayerName() == follow)
                    {
                        m_monsterAI.SetFollowTarget(player.gameObject);
                        break;
                    }
                }
            }
        }
    }

    public bool IsTamed() => m_character && m_character.IsTamed();

    public bool IsHungry()
    {
        double lastFed = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_tameLastFeeding) : 0f;
        return ZNet.instance && ZNet.instance.GetTimeSeconds() - lastFed > m_fedDuration;
    }

    public string GetName() => m_character ? m_character.GetHoverName() : name;

    public string GetStatusString() => IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy";

    // Patched by name (nameof(GetHoverText)): one overload.
    public string GetHoverText()
    {
        if (!m_nview || !m_nview.IsValid())
        {
            return "";
        }
        string text = GetName();
        if (!IsTamed())
        {
            return text;
        }
        text += Localization.instance.Localize(" ( $hud_tame, " + GetStatusString() + " )");
        return text + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet / $hud_follow");
    }

    public string GetHoverName() => GetName();

    // Patched by name (nameof(Interact)): one overload. A tame is petted and commanded.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!m_nview || !m_nview.IsValid() || hold || alt || !IsTamed())
        {
            return false;
        }
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamelove");
        Command(user);
        return true;
    }

    // Patched by name (nameof(UseItem)): one overload. Takes the saddle item on a tame without a saddle.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (!m_nview || !m_nview.IsValid() || !m_saddleItem || !IsTamed() ||
            item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name)
        {
            return false;
        }
        if (HaveSaddle())
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_already");
            return true;
        }
        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory().RemoveOneItem(item);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_ready");
        return true;
    }

    // Patched by name ("RPC_AddSaddle"): one overload.
    private void RPC_AddSaddle(long sender)
    {
        if (m_nview.IsOwner() && !HaveSaddle())
        {
            m_nview.GetZDO().Set(ZDOVars.s_haveSaddle, true);
        }
    }

    public bool HaveSaddle() => m_saddle && m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddle);

    // Asks the owner to take the saddle off and drop its item toward the user.
    public void DropSaddle(Vector3 userPoint)
    {
        m_nview.InvokeRPC("RemoveSaddle", userPoint);
    }

    private void RPC_RemoveSaddle(long sender, Vector3 userPoint)
    {
        if (!m_nview.IsOwner() || !HaveSaddle())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddle, false);
        Rigidbody body = Object.Instantiate(m_saddleItem.gameObject, transform.TransformPoint(m_dropSaddleOffset), Quaternion.identity).GetComponent<Rigidbody>();
        if (body)
        {
            Vector3 away = userPoint - transform.position;
            away.y = 0f;
            body.AddForce((Vector3.up + away.normalized) * m_dropItemVel, ForceMode.VelocityChange);
        }
    }

    public void Command(Humanoid user, bool message = true)
    {
        m_nview.InvokeRPC("Command", user.GetZDOID(), message);
    }

    // Patched by name ("RPC_Command"): one overload. Follows the commanding player, or stays when already following.
    private void RPC_Command(long sender, ZDOID characterID, bool message)
    {
        GameObject instance = ZNetScene.instance.FindInstance(characterID);
        Player player = instance ? instance.GetComponent<Player>() : null;
        if (!player || !m_monsterAI)
        {
            return;
        }
        if (m_monsterAI.GetFollowTarget())
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            m_nview.GetZDO().Set(ZDOVars.s_follow, "");
            if (message)
            {
                player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
            }
        }
        else
        {
            m_monsterAI.ResetPatrolPoint();
            m_monsterAI.SetFollowTarget(player.gameObject);
            m_nview.GetZDO().Set(ZDOVars.s_follow, player.GetPlayerName());
            if (message)
            {
                player.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
            }
        }
    }
}

// The saddle on a tame: hover and use; alternate use takes the saddle off.
public class Sadle : MonoBehaviour
{
    public string m_hoverText = "";
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Tameable m_tambable;

    public Tameable GetTameable() => m_tambable;

    public bool InUseDistance(Humanoid human) =>
        human && Vector3.Distance(human.transform.position, (m_attachPoint ? m_attachPoint : transform).position) < m_maxUseRange;

    // Patched by name (nameof(Interact)): one overload. Riding is not simulated; alternate use removes the saddle.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        Tameable tameable = GetTameable();
        if (repeat || !alt || !tameable || !InUseDistance(character))
        {
            return false;
        }
        tameable.DropSaddle(character.transform.position);
        return true;
    }

    // Patched by name (nameof(GetHoverText)): one overload.
    public string GetHoverText()
    {
        if (!InUseDistance(Player.m_localPlayer))
        {
            return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
        }
        return Localization.instance.Localize(m_hoverText + (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
            ? "\n[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] $hud_saddle_remove"
            : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_saddle_remove"));
    }

    public float GetHoverOffset() => 0f;
}
