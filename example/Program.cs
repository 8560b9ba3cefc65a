// The host's part: loads the plug-in as the mod loader would and steps frames.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        /// <summary>
        /// The mod loader finds the [BepInPlugin] class in the plug-in's DLL and puts it on its manager
        /// object, so Awake runs.
        /// </summary>
        public static BaseUnityPlugin Load()
        {
            var assembly = Assembly.Load("Hunted");
            var plugin = assembly.GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
            var manager = new GameObject("BepInEx_Manager");
            return (BaseUnityPlugin)manager.AddComponent(plugin);
        }

        private static void Main(string[] args)
        {
            int frames = args.Length > 0 ? int.Parse(args[0]) : 600;
            Load();
            // Then the game runs: every frame steps Update, coroutines and LateUpdate.
            EngineLoop.Steps(frames);
            Console.WriteLine($"{frames} frames stepped, {EngineLoop.Exceptions} exceptions.");
        }
    }
}
