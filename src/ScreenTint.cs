using UnityEngine;
using UnityEngine.UI;

namespace Hunted;

/// <summary>
/// A screen colour asked for frame by frame, in two places: a vignette through the game's
/// PostProcessing when there is one, and a plain full-screen overlay on its own canvas.
/// </summary>
internal static class ScreenTint
{
    private static GameObject _object;
    private static Image _image;
    private static Color _wanted;
    private static float _wantedAlpha;
    private static int _askedFrame = -1;

    /// <summary>One request, asked again each frame the tint should show.</summary>
    internal static void Request(Color colour, float wash, float edge)
    {
        _wanted = colour;
        _wantedAlpha = wash;
        // Tick treats a request from this frame or the previous one as still active.
        _askedFrame = Time.frameCount;
        if (PostProcessing.Instance != null && Hunted.Instance != null)
        {
            // The vignette is only asked for when both instances exist. The overlay shows either
            // way.
            PostProcessing.Instance.VignetteOverride(colour, edge, 1, 3, 3, 0.1f, Hunted.Instance.gameObject, 900);
        }
    }

    internal static void Tick(float dt)
    {
        // Faded out once nothing asked this frame or the last, so the tint doesn't snap off.
        bool asked = _askedFrame >= Time.frameCount - 1;
        if (_object == null)
        {
            // The overlay is created lazily, on the first frame that has a request.
            if (!asked)
            {
                return;
            }
            _object = new GameObject("Hunted Screen Tint", typeof(RectTransform), typeof(Canvas), typeof(Image));
            // Kept across scene loads, so it is created only once.
            Object.DontDestroyOnLoad(_object);
            Canvas canvas = _object.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sort order of -100 draws it under overlay canvases with a higher order.
            canvas.sortingOrder = -100;
            _image = _object.GetComponent<Image>();
            // Clicks pass through the overlay to the UI beneath it.
            _image.raycastTarget = false;
            _image.color = Color.clear;
            RectTransform rect = (RectTransform)_image.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }
        if (_image == null)
        {
            return;
        }
        // Alpha moves at 2 per second, so a 0.12 wash takes 0.06 s to show and the same to clear.
        float alpha = Mathf.MoveTowards(_image.color.a, asked ? _wantedAlpha : 0, dt * 2f);
        _image.color = new Color(_wanted.r, _wanted.g, _wanted.b, alpha);
        _image.enabled = alpha > 0;
    }
}
