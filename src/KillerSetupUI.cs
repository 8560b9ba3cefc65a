/*
 * Lets the host pick the killer from the lobby's player list. The pick is a Photon actor number
 * kept in a room-wide RoomSync key, so every peer reads the same value. A Harmony postfix on the
 * lobby's PlayerAdd puts a square button on each new player row and records it. Clicking a button
 * calls Toggle, which only the host can apply. Tick recolours every recorded box from the shared
 * pick, disables them for non-hosts and drops boxes whose row is gone.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hunted
{
    /// <summary>
    /// The killer the host has picked in the lobby, shared through the room. 0 means none, and so a
    /// random pick.
    /// </summary>
    internal static class KillerChoice
    {
        private const string Key = "Hunted.KillerPick";

        /// <summary>
        /// Read from RoomSync on every access rather than cached, so a change the host makes shows
        /// up on the next read; 0 can mean none because Photon actor numbers start at 1.
        /// </summary>
        internal static int Actor => RoomSync.Get<int>(Key);


        /// <summary>Picks <paramref name="actor"/>, or clears the pick if it already is that player. Host only.</summary>
        internal static void Toggle(int actor)
        {
            // With actor 3 picked, clicking 3 again stores 0 for a random pick, while clicking 5
            // stores 5; non-hosts change nothing.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                RoomSync.Set(Key, Actor == actor ? 0 : actor);
        }


        /// <summary>The picked player among <paramref name="players"/>, or null when there is none.</summary>
        internal static PlayerAvatar Chosen(IEnumerable<PlayerAvatar> players)
        {
            int actor = Actor;
            if (actor == 0)
                return null;

            // Rows without a view or owner never match, and a picked player who has left yields
            // null, just as if there were no pick.
            return players.FirstOrDefault(p => p.photonView != null && p.photonView.Owner != null
                && p.photonView.Owner.ActorNumber == actor);
        }
    }


    /// <summary>
    /// A checkbox on every row of the lobby's player list, with which the host picks the killer.
    /// </summary>
    [HarmonyPatch]
    internal static class KillerCheckboxes
    {
        /// <summary>
        /// The outer square's size; the 16 and 12 inner squares leave a 2-unit ring and a 2-unit
        /// gap.
        /// </summary>
        private const float BoxSize = 20f;

        private static readonly List<Box> Boxes = new List<Box>();

        private static readonly Color Red = new Color(0.95f, 0.2f, 0.15f);
        private static readonly Color Idle = new Color(0.55f, 0.55f, 0.55f);

        // Where the boxes sit on a player row.
        private static readonly Vector2 BoxPosition = new Vector2(326f, 17f);

        private sealed class Box
        {
            internal MenuPlayerListed Row;
            internal int Actor;
            internal REPOButton Button;
            internal Image Outer;
            internal Image Fill;
        }


        /// <summary>The column heading above the boxes, copied from the lobby's chat prompt.</summary>
        internal static void BuildHeader(Transform page)
        {
            // If the lobby or its chat prompt isn't ready, no header is added.
            var lobby = MenuPageLobby.instance;
            if (lobby == null || lobby.playerListTransform == null || lobby.chatPromptText == null)
                return;

            var header = Object.Instantiate(lobby.chatPromptText.gameObject, lobby.playerListTransform);
            header.name = "Hunted Killer Header";

            // The copy must not be re-translated back into the prompt's text.
            foreach (var localization in header.GetComponentsInChildren<LocalizationChangedEvent>(true))
                Object.Destroy(localization);

            var text = header.GetComponent<TextMeshProUGUI>();
            text.text = "KILLER\n<size=70%>none = random</size>";
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = false;
            text.fontSize = 13f;
            text.color = new Color(0.8f, 0.8f, 0.8f);
            text.raycastTarget = false;

            var rect = text.rectTransform;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(110f, 32f);
            rect.localScale = Vector3.one;
            rect.localPosition = new Vector3(BoxPosition.x, BoxPosition.y + 36f, 0f);
        }


        [HarmonyPostfix]
        [HarmonyPatch(typeof(MenuPageLobby), nameof(MenuPageLobby.PlayerAdd))]
        private static void PlayerAdd_Postfix(MenuPageLobby __instance, Photon.Realtime.Player player)
        {
            // Takes the last matching row, the one PlayerAdd just created if the same player
            // appears twice.
            var row = __instance.menuPlayerListedList.LastOrDefault(r => r != null && r.playerPhoton == player);
            if (row == null)
                return;

            // Copied into a local so the click callback toggles this row's player number.
            int actor = player.ActorNumber;
            var button = MenuAPI.CreateREPOButton("", () => KillerChoice.Toggle(actor), row.transform, Vector2.zero);
            button.overrideButtonSize = new Vector2(BoxSize, BoxSize);
            button.labelTMP.text = "";

            var box = new Box { Row = row, Actor = actor, Button = button };
            // Later siblings draw on top: grey or red outer square, then the dark hollow, then the
            // red mark.
            box.Outer = Square("Box", button.transform, BoxSize, Idle);
            Square("Hollow", button.transform, 16f, new Color(0.08f, 0.08f, 0.08f, 1f));
            box.Fill = Square("Mark", button.transform, 12f, Red);
            Boxes.Add(box);
        }


        private static Image Square(string name, Transform parent, float size, Color color)
        {
            var square = new GameObject(name, typeof(RectTransform), typeof(Image));
            square.transform.SetParent(parent, false);

            var rect = (RectTransform)square.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(size, size);
            rect.anchoredPosition = Vector2.zero;

            var image = square.GetComponent<Image>();
            image.color = color;
            // Images ignore raycasts so clicks reach the button beneath them.
            image.raycastTarget = false;
            return image;
        }


        /// <summary>Keeps every box in step with the pick; only the host can click them.</summary>
        internal static void Tick()
        {
            if (Boxes.Count == 0)
                return;

            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            int chosen = KillerChoice.Actor;

            // Runs backwards so RemoveAt doesn't skip the next box; Unity's == treats destroyed
            // rows and buttons as null.
            for (int i = Boxes.Count - 1; i >= 0; i--)
            {
                var box = Boxes[i];
                if (box.Row == null || box.Button == null)
                {
                    Boxes.RemoveAt(i);
                    continue;
                }

                bool selected = box.Actor == chosen;
                var menuButton = box.Button.menuButton;
                menuButton.disabled = !host;
                box.Fill.enabled = selected;

                // Multiplying a Color scales alpha too, so red (0.95, 0.2, 0.15, 1) for a non-host
                // becomes (0.76, 0.16, 0.12, 0.8).
                var color = menuButton.hovering && host ? Color.white : selected ? Red : Idle;
                if (!host)
                    color *= 0.8f;
                box.Outer.color = color;

                var rect = box.Button.rectTransform;
                // Pivot and position are written on every pass, which keeps the box at BoxPosition
                // even if the button's rect changes after creation.
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.localPosition = new Vector3(BoxPosition.x, BoxPosition.y, 0f);
            }
        }
    }
}
