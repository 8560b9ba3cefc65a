using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Hunted;

/// <summary>
/// Hides the single player, random game and tutorial buttons of the main menu
/// and relabels the host and join buttons for the mode. The buttons keep their
/// place and their call and only get a new label. Buttons are recognised by the
/// method they call, or else by their name, after the menu's own setup has run.
/// </summary>
[HarmonyPatch(typeof(MenuPageMain), "Start")]
internal static class MainMenuPatch
{
    /// <summary>
    /// Runs after the menu's own Start, so its buttons and their persistent calls are already wired
    /// up.
    /// </summary>
    [HarmonyPostfix]
    static void Start_Postfix(MenuPageMain __instance)
    {
        // Inactive buttons are included, so a button the menu shows later is handled too.
        foreach (Button button in __instance.GetComponentsInChildren<Button>(true))
        {
            var (hide, label) = Classify(button);
            if (hide)
            {
                button.gameObject.SetActive(false);
            }
            else if (label != null)
            {
                Rename(button, label);
            }
        }
    }

    static (bool Hide, string Label) Classify(Button button)
    {
        UnityEvent onClick = button.onClick;
        // Only calls set up on the button are seen; listeners added from code at run time are not
        // counted.
        for (int i = 0; i < onClick.GetPersistentEventCount(); i++)
        {
            switch (onClick.GetPersistentMethodName(i))
            {
                case "ButtonEventSinglePlayer" or "ButtonEventPlayRandom" or "ButtonEventTutorial":
                    return (true, null);
                case "ButtonEventHostGame":
                    return (false, "Host Hunted");
                case "ButtonEventJoinGame":
                    return (false, "Join Hunted");
            }
        }

        // Falls back to the object's name when no known call is found; the name is compared in
        // lower case.
        string name = button.gameObject.name.ToLowerInvariant();
        if (name.Contains("singleplayer") || name.Contains("public game") || name.Contains("tutorial"))
        {
            return (true, null);
        }
        if (name.Contains("private game"))
        {
            return (false, "Host Hunted");
        }
        if (name.Contains("join friend"))
        {
            return (false, "Join Hunted");
        }
        // Any other button is left as it is.
        return (false, null);
    }

    static void Rename(Button button, string text)
    {
        // A translated label would be put back the next time the language is
        // chosen, so the translation has to stop before the text does.
        foreach (LocalizationChangedEvent localized in button.GetComponentsInChildren<LocalizationChangedEvent>(true))
        {
            localized.localizedAsset = null;
        }

        MenuButton menuButton = button.GetComponent<MenuButton>();
        // A button without a menu button or text component keeps its old label, though its
        // translation has already been turned off.
        if (menuButton == null || menuButton.buttonText == null)
        {
            return;
        }
        menuButton.buttonTextString = text;
        menuButton.buttonText.text = text;
        // The button is resized after the text changes, so a longer label still fits.
        menuButton.ResizeToText();
        // The new name no longer holds "private game" or "join friend", so the name match cannot
        // catch this button a second time.
        button.gameObject.name = "Menu Button - " + text;
    }
}
