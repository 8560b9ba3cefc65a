using HarmonyLib;
using UnityEngine;

namespace Hunted;

// While the local player stands in the killer's room, the ambient light gets a red wash,
// eased in and out. Applied after every AmbientLightLogic run.
[HarmonyPatch(typeof(EnvironmentDirector))]
internal static class KillerRoomAmbience
{
    private static float _lerp;
    private static float _lastTime;

    private static Color Red(Color color, float minimum)
    {
        var max = Mathf.Max(color.r, color.g, color.b);
        // Red is at least the minimum, so a black ambient still turns visibly red.
        return new Color(Mathf.Max(max * 1.5f, minimum), max * 0.08f, max * 0.08f, color.a);
    }

    [HarmonyPostfix, HarmonyPatch("AmbientLightLogic")]
    private static void Ambient_Postfix()
    {
        var player = PlayerAvatar.instance;
        var inside = KillerRole.ModeActive && player != null && !player.isDisabled
                     && KillerRoom.Contains(player.transform.position);
        var now = Time.unscaledTime;
        // Clamped to 0.1 s so a long gap between runs, or the first run, doesn't jump the fade.
        var dt = Mathf.Clamp(now - _lastTime, 0f, 0.1f);
        _lastTime = now;
        // At 1.5 per second, the wash takes about 0.67 s to fade fully in or out.
        _lerp = Mathf.MoveTowards(_lerp, inside ? 1f : 0f, dt * 1.5f);
        // Once fully faded out, the ambient light is left untouched.
        if (_lerp <= 0f) return;
        RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight, Red(RenderSettings.ambientLight, 0.07f), _lerp);
    }
}
