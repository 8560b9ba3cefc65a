/*
 * Keeps a carried body at the bot's hands and protects it for a moment after release. HoldAt
 * refreshes short 0.3-second kinematic and indestructible overrides, so it must be called again
 * before they lapse. LetGo starts a 2-second protection window and records its end time in
 * Settling, and Tick later ends that window early for any object someone grabs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Carrying an object for a bot: while held, the body is kept kinematic and indestructible and moved toward the
/// hands; after letting go it stays indestructible for a short while unless someone grabs it.
/// </summary>
internal static class BotCarry
{
    private const float ProtectedSeconds = 2f;
    private const float Speed = 20f;

    internal static void Reset() => Settling.Clear();

    internal static void HoldAt(PhysGrabObject grab, Vector3 hands)
    {
        var body = grab.GetComponent<Rigidbody>();
        if (body == null) return;

        grab.OverrideKinematic(0.3f);
        grab.OverrideIndestructible(0.3f);
        // At 20 units per second and 60 frames per second, the body moves at most about 0.33 units
        // per call, so a distant object takes several frames to reach the hands.
        body.position = Vector3.MoveTowards(body.position, hands, Speed * Time.deltaTime);
    }

    internal static void LetGo(PhysGrabObject grab, Vector3? at)
    {
        var body = grab.GetComponent<Rigidbody>();
        if (body == null) return;

        grab.OverrideKinematic(0f);
        grab.OverrideIndestructible(ProtectedSeconds);
        Settling[grab] = Time.time + ProtectedSeconds;

        if (at != null)
        {
            body.position = at.Value;
            grab.transform.position = at.Value;
        }
        // The velocity is set through reflection and only when Rigidbody exposes a linearVelocity
        // property; otherwise the body keeps whatever velocity it had.
        LinearVelocity?.SetValue(body, Vector3.zero);
    }

    internal static void Tick()
    {
        // Only the host or a singleplayer game clears the protection early.
        if (Settling.Count == 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;

        // Iterates over a copy because entries are removed inside the loop.
        foreach (var entry in Settling.ToList())
        {
            var grab = entry.Key;
            // The Unity null check also catches destroyed objects, so their entries are dropped
            // along with expired ones.
            if (grab == null || Time.time >= entry.Value)
            {
                Settling.Remove(grab);
            }
            else if (grab.grabbed)
            {
                grab.ResetIndestructible();
                Settling.Remove(grab);
            }
        }
    }

    private static readonly Dictionary<PhysGrabObject, float> Settling = new();
    private static readonly PropertyInfo? LinearVelocity = typeof(Rigidbody).GetProperty("linearVelocity");
}
