/*
 * Sits on the menu background object, plays an embedded looping track through the music mixer
 * group, and destroys its own object once the main menu is no longer shown.
 */
using System.Collections;
using UnityEngine;

namespace Hunted;

internal class MenuBackground : MonoBehaviour
{
    private IEnumerator Start()
    {
        AudioClip clip = null;
        yield return EmbeddedAudio.Load("Hunted.MenuMusic.ogg", loaded => clip = loaded);
        // The clip loads across frames, and the component may be destroyed in the meantime;
        // Unity's null comparison catches that.
        if (clip == null || this == null)
            yield break;

        AudioSource source = gameObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        source.spatialBlend = 0f;
        source.volume = 0.6f;
        if (AudioManager.instance != null)
            source.outputAudioMixerGroup = AudioManager.instance.MusicMasterGroup;
        source.Play();
    }

    private void Update()
    {
        if (RunManager.instance == null || !SemiFunc.IsMainMenu())
            Destroy(gameObject);
    }
}
