// Stand-in for TextMesh Pro (TMPro): only what src/ uses.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Imitates TextMesh Pro text components as plain fields: nothing is measured, laid out or
    /// drawn.
    /// </summary>
    public enum TextAlignmentOptions { Top, Center }

    public enum TextWrappingModes { NoWrap, Normal }

    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public float characterSpacing;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;

        // The older switch for textWrappingMode.
        public bool enableWordWrapping
        {
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
