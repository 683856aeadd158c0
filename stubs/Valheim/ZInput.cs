// Stand-in for the game (Valheim): buttons and keys. They are up unless a caller presses them: a press
// holds until the end of the next frame (it is read at once as well), and the frame after that reports
// the release.
using System.Collections.Generic;
using UnityEngine;

public enum InputLayout
{
    Default
}

public class ZInput
{
    public static InputLayout InputLayout = InputLayout.Default;

    private static readonly HashSet<string> s_down = new HashSet<string>();
    private static readonly HashSet<string> s_released = new HashSet<string>();
    private static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();
    private static readonly Dictionary<string, float> s_pressedAt = new Dictionary<string, float>();

    // Stand-in helper: the button is down (and pressed) until the end of the next frame.
    public static void PressButton(string name)
    {
        s_down.Add(name);
        s_pressedAt[name] = Time.time;
    }

    // Stand-in helper: the key is down until the end of the next frame.
    public static void PressKey(KeyCode key)
    {
        s_keysDown.Add(key);
    }

    // Called at the end of each frame: what was down is released.
    public static void EndFrame()
    {
        s_released.Clear();
        s_released.UnionWith(s_down);
        s_down.Clear();
        s_keysDown.Clear();
    }

    public static bool GetButton(string name) => s_down.Contains(name);
    public static bool GetButtonDown(string name) => s_down.Contains(name);
    public static bool GetButtonUp(string name) => s_released.Contains(name);

    public static float GetButtonLastPressedTimer(string name) =>
        s_pressedAt.TryGetValue(name, out float at) ? Time.time - at : float.MaxValue;

    public static bool GetKeyDown(KeyCode key, bool requireNonAlternate = true) => s_keysDown.Contains(key);

    // Keyboard and mouse only, with the classic controls.
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;
}
