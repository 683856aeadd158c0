// The start: does the loader's part (chainloader) and the game's part (boot, frames), nothing more.
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine.StandIn;

namespace LeashMe.Example
{
    public static class Host
    {
        /// <summary>Length of one frame in seconds.</summary>
        public const float FrameTime = 0.02f;

        private static readonly object s_lock = new object();
        private static bool s_started;

        /// <summary>
        /// Once per process: loads Jotunn, LeashMe and LeashMe.Nursery through the chainloader, boots the
        /// game stand-in and runs a first frame. Later calls do nothing.
        /// </summary>
        public static void Start()
        {
            lock (s_lock)
            {
                if (s_started)
                    return;
                s_started = true;
                Chainloader.Load(typeof(Jotunn.Main).Assembly, Assembly.Load("LeashMe"), Assembly.Load("LeashMe.Nursery"));
                ValheimStandIn.World.Boot();
                Frame();
            }
        }

        /// <summary>Runs frames of <see cref="FrameTime"/> for the given time.</summary>
        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameTime);
            for (int i = 0; i < frames; i++)
                Frame();
        }

        public static void Frame() => Engine.Frame(FrameTime);
    }
}
