// Loads the plug-in once for every test, through the example's host part, and records the log.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hunted.Tests
{
    internal static class Plugin
    {
        internal static readonly List<string> Log = new();
        internal static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "hunted-tests-" + Guid.NewGuid().ToString("N"));

        private static BaseUnityPlugin _instance;

        /// <summary>The loaded plug-in; the first call loads it.</summary>
        internal static BaseUnityPlugin Instance
        {
            get
            {
                if (_instance == null)
                {
                    ManualLogSource.Logged += (level, message) => Log.Add(level + ": " + message);
                    Paths.ConfigPath = ConfigFolder;
                    _instance = Host.Load();
                }
                return _instance;
            }
        }
    }
}
