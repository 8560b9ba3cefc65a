/*
 * Draws the round's countdown and final result each frame for every client. While a result is set
 * in the room, the clock is hidden and the result is shown as a big message, green with a check
 * when its text contains ESCAPED and red otherwise; without one, the remaining seconds drive the
 * clock. The clock is a clone of the goal counter, stripped of all behaviours but its text, and
 * built the first time it is needed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hunted;

/// <summary>
/// The countdown and the end-of-round card; the clock is a copy of the goal UI's text.
/// </summary>
internal static class RoundHud
{
    private static TextMeshProUGUI _clock;

    internal static void Tick()
    {
        var inRound = KillerRole.ModeActive && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;

        var result = inRound ? EscapeRule.Result : null;
        if (!string.IsNullOrEmpty(result))
        {
            // The result card replaces the clock.
            SetClock(null);

            if (BigMessageUI.instance != null)
            {
                var survivorsWon = result.Contains("ESCAPED");
                SemiFunc.UIBigMessage(
                    result,
                    survivorsWon ? "{check}" : "{!}",
                    25f, Color.white, survivorsWon ? Color.green : Color.red);
            }

            return;
        }

        var left = inRound ? EscapeRule.SecondsLeft : null;
        if (left == null)
        {
            SetClock(null);
            return;
        }

        // Rounded up and clamped at zero: 125.3 seconds left shows 2:06, and from 60 seconds down
        // the text turns red.
        var seconds = Mathf.Max(0, Mathf.CeilToInt((float)left.Value));
        var text = $"{seconds / 60}:{seconds % 60:00}";
        SetClock(seconds <= 60 ? $"<color=#FF2A20>{text}</color>" : text);
    }

    private static void SetClock(string text)
    {
        if (text == null)
        {
            if (_clock != null && _clock.gameObject.activeSelf) _clock.gameObject.SetActive(false);
            return;
        }

        // Unity treats a destroyed object as null, so a clock lost with its scene is built again;
        // if there is no goal UI yet, nothing is shown until a later frame.
        if (_clock == null && !Create()) return;

        if (!_clock!.gameObject.activeSelf) _clock.gameObject.SetActive(true);
        if (_clock.text != text) _clock.text = text;
    }

    private static bool Create()
    {
        var source = GoalUI.instance;
        if (source == null) return false;

        var go = Object.Instantiate(source.gameObject, source.transform.parent);
        go.name = "Hunted Round Clock";

        foreach (var component in go.GetComponents<MonoBehaviour>())
        {
            // Only TMP_Text components survive, so the goal counter's own scripts cannot overwrite
            // the copied text.
            if (component is not TMP_Text) Object.DestroyImmediate(component);
        }

        _clock = go.GetComponent<TextMeshProUGUI>();

        // Top centre of the screen, a little smaller than the goal counter.
        var rectTransform = _clock.rectTransform;
        rectTransform.anchorMin = rectTransform.anchorMax = new Vector2(0.5f, 1f);
        rectTransform.pivot = new Vector2(0.5f, 1f);
        rectTransform.anchoredPosition = new Vector2(0, -20);

        _clock.alignment = TextAlignmentOptions.Top;
        _clock.fontSize *= 0.8f;
        _clock.enableWordWrapping = false;
        _clock.raycastTarget = false;
        _clock.enabled = true;

        Hunted.Logger.LogDebug("Round clock created from the extraction counter.");
        return true;
    }
}
