using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

// Goal: "Carts appear at exit points when the exit opens. Whoever gets up first can use them."
//
// This owns spawning. It:
//
//   1. waits for ExtractionState.Active
//   2. prepares the "Item Cart Medium" prefab through LevelGenerator.PrefabsPrepare, because
//      Item.prefab is a PrefabRef that does not resolve until then
//   3. instantiates one above every point that has no cart yet, resting on the platform
//
// Room objects on a real server, plain instantiate in single player.
internal static class CartSpawner
{
    /// <summary>
    /// Looked up by this exact key first; FindCartItem falls back to any item whose prefab has a
    /// PhysGrabCart.
    /// </summary>
    private const string CartItemName = "Item Cart Medium";

    // The points that already have (or will have) a cart this round. Reset between rounds.
    private static readonly HashSet<ExtractionPoint> Spawned = new HashSet<ExtractionPoint>();

    // Carts this mod spawned, tracked by reference.
    private static readonly HashSet<GameObject> Own = new HashSet<GameObject>();

    /// <summary>
    /// Set while SpawnCarts runs so Tick starts no second coroutine over the same points.
    /// </summary>
    private static bool _running;
    /// <summary>
    /// Seconds the waiting list has been non-empty without a break; any empty tick sets it back to
    /// zero.
    /// </summary>
    private static float _openFor;

    internal static void Reset()
    {
        Spawned.Clear();
        Own.Clear();
        _running = false;
        _openFor = 0f;
    }

    internal static void Tick(float dt)
    {
        // Only the host (or single player) spawns, so clients never create their own copies.
        if (_running || !SemiFunc.IsMasterClientOrSingleplayer() || !KillerRole.ModeActive || !ExtractionState.Active)
            return;

        // Every point outside the start room with no cart yet
        var waiting = ExtractionPoints.Get()
            .Where(p => p != null && !p.inStartRoom && !Spawned.Contains(p) && p.currentState != ExtractionPoint.State.Active)
            .ToList();

        // Points already active are left out, so an empty list means nothing is left to fill.
        if (waiting.Count == 0)
        {
            _openFor = 0f;
            return;
        }

        _openFor += dt;
        // Points must stay waiting for 1.5 s in a row before spawning starts.
        if (_openFor < 1.5f)
            return;

        _running = true;
        // The list is captured now; points opening during the coroutine wait for a later tick.
        Hunted.Instance.StartCoroutine(SpawnCarts(waiting));
    }

    private static IEnumerator SpawnCarts(List<ExtractionPoint> points)
    {
        var cart = FindCartItem();
        if (cart == null)
        {
            Hunted.Logger.LogError($"No cart item found.");
            // Marking the points as done keeps Tick from starting a failing coroutine again every
            // frame.
            foreach (var p in points)
                Spawned.Add(p); // never retry
            _running = false;
            yield break;
        }

        // Prepare the prefab first (networked instantiation needs it, and the dictionary item is a
        // PrefabRef that is not resolved before this)
        yield return LevelGenerator.Instance.PrefabsPrepare(new PrefabRef[] { cart.prefab }, null, null);

        foreach (var point in points)
        {
            // Marked before the null check so a destroyed point is also never retried.
            Spawned.Add(point);
            if (point == null)
                continue;

            // 0.8 units above the platform so the cart drops onto it instead of spawning inside
            // it.
            var position = point.platform.position + Vector3.up * 0.8f;
            var rotation = point.transform.rotation;

            // Game mode 0 is treated as offline, where Photon instantiation is not used.
            var go = GameManager.instance.gameMode != 0
                ? PhotonNetwork.InstantiateRoomObject(cart.prefab.ResourcePath, position, rotation)
                : GameObject.Instantiate(cart.prefab.Prefab, position, rotation);

            if (go == null)
                Hunted.Logger.LogError($"Could not spawn a cart at {position}.");
            else
                Own.Add(go);

            // One cart per frame spreads the instantiation cost.
            yield return null;
        }

        // Counts every point handed in, including skipped and failed ones.
        Hunted.Logger.LogInfo($"Spawned {points.Count} carts at extraction points.");
        _running = false;
    }

    private static Item? FindCartItem()
    {
        var items = StatsManager.instance.itemDictionary;

        if (items.TryGetValue(CartItemName, out var item) && item != null && item.prefab != null)
            return item;

        // A cart is a PhysGrabCart: anything else named differently still qualifies
        return items.Values.FirstOrDefault(i =>
            i != null &&
            i.prefab != null &&
            i.prefab.Prefab != null &&
            i.prefab.Prefab.GetComponent<PhysGrabCart>() != null);
    }
}

[HarmonyPatch]
internal static class CartSpawnerPatches
{
    // In this mode, purchased carts are left out of the truck rooms.
    [HarmonyPatch(typeof(PunManager), "TruckPopulateItemVolumes", new System.Type[] { typeof(List<PunManager.ItemSpawn>) })]
    [HarmonyPrefix]
    private static void TruckPopulateItemVolumes_Prefix()
    {
        if (!KillerRole.ModeActive || ItemManager.instance == null)
            return;

        // Removing carts from purchasedItems before the truck is populated keeps them out of it;
        // other items are untouched.
        var removed = ItemManager.instance.purchasedItems.RemoveAll(i => i != null && i.itemType == SemiFunc.itemType.cart);
        if (removed > 0)
            Hunted.Logger.LogInfo($"Left {removed} cart(s) out of the truck rooms.");
    }

    // A cart without its mesh only takes the new state and skips the rest of the RPC.
    [HarmonyPatch(typeof(PhysGrabCart), "StateSwitchRPC")]
    [HarmonyPrefix]
    private static bool StateSwitchRPC_Prefix(PhysGrabCart __instance, PhysGrabCart.State _state)
    {
        // With a mesh the original RPC runs unchanged.
        if (__instance.cartMesh != null)
            return true;

        // The state is still recorded so later code reads the right state; returning false skips
        // the rest, which would use the missing mesh.
        __instance.currentState = _state;
        return false;
    }
}
