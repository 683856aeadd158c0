// Stand-in for the game (Valheim): the running game and the player's profile.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    [System.NonSerialized] public PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake()
    {
        instance = this;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    public long m_playerID = new System.Random().NextInt64(1L, long.MaxValue);
    public string m_playerName = "Viking";

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
}
