using HarmonyLib;

namespace Hunted;

/// <summary>
/// Keeps carts out of the truck's item volumes while the mode is active, and keeps a cart without a mesh
/// from failing when its state changes.
/// </summary>
[HarmonyPatch]
internal static class CartSpawnerPatches
{
    /// <summary>
    /// Takes every cart out of the purchased items before the truck's item volumes are filled.
    /// </summary>
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.TruckPopulateItemVolumes), new System.Type[] { typeof(System.Collections.Generic.List<PunManager.ItemSpawn>) })]
    [HarmonyPrefix]
    private static void TruckPopulateItemVolumes_Prefix()
    {
        if (!KillerRole.ModeActive || ItemManager.instance == null)
        {
            return;
        }

        var before = ItemManager.instance.purchasedItems.Count;
        // Null entries stay in the list. Only items of the cart type are removed, so the count
        // logged below counts carts alone.
        ItemManager.instance.purchasedItems.RemoveAll(x => x != null && x.itemType == SemiFunc.itemType.cart);
        var removed = before - ItemManager.instance.purchasedItems.Count;
        if (removed > 0)
        {
            Hunted.Logger.LogInfo($"Left {removed} cart(s) out of the truck rooms.");
        }
    }

    /// <summary>
    /// A cart without a mesh skips the original method and only takes the new state.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabCart), "StateSwitchRPC")]
    [HarmonyPrefix]
    private static bool StateSwitchRPC_Prefix(PhysGrabCart __instance, PhysGrabCart.State _state)
    {
        if (__instance.cartMesh != null)
        {
            return true;
        }

        // The state is still stored, so code that reads currentState sees the switch. Returning
        // false skips the original body.
        __instance.currentState = _state;
        return false;
    }
}
