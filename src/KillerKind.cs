using System;
using HarmonyLib;
using UnityEngine;

namespace Hunted;

// Which kind of monster the round's Killer is — the host's lobby pick,
// shared with the other clients through the room.
internal enum KillerKind { Skelespawn, Everseer }

internal static class KillerKinds
{
    private const string Key = nameof(Hunted) + ".KillerKind";

    // The host's pick, published when the lobby starts the game.
    internal static KillerKind HostPick = KillerKind.Skelespawn;

    internal static KillerKind Current
    {
        get
        {
            // The host reads its own pick. Clients read the room value and fall back to Skelespawn
            // when it is out of range.
            if (SemiFunc.IsMasterClientOrSingleplayer()) return HostPick;
            var value = RoomSync.Get<int>(Key);
            return Enum.IsDefined(typeof(KillerKind), value) ? (KillerKind)value : KillerKind.Skelespawn;
        }
    }

    internal static string Name(KillerKind kind) => Names[(int)kind];
    /// <summary>
    /// Indexed by the enum's integer value, so the order must match KillerKind.
    /// </summary>
    internal static readonly string[] Names = { nameof(KillerKind.Skelespawn), nameof(KillerKind.Everseer) };

    internal static void HostPublish()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) RoomSync.Set(Key, (int)HostPick);
    }

    // The Killer's colour: purple for the Everseer, red otherwise.
    internal static Color Colour => Current == KillerKind.Everseer
        ? new Color(0.6f, 0.1f, 1f)
        : new Color(1f, 0f, 0f);

    // `Colour` at the given colour's brightness (times boost, never below
    // minimum), with its alpha.
    internal static Color Tinted(Color color, float boost = 1f, float minimum = 0f)
    {
        // Brightness is the brightest channel. For example, (0.5, 0.2, 0.1, 0.8) with boost 1.2
        // gives 0.6, so red yields (0.6, 0, 0, 0.8).
        var brightness = Mathf.Max(Mathf.Max(color.r, color.g, color.b) * boost, minimum);
        var target = Colour;
        return new Color(target.r * brightness, target.g * brightness, target.b * brightness, color.a);
    }
}

// The host publishes the pick when the lobby's start button is pressed.
[HarmonyPatch(typeof(MenuPageLobby), "ButtonStart")]
internal static class KillerKindPublishPatch
{
    [HarmonyPostfix]
    private static void ButtonStart_Postfix() => KillerKinds.HostPublish();
}
