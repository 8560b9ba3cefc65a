/*
 * Puts one of the game's carts on each extraction point outside the start room once extraction is
 * active. This happens only on the host or in singleplayer while the mode is active. Tick collects
 * the points that have no cart yet and are not already Active, and waits until such points have
 * existed for 1.5 seconds of accumulated frame time. It then hands them to a coroutine that
 * prepares the cart prefab and spawns one cart per frame. _running blocks a second batch until the
 * first one finishes, and Spawned stops a point from getting a cart twice.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

/// <summary>
/// Spawns a cart on every extraction point outside the start room once extraction is active.
/// These are the game's own carts (item "Item Cart Medium", PhysGrabCart).
/// </summary>
internal static class CartSpawner
{
    private const string CartItemName = "Item Cart Medium";

    private static bool _running;
    private static float _openFor;
    private static readonly HashSet<ExtractionPoint> Spawned = new();

    /// Carts this client spawned.
    private static readonly HashSet<GameObject> Own = new();

    internal static void Reset()
    {
        Spawned.Clear();
        Own.Clear();
        _running = false;
        _openFor = 0f;
    }

    internal static void Tick(float dt)
    {
        if (_running || !SemiFunc.IsMasterClientOrSingleplayer() || !KillerRole.ModeActive) return;
        if (!ExtractionState.Active) return;

        var targets = ExtractionPoints.Get()
            .Where(p => p != null && !p.inStartRoom && !Spawned.Contains(p) &&
                        p.currentState != ExtractionPoint.State.Active)
            .ToList();
        // With nothing to do the timer restarts, so the 1.5-second wait applies to each new batch.
        if (targets.Count == 0)
        {
            _openFor = 0f;
            return;
        }

        // Wait a moment before sprinkling carts.
        _openFor += dt;
        if (_openFor < 1.5f) return;

        _running = true;
        Hunted.Instance.StartCoroutine(SpawnCarts(targets));
    }

    private static IEnumerator SpawnCarts(List<ExtractionPoint> points)
    {
        var item = FindCartItem();
        if (item == null)
        {
            Hunted.Logger.LogError("No cart item found.");
            // Without a cart item the points are still marked as done, so they are not retried
            // every tick.
            foreach (var point in points) Spawned.Add(point);
            _running = false;
            yield break;
        }

        yield return LevelGenerator.Instance.PrefabsPrepare(new[] { item.prefab });

        foreach (var point in points)
        {
            // Marked before the null check, so a point destroyed mid-batch is not picked up again.
            Spawned.Add(point);
            if (point == null) continue;

            var position = point.platform.position + Vector3.up * 0.8f;
            var rotation = point.transform.rotation;

            // With gameMode 0 the cart is created locally; otherwise it is a Photon room object
            // from the prefab's resource path, created on every client.
            var spawned = GameManager.instance.gameMode == 0
                ? Object.Instantiate(item.prefab.Prefab, position, rotation)
                : PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, position, rotation);
            if (spawned == null)
            {
                Hunted.Logger.LogError($"Could not spawn a cart at {position}.");
            }
            else
            {
                Own.Add(spawned);
            }
            yield return null; // Spread the Instantiate calls over frames.
        }

        Hunted.Logger.LogInfo($"Spawned {points.Count} carts at extraction points.");
        _running = false;
    }

    /// <summary>
    /// Looks the item up by its exact name first, then falls back to the first item in the
    /// dictionary whose prefab carries a PhysGrabCart.
    /// </summary>
    private static Item? FindCartItem()
    {
        var dictionary = StatsManager.instance.itemDictionary;
        if (dictionary.TryGetValue(CartItemName, out var byName) && byName != null && byName.prefab != null)
            return byName;

        return dictionary.Values.FirstOrDefault(i =>
            i != null && i.prefab != null && i.prefab.Prefab != null &&
            i.prefab.Prefab.GetComponent<PhysGrabCart>() != null);
    }
}
