/*
 * Loads an audio clip from a resource embedded in the assembly and hands it to a callback, running
 * as a coroutine. The raw bytes go through AudioCustomLoader, which returns a file path, and Unity
 * reads that file back as an OGG clip. Clips that load are cached by resource name. If the
 * resource is missing, the encode fails or the request fails, the callback is never invoked.
 */
using System.Collections;
using System.Collections.Generic;
using MenuLib;
using UnityEngine;
using UnityEngine.Networking;

namespace Hunted;

/// <summary>
/// The mod's own audio files, embedded in the DLL.
/// </summary>
internal static class EmbeddedAudio
{
    private static readonly Dictionary<string, AudioClip> Clips = new();

    internal static IEnumerator Load(string resource, System.Action<AudioClip> done)
    {
        // Each clip is loaded once and then cached.
        if (Clips.TryGetValue(resource, out var clip))
        {
            done(clip);
            yield break;
        }

        byte[] data;
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        {
            if (stream == null)
            {
                Hunted.Logger.LogWarning($"Embedded audio {resource} is missing.");
                yield break;
            }

            data = new byte[stream.Length];
            var read = 0;
            // Read can return fewer bytes than asked for, so it loops; a zero read ends the loop
            // early.
            while (read < data.Length)
            {
                var count = stream.Read(data, read, data.Length - read);
                if (count <= 0)
                {
                    break;
                }
                read += count;
            }
        }

        var path = AudioCustomLoader.LoadBytesToOGG(data);
        if (path == null)
        {
            Hunted.Logger.LogWarning($"Embedded audio {resource} did not encode.");
            yield break;
        }

        // The bytes are read back from that temporary file as an OGG clip.
        using var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.OGGVORBIS);
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            Hunted.Logger.LogWarning($"Reading {resource} back failed: {request.error}");
            yield break;
        }

        var loaded = AudioCustomLoader.EditLoadedAudioClip(DownloadHandlerAudioClip.GetContent(request));
        // Only a real clip is cached; done runs even when the clip is null.
        if (loaded != null)
        {
            Clips[resource] = loaded;
        }
        done(loaded);
    }
}
