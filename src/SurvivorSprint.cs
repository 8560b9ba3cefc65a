/*
 * Runs once per PlayerController instance while the mode is active. It sets starting and current
 * stamina to the tuned base plus 10 per purchased stamina upgrade, multiplies the stored sprint
 * speed, then logs the change.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Hunted;

/// <summary>
///     Hunted survivors sprint faster than a regular run: wider stamina and a higher sprint speed multiplier. The walk
///     speed is untouched.
/// </summary>
static class SurvivorSprint
{
    /// <summary>
    /// Remembers the controller already changed. Without it the multiplier would compound on every
    /// tick.
    /// </summary>
    private static PlayerController _applied;

    internal static void Tick()
    {
        var controller = PlayerController.instance;
        // Until the original sprint speed is positive and the avatar exists, nothing is recorded,
        // so the next tick tries again.
        if (controller == null || controller == _applied ||
            !KillerRole.ModeActive || controller.playerOriginalSprintSpeed <= 0 ||
            controller.playerAvatarScript == null) return;
        _applied = controller;
        var upgrades = StatsManager.instance != null
            ? StatsManager.instance.playerUpgradeStamina.GetValueOrDefault(
                SemiFunc.PlayerGetSteamID(controller.playerAvatarScript))
            : 0;
        var stamina = controller.EnergyStart;
        // Example: base 50 with 2 upgrades gives 70.
        controller.EnergyStart = Tuning.Survivor.Stamina + upgrades * 10;
        controller.EnergyCurrent = controller.EnergyStart;
        var sprint = controller.playerOriginalSprintSpeed;
        // Example: a speed of 5 with multiplier 1.2 becomes 6.
        controller.playerOriginalSprintSpeed = sprint * Tuning.Survivor.SprintSpeedMultiplier;
        controller.SprintSpeed = controller.playerOriginalSprintSpeed;
        // The sprint-seconds figure divides stamina by drain plus SprintSpeedUpgrades. Mathf.Max
        // keeps the divisor at least 0.01 to avoid dividing by zero.
        Hunted.Logger.LogInfo(
            $"Stamina {stamina:0.#} -> {controller.EnergyStart:0.#}, sprint speed {sprint:0.##} -> {controller.playerOriginalSprintSpeed:0.##} (drain {controller.EnergySprintDrain:0.##} per second, {controller.EnergyStart / Mathf.Max(0.01f, controller.EnergySprintDrain + controller.SprintSpeedUpgrades):0.#} s of sprinting).");
    }
}
