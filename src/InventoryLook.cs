/*
 * Each frame, for the local killer only, styles the first two inventory slots to show which weapon
 * or ability is raised. A raised slot turns white and eases toward 1.3 times its size; other slots
 * go grey and ease back to normal size. For the Everseer, slot 1 follows the staff and slot 0 the
 * mask; for other kinds, slot 0 follows the weapon and slot 1 follows Banger.Holding.
 */
using UnityEngine;

namespace Hunted {
    internal static class InventoryLook {
        private static readonly Color Idle = new(0.6f, 0.6f, 0.6f, 1f);
        private const float ActiveScale   = 1.3f;

        internal static void Tick() {
            if (!KillerRole.ModeActive || !KillerRole.LocalIsKiller || Inventory.instance == null) {
                return;
            }

            bool everseer = KillerKinds.Current == KillerKind.Everseer;

            for (int index = 0; index < 2; index++) {
                InventorySpot spot = Inventory.instance.GetSpotByIndex(index);
                if (spot == null || spot.inventoryIcon == null) {
                    continue;
                }

                // Picks the slot backed by a weapon object: the staff at index 1 for the Everseer,
                // otherwise the weapon at index 0. The other slot takes the else branch below.
                Component? weapon = everseer
                    ? (index == 1 ? KillerStaff.Staff : null)
                    : (index == 0 ? KillerWeapon.Weapon : null);
                bool raised;

                if (weapon != null) {
                    raised = everseer ? KillerStaff.InHand : KillerWeapon.WeaponInHand();

                    // The weapon and staff are not inventory items, so their icon is put on the
                    // empty slot by hand while they are raised.
                    Sprite? sprite = weapon.GetComponent<ItemAttributes>()?.icon;
                    // Only an empty slot gets the borrowed icon, so a real item's icon is never
                    // overwritten.
                    if (raised && sprite != null && spot.CurrentItem == null) {
                        if (spot.inventoryIcon.sprite != sprite) {
                            spot.inventoryIcon.sprite = sprite;
                        }
                        spot.inventoryIcon.enabled = true;
                        if (spot.noItem != null) {
                            spot.noItem.enabled = false;
                        }
                    }
                } else {
                    // The slot without a weapon object is raised while the Everseer's mask is on
                    // (slot 0), or for other kinds while Banger is held (slot 1).
                    raised = everseer ? index == 0 && Everseer.MaskOn : index == 1 && Banger.Holding;
                }

                spot.inventoryIcon.color = raised ? Color.white : Idle;

                Vector3 target = Vector3.one * (raised ? ActiveScale : 1f);
                RectTransform rect = spot.inventoryIcon.rectTransform;
                // Frame-rate independent easing: at 60 fps the step is 1 - e^-0.25, about 22% of
                // the remaining gap each frame.
                rect.localScale = Vector3.Lerp(rect.localScale, target, 1f - Mathf.Exp(-15f * Time.unscaledDeltaTime));
            }
        }
    }
}
