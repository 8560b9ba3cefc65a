using HarmonyLib;
using MenuLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;

namespace Hunted
{
    /// <summary>
    /// The lobby panel the host uses to pick the killer and the number of bots. It sits just
    /// below the lobby's player list and only the host sees it.
    /// </summary>
    internal static class LobbyOptions
    {
        /// <summary>Bots the host asks for, 0 to 5.</summary>
        internal static int BotCount;

        private const float Scale = 0.55f;
        private const float RowHeight = 60f;

        private static GameObject _container;
        private static Transform _page;
        /// <summary>
        /// -1 never equals a player count, so it marks the panel as not yet placed.
        /// </summary>
        private static int _placedFor = -1;

        internal static void Build(Transform page)
        {
            MenuPageLobby lobby = MenuPageLobby.instance;
            if (lobby == null || lobby.playerListTransform == null) return;

            _page = page;
            _placedFor = -1;
            _container = new GameObject("Hunted Lobby Options", typeof(RectTransform));
            Transform container = _container.transform;
            container.SetParent(page, false);
            container.localScale = new Vector3(Scale, Scale, 1f);

            Place();

            // The slider index is cast to KillerKind, so the order of KillerKinds.Names must match
            // the enum.
            MenuAPI.CreateREPOSlider("Killer", "", (int index) => KillerKinds.HostPick = (KillerKind)index, container,
                KillerKinds.Names, KillerKinds.Name(KillerKinds.HostPick), new Vector2(0f, 0f));

            // The slider range 0 to 5 is the whole range BotCount takes.
            MenuAPI.CreateREPOSlider("Bots", "", (int count) => BotCount = count, container, new Vector2(0f, -RowHeight), 0, 5, BotCount);

            // Tick updates this later, so the panel appears or hides when the host changes.
            _container.SetActive(SemiFunc.IsMasterClientOrSingleplayer());
        }

        /// <summary>Puts the panel a row below the last member of the player list.</summary>
        private static void Place()
        {
            MenuPageLobby lobby = MenuPageLobby.instance;
            if (_container == null || _page == null || lobby == null || lobby.playerListTransform == null) return;
            // At least one row is reserved even when the player list is empty.
            int listed = Mathf.Max(1, PhotonNetwork.PlayerList.Length);
            _placedFor = listed;
            // Each player row takes 32 units and there is a further 45 of gap: 4 players put the
            // panel at -173.
            Vector3 below = lobby.playerListTransform.TransformPoint(new Vector3(0f, -32f * listed - 45f, 0f));
            // The point goes through world space from the player list's frame to the page's frame.
            Vector3 local = _page.InverseTransformPoint(below);
            _container.transform.localPosition = new Vector3(local.x, local.y, 0f);
        }

        /// <summary>Moves the panel when the player count changes and shows it only to the host.</summary>
        internal static void Tick()
        {
            if (_container == null) return;
            if (PhotonNetwork.PlayerList.Length != _placedFor) Place();
            bool hosting = SemiFunc.IsMasterClientOrSingleplayer();
            if (_container.activeSelf != hosting) _container.SetActive(hosting);
        }
    }

    /// <summary>
    /// The main menu keeps only hosting and joining: singleplayer, public games and the tutorial
    /// are hidden, and the host and join buttons are renamed.
    /// </summary>
    [HarmonyPatch(typeof(MenuPageMain), "Start")]
    internal static class MainMenuPatch
    {
        [HarmonyPostfix]
        private static void Start_Postfix(MenuPageMain __instance)
        {
            foreach (Button button in __instance.GetComponentsInChildren<Button>(true))
            {
                var (hide, label) = Classify(button);
                if (hide)
                    button.gameObject.SetActive(false);
                else if (label != null)
                    Rename(button, label);
            }
            MenuLook.Apply(__instance);
        }

        /// <summary>By the button's click handler, or failing that by its object name.</summary>
        private static (bool Hide, string Label) Classify(Button button)
        {
            var onClick = button.onClick;
            // Only persistent listeners are visible here, and buttons wired at runtime fall
            // through to the name checks.
            for (int i = 0; i < onClick.GetPersistentEventCount(); i++)
            {
                switch (onClick.GetPersistentMethodName(i))
                {
                    case "ButtonEventSinglePlayer":
                    case "ButtonEventPlayRandom":
                    case "ButtonEventTutorial":
                        return (true, null);
                    case "ButtonEventHostGame":
                        return (false, "Host Hunted");
                    case "ButtonEventJoinGame":
                        return (false, "Join Hunted");
                }
            }

            // The names are lowered so that the matching ignores case.
            string name = button.gameObject.name.ToLowerInvariant();
            if (name.Contains("singleplayer") || name.Contains("public game") || name.Contains("tutorial"))
                return (true, null);
            if (name.Contains("private game"))
                return (false, "Host Hunted");
            if (name.Contains("join friend"))
                return (false, "Join Hunted");
            return (false, null);
        }

        private static void Rename(Button button, string text)
        {
            // The localized asset is cleared so that localization cannot write the original label
            // back over the new text.
            foreach (LocalizationChangedEvent localization in button.GetComponentsInChildren<LocalizationChangedEvent>(true))
                localization.localizedAsset = null;

            MenuButton menuButton = button.GetComponent<MenuButton>();
            if (menuButton == null || menuButton.buttonText == null) return;
            menuButton.buttonTextString = text;
            menuButton.buttonText.text = text;
            menuButton.ResizeToText();
            // The new name contains none of the keywords, so a later name-based Classify leaves
            // the button alone.
            button.gameObject.name = "Menu Button - " + text;
        }
    }

    /// <summary>Hosting skips the region and server pages and opens a game straight away.</summary>
    [HarmonyPatch(typeof(MenuPageMain), "ButtonEventHostGame")]
    internal static class HostDirectlyPatch
    {
        [HarmonyPrefix]
        private static bool ButtonEventHostGame_Prefix()
        {
            DataDirector.instance.networkRegion = "";
            ServerSettings.ResetBestRegionCodeInPreferences();
            SemiFunc.MainMenuSetMultiplayer();
            MenuManager.instance.PageCloseAll();
            SemiFunc.MenuActionHostGame(null, null);
            // Returning false skips the game's own handler, which means the region and server
            // pages are never opened.
            return false;
        }
    }
}
