/*
 * Keeps the game's constant music and level music silent on the main menu by skipping their Update
 * and stopping their audio source.
 */
using HarmonyLib;
using UnityEngine;

namespace Hunted;

[HarmonyPatch]
internal static class MenuMusicPatch
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ConstantMusic), "Update")]
    private static bool ConstantMusic_Prefix(ConstantMusic __instance)
    {
        return Quiet(__instance);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(LevelMusic), "Update")]
    private static bool LevelMusic_Prefix(LevelMusic __instance)
    {
        return Quiet(__instance);
    }

    private static bool Quiet(MonoBehaviour music)
    {
        // Outside the main menu the original Update runs as usual. On the menu, returning false
        // skips it every frame while the source stays stopped.
        if (RunManager.instance == null || !SemiFunc.IsMainMenu())
            return true;

        AudioSource source = music.GetComponent<AudioSource>();
        if (source != null && source.isPlaying)
            source.Stop();
        return false;
    }
}
