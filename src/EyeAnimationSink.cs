using UnityEngine;

namespace Hunted;

/// <summary>
/// Sits beside a planted eye's copied animator. The animation's events were meant for the
/// enemy's own scripts, which the copy leaves behind, so they land here and do nothing.
/// </summary>
internal class EyeAnimationSink : MonoBehaviour
{
}
