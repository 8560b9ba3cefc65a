/*
 * BepInEx plugin entry point that wires the mod's subsystems to Unity's frame loop. Awake loads
 * tuning and config, adds the lobby menu element, initialises the systems that need setup and
 * applies the Harmony patches. Update runs most systems every frame, then two throttled groups on
 * unscaled time: one every 0.25 s and role sync every 0.5 s. LateUpdate runs after every Update in
 * the frame, so the weapon size and inventory look are set after the frame's gameplay ticks.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using System;
using UnityEngine;

using Object = UnityEngine.Object;

namespace Hunted {
    [BepInDependency("nickklmao.menulib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("nickklmao.repoconfig", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("Fernwood.Hunted", "Hunted", "0.3.1")]
    public class Hunted : BaseUnityPlugin {
        internal static Hunted Instance { get; private set; } = null!;
        /// <summary>
        /// Hides base.Logger so static code can log through Instance; reading it before Awake has
        /// set Instance throws, since Instance starts as null.
        /// </summary>
        internal static new ManualLogSource Logger => Instance._logger;
        private ManualLogSource _logger => base.Logger;

        internal Harmony Harmony { get; set; } = null!;

        private float _roleSyncTimer;
        private float _extractionTimer;

        private void Awake() {
            Instance = this;

            // Detached from any parent and marked HideAndDontSave, the plugin object stays out of
            // the hierarchy and is not destroyed when a new scene loads.
            gameObject.transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // Tuning and the config entries are loaded first because the lobby menu, ConfigSync
            // and the subsystems below read them.
            Tuning.Load();
            HuntedConfig.Bind(Config);
            MenuAPI.AddElementToLobbyMenu(LobbyOptions.Build);

            ConfigSync.Init(Config);
            Banger.Init();
            Everseer.Init();
            BotAvatar.Init();
            Patch();

            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
        }

        internal void Patch() {
            // ??= keeps the existing Harmony instance, so calling Patch again after Unpatch reuses
            // the same id.
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();

            EnemyIgnore.Apply(Harmony);
        }

        internal void Unpatch() {
            // Passing its own Id removes only the patches made under this plugin's GUID.
            Harmony?.UnpatchAll(Harmony.Id);
        }

        private void LateUpdate() {
            KillerWeapon.KeepSize();
            InventoryLook.Tick();
        }

        private void Update() {
            NoSeasonalEvent.Tick();
            ConfigSync.Tick();
            LobbyOptions.Tick();
            KillerRole.SessionCheck();
            RoundHud.Tick();
            LevelNumberPatches.HideLevelUi();
            TruckPatches.KeepKillerOutOfTruck();
            KillerWeapon.Tick(Time.deltaTime);
            Banger.Tick(Time.deltaTime);
            Everseer.Tick(Time.deltaTime);
            ScreenTint.Tick(Time.deltaTime);
            KillerRescue.Tick(Time.deltaTime);
            KillerBrightness.Tick();
            KillerVision.Tick(Time.deltaTime);
            KillerMap.Tick(Time.deltaTime);
            KillerHud.Tick();
            KillerEnemyContacts.Tick(Time.deltaTime);
            PlayerHealthRules.Tick(Time.deltaTime);
            SurvivorBoost.Tick();
            KillerAura.Tick();
            SurvivorSprint.Tick();
            Bot.Tick();
            BotAvatar.Tick(Time.deltaTime);
            KillerBody.Tick();
            KillerLook.Tick(Time.deltaTime);
            SurvivorReveal.Tick(Time.deltaTime);
            ChaseMusic.Tick(Time.deltaTime);
            InventorySlots.Tick();

            // Unscaled time keeps the throttled work running when the time scale is slowed or
            // zero. The timer is reset to 0.25 rather than topped up, so any overshoot is dropped;
            // at 60 fps this group runs about every 15 frames.
            _extractionTimer -= Time.unscaledDeltaTime;
            if (_extractionTimer <= 0f) {
                _extractionTimer = 0.25f;
                ExtractionHost.Tick();
                ExtractionState.ApplyToRound();
                TruckSingletons.Tick();
                // These ticks receive the fixed 0.25 rather than the time that actually passed, so
                // after a 0.4 s frame they still advance by only 0.25.
                EscapeRule.Tick(0.25f);
                CartSpawner.Tick(0.25f);
                MapMarkers.Tick();
                KillerRoomMap.Tick();
                KillerRoomOutline.Tick();
                KillerRoomRules.Tick(0.25f);
                TruckMapCover.Tick();
                PlayerHealthRules.Sync();
                SurvivorBoost.Sync();
                MapDump.Tick(0.25f);
                ValuableSpawner.Tick(0.25f);
            }

            _roleSyncTimer -= Time.unscaledDeltaTime;
            // The role-sync group sits last in Update, so this early return skips nothing else.
            if (_roleSyncTimer > 0f) {
                return;
            }

            _roleSyncTimer = 0.5f;
            KillerRole.Sync();
            ModPresence.Tick();
        }
    }
}
