// Stand-in for the game (Valheim): the player. SetControls takes the move direction; a dodge moves a
// short way; a teleport lasts three seconds, then puts the player at the target; messages go
// to the MessageHud; a dead player stays in the world, dead.
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public float m_dodgeTime = 0.5f;
    public float m_dodgeSpeed = 6f;
    public float m_teleportDuration = 3f;
    [System.NonSerialized] public string m_playerName = "";
    [System.NonSerialized] public Vector3 m_queuedDodgeDir;
    [System.NonSerialized] public float m_dodgeTimer;
    [System.NonSerialized] public bool m_teleporting;
    [System.NonSerialized] public float m_teleportTimer;
    [System.NonSerialized] public Vector3 m_teleportTargetPos;
    [System.NonSerialized] public Quaternion m_teleportTargetRot;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        s_players.Add(this);
        if (m_nview && m_nview.IsValid())
        {
            m_playerName = m_nview.GetZDO().GetString(ZDOVars.s_playerName);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers() => s_players;

    // Makes this the local player, named by the game's profile.
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        if (profile != null)
        {
            SetPlayerID(profile.GetPlayerID(), profile.GetName());
        }
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerName = name;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
        }
    }

    public string GetPlayerName() => m_playerName;

    private void Update()
    {
        if (m_nview && m_nview.IsOwner())
        {
            float dt = Time.deltaTime;
            if (this == m_localPlayer && TakeInput() && ZInput.GetButtonDown("Hide"))
            {
                if (m_leftItem != null || m_rightItem != null)
                {
                    HideHandItems();
                }
                else
                {
                    ShowHandItems();
                }
            }
            UpdateTeleport(dt);
            UpdateDodge(dt);
        }
    }

    // Patched by name ("SetControls"): one overload.
    public void SetControls(Vector3 movedir, bool run = false)
    {
        m_moveDir = movedir;
        m_run = run;
    }

    // Patched by name (nameof(Dodge)): one overload.
    public void Dodge(Vector3 dodgeDir)
    {
        if (InDodge() || IsDead() || dodgeDir.sqrMagnitude < 0.0001f)
        {
            return;
        }
        m_queuedDodgeDir = dodgeDir.normalized;
        m_dodgeTimer = m_dodgeTime;
    }

    private void UpdateDodge(float dt)
    {
        if (m_dodgeTimer <= 0f)
        {
            return;
        }
        m_dodgeTimer -= dt;
        transform.position += m_queuedDodgeDir * (m_dodgeSpeed * dt);
    }

    public override bool InDodge() => m_dodgeTimer > 0f;

    // Patched by name (nameof(TeleportTo)): one overload.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        m_teleporting = true;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    // Patched by name (nameof(UpdateTeleport)): one overload.
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
        {
            return;
        }
        m_teleportTimer += dt;
        if (m_teleportTimer > m_teleportDuration && ZNetScene.instance.IsAreaReady(m_teleportTargetPos))
        {
            m_teleporting = false;
            m_moveDir = Vector3.zero;
            transform.SetPositionAndRotation(m_teleportTargetPos, m_teleportTargetRot);
            if (m_body)
            {
                m_body.position = m_teleportTargetPos;
                m_body.linearVelocity = Vector3.zero;
            }
        }
    }

    public bool IsTeleporting() => m_teleporting;

    // No crafting station is in use in this world.
    public CraftingStation GetCurrentCraftingStation() => null;

    // No menu or chat window exists here, so the player always takes input.
    public bool TakeInput() => true;

    public override void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer && MessageHud.instance)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }
}
