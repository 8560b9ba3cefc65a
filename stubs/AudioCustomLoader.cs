// Stand-in for AudioCustomLoader, the audio helper that turns embedded bytes into a loadable clip.
using System;
using System.IO;
using UnityEngine;

public static class AudioCustomLoader
{
    // Writes the bytes to a temp file and returns its path (null when there are no bytes).
    public static string LoadBytesToOGG(byte[] data)
    {
        if (data == null) return null;
        var path = Path.Combine(Path.GetTempPath(), "audio-" + Guid.NewGuid().ToString("N") + ".ogg");
        File.WriteAllBytes(path, data);
        return path;
    }

    public static AudioClip EditLoadedAudioClip(AudioClip clip)
    {
        return clip;
    }
}
