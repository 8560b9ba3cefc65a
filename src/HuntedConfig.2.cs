/*
 * Holds the mod's tunable settings as static BepInEx config entries. Bind must run once before any
 * entry is read, since every field stays null until then. Bind loads ConfigDefaults first, then
 * binds each setting under a section and key with a default from ConfigDefaults and an allowed
 * range. BepInEx keeps a value already in the file in place of the default and holds it within the
 * range. Host-only and killer-only notes in the descriptions tell players which client a setting
 * affects.
 */
using BepInEx.Configuration;
using Hunted.Game;

namespace Hunted
{
    /// <summary>
    /// Role setup options, bound to the plugin's config file.
    /// </summary>
    internal static class HuntedConfig
    {
        // Value that must be deposited into one extraction point to complete it.
        internal static ConfigEntry<int> ExtractionGoal;

        // How fast the killer walks. It cannot sprint.
        internal static ConfigEntry<float> KillerWalkSpeedMultiplier;

        // Survivor health and regeneration.
        internal static ConfigEntry<int> MaxHealth;
        /// <summary>
        /// At 2 per second, a survivor at 50 of 100 health is back to full in 25 seconds; 0
        /// disables regeneration.
        /// </summary>
        internal static ConfigEntry<float> HealthRegenPerSecond;

        // How long the boost lasts after a revive or a heavy hit.
        internal static ConfigEntry<float> BoostSeconds;

        // Energy the sword spends per second.
        internal static ConfigEntry<float> EnergyDrainPerSecond;

        // Energy the sword regains per second in the killer room.
        internal static ConfigEntry<float> ChargeRate;

        // Damage one hit of the sword deals, and the energy it loses per survivor hit.
        internal static ConfigEntry<int> WeaponDamage;
        /// <summary>
        /// At 25, four survivor hits empty a full 100-energy sword, not counting the per-second
        /// drain.
        /// </summary>
        internal static ConfigEntry<float> EnergyPerSurvivorHit;

        // Night vision around the killer.
        internal static ConfigEntry<float> NightVisionRange;
        /// <summary>
        /// Ranges from 5 to 100 metres, with intensity from 0 to 5, so a zero intensity leaves the
        /// light present but dark.
        /// </summary>
        internal static ConfigEntry<float> NightVisionIntensity;

        // The killer's fog, in metres of distance.
        internal static ConfigEntry<float> KillerFogStart;
        /// <summary>
        /// A value of 0 falls back to the game's room fog instead of a fixed killer distance.
        /// </summary>
        internal static ConfigEntry<float> KillerFogEnd;

        // The shape of the map's inner grid.
        internal static ConfigEntry<int> GridColumns;
        /// <summary>
        /// Both grid sizes are limited to 3 to 10 rooms.
        /// </summary>
        internal static ConfigEntry<int> GridRows;

        // How long the survivors have before they lose (minutes).
        internal static ConfigEntry<float> TimeLimitMinutes;


        /// <summary>
        /// Sets up the config file.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Runs before any Bind call, because every default below is taken from
            // ConfigDefaults.Get.
            ConfigDefaults.Load();

            // Each section and key pair is bound once; a repeated pair would return the same entry
            // instead of a new setting.
            KillerWalkSpeedMultiplier = config.Bind(
                "Killer", "WalkSpeedMultiplier", ConfigDefaults.Get<float>("Killer", "WalkSpeedMultiplier"),
                new ConfigDescription(
                    "Killer walking speed relative to a normal player's walking speed. The killer cannot sprint.",
                    new AcceptableValueRange<float>(0.5f, 5.0f)));

            // Shares the Extraction section with TimeLimitMinutes, which is bound last.
            ExtractionGoal = config.Bind(
                "Extraction", "GoalPerPoint", ConfigDefaults.Get<int>("Extraction", "GoalPerPoint"),
                new ConfigDescription(
                    "Dollar value of valuables that must be deposited into one extraction point to complete it.",
                    new AcceptableValueRange<int>(1000, 20000)));

            // Health runs from 1 to 500; the boost threshold below is half of this value, so a
            // maximum of 100 triggers it at 50 or less.
            MaxHealth = config.Bind(
                "Survivor", "MaxHealth", ConfigDefaults.Get<int>("Survivor", "MaxHealth"),
                new ConfigDescription(
                    "Health every player starts a level with, and the most they can have.",
                    new AcceptableValueRange<int>(1, 500)));

            HealthRegenPerSecond = config.Bind(
                "Survivor", "RegenPerSecond", ConfigDefaults.Get<float>("Survivor", "RegenPerSecond"),
                new ConfigDescription(
                    "Host only. Health a living player regenerates per second. 0 turns regeneration off.",
                    new AcceptableValueRange<float>(0.0f, 50.0f)));

            // A value of 0 turns the boost off, so revives and heavy hits give no sprint or tumble
            // protection.
            BoostSeconds = config.Bind(
                "Survivor", "BoostSeconds", ConfigDefaults.Get<float>("Survivor", "BoostSeconds"),
                new ConfigDescription(
                    "A survivor who is revived, or hit down to half their maximum health or less, runs without " +
                        "tiring and cannot be tumbled by anything but themselves for this long. 0 turns the boost off.",
                    new AcceptableValueRange<float>(0.0f, 20.0f)));

            // The described side columns hold the extraction rooms and dead ends, so 5 columns
            // describe a map 7 rooms wide.
            GridColumns = config.Bind(
                "Level", "Columns", ConfigDefaults.Get<int>("Level", "Columns"),
                new ConfigDescription(
                    "Columns of rooms in the map's inner grid. The extraction rooms and dead ends sit in an " +
                        "extra column on each side.",
                    new AcceptableValueRange<int>(3, 10)));

            GridRows = config.Bind(
                "Level", "Rows", ConfigDefaults.Get<int>("Level", "Rows"),
                new ConfigDescription(
                    "Rows of rooms in the map's inner grid. The trucks sit outside the first and last row. " +
                        "More rows leave more room for extraction rooms and dead ends.",
                    new AcceptableValueRange<int>(3, 10)));

            // Energy values in this section are measured out of 100.
            EnergyPerSurvivorHit = config.Bind(
                "Sword", "EnergyPerSurvivorHit", ConfigDefaults.Get<float>("Sword", "EnergyPerSurvivorHit"),
                new ConfigDescription(
                    "Host only. Energy (out of 100) the sword loses when it hits a survivor.",
                    new AcceptableValueRange<float>(0f, 100f)));

            WeaponDamage = config.Bind(
                "Sword", "DamagePerHit", ConfigDefaults.Get<int>("Sword", "DamagePerHit"),
                new ConfigDescription(
                    "Damage the killer's weapon deals to a survivor per hit.",
                    new AcceptableValueRange<int>(1, 200)));

            // At the maximum of 10 per second, a full sword empties in 10 seconds from drain
            // alone.
            EnergyDrainPerSecond = config.Bind(
                "Sword", "EnergyDrainPerSecond", ConfigDefaults.Get<float>("Sword", "EnergyDrainPerSecond"),
                new ConfigDescription(
                    "Energy (out of 100) the weapon loses per second, held or not, on top of the normal " +
                        "loss per hit.",
                    new AcceptableValueRange<float>(0.0f, 10.0f)));

            // At the maximum of 50 per second, an empty sword refills to 100 in 2 seconds in the
            // killer room.
            ChargeRate = config.Bind(
                "Sword", "ChargePerSecond", ConfigDefaults.Get<float>("Sword", "ChargePerSecond"),
                new ConfigDescription(
                    "Energy the killer's weapon regains per second while the killer is in the killer room.",
                    new AcceptableValueRange<float>(0.0f, 50.0f)));

            KillerFogStart = config.Bind(
                "Vision", "KillerFogStart", ConfigDefaults.Get<float>("Vision", "KillerFogStart"),
                new ConfigDescription(
                    "Killer only. Distance at which the fog starts, the same in every room.",
                    new AcceptableValueRange<float>(0.0f, 200.0f)));

            KillerFogEnd = config.Bind(
                "Vision", "KillerFogEnd", ConfigDefaults.Get<float>("Vision", "KillerFogEnd"),
                new ConfigDescription(
                    "Killer only. Distance at which the fog is solid and the view ends, the same in every room. " +
                        "0 gives the killer the game's own room fog.",
                    new AcceptableValueRange<float>(0.0f, 300.0f)));

            NightVisionRange = config.Bind(
                "Vision", "NightVisionRange", ConfigDefaults.Get<float>("Vision", "NightVisionRange"),
                new ConfigDescription(
                    "Reach of the night-vision light around the killer (metres).",
                    new AcceptableValueRange<float>(5.0f, 100.0f)));

            NightVisionIntensity = config.Bind(
                "Vision", "NightVisionIntensity", ConfigDefaults.Get<float>("Vision", "NightVisionIntensity"),
                new ConfigDescription(
                    "Brightness of the night-vision light.",
                    new AcceptableValueRange<float>(0.0f, 5.0f)));

            // Allowed from 2 to 30 minutes.
            TimeLimitMinutes = config.Bind(
                "Extraction", "TimeLimitMinutes", ConfigDefaults.Get<float>("Extraction", "TimeLimitMinutes"),
                new ConfigDescription(
                    "The survivors lose when this many minutes pass before they escape.",
                    new AcceptableValueRange<float>(2f, 30f)));
        }
    }
}
