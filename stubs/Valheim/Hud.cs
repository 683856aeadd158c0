// Stand-in for the game (Valheim): the on-screen messages (printed and kept) and the HUD.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2
    }

    public static MessageHud instance;

    public readonly List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text)
    {
        text = Localization.instance.Localize(text);
        m_messages.Add(text);
        System.Console.Out.WriteLine("[HUD] " + text);
    }
}

public class Hud : MonoBehaviour
{
    // No radial menu exists in this world.
    public static bool InRadial() => false;
}
