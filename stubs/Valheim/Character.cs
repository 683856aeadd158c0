// Stand-in for the game (Valheim): a living creature or player. Tamed state, level and health live in
// its ZDO; each physics step its owner moves it by m_moveDir over the ground; at no health it dies, calling
// m_onDeath.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 6f;
    public float m_turnSpeed = 300f;
    public Transform m_head;
    [System.NonSerialized] public System.Action m_onDeath;
    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public Rigidbody m_body;
    [System.NonSerialized] public BaseAI m_baseAI;
    [System.NonSerialized] public Vector3 m_moveDir;
    [System.NonSerialized] public bool m_run;
    [System.NonSerialized] public bool m_dead;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        if (m_nview && m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f)
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    // Physics step: runs before every Update of the frame, so a position set in an Update stands.
    private void FixedUpdate()
    {
        if (m_nview && m_nview.IsOwner() && !IsDead())
        {
            UpdateMotion(Time.deltaTime);
        }
    }

    // Walks or runs along m_moveDir, turns to face it, and keeps the feet on the floor.
    protected void UpdateMotion(float dt)
    {
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f)
        {
            return;
        }
        if (dir.sqrMagnitude > 1f)
        {
            dir.Normalize();
        }
        Vector3 position = transform.position + dir * ((m_run ? m_runSpeed : m_walkSpeed) * dt);
        if (ZoneSystem.instance && ZoneSystem.instance.FindFloor(position, out float floor))
        {
            position.y = floor;
        }
        transform.position = position;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), m_turnSpeed * dt);
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public string GetHoverName() => Localization.instance.Localize(m_name);

    // Patched by name (nameof(GetHoverText)): one overload.
    public string GetHoverText() => GetHoverName();

    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public void SetTamed(bool tamed)
    {
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
        }
    }

    public int GetLevel() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;

    public void SetLevel(int level)
    {
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_level, level);
        }
    }

    public Faction GetFaction() => IsTamed() ? Faction.Players : m_faction;

    public float GetHealth() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    // Sets the health; at zero or less the character dies.
    public void SetHealth(float health)
    {
        if (!m_nview || !m_nview.IsOwner() || IsDead())
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
        {
            OnDeath();
        }
    }

    public void Damage(float damage) => SetHealth(GetHealth() - damage);

    // A dead player stays in the world; other characters are removed.
    private void OnDeath()
    {
        m_dead = true;
        m_moveDir = Vector3.zero;
        m_onDeath?.Invoke();
        if (!(this is Player))
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    public bool IsDead() => m_dead;

    public float GetRadius()
    {
        BoxCollider box = GetComponent<BoxCollider>();
        if (!box)
        {
            return 0.5f;
        }
        Vector3 scale = transform.lossyScale;
        return Mathf.Max(box.size.x * Mathf.Abs(scale.x), box.size.z * Mathf.Abs(scale.z)) / 2f;
    }

    public Vector3 GetCenterPoint()
    {
        BoxCollider box = GetComponent<BoxCollider>();
        return box ? transform.TransformPoint(box.center) : transform.position + Vector3.up;
    }

    public virtual void Message(MessageHud.MessageType type, string msg)
    {
    }

    // No water, seats, ships or attacks are simulated in this world.
    public bool IsSwimming() => false;
    public bool IsAttached() => false;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
}
