using UnityEngine;

namespace Hunted;

/// <summary>
/// The fading half of the reveal hum, on the hum's own game object: fades in after a wait, and on
/// request fades out and destroys the hum.
/// </summary>
internal class HumFade : MonoBehaviour
{
    private const float InSeconds = 1f;
    private const float OutSeconds = 1.5f;

    private AudioSource _source;
    private float _wait;
    private bool _out;

    /// <summary>
    /// This only sets the wait. Update runs the fade-in on any frame that isn't fading out.
    /// </summary>
    internal void FadeIn(float wait) => _wait = wait;

    internal void FadeOut() => _out = true;

    private void Update()
    {
        _source ??= GetComponent<AudioSource>();
        if (_source == null)
        {
            return;
        }
        // Both fades move from the current volume, not from zero or full, so a fade-out that comes
        // before the fade-in finishes doesn't jump.
        float target = Tuning.KillerRoom.RevealHumVolume;
        if (_out)
        {
            // At full volume a fade-out takes 1.5 s. The fade-in takes 1 s.
            _source.volume = Mathf.MoveTowards(_source.volume, 0, target * Time.deltaTime / OutSeconds);
            if (_source.volume <= 0)
            {
                // Destroys the whole hum object, not just this component.
                Destroy(gameObject);
            }
            return;
        }
        // The wait only holds back the fade-in. A fade-out starts at once.
        if (_wait > 0)
        {
            _wait -= Time.deltaTime;
            return;
        }
        _source.volume = Mathf.MoveTowards(_source.volume, target, target * Time.deltaTime / InSeconds);
    }
}
