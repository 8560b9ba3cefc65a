using UnityEngine;

namespace Hunted;

// The Killer sees no health or energy meters: the HUD is hidden while the
// local player is the Killer and restored once they no longer are.
internal static class KillerHud
{
    private static bool _hidden;

    internal static void Tick()
    {
        var hide = KillerRole.ModeActive && KillerRole.LocalIsKiller;
        // While the local player is the Killer this runs every tick, so a meter the game turns
        // back on is hidden again. Set does nothing when the state already matches.
        if (hide == _hidden && !hide) return; // not the Killer: nothing to restore
        Set(HealthUI.instance, !hide);
        Set(EnergyUI.instance, !hide);
        _hidden = hide;
    }

    private static void Set(Component ui, bool visible)
    {
        if (ui != null && ui.gameObject.activeSelf != visible) ui.gameObject.SetActive(visible);
    }
}
