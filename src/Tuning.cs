/*
 * Tuning values are grouped into classes held by one Data instance and read through static
 * properties. Load reads the embedded resource Hunted.Tuning.json and fills a fresh Data whose
 * fields already hold the defaults. The result replaces the current values only if parsing
 * finishes; a missing resource or any exception leaves the previous values and logs why.
 */
using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace Hunted;

/// <summary>
///     Tuning values in a file of their own: no code changes to tune the game. Embedded in the DLL as
///     Tuning.json, so the mod stays one file; change the file and rebuild. A value missing from the file keeps
///     its default, and an unreadable file leaves all defaults in place.
/// </summary>
static class Tuning
{
    /// <summary>
    /// Holds the defaults until Load succeeds.
    /// </summary>
    private static Data _data = new();

    /// <summary>
    /// Each property reads _data at call time, so callers see the new groups after Load. A group
    /// object kept from before Load still holds its old values.
    /// </summary>
    internal static VisionValues Vision => _data.Vision;
    internal static ChaseValues Chase => _data.Chase;
    internal static KillerRoomValues KillerRoom => _data.KillerRoom;
    internal static BoostValues Boost => _data.Boost;
    internal static BangerValues Banger => _data.Banger;
    internal static EverseerValues Everseer => _data.Everseer;
    internal static SurvivorValues Survivor => _data.Survivor;
    internal static BotValues Bots => _data.Bots;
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
            // The resource name carries the namespace prefix. If it does not match, stream is null
            // and the defaults stay.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Hunted.Tuning.json");
            if (stream == null)
            {
                Hunted.Logger.LogWarning("Tuning.json is not in the DLL; using the built-in defaults.");
                return;
            }

            using var reader = new StreamReader(stream);
            var data = new Data();
            // PopulateObject overwrites only the members present in the JSON. Nested groups are
            // filled in place, so a group that appears but lacks a field keeps that field's
            // default.
            JsonConvert.PopulateObject(reader.ReadToEnd(), data);
            // Assigned only after parsing succeeds, so a bad file never leaves half-applied
            // values.
            _data = data;
            Hunted.Logger.LogInfo(
                $"Tuning values loaded (killer scale x{data.Killer.Scale:0.##}, sword held speed x{data.Sword.HeldSpeedMultiplier:0.##} of a survivor, bomber head damage x{data.Banger.DamageMultiplier:0.##}).");
        }
        catch (Exception e)
        {
            // Only the message is logged. _data is unchanged.
            Hunted.Logger.LogError("Could not read Tuning.json, using the built-in defaults: " + e.Message);
        }
    }

    // Defaults are in the classes: a missing value keeps them.
    [Serializable]
    private class Data
    {
        /// <summary>
        /// Fields match JSON keys by name, so their order here does not matter.
        /// </summary>
        public ChaseValues Chase = new();
        public SurvivorValues Survivor = new();
        public BotValues Bots = new();
        public BangerValues Banger = new();
        public EverseerValues Everseer = new();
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

    [Serializable]
    internal class VisionValues
    {
        public float ProximityRange = 20f;
        public float ChargePerSecond = 8;
        public float DecayPerSecond = 1;
        public float FastDecayPerSecond = 3;
        public float CrouchThreshold = 1.5f;
        public float CrawlThreshold = 9;
        /// <summary>
        /// Separate from KillerRoom.RevealLingerSeconds, which is the value SurvivorReveal reads.
        /// </summary>
        public float RevealLingerSeconds = 1;
        public float HitRevealSeconds = 3;
    }

    [Serializable]
    internal class KillerRoomValues
    {
        public float LightIntensityMultiplier = 3;
        public float LightRangeMultiplier = 3;
        /// <summary>
        /// SurvivorReveal waits at least this many seconds between alerts for the same player.
        /// </summary>
        public float AlertCooldownSeconds = 3;
        public float MonsterCallIntervalSeconds = 1;
        /// <summary>
        /// Factor multiplied into the map dot entity's local scale after it is added.
        /// </summary>
        public float DotScale = 0.3f;
        public float XrayAlpha = 0.4f;
        public float RevealHumVolume = 0.2f;
        /// <summary>
        /// Seconds a player stays revealed after the last pass where any source matched.
        /// </summary>
        public float RevealLingerSeconds = 3;
    }

    [Serializable]
    internal class RoundValues
    {
        public float StartDelaySeconds = 15;
        public float KillerWinHoldSeconds = 3f;
        public float SurvivorEscapeHoldSeconds = 2;
        public float ResultSeconds = 4;
    }

    [Serializable]
    internal class ExtractionValues
    {
        /// <summary>
        /// No initializer, so it is 0 unless the file sets it.
        /// </summary>
        public int ExtraRequiredPoints;
        public int ExtraSpawnedPoints = 2;
    }

    [Serializable]
    internal class MonsterValues
    {
        /// <summary>
        /// No initializer, so it is 0 unless the file sets it.
        /// </summary>
        public int MonstersPerTier;
    }

    [Serializable]
    internal class SwordValues
    {
        public float TumbleMultiplier = 0.5f;
        public float PushForce = 8;
        public float SwingDetectMultiplier = 0.5f;
        /// <summary>
        /// Load logs this value as the held speed relative to a survivor.
        /// </summary>
        public float HeldSpeedMultiplier = 0.75f;
        public float Scale = 1.7f;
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
        public float KillerRoomValueMultiplier = 3;
        public float RespawnSeconds = 20;
        public int InitialFillPercent = 60;
        public float MinPlayerDistance = 15;
    }

    [Serializable]
    internal class KillerValues
    {
        /// <summary>
        /// Load logs this value as the killer scale.
        /// </summary>
        public float Scale = 1.7f;

        public float ExposureBoost = 0.5f;
        public float BrightnessBoost = 15;
        public float EyeGlow = 6;

        public float EyeLightRange = 4;
        public float EyeLightIntensity = 1.5f;

        public float SoundVolumeMultiplier = 2;
        public float SoundRangeMultiplier = 2;

        public float SoundPitchMultiplier = 0.5f;

        public float RedLightRange = 30;
        public float RedLightIntensity = 1.2f;

        public float KillerRoomEmpowerment = 1.5f;
    }

    [Serializable]
    internal class LevelValues
    {
        public int GridFillPercent = 80;

        public int Columns = 3;
        public int MinRows = 4;
    }

    [Serializable]
    internal class RescueValues
    {
        public float FallDepth = 4;
        public float AirSeconds = 1.2f;
        public float FloatSpeed = 6;
        public float TeleportAfterSeconds = 6;
    }

    [Serializable]
    internal class SpawnValues
    {
        public float MinKillerDistance = 40;
    }

    [Serializable]
    internal class BoostValues
    {
        public float HealthFraction = 0.5f;
    }

    [Serializable]
    internal class BangerValues
    {
        public int MaxUses = 3;
        public float RoomRechargeMultiplier = 2;
        /// <summary>
        /// Load logs this value as the bomber head damage multiplier.
        /// </summary>
        public float DamageMultiplier = 3;
        public float FuseSeconds = 5;
        public float SelfDestructSeconds = 20;

        public float HoldStrength = 3;
        public float HoldTorque = 3;
        public float IgniteDistance = 6;
    }

    [Serializable]
    internal class EverseerValues
    {
        /// <summary>
        /// No initializer, so it is 0 unless the file sets it.
        /// </summary>
        public float LaserCoreWidth;
        public float MaskSpeedMultiplier = 0.75f;
        public float LaserKnockback = 30;
        public float LaserTumbleForce = 25;
        public float LaserTumbleSeconds = 0.5f;
        public float LaserThickness = 1;
        public float LaserLight = 2;
        public float LaserShotSeconds = 2;
        public float LaserHitCooldown = 0.3f;
        public float LaserOwnThickness = 1;
        public float LaserOwnAlpha = 0.6f;
        public int WandMaxUses = 3;
        public float WandRoomRechargeMultiplier = 2;
        public float WandVolume = 0.35f;
        public float WandFlash = 0.3f;
        public float EyeTouchRadius = 0.3f;
        public float BotEyeNoticeRange = 12;
        public float BotEyeNoticeSeconds = 3;
        public float EyeScale = 0.5f;
    }

    [Serializable]
    internal class SurvivorValues
    {
        /// <summary>
        /// Base starting stamina that SurvivorSprint sets, before 10 is added per stamina upgrade.
        /// </summary>
        public float Stamina = 50;
        /// <summary>
        /// SurvivorSprint multiplies the original sprint speed by this once per controller.
        /// </summary>
        public float SprintSpeedMultiplier = 1.2f;
    }

    [Serializable]
    internal class BotValues
    {
        /// <summary>
        /// Booleans are JSON true or false. Omitting one keeps true.
        /// </summary>
        public bool Moves = true;
        public float HideSeconds = 10;

        public bool Scavenges = true;
        public float SightRange = 30;
        public float HearRange = 16;
        public float MemorySeconds = 20;
    }

    [Serializable]
    internal class ChaseValues
    {
        public float TerrorRadius = 24;
        public float HeartbeatSlowSeconds = 1.1f;
        public float HeartbeatFastSeconds = 0.45f;
        public float HeartbeatVolume = 0.9f;
        public float ChaseRange = 16;
        public float ChaseViewDot = 0.5f;
        public float ChaseStartSeconds = 0.35f;
        public float ChaseLoseSeconds = 6;
        public float MusicVolume = 1f;
        public float FadeInSeconds = 0.3f;
        public float FadeOutSeconds = 3;
        public float ResumeWithinSeconds = 20f;
        public float StingVolume = 1f;
    }
}
