/*
 * Brings the local killer back to solid ground after they fall through the level. Each Tick while
 * grounded queues a position every 0.5 s and keeps only the last six. Once the killer has been
 * airborne for Tuning.Rescue.AirSeconds and is more than FallDepth below the oldest queued sample,
 * Tick switches to floating. From then on, every Tick hands control to Float, which moves the body
 * toward that sample until it arrives. All state is static and is cleared by Reset, including
 * whenever the mode, role or level stops applying.
 */
using System.Reflection;
using UnityEngine;

namespace Hunted
{

    /// <summary>
    /// Rescues the killer from holes in the floor.
    ///
    /// While the killer is on the ground they sample where they stood, and
    /// once they have been in the air for a while - and have fallen below the
    /// oldest sample - they float back to it.  The sample was taken on the
    /// ground, so it is somewhere to stand.
    /// </summary>
    internal static class KillerRescue
    {

        /// <summary>
        /// Oldest first, so Peek returns the earliest of up to six samples, about three seconds of
        /// grounded time back.
        /// </summary>
        private static readonly System.Collections.Generic.Queue<Vector3> Safe = new System.Collections.Generic.Queue<Vector3>();

        // `linearVelocity` is looked up by reflection, so a Rigidbody without it
        // is left alone.
        private static readonly PropertyInfo LinearVelocity = typeof(Rigidbody).GetProperty("linearVelocity");

        /// <summary>
        /// Starts at zero, so the first grounded tick samples at once.
        /// </summary>
        private static float _sampleTimer;
        private static float _airTime;
        private static float _floatTime;
        private static bool _floating;
        private static Vector3 _target;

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
            // Reset runs only when something is actually held, so idle ticks outside the mode do
            // nothing.
            if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller
                || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                if (Safe.Count > 0 || _floating)
                {
                    Reset();
                }
                return;
            }

            PlayerController controller = PlayerController.instance;
            if (controller == null || controller.rb == null)
            {
                return;
            }

            Vector3 position = controller.transform.position;

            // Floating is checked before grounding, so touching ground partway up does not end the
            // rescue.
            if (_floating)
            {
                Float(controller, position, dt);
                return;
            }

            if (controller.CollisionController != null && controller.CollisionController.Grounded)
            {
                // Any grounded tick zeroes the air time, so short jumps never reach AirSeconds.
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

            Vector3 safe = Safe.Peek();
            // Example: if the oldest sample has y = 10 and FallDepth is 3, the rescue starts only
            // once y drops below 7.
            if (position.y >= safe.y - Tuning.Rescue.FallDepth)
            {
                return;
            }

            _floating = true;
            _floatTime = 0f;
            // The target sits 1.2 above the sampled spot, so the killer arrives just over the
            // floor.
            _target = safe + Vector3.up * 1.2f;
            Hunted.Logger.LogInfo(
                $"The killer fell into a hole at {position}; floating back to {safe}.");
        }

        private static void Float(PlayerController controller, Vector3 position, float dt)
        {
            _floatTime += dt;
            // Gravity and velocity are damped every tick so physics does not undo the scripted
            // movement.
            controller.AntiGravity(0.2f);
            Stop(controller.rb);

            Vector3 toward = _target - position;
            // Arrival clears the air time, so another rescue needs a full AirSeconds again; the
            // queued samples stay.
            if (toward.magnitude < 0.6f)
            {
                _floating = false;
                _airTime = 0f;
                return;
            }

            // While more than 0.4 below the target, the killer moves straight up to clear the hole
            // first; Min keeps a step from overshooting.
            Vector3 dir = position.y < _target.y - 0.4f ? Vector3.up : toward.normalized;
            Vector3 next = _floatTime >= Tuning.Rescue.TeleportAfterSeconds
                ? _target
                : position + dir * Mathf.Min(Tuning.Rescue.FloatSpeed * dt, toward.magnitude);

            // Rigidbody and transform are both set so they agree this frame.
            controller.rb.position = next;
            controller.transform.position = next;
        }

        private static void Stop(Rigidbody rb)
        {
            // If the property was not found, only the angular velocity is zeroed.
            LinearVelocity?.SetValue(rb, Vector3.zero);
            rb.angularVelocity = Vector3.zero;
        }
    }
}
