/*
 * Blocks the lobby start button for the host or a singleplayer game inside a room when this client
 * is the only player and the bot count is zero. In that case it plays a deny click and shows a
 * pop-up instead of starting.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>Refuses a start with nobody to hunt: alone with zero bots is a dialog, not a round.</summary>
[HarmonyPatch(typeof(MenuPageLobby), nameof(MenuPageLobby.ButtonStart))]
internal static class StartNeedsSurvivorsPatch
{
    [HarmonyPrefix]
    private static bool ButtonStart_Prefix()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !PhotonNetwork.InRoom) return true;

        var alone = PhotonNetwork.PlayerList.Length <= 1;
        // Another player or at least one bot is enough to let the start go through to the game's
        // own handler.
        if (!alone || LobbyOptions.BotCount > 0) return true;

        MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Deny);
        MenuManager.instance.PagePopUp(
            "Nobody to hunt",
            Color.red,
            "You are the killer and the only player: there would be no survivors.\n\n" +
            "Add at least one <b>bot</b> with the Bots slider under the player list.",
            "OK",
            true);
        return false;
    }
}
