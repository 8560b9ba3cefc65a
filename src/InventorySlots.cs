/*
 * Limits the inventory bar to the slots the local player may use: 2 for the killer and 0 for
 * everyone else. Remember, called after the UI lays out its slots, saves the full slot, label and
 * position arrays. Tick fades the extra slots out with a CanvasGroup each frame. When the allowed
 * count changes, it also rebuilds the UI's arrays from the saved full copies.
 */
using System.Linq;
using UnityEngine;

namespace Hunted {
    internal static class InventorySlots {
        private static InventoryUI? _ui;
        private static InventorySpot[]? _spots;
        private static TMPro.TMP_Text[]? _labels;
        private static float[]? _positions;
        /// <summary>
        /// -1 can never equal a clamped count, so the first Tick after Remember always trims the
        /// arrays.
        /// </summary>
        private static int _applied = -1;

        internal static int Allowed =>
            KillerRole.LocalIsKiller ? 2 : 0;

        internal static void Remember(InventoryUI ui) {
            _ui = ui;
            _spots = ui.inventorySpots?.ToArray();
            _labels = ui.bindingLabels?.ToArray();
            _positions = ui.slotPositionsX?.ToArray();
            _applied = -1;
        }

        internal static void Tick() {
            InventoryUI ui = InventoryUI.instance;
            // A new InventoryUI is left untouched until its own layout has been remembered.
            if (ui == null || ui != _ui || _spots == null || _positions == null || _labels == null) {
                return;
            }

            // With 2 allowed and 3 saved spots this stays 2; with 0 allowed, every spot is faded.
            int allowed = Mathf.Clamp(Allowed, 0, _spots.Length);

            foreach (InventorySpot spot in _spots) {
                if (spot == null) {
                    continue;
                }

                // Spots are re-activated so that the CanvasGroup fade is the only thing hiding
                // them.
                if (!spot.gameObject.activeSelf) {
                    spot.gameObject.SetActive(true);
                }

                // A CanvasGroup hides the slots past the allowed count while they stay active.
                CanvasGroup fade = spot.GetComponent<CanvasGroup>();
                if (fade == null) {
                    fade = spot.gameObject.AddComponent<CanvasGroup>();
                }

                float target = spot.inventorySpotIndex < allowed ? 1f : 0f;
                // Writes happen only on a change, and a hidden slot also stops blocking clicks.
                if (fade.alpha != target) {
                    fade.alpha = target;
                    fade.blocksRaycasts = target > 0f;
                }
            }

            if (allowed == _applied) {
                return;
            }

            _applied = allowed;

            // Trims from the saved full arrays, not the UI's current ones, so a higher count later
            // brings slots back. previousBindings is resized to match.
            ui.inventorySpots = _spots.Take(allowed).ToArray();
            ui.bindingLabels = _labels.Take(allowed).ToArray();
            ui.slotPositionsX = _positions.Take(allowed).ToArray();
            ui.previousBindings = new string[allowed];
        }
    }
}
