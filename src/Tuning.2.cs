/*
 * Load reads the embedded Hunted.Tuning.json into a fresh Data and swaps it into _data only after
 * parsing succeeds. Each static accessor reads through _data, so it returns the new groups after a
 * load. A caller that kept an earlier group object still holds the old values. A missing resource
 * or a read error keeps the current values.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Hunted;

// Numbers that relate several parts of the mod to each other, loaded from Tuning.json (embedded in
// the DLL). Everything here drives a calculation - scaling values from a base or feeding one
// system's search into another - where a configuration option would invite choosing a number that
// contradicts the one it's paired with. The json travels inside the DLL, so no extra file is needed.
internal static class Tuning
{
    /// <summary>
    /// Serializable lets JsonUtility fill this nested group; the field initialisers are the
    /// defaults for keys the JSON leaves out.
    /// </summary>
    [Serializable]
    internal class VisionValues
    {
        public float ProximityRange = 20f;
        public float ChargePerSecond = 8f;
        public float DecayPerSecond = 1f;
        public float FastDecayPerSecond = 3f;
        public float CrouchThreshold = 3f;
        public float CrawlThreshold = 9f;
        public float RevealLingerSeconds = 1f;
        public float HitRevealSeconds = 3f;
    }

    [Serializable]
    internal class KillerRoomValues
    {
        public float LightIntensityMultiplier = 3f;
        public float LightRangeMultiplier = 3f;
        public float AlertCooldownSeconds = 3f;
        public float MonsterCallIntervalSeconds = 1f;
    }

    [Serializable]
    internal class RoundValues
    {
        // How long a round waits before it starts.
        public float StartDelaySeconds = 15f;
        public float KillerWinHoldSeconds = 3f;
        public float SurvivorEscapeHoldSeconds = 2f;
        public float ResultSeconds = 4f;
    }

    [Serializable]
    internal class ExtractionValues
    {
        /// <summary>
        /// Defaults to 0 when the JSON omits it.
        /// </summary>
        public int ExtraRequiredPoints;

        public int ExtraSpawnedPoints = 2;
    }

    [Serializable]
    internal class MonsterValues
    {
        /// <summary>
        /// Defaults to 0 when the JSON omits it.
        /// </summary>
        public int MonstersPerTier;
    }

    [Serializable]
    internal class SwordValues
    {
        public float TumbleMultiplier = 0.5f;
        public float SwingDetectMultiplier = 0.5f;
    }

    [Serializable]
    internal class MapValues
    {
        public float KillerZoomOut = 2.5f;
        public float SurvivorZoomOut = 1.5f;
    }

    [Serializable]
    internal class ValuablesValues
    {
        public float KillerRoomValueMultiplier = 3f;
        public float RespawnSeconds = 20f;
        /// <summary>
        /// Out of 100. ValuableSpawner fills round(slots × percent / 100): 25 slots at 60 gives 15.
        /// </summary>
        public int InitialFillPercent = 60;
        public float MinPlayerDistance = 15f;
    }

    [Serializable]
    internal class KillerValues
    {
        public float Scale = 1.4f;
        public float EyeGlow = 6f;
        public float EyeLightRange = 4f;
        public float EyeLightIntensity = 1.5f;
        public float SoundVolumeMultiplier = 2f;
        public float SoundRangeMultiplier = 1.5f;
        public float SoundPitchMultiplier = 0.75f;
        public float RedLightRange = 30f;
        public float RedLightIntensity = 1.2f;
        public float KillerRoomEmpowerment = 1.5f;
    }

    [Serializable]
    internal class LevelValues
    {
        // Share of the generated grid that gets rooms, out of 100.
        public int GridFillPercent = 80;
    }

    [Serializable]
    internal class RescueValues
    {
        public float FallDepth = 4f;
        public float AirSeconds = 1.2f;
        public float FloatSpeed = 6f;
        public float TeleportAfterSeconds = 6f;
    }

    [Serializable]
    internal class SpawnValues
    {
        public float MinKillerDistance = 40f;
    }

    [Serializable]
    internal class BoostValues
    {
        /// <summary>
        /// Fraction of maxHealth at or below which SurvivorBoost can fire; 0.5 with maxHealth 100
        /// means 50.
        /// </summary>
        public float HealthFraction = 0.5f;
    }

    [Serializable]
    private class Data
    {
        public VisionValues Vision = new();
        public KillerRoomValues KillerRoom = new();
        public BoostValues Boost = new();
        public RoundValues Round = new();
        public ExtractionValues Extraction = new();
        public MonsterValues Monsters = new();
        public SwordValues Sword = new();
        public MapValues Map = new();
        public ValuablesValues Valuables = new();
        public KillerValues Killer = new();
        public LevelValues Level = new();
        public RescueValues Rescue = new();
        public SpawnValues Spawn = new();
    }

    /// <summary>
    /// Starts as the defaults, so values can be read before Load runs.
    /// </summary>
    private static Data _data = new();

    internal static VisionValues Vision => _data.Vision;
    internal static KillerRoomValues KillerRoom => _data.KillerRoom;
    internal static BoostValues Boost => _data.Boost;
    internal static RoundValues Round => _data.Round;
    internal static ExtractionValues Extraction => _data.Extraction;
    internal static MonsterValues Monsters => _data.Monsters;
    internal static SwordValues Sword => _data.Sword;
    internal static MapValues Map => _data.Map;
    internal static ValuablesValues Valuables => _data.Valuables;
    internal static KillerValues Killer => _data.Killer;
    internal static LevelValues Level => _data.Level;
    internal static RescueValues Rescue => _data.Rescue;
    internal static SpawnValues Spawn => _data.Spawn;

    internal static void Load()
    {
        try
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Hunted.Tuning.json");
            if (stream == null)
            {
                Hunted.Logger.LogWarning("Tuning.json is not in the DLL; using the built-in defaults.");
                return;
            }
            using var reader = new StreamReader(stream);
            // A fresh Data means keys absent from the JSON fall back to the defaults, not to
            // earlier loaded values.
            var data = new Data();
            JsonUtility.FromJsonOverwrite(reader.ReadToEnd(), data);
            _data = data;
            Hunted.Logger.LogInfo("Tuning values loaded.");
        }
        catch (Exception e)
        {
            // _data is unchanged on this path.
            Hunted.Logger.LogError($"Could not read Tuning.json, using the built-in defaults: {e.Message}");
        }
    }
}
