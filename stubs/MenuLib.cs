// Stand-in for MenuLib, the game's menu library: the lobby page builder and its elements.
using System;
using System.Collections.Generic;
using System.Linq;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace MenuLib
{
    public static class MenuAPI
    {
        public delegate void BuilderDelegate(Transform parent);

        // Every builder given to AddElementToLobbyMenu, in order.
        public static readonly List<BuilderDelegate> LobbyMenuBuilders = new List<BuilderDelegate>();

        public static void AddElementToLobbyMenu(BuilderDelegate builderDelegate)
        {
            LobbyMenuBuilders.Add(builderDelegate);
        }

        // For the lobby page stand-in when it opens: every registered builder builds on the page.
        public static void OpenLobbyMenu(Transform parent)
        {
            foreach (var builder in LobbyMenuBuilders.ToList())
                builder(parent);
        }

        // A slider over the options; the callback gets the chosen option's index.
        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent,
            string[] stringOptions, string defaultOption, Vector2 localPosition)
        {
            var index = Array.IndexOf(stringOptions, defaultOption);
            var slider = Create(text, description, onValueChanged, parent, localPosition, 0, stringOptions.Length - 1, Math.Max(0, index));
            slider.stringOptions = stringOptions;
            return slider;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent,
            Vector2 localPosition, int min, int max, int defaultValue)
        {
            return Create(text, description, onValueChanged, parent, localPosition, min, max, defaultValue);
        }

        private static REPOSlider Create(string text, string description, Action<int> onValueChanged, Transform parent,
            Vector2 localPosition, int min, int max, int defaultValue)
        {
            var gameObject = new GameObject("REPOSlider - " + text, typeof(RectTransform));
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.localPosition = new Vector3(localPosition.x, localPosition.y, 0f);
            var slider = gameObject.AddComponent<REPOSlider>();
            slider.text = text;
            slider.description = description;
            slider.onValueChanged = onValueChanged;
            slider.min = min;
            slider.max = max;
            slider.value = Math.Min(max, Math.Max(min, defaultValue));
            return slider;
        }
    }
}

namespace MenuLib.MonoBehaviors
{
    public class REPOSlider : MonoBehaviour
    {
        public string text;
        public string description;
        public string[] stringOptions;
        public float min;
        public float max;
        public float value;
        public Action<int> onValueChanged;

        // What a player's drag does: the value is clamped to min..max and rounded to a whole step, and a
        // change calls the callback.
        public void SetValue(float newValue, bool invokeCallback = true)
        {
            newValue = (float)Math.Round(Math.Min(max, Math.Max(min, newValue)));
            if (newValue == value) return;
            value = newValue;
            if (invokeCallback) onValueChanged?.Invoke((int)value);
        }
    }
}
