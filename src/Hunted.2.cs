/*
 * BepInEx entry point that loads tuning and config, adds the lobby menu elements, applies all
 * Harmony patches and then drives the mod's systems from Unity's Update. One group of systems is
 * ticked every frame, a second every 0.25 seconds and role sync every 0.5 seconds, the last two
 * timed with unscaled delta time.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Hunted;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
public class Hunted : BaseUnityPlugin
{
    internal static Hunted Instance { get; private set; } = null!;
    /// <summary>
    /// Hides the base instance Logger with a static one so other classes can log through the single
    /// plugin instance.
    /// </summary>
    internal new static ManualLogSource Logger => Instance._logger;
    private ManualLogSource _logger => base.Logger;
    internal Harmony? Harmony { get; set; }

    private float _roleSyncTimer;
    private float _extractionTimer;

    private void Awake()
    {
        Instance = this;
        gameObject.transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;

        Tuning.Load();
        HuntedConfig.Bind(Config);

        MenuAPI.AddElementToLobbyMenu(DebugToggles.Build);
        MenuAPI.AddElementToLobbyMenu(KillerCheckboxes.BuildHeader);
        ConfigSync.Init(Config);

        Patch();

        Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
    }

    internal void Patch()
    {
        // Reusing the existing instance lets Patch run again after Unpatch with the same ID;
        // PatchAll applies the attribute patches before EnemyIgnore adds its transpilers.
        Harmony ??= new Harmony(Info.Metadata.GUID);
        Harmony.PatchAll();
        EnemyIgnore.Apply(Harmony);
    }

    internal void Unpatch()
    {
        Harmony?.UnpatchSelf();
    }

    private void Update()
    {
        NoSeasonalEvent.Tick();
        ConfigSync.Tick();
        KillerCheckboxes.Tick();
        DebugToggles.Tick();
        KillerRole.SessionCheck();
        RoundHud.Tick();
        LevelNumberPatches.HideLevelUi();
        TruckPatches.KeepKillerOutOfTruck();
        KillerWeapon.Tick(Time.deltaTime);
        KillerRescue.Tick(Time.deltaTime);
        KillerVision.Tick(Time.deltaTime);
        KillerMap.Tick(Time.deltaTime);
        KillerHud.Tick();
        KillerEnemyContacts.Tick(Time.deltaTime);
        PlayerHealthRules.Tick(Time.deltaTime);
        SurvivorBoost.Tick();
        KillerAura.Tick();
        DummySurvivor.Tick();
        KillerBody.Tick();
        KillerLook.Tick(Time.deltaTime);

        _extractionTimer -= Time.unscaledDeltaTime;
        if (_extractionTimer <= 0)
        {
            // The timer is reset rather than accumulated, and the batch is always passed 0.25 as
            // its step, even when a slow frame let more time pass.
            _extractionTimer = 0.25f;
            ExtractionHost.Tick();
            ExtractionState.ApplyToRound();
            TruckSingletons.Tick();
            EscapeRule.Tick(0.25f);
            CartSpawner.Tick(0.25f);
            MapMarkers.Tick();
            KillerRoomMap.Tick();
            KillerRoomRules.Tick(0.25f);
            TruckMapCover.Tick();
            PlayerHealthRules.Sync();
            SurvivorBoost.Sync();
            MapDump.Tick(0.25f);
            ValuableSpawner.Tick(0.25f);
        }

        _roleSyncTimer -= Time.unscaledDeltaTime;
        // Role sync is last, so this early return skips nothing else.
        if (_roleSyncTimer > 0) return;
        _roleSyncTimer = 0.5f;

        KillerRole.Sync();
        ModPresence.Tick();
    }
}
