// Plain stand-in for the engine (UnityEngine.CoreModule), which cannot be had here: clock,
// application facts, console logging and named layers. The host example sets the clock and the
// application facts directly.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The frame clock; the host example advances it.</summary>
    public static class Time
    {
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; set; }
        public static float fixedTime { get => (float)fixedTimeAsDouble; set => fixedTimeAsDouble = value; }
        public static double fixedTimeAsDouble { get; set; }
        public static float unscaledTime { get; set; }
        public static bool inFixedTimeStep { get; set; }
        public static int frameCount { get; set; }
    }

    public enum RuntimePlatform
    {
        LinuxPlayer = 13,
        LinuxServer = 43,
        WindowsServer = 44,
        OSXServer = 45,
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static string unityVersion { get; set; } = "stand-in";
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    /// <summary>Layer bits; layer names come from the stand-in's fixed layer table.</summary>
    public struct LayerMask
    {
        /// <summary>
        /// Engine layers 0-5 keep their usual names; 8 and up are the host game's layers as the
        /// plug-in names them.
        /// </summary>
        private static readonly string[] s_names = CreateNames();

        private static string[] CreateNames()
        {
            var names = new string[32];
            names[0] = "Default"; names[1] = "TransparentFX"; names[2] = "Ignore Raycast"; names[4] = "Water"; names[5] = "UI";
            string[] game =
            {
                "character", "piece", "terrain", "item", "piece_nonsolid", "static_solid", "Default_small", "character_net",
                "vehicle", "character_noenv", "character_ghost", "blocker", "WaterVolume",
            };
            for (int i = 0; i < game.Length; i++) names[8 + i] = game[i];
            return names;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
