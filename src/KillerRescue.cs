using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Catches the killer when they fall through a hole in the floor and floats them back up
/// to a spot they recently stood on.
/// </summary>
internal static class KillerRescue
{
    /// <summary>
    /// Holds at most six grounded positions, sampled every half second, so the oldest is about
    /// three seconds old. A rescue returns the killer to that oldest one.
    /// </summary>
    private static readonly Queue<Vector3> Safe = new();
    private static float _sampleTimer;
    private static float _airTime;
    private static float _floatTime;
    private static bool _floating;
    private static Vector3 _target;

    // Newer Unity versions name the velocity property linearVelocity; it is set only
    // where it exists.
    private static readonly System.Reflection.PropertyInfo LinearVelocity =
        typeof(Rigidbody).GetProperty("linearVelocity");

    internal static void Reset()
    {
        Safe.Clear();
        _sampleTimer = 0f;
        _airTime = 0f;
        _floatTime = 0f;
        _floating = false;
    }

    internal static void Tick(float dt)
    {
        if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller
            || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            // Resets only when there is something to clear, since this runs every tick outside the
            // mode.
            if (Safe.Count > 0 || _floating)
            {
                Reset();
            }
            return;
        }

        var player = PlayerController.instance;
        if (player == null || player.rb == null)
        {
            return;
        }

        var position = player.transform.position;

        // While floating, the ground and fall checks are skipped. The float ends only on reaching
        // the target.
        if (_floating)
        {
            Float(player, position, dt);
            return;
        }

        if (player.CollisionController != null && player.CollisionController.Grounded)
        {
            _airTime = 0f;
            _sampleTimer -= dt;
            if (_sampleTimer <= 0f)
            {
                _sampleTimer = 0.5f;
                Safe.Enqueue(position);
                while (Safe.Count > 6)
                {
                    Safe.Dequeue();
                }
            }
            return;
        }

        _airTime += dt;
        if (Safe.Count == 0 || _airTime < Tuning.Rescue.AirSeconds)
        {
            return;
        }

        var floor = Safe.Peek();
        // A long time in the air is not enough on its own. The killer must also be more than
        // FallDepth below the oldest safe spot, so jumps and short drops do not trigger it.
        if (position.y >= floor.y - Tuning.Rescue.FallDepth)
        {
            return;
        }

        _floating = true;
        _floatTime = 0f;
        // The target is 1.2 above the sampled spot so the player comes back above the floor, not
        // inside it.
        _target = floor + Vector3.up * 1.2f;
        Hunted.Logger.LogInfo($"The killer fell into a hole at {position}; floating back to {floor}.");
    }

    /// <summary>
    /// Carries the killer back up: gravity is counteracted and the body is stopped each frame
    /// while the player is moved towards the target, or put there outright after a while.
    /// </summary>
    private static void Float(PlayerController controller, Vector3 position, float dt)
    {
        _floatTime += dt;
        controller.AntiGravity(0.2f);
        Stop(controller.rb);

        var gap = _target - position;
        if (gap.magnitude < 0.6f)
        {
            _floating = false;
            _airTime = 0f;
            return;
        }

        // The player rises straight up until within 0.4 below the target height, and only then
        // moves along the gap, so the sideways move happens above the floor.
        var direction = position.y < _target.y - 0.4f ? Vector3.up : gap.normalized;
        var next = _floatTime >= Tuning.Rescue.TeleportAfterSeconds
            ? _target
            : position + direction * Mathf.Min(Tuning.Rescue.FloatSpeed * dt, gap.magnitude);
        // Both the body and the transform are moved so neither puts the player back.
        controller.rb.position = next;
        controller.transform.position = next;
    }

    private static void Stop(Rigidbody rb)
    {
        // On Unity versions without linearVelocity this is null, and only the spin is cleared.
        LinearVelocity?.SetValue(rb, Vector3.zero);
        rb.angularVelocity = Vector3.zero;
    }
}
