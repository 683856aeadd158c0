// Stand-in for the Unity engine: Time, KeyCode.
namespace UnityEngine
{
    // Advanced by UnityEngine.StandIn.Engine.Frame.
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode { N = 110 }
}
