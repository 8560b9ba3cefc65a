using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

// In-lobby switches for testing.
//
// DUMMY SURVIVOR: places a capsule body on the ground near the local player that the killer can
// carry (see DummySurvivor).
internal static class DebugToggles
{
    internal static bool DummySurvivor;

    private const float Scale = 0.55f;

    // Held only to hide it while other players are in the room (see Tick): a test switch has
    // no place in a game someone else is playing.
    private static GameObject? _container;

    // Placed below the lobby's player list.
    internal static void Build(Transform page)
    {
        var lobby = MenuPageLobby.instance;
        if (lobby == null || lobby.playerListTransform == null)
            return;

        _container = new GameObject("Hunted Debug Options", typeof(RectTransform));
        var container = _container.transform;
        container.SetParent(page, false);
        // Only x and y are scaled; a UI element needs no z scale.
        container.localScale = new Vector3(Scale, Scale, 1f);

        var list = lobby.playerListTransform;
        // 77 units below the player list in its own space, then turned into the page's space.
        var below = list.TransformPoint(new Vector3(0, -77f, 0));
        var local = page.InverseTransformPoint(below);
        container.localPosition = new Vector3(local.x, local.y, 0);

        // Starts from the current value, so rebuilding the lobby keeps the switch as it was.
        MenuAPI.CreateREPOToggle("Dummy survivor", on => { DummySurvivor = on; }, container, new Vector2(0f, 0f), "ON", "OFF", DummySurvivor);
    }

    // Shown only while nobody else is in the room.
    internal static void Tick()
    {
        if (_container == null)
            return;

        // Counts the local player, so 1 means alone.
        var alone = PhotonNetwork.PlayerList.Length <= 1;
        if (_container.activeSelf != alone)
            _container.SetActive(alone);
    }
}
