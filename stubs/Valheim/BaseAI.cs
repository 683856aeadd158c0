// Stand-in for the game (Valheim): creature AI. The owner calls UpdateAI each frame; MonsterAI's runs
// the base first, then UpdateTarget (the nearest hostile in view), then Follow while it has a follow
// target, else IdleMovement. MoveTo, Follow and RandomMovement steer the character over the ground.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> m_instances = new List<BaseAI>();

    public float m_viewRange = 30f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    [System.NonSerialized] public Character m_character;
    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public float m_randomMoveUpdateTimer;
    [System.NonSerialized] public Vector3 m_randomMoveTarget;
    [System.NonSerialized] public bool m_reachedRandomMoveTarget = true;
    [System.NonSerialized] public float m_lastFindPathTime;
    [System.NonSerialized] public Vector3 m_spawnPoint;
    [System.NonSerialized] public bool m_patrol;
    [System.NonSerialized] public Vector3 m_patrolPoint;

    protected virtual void Awake()
    {
        m_instances.Add(this);
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            m_spawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, transform.position);
            zdo.Set(ZDOVars.s_spawnPoint, m_spawnPoint);
            m_patrol = zdo.GetBool(ZDOVars.s_patrol);
            m_patrolPoint = zdo.GetVec3(ZDOVars.s_patrolPoint, m_spawnPoint);
        }
    }

    protected virtual void OnDestroy()
    {
        m_instances.Remove(this);
    }

    private void Update()
    {
        if (m_nview && m_nview.IsOwner() && m_character && !m_character.IsDead())
        {
            UpdateAI(Time.deltaTime);
        }
    }

    // Patched by name (nameof(UpdateAI)): true when the AI ran this frame (on the owner).
    public virtual bool UpdateAI(float dt)
    {
        return m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_character && !m_character.IsDead();
    }

    // Patched by name (nameof(IdleMovement)): one overload. Roams around the patrol or spawn point.
    public void IdleMovement(float dt)
    {
        RandomMovement(dt, m_patrol ? m_patrolPoint : m_spawnPoint, false);
    }

    // Walks to the random move target; when the timer runs out a new target is picked within
    // m_randomMoveRange of the centre (the centre itself when the creature strayed farther).
    public void RandomMovement(float dt, Vector3 centerPoint, bool snapToGround = false)
    {
        m_randomMoveUpdateTimer -= dt;
        if (m_randomMoveUpdateTimer <= 0f)
        {
            m_randomMoveUpdateTimer = Random.Range(m_randomMoveInterval, m_randomMoveInterval * 1.5f);
            Vector3 target = centerPoint;
            if (Utils.DistanceXZ(transform.position, centerPoint) <= m_randomMoveRange)
            {
                Vector2 offset = Random.insideUnitCircle * m_randomMoveRange;
                target += new Vector3(offset.x, 0f, offset.y);
            }
            if (IsValidRandomMovePoint(target))
            {
                m_randomMoveTarget = target;
                m_reachedRandomMoveTarget = false;
            }
        }
        if (m_reachedRandomMoveTarget)
        {
            StopMoving();
        }
        else if (MoveTo(dt, m_randomMoveTarget, 0f, false))
        {
            m_reachedRandomMoveTarget = true;
        }
    }

    // Steers toward the point; true once within the distance (or half a metre), then stops.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(transform.position, point) <= Mathf.Max(dist, 0.5f))
        {
            StopMoving();
            return true;
        }
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        m_character.SetMoveDir(dir.normalized);
        m_character.SetRun(run);
        return false;
    }

    public void StopMoving()
    {
        if (m_character)
        {
            m_character.SetMoveDir(Vector3.zero);
        }
    }

    // Patched by name (nameof(Follow)): one overload. Stops within 3 m, runs beyond 10 m.
    public void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance < 3f)
        {
            StopMoving();
            return;
        }
        MoveTo(dt, go.transform.position, 0f, distance > 10f);
    }

    public bool HavePath(Vector3 target)
    {
        return !Pathfinding.instance || Pathfinding.instance.HavePath(transform.position, target, m_pathAgentType);
    }

    public bool IsValidRandomMovePoint(Vector3 point) => HavePath(point);

    public void SetPatrolPoint() => SetPatrolPoint(transform.position);

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_patrol, true);
            m_nview.GetZDO().Set(ZDOVars.s_patrolPoint, point);
        }
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        if (m_nview && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_patrol, false);
        }
    }

    // Players and tames on one side, monsters on the other; plant eaters are nobody's enemy.
    public static bool IsEnemy(Character a, Character b)
    {
        Character.Faction fa = a.GetFaction();
        Character.Faction fb = b.GetFaction();
        return fa != fb && fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg;
    }
}

public class MonsterAI : BaseAI
{
    [System.NonSerialized] public GameObject m_follow;
    [System.NonSerialized] public Character m_targetCreature;
    [System.NonSerialized] public StaticTarget m_targetStatic;
    [System.NonSerialized] public float m_timeSinceAttacking;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        m_timeSinceAttacking += dt;
        UpdateTarget(m_character as Humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_follow)
        {
            Follow(m_follow, dt);
        }
        else
        {
            IdleMovement(dt);
        }
        return true;
    }

    // Patched by name ("UpdateTarget"): one overload. Takes the nearest hostile within view range.
    private bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_targetCreature = null;
        float best = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == m_character || !other || other.IsDead() || !IsEnemy(m_character, other))
            {
                continue;
            }
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance <= best)
            {
                best = distance;
                m_targetCreature = other;
            }
        }
        canSeeTarget = m_targetCreature;
        canHearTarget = m_targetCreature;
        return m_targetCreature;
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;

    public GameObject GetFollowTarget() => m_follow;
}

public class StaticTarget : MonoBehaviour
{
}
