// Stand-in for the game (Valheim): navigation. The whole world is walkable navmesh, always built.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public static Pathfinding instance;

    public enum AgentType
    {
        Humanoid = 1
    }

    public class AgentSettings
    {
        public NavMeshBuildSettings m_build;
        public int m_areaMask = NavMesh.AllAreas;
    }

    private readonly Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();

    private void Awake()
    {
        instance = this;
    }

    public AgentSettings GetSettings(AgentType agentType)
    {
        if (!m_agentSettings.TryGetValue(agentType, out AgentSettings settings))
        {
            settings = new AgentSettings();
            settings.m_build.agentTypeID = (int)agentType;
            m_agentSettings[agentType] = settings;
        }
        return settings;
    }

    // The navmesh around the point is built already (the world is one navmesh).
    public void PokeArea(Vector3 point, AgentType agentType)
    {
    }

    public bool SnapToNavMesh(ref Vector3 point, bool extendedSearchArea, AgentSettings settings)
    {
        NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
        if (!NavMesh.SamplePosition(point, out NavMeshHit hit, extendedSearchArea ? 4f : 1.5f, filter))
        {
            return false;
        }
        point = hit.position;
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
    {
        AgentSettings settings = GetSettings(agentType);
        NavMeshQueryFilter filter = new NavMeshQueryFilter { agentTypeID = settings.m_build.agentTypeID, areaMask = settings.m_areaMask };
        // This only checks that both ends lie within 2 units of the navmesh and seeks no route
        // between them, unlike the game's HavePath, which needs an actual path.
        return NavMesh.SamplePosition(from, out NavMeshHit start, 2f, filter) && NavMesh.SamplePosition(to, out NavMeshHit end, 2f, filter);
    }
}
