/*
 * Adds a second start room to generated levels in the killer mode, on the master client or in
 * single player. Postfixes chain extra coroutines after the generator's own. After tile generation
 * the second start room is spawned, after connect objects a doorway is placed at it, and after
 * block objects any plug near its door is removed. Prefixes keep its tile out of mega tiles, skip
 * plug spawns at its edge, and mark its module's north side as connected. Most steps read
 * SecondTruck.Tile and do nothing when it is null.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Hunted;

[HarmonyPatch(typeof(LevelGenerator))]
internal static class SecondTruckPatches
{
    [HarmonyPostfix]
    [HarmonyPatch("TileGeneration")]
    private static void TileGeneration_Postfix(LevelGenerator __instance, ref IEnumerator __result)
    {
        // Replacing __result makes the generator's coroutine run the extra step after its own
        // steps finish. Other clients skip this step.
        if (KillerRole.ModeActive && SemiFunc.IsMasterClientOrSingleplayer())
            __result = Then(__result, SpawnSecondStartRoom(__instance));
    }

    [HarmonyPostfix]
    [HarmonyPatch("GenerateConnectObjects")]
    private static void GenerateConnectObjects_Postfix(LevelGenerator __instance, ref IEnumerator __result)
    {
        if (KillerRole.ModeActive && SemiFunc.IsMasterClientOrSingleplayer())
            __result = Then(__result, SpawnDoorway(__instance));
    }

    [HarmonyPrefix]
    [HarmonyPatch("SpawnBlockObject")]
    private static bool SpawnBlockObject_Prefix(Vector3 position)
    {
        // This prefix has no mode check; the decision rests on IsEdgeBlock alone. Returning false
        // skips the original spawn.
        bool skip = SecondTruck.IsEdgeBlock(position);
        if (skip)
            Hunted.Logger.LogDebug($"Skipped the wall plug at the second truck's door ({position}).");
        return !skip;
    }

    [HarmonyPostfix]
    [HarmonyPatch("GenerateBlockObjects")]
    private static void GenerateBlockObjects_Postfix(ref IEnumerator __result)
    {
        if (KillerRole.ModeActive && SemiFunc.IsMasterClientOrSingleplayer())
            __result = Then(__result, RemoveDoorwayPlug());
    }

    [HarmonyPrefix]
    [HarmonyPatch("ModuleGeneration")]
    private static void ModuleGeneration_Prefix(LevelGenerator __instance)
    {
        // Removing every mega tile that contains the second truck's tile keeps module generation
        // from placing a multi-tile module over it.
        if (SecondTruck.Tile != null)
            __instance.MegaTiles.RemoveAll(megaTile => megaTile.tiles.Contains(SecondTruck.Tile));
    }

    [HarmonyPatch(typeof(Module), "ModuleConnectionSet")]
    [HarmonyPrefix]
    private static void ModuleConnectionSet_Prefix(Module __instance, ref bool _top)
    {
        LevelGenerator.Tile tile = SecondTruck.Tile;
        if (tile != null && __instance.GridX == tile.x && __instance.GridY == tile.y)
        {
            // Forcing _top on the module at the tile's grid position makes the module treat its
            // north side as connected.
            _top = true;
            Hunted.Logger.LogDebug($"Marked the north side of tile ({tile.x},{tile.y}) as connected (the second truck).");
        }
    }

    /// <summary>
    /// Drives first to its end, passing on each value it yields, then yields second. Unity runs
    /// second as a nested coroutine before the outer coroutine continues.
    /// </summary>
    private static IEnumerator Then(IEnumerator first, IEnumerator second)
    {
        while (first.MoveNext())
            yield return first.Current;
        yield return second;
    }

    private static IEnumerator RemoveDoorwayPlug()
    {
        yield return null;
        if (SecondTruck.Tile == null)
            yield break;

        // Inactive blocks are included. Any block within 2 units of the room position counts as a
        // plug.
        List<ModuleBlockObject> plugs = UnityEngine.Object.FindObjectsByType<ModuleBlockObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(block => Vector3.Distance(block.transform.position, SecondTruck.RoomPosition) < 2f)
            .ToList();
        Hunted.Logger.LogDebug($"Wall plugs found at the second truck's door: {plugs.Count}");

        foreach (ModuleBlockObject plug in plugs)
        {
            // A gameMode other than 0 takes the Photon path, which removes the object for all
            // clients; 0 uses a local Destroy.
            if (GameManager.instance.gameMode != 0)
                PhotonNetwork.Destroy(plug.gameObject);
            else
                UnityEngine.Object.Destroy(plug.gameObject);
        }
    }

    private static IEnumerator SpawnDoorway(LevelGenerator generator)
    {
        if (SecondTruck.Tile != null)
            generator.SpawnConnectObject(SecondTruck.RoomPosition, Vector3.zero);
        yield return null;
    }

    private static IEnumerator SpawnSecondStartRoom(LevelGenerator generator)
    {
        if (SecondTruck.Tile == null)
            yield break;

        // The existing start room is taken to be the one nearest the world origin. The prefab
        // whose name that object's name starts with is reused, so the second room matches the
        // first; if none matches, the level's first start room prefab is used.
        StartRoom first = UnityEngine.Object.FindObjectsByType<StartRoom>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .OrderBy(room => room.transform.position.sqrMagnitude)
            .FirstOrDefault();
        PrefabRef prefab = generator.Level.StartRooms.FirstOrDefault(candidate => first != null && first.name.StartsWith(candidate.PrefabName))
            ?? generator.Level.StartRooms.FirstOrDefault();
        if (prefab == null)
            yield break;

        // The prefab is prepared before spawning, and the generator's prepare coroutine runs
        // nested until it is done.
        yield return generator.PrefabsPrepare(new PrefabRef[] { prefab }, null, null);

        // In multiplayer the room is created as a Photon room object at the position and rotation
        // from SecondTruck; in single player it is a plain local instance.
        GameObject spawned = GameManager.instance.gameMode != 0
            ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, SecondTruck.RoomPosition, SecondTruck.RoomRotation)
            : UnityEngine.Object.Instantiate(prefab.Prefab, SecondTruck.RoomPosition, SecondTruck.RoomRotation);
        if (spawned == null)
        {
            Hunted.Logger.LogError("Could not spawn the second start room.");
            yield break;
        }

        // Parenting under LevelParent places the new room with the other generated level objects.
        spawned.transform.parent = generator.LevelParent.transform;
        Hunted.Logger.LogInfo("Second start room spawned: " + prefab.PrefabName);
        yield return null;
    }
}
