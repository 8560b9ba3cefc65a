/*
 * Restyles the main menu page. It hides the animated trucks, puts a full-screen picture behind the
 * menu holder, and adds a red title under the logo. Apply runs both steps, and each one guards
 * against adding itself twice: the background through the cached _background reference, the title
 * by looking for its named child under the logo. The picture is read once from an embedded
 * resource and cached in _picture. The background also gets a MenuBackground component, which
 * plays the menu music and destroys the background object when the main menu ends, so a later
 * Apply can build it again.
 */
using System;
using System.IO;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hunted;

internal static class MenuLook
{
    private static Texture2D _picture;
    private static GameObject _background;

    internal static void Apply(MenuPageMain page)
    {
        AddBackground(page);
        AddTitle(page);
    }

    private static void AddBackground(MenuPageMain page)
    {
        // The trucks are hidden on every call, even when the background already exists.
        HideMenuTrucks();
        if (_background != null || MenuHolder.instance == null)
            return;

        Texture2D picture = Picture();
        Canvas canvas = page.GetComponentInParent<Canvas>();
        if (picture == null || canvas == null)
            return;

        Transform root = canvas.rootCanvas.transform;
        Transform holder = MenuHolder.instance.transform;
        // Climbs to the holder's ancestor that sits directly under the root canvas, so the picture
        // can share that sibling slot.
        while (holder.parent != null && holder.parent != root)
            holder = holder.parent;

        _background = new GameObject("Hunted Menu Background", typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage))
        {
            layer = holder.gameObject.layer
        };
        RectTransform rect = (RectTransform)_background.transform;
        rect.SetParent(root, false);
        // Taking the holder's sibling index places the picture just before the holder, so the
        // picture draws underneath it. If the holder is not under the root canvas, index 0 puts
        // the picture behind everything.
        rect.SetSiblingIndex(holder.parent == root ? holder.GetSiblingIndex() : 0);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);

        AspectRatioFitter fitter = _background.AddComponent<AspectRatioFitter>();
        fitter.aspectRatio = (float)picture.width / picture.height;
        // EnvelopeParent scales the image to cover the whole canvas while keeping the picture's
        // proportions, so the overflow is cut off.
        fitter.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;

        RawImage image = _background.GetComponent<RawImage>();
        image.texture = picture;
        // The picture does not take clicks, so the menu buttons above it still receive them.
        image.raycastTarget = false;

        _background.AddComponent<MenuBackground>();
    }

    private static void HideMenuTrucks()
    {
        foreach (TruckMenuAnimated truck in UnityEngine.Object.FindObjectsByType<TruckMenuAnimated>(FindObjectsSortMode.None))
            truck.gameObject.SetActive(false);
    }

    private static void AddTitle(MenuPageMain page)
    {
        MenuLogoHalloweenOverlay logo = page.GetComponentInChildren<MenuLogoHalloweenOverlay>(true);
        if (logo == null)
            logo = UnityEngine.Object.FindFirstObjectByType<MenuLogoHalloweenOverlay>();
        if (logo == null)
        {
            Hunted.Logger.LogWarning("The main menu logo was not found, so the title stays R.E.P.O.");
            return;
        }

        RectTransform logoRect = (RectTransform)logo.transform;
        // A title added on an earlier call is kept as it is.
        if (logoRect.Find("Hunted Title") != null)
            return;

        // Borrows a menu button's font so the title matches the menu; if none is found, the
        // TextMeshPro default stays.
        TMP_FontAsset font = page.GetComponentInChildren<MenuButton>(true)?.buttonText?.font;

        GameObject title = new GameObject("Hunted Title", typeof(RectTransform))
        {
            layer = logo.gameObject.layer
        };
        RectTransform rect = (RectTransform)title.transform;
        rect.SetParent(logoRect, false);

        // The strip is 42% of the logo's height, or 40 units when the logo has no usable height
        // yet. Example: a logo 200 high gives an 84-unit strip and a font size of 75.6.
        float height = logoRect.rect.height > 1f ? logoRect.rect.height * 0.42f : 40f;
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        // The strip spans the logo's bottom edge with its pivot on top, so it hangs just below the
        // logo.
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(0f, height);

        TextMeshProUGUI text = title.AddComponent<TextMeshProUGUI>();
        if (font != null)
            text.font = font;
        text.text = "HUNTED";
        text.fontSize = height * 0.9f;
        text.characterSpacing = 12f;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.color = new Color(0.85f, 0.08f, 0.06f);
        text.raycastTarget = false;

        Hunted.Logger.LogDebug($"Main menu title added under the logo ({logoRect.rect.width:0}x{logoRect.rect.height:0}).");
    }

    private static Texture2D Picture()
    {
        if (_picture != null)
            return _picture;

        try
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Hunted.MenuBackground.jpg"))
            {
                if (stream == null)
                    return null;

                // Reads the whole resource into memory, since LoadImage decodes from a byte array.
                byte[] bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);

                // LoadImage resizes the texture to the decoded image, so the 2x2 size here does
                // not limit the result.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGB24, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                // A missing resource or a failed decode returns null without caching, so the next
                // call tries again.
                if (!texture.LoadImage(bytes))
                    return null;

                _picture = texture;
            }
        }
        catch (Exception e)
        {
            // Any exception is logged as a warning, and the method returns whatever is cached,
            // which is null on a first failure.
            Hunted.Logger.LogWarning("Could not load the main menu picture: " + e.Message);
        }

        return _picture;
    }
}
