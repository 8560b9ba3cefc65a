using UnityEngine;

namespace Hunted;

/// <summary>
/// Keeps a sound on a moving target, on the sound's own game object. Once the target is destroyed
/// the sound stays where it last was.
/// </summary>
internal class SoundFollowTransform : MonoBehaviour
{
    internal Transform Target;

    private void LateUpdate()
    {
        if (Target == null)
        {
            return;
        }
        transform.position = Target.position;
    }
}
