/*
 * Adds a second start room to generated levels, keeps extraction-point map markers in step with
 * each point's state, reports which mod build each player runs, turns seasonal events off, applies
 * custom health rules and chooses spawn positions. Generator coroutines are extended by chaining
 * extra enumerators after the originals instead of replacing them. Health values travel from the
 * master client to everyone through RoomSync's room properties. SpawnPatches asks SpawnPlanner for
 * a position on each spawn, and the planner keeps its choices per level generator. The Tick
 * methods hold their state in static fields between calls, and the Reset methods clear it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace Hunted
{
    /// <summary>
    /// Each coroutine postfix wraps the returned IEnumerator with Then, so the extra step runs only
    /// after the vanilla sequence has finished; only the master client or single player extends
    /// them.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator))]
    internal static class SecondTruckPatches
    {
        // The second start room is spawned once the vanilla tile pass has finished; its doorway is added
        // at the end of GenerateConnectObjects.
        [HarmonyPostfix]
        [HarmonyPatch(nameof(LevelGenerator.TileGeneration))]
        private static void TileGeneration_Postfix(LevelGenerator __instance, ref IEnumerator __result)
        {
            if (KillerRole.ModeActive && SemiFunc.IsMasterClientOrSingleplayer())
            {
                __result = Then(__result, SpawnSecondStartRoom(__instance));
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(LevelGenerator.GenerateConnectObjects))]
        private static void GenerateConnectObjects_Postfix(LevelGenerator __instance, ref IEnumerator __result)
        {
            if (KillerRole.ModeActive && SemiFunc.IsMasterClientOrSingleplayer())
            {
                __result = Then(__result, SpawnDoorway(__instance));
            }
        }

        // Wall blocks at the second truck's door are skipped; any plug left there is destroyed after
        // GenerateBlockObjects.
        [HarmonyPrefix]
        [HarmonyPatch(nameof(LevelGenerator.SpawnBlockObject))]
        private static bool SpawnBlockObject_Prefix(Vector3 position)
        {
            // This prefix does not check ModeActive, so whether a block is skipped rests entirely
            // on IsEdgeBlock.
            bool skip = SecondTruck.IsEdgeBlock(position);
            if (skip)
            {
                Hunted.Logger.LogDebug($"Skipped the wall plug at the second truck's door ({position}).");
            }
            // A Harmony prefix returning false skips the original SpawnBlockObject, so no plug
            // object is created at that position.
            return !skip;
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(LevelGenerator.GenerateBlockObjects))]
        private static void GenerateBlockObjects_Postfix(ref IEnumerator __result)
        {
            if (KillerRole.ModeActive && SemiFunc.IsMasterClientOrSingleplayer())
            {
                __result = Then(__result, RemoveDoorwayPlug());
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(nameof(LevelGenerator.ModuleGeneration))]
        private static void ModuleGeneration_Prefix(LevelGenerator __instance)
        {
            if (SecondTruck.Tile != null)
            {
                // Any mega-tile group that contains the second truck's tile is dropped before
                // module generation, so no mega-tile module is placed over that tile.
                __instance.MegaTiles.RemoveAll(m => m.tiles.Contains(SecondTruck.Tile));
            }
        }

        // The second truck's tile is marked as connected on its north side.
        [HarmonyPatch(typeof(Module), nameof(Module.ModuleConnectionSet))]
        [HarmonyPrefix]
        private static void ModuleConnectionSet_Prefix(Module __instance, ref bool _top)
        {
            LevelGenerator.Tile t = SecondTruck.Tile;
            // The match is by grid coordinates, not by module reference, so whichever module sits
            // at the truck tile's x and y is affected.
            if (t != null && __instance.GridX == t.x && __instance.GridY == t.y)
            {
                // The argument is overwritten before the original runs, so the module builds its
                // north connection whatever the generator passed.
                _top = true;
                Hunted.Logger.LogDebug($"Marked the north side of tile ({t.x},{t.y}) as connected (the second truck).");
            }
        }

        /// <summary>
        /// Drains first completely, forwarding each yielded value, then yields second as a single
        /// item; Unity's coroutine runner runs a yielded IEnumerator as a nested coroutine before
        /// resuming. If first throws, second never starts.
        /// </summary>
        private static IEnumerator Then(IEnumerator first, IEnumerator second)
        {
            while (first.MoveNext()) yield return first.Current;
            yield return second;
        }

        // Only blocks within two metres of the second truck's room position are destroyed.
        private static IEnumerator RemoveDoorwayPlug()
        {
            // Waits one step before searching, so the search runs after the block pass has
            // returned.
            yield return null;
            if (SecondTruck.Tile == null) yield break;

            // Inactive blocks are included in the search; the distance test is strict, so a block
            // 1.9 m from the room position is destroyed and one at exactly 2 m is kept.
            List<ModuleBlockObject> plugs = UnityEngine.Object.FindObjectsByType<ModuleBlockObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(b => Vector3.Distance(b.transform.position, SecondTruck.RoomPosition) < 2f)
                .ToList();
            Hunted.Logger.LogDebug($"Wall plugs found at the second truck's door: {plugs.Count}");
            foreach (var plug in plugs)
            {
                // gameMode 0 takes the local Destroy path; any other value uses
                // PhotonNetwork.Destroy so the removal reaches every client.
                if (GameManager.instance.gameMode == 0) UnityEngine.Object.Destroy(plug.gameObject);
                else PhotonNetwork.Destroy(plug.gameObject);
            }
        }

        private static IEnumerator SpawnDoorway(LevelGenerator generator)
        {
            if (SecondTruck.Tile != null)
            {
                generator.SpawnConnectObject(SecondTruck.RoomPosition, Vector3.zero);
            }
            yield return null;
        }

        // The start room nearest the origin decides which prefab the second truck uses.
        private static IEnumerator SpawnSecondStartRoom(LevelGenerator generator)
        {
            if (SecondTruck.Tile == null) yield break;
            // Orders by squared distance from the world origin, which ranks the same as true
            // distance without a square root; FirstOrDefault gives null when no start room exists.
            StartRoom vanilla = UnityEngine.Object.FindObjectsByType<StartRoom>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .OrderBy(r => r.transform.position.sqrMagnitude)
                .FirstOrDefault();
            // Instantiated objects carry a suffix after the prefab name, hence StartsWith rather
            // than equality; with no match, or no vanilla room, the level's first start room is
            // used.
            PrefabRef prefab = generator.Level.StartRooms.FirstOrDefault(p => vanilla != null && vanilla.name.StartsWith(p.PrefabName))
                ?? generator.Level.StartRooms.FirstOrDefault();
            if (prefab == null) yield break;
            // Yielding the enumerator makes the prefab preparation finish before the instantiation
            // below.
            yield return generator.PrefabsPrepare(new[] { prefab }, null, null);

            // gameMode 0 instantiates locally; otherwise the room object is created through Photon
            // from the resource path, so it belongs to the room rather than to one player.
            GameObject go = GameManager.instance.gameMode == 0
                ? UnityEngine.Object.Instantiate(prefab.Prefab, SecondTruck.RoomPosition, SecondTruck.RoomRotation)
                : PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, SecondTruck.RoomPosition, SecondTruck.RoomRotation, 0);
            if (go == null)
            {
                Hunted.Logger.LogError("Could not spawn the second start room.");
                yield break;
            }
            // Parenting under LevelParent puts the second room in the same hierarchy as the rest
            // of the generated level.
            go.transform.parent = generator.LevelParent.transform;
            Hunted.Logger.LogInfo($"Second start room spawned: {prefab.PrefabName}");
            yield return null;
        }
    }

    internal static class MapMarkers
    {
        /// <summary>
        /// Last logged report per extraction point, used so a report is logged only when it
        /// changes; entries stay until Reset.
        /// </summary>
        private static readonly Dictionary<ExtractionPoint, string> Reported = new Dictionary<ExtractionPoint, string>();

        internal static void Reset() => Reported.Clear();

        /// <summary>
        /// A map object counts as shown when any direct child is active, so one without children
        /// always reads as hidden.
        /// </summary>
        private static bool Shown(MapObject mapObject)
        {
            foreach (Transform child in mapObject.transform)
            {
                if (child.gameObject.activeSelf) return true;
            }
            return false;
        }
        internal static void Tick()
        {
            // Runs only while the mode and the extraction phase are both active.
            if (!KillerRole.ModeActive || !ExtractionState.Active) return;

            foreach (ExtractionPoint point in ExtractionPoints.Get())
            {
                if (point == null) continue;

                // Maps the point's state to the group that should be visible: None and Idle select
                // 0 (inactive), Complete selects 2 (used), and every other state selects 1
                // (active).
                int shown = point.currentState == ExtractionPoint.State.None || point.currentState == ExtractionPoint.State.Idle ? 0
                    : point.currentState == ExtractionPoint.State.Complete ? 2 : 1;
                DirtFinderMapFloor[][] groups = { point.mapInactive, point.mapActive, point.mapUsed };
                // Null group arrays are treated as empty so the counts below still work.
                List<DirtFinderMapFloor> pieces = groups.SelectMany(g => g ?? Array.Empty<DirtFinderMapFloor>()).ToList();
                int found = pieces.Count(f => f != null && f.MapObject != null);

                string report = $"{point.currentState}: inactive {point.mapInactive?.Length ?? 0}, active {point.mapActive?.Length ?? 0}, used {point.mapUsed?.Length ?? 0} pieces, {found} of {pieces.Count} built on the map";
                if (!Reported.TryGetValue(point, out string previous) || previous != report)
                {
                    Reported[point] = report;
                    Hunted.Logger.LogDebug($"Map marker of the extraction point at {point.transform.position}: {report}");
                }
                // Nothing is changed until every piece has its MapObject built; a point with no
                // pieces is skipped.
                if (pieces.Count == 0 || found != pieces.Count) continue;

                bool ok = true;
                // The loop stops at the first group that holds a mismatch. Pieces without children
                // are left out of the check, because Shown cannot read them.
                for (int g = 0; g < groups.Length && ok; g++)
                {
                    foreach (DirtFinderMapFloor f in groups[g] ?? Array.Empty<DirtFinderMapFloor>())
                    {
                        if (f.MapObject.transform.childCount > 0 && Shown(f.MapObject) != (g == shown)) ok = false;
                    }
                }
                if (ok) continue;

                Hunted.Logger.LogDebug($"Map marker of the extraction point at {point.transform.position} set to {(shown == 1 ? "active" : shown == 0 ? "inactive" : "used")}.");
                // Example: a Complete point shows its used pieces and hides every inactive and
                // active piece.
                for (int g = 0; g < groups.Length; g++)
                {
                    foreach (DirtFinderMapFloor f in groups[g] ?? Array.Empty<DirtFinderMapFloor>())
                    {
                        if (g == shown) f.MapObject.Show(); else f.MapObject.Hide();
                    }
                }
            }
        }
    }

    // Each player publishes the build in its player properties and the master client reports what the
    // room actually contains.
    internal static class ModPresence
    {
        private const string PlayerKey = "Hunted.Build";

        /// <summary>
        /// Joins the plugin version with the first eight characters of the assembly's module
        /// version id, which changes with every build; a null version leaves only the plus sign and
        /// the id.
        /// </summary>
        private static readonly string Build = Hunted.Instance.Info.Metadata.Version?.ToString()
            + "+" + typeof(Hunted).Assembly.ManifestModule.ModuleVersionId.ToString().Substring(0, 8);

        /// <summary>
        /// Cleared on leaving a room so the player list is reported again after rejoining.
        /// </summary>
        private static string _lastReport;

        internal static void Tick()
        {
            if (!PhotonNetwork.InRoom)
            {
                _lastReport = null;
                return;
            }

            object mine;
            // The property is written only when it is missing or different, so Tick does not send
            // a property update every call.
            if (!PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(PlayerKey, out mine) || !Equals(mine, Build))
            {
                PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { PlayerKey, Build } });
            }

            // Only the master client reports, and only once at least two players are present.
            if (!PhotonNetwork.IsMasterClient || PhotonNetwork.PlayerList.Length < 2) return;

            string report = string.Join(", ", PhotonNetwork.PlayerList.Select(p =>
            {
                object build;
                return $"{p.NickName}: {(p.CustomProperties.TryGetValue(PlayerKey, out build) ? build : "NO HUNTED")}";
            }));
            if (report == _lastReport) return;
            _lastReport = report;

            bool missingMod = PhotonNetwork.PlayerList.Any(p => !p.CustomProperties.ContainsKey(PlayerKey));
            // Players without the key add a null to the distinct values; one player without the
            // mod and two on the same build give 2, but the missing-mod warning is checked first.
            int builds = PhotonNetwork.PlayerList.Select(p => p.CustomProperties.TryGetValue(PlayerKey, out object b) ? b as string : null).Distinct().Count();

            string text = "Players in the room: " + report;
            if (missingMod) Hunted.Logger.LogWarning(text + " (somebody has no Hunted: they miss the red light, the boost and every other effect that runs on their own game)");
            else if (builds > 1) Hunted.Logger.LogWarning(text + " (not everybody runs the same build)");
            else Hunted.Logger.LogInfo(text);
        }
    }

    [HarmonyPatch]
    internal static class NoSeasonalEvent
    {
        internal static void Tick()
        {
            // GameEventSet is itself patched to force None, so the call below clears any event
            // that was set before the patches took effect.
            GameManager gm = GameManager.instance;
            if (gm != null && gm.currentGameEvent != GameManager.GameEvents.None)
            {
                gm.GameEventSet(GameManager.GameEvents.None);
                Hunted.Logger.LogInfo("Seasonal event turned off.");
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.GameEventSet))]
        private static void GameEventSet_Prefix(ref GameManager.GameEvents _event) => _event = GameManager.GameEvents.None;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameManager), nameof(GameManager.GameEventHostSet))]
        private static void GameEventHostSet_Prefix(ref GameManager.GameEvents _event) => _event = GameManager.GameEvents.None;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.GameEventIsHalloween))]
        private static bool IsHalloween_Prefix(ref bool __result)
        {
            __result = false;
            // Returning false skips the original, so callers always see false.
            return false;
        }
    }
    [HarmonyPatch]
    internal static class PlayerHealthRules
    {
        private const string RoomKey = "Hunted.Health";
        private static bool _applied;
        private static float _regenTimer;

        internal static void Reset()
        {
            _applied = false;
            _regenTimer = 0f;
        }

        // Only the master client publishes the health values.
        internal static void Sync()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Published as "max|regen", with the rate written in the invariant culture so every
            // client parses the same decimal separator, for example "150|0.5".
            RoomSync.Set(RoomKey, string.Join("|",
                HuntedConfig.MaxHealth.Value,
                HuntedConfig.HealthRegenPerSecond.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Returns the synced pair when it parses; otherwise, outside a room or with a missing or
        /// malformed value, it falls back to the local config.
        /// </summary>
        private static (int max, float regen) Values()
        {
            string synced = RoomSync.Get<string>(RoomKey);
            if (synced != null)
            {
                string[] parts = synced.Split('|');
                if (parts.Length == 2
                    && int.TryParse(parts[0], out int max)
                    && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float regen))
                {
                    return (max, regen);
                }
            }
            return (HuntedConfig.MaxHealth.Value, HuntedConfig.HealthRegenPerSecond.Value);
        }

        private static PlayerHealth Local()
        {
            PlayerAvatar pa = PlayerAvatar.instance;
            return pa != null ? pa.playerHealth : null;
        }

        internal static void SetHealth(PlayerHealth health, int value, int max)
        {
            health.maxHealth = max;
            // Clamps into 0..max, records the value in StatsManager and, in multiplayer, sends it
            // to the other clients through the health RPC.
            health.health = Mathf.Clamp(value, 0, max);
            StatsManager.instance.SetPlayerHealth(SemiFunc.PlayerGetSteamID(health.playerAvatar), health.health, false);
            if (GameManager.Multiplayer())
            {
                health.photonView.RPC(nameof(PlayerHealth.UpdateHealthRPC), RpcTarget.Others, health.health, health.maxHealth, false, false);
            }
        }

        internal static void Tick(float dt)
        {
            if (!KillerRole.ModeActive || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
            PlayerHealth health = Local();
            if (health == null || !health.healthSet) return;

            (int max, float regen) = Values();
            // The first tick after generation, once health is set, fills health to the configured
            // maximum and does nothing else; _applied keeps this from repeating until Reset.
            if (!_applied)
            {
                _applied = true;
                SetHealth(health, max, max);
                Hunted.Logger.LogDebug($"Health set to {max}/{max}.");
                return;
            }
            // No regeneration while disabled, dead or full; the accumulator is cleared so partial
            // progress does not carry over.
            if (regen <= 0f || health.playerAvatar.isDisabled || health.health <= 0 || health.health >= health.maxHealth)
            {
                _regenTimer = 0f;
                return;
            }
            // Fractional points accumulate: at 0.5 per second and 60 frames a second, the timer
            // reaches 1.0 after two seconds, one point is added and the timer drops back to about
            // 0.
            _regenTimer += regen * dt;
            int points = Mathf.FloorToInt(_regenTimer);
            if (points < 1) return;
            _regenTimer -= points;
            SetHealth(health, health.health + points, health.maxHealth);
        }

        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC))]
        [HarmonyPostfix]
        private static void ReviveRPC_Postfix(PlayerAvatar __instance)
        {
            if (!KillerRole.ModeActive || !__instance.isLocal) return;
            int max = Values().max;
            // A revived local player gets half the maximum, at least 1: a maximum of 100 gives 50,
            // and a maximum of 1 gives 1; the survivor boost is then re-armed and started again.
            SetHealth(__instance.playerHealth, Mathf.Max(1, max / 2), max);
            _regenTimer = 0f;
            SurvivorBoost.Rearm();
            SurvivorBoost.Start(__instance);
        }
    }

    // Values shared by the whole lobby travel through the room custom properties.
    internal static class RoomSync
    {
        internal static void Set(string key, object value)
        {
            if (!PhotonNetwork.InRoom) return;
            object current;
            // Skips the write when the room already holds an equal value, which avoids a network
            // update per call.
            if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out current) && Equals(current, value)) return;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { key, value } });
        }

        /// <summary>
        /// Returns default outside a room, when the key is missing or when the stored value has
        /// another type; for strings that is null.
        /// </summary>
        internal static T Get<T>(string key)
        {
            if (PhotonNetwork.InRoom)
            {
                object value;
                if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(key, out value) && value is T typed)
                {
                    return typed;
                }
            }
            return default;
        }
    }

    internal static class SpawnPlanner
    {
        /// <summary>
        /// Chosen position per Steam id, so a player who spawns again in the same level gets the
        /// same point.
        /// </summary>
        private static readonly Dictionary<string, Vector3> Plan = new Dictionary<string, Vector3>();
        /// <summary>
        /// Positions already handed out; survivors prefer points not in this list.
        /// </summary>
        private static readonly List<Vector3> Used = new List<Vector3>();
        private static List<Vector3> _points = new List<Vector3>();
        private static Vector3? _killerPoint;
        /// <summary>
        /// Instance id of the generator the plan was built for; a different generator triggers a
        /// full rebuild.
        /// </summary>
        private static int _planFor;

        internal static void Reset()
        {
            Plan.Clear();
            Used.Clear();
            _points = new List<Vector3>();
            _killerPoint = null;
            _planFor = 0;
        }

        internal static bool IsOutsideTruck(LevelPoint point)
        {
            // A point counts only if neither it nor its room is flagged as truck; null points are
            // rejected.
            return point != null
                && !point.Truck
                && (point.Room == null || !point.Room.Truck);
        }

        internal static bool TryGet(PlayerAvatar player, out Vector3 position)
        {
            LevelGenerator generator = LevelGenerator.Instance;
            if (_planFor != generator.GetInstanceID())
            {
                Reset();
                _planFor = generator.GetInstanceID();
                Build(generator);
            }
            // With no candidates the caller keeps the vanilla spawn; because _planFor is already
            // set, a level without candidates is not rebuilt on later calls.
            if (_points.Count == 0)
            {
                position = default;
                return false;
            }
            if (Plan.TryGetValue(player.steamID, out position)) return true;

            // The killer point is resolved before any survivor pick, so survivors can be kept away
            // from it.
            ResolveKillerPoint();
            position = KillerRole.IsKiller(player) && _killerPoint.HasValue
                ? _killerPoint.Value
                : PickSurvivorPoint();
            Plan[player.steamID] = position;
            if (!Used.Contains(position)) Used.Add(position);
            Hunted.Logger.LogInfo($"Spawn for {player.playerName}: {position} ({(KillerRole.IsKiller(player) ? "killer" : "survivor")}).");
            return true;
        }

        private static void Build(LevelGenerator generator)
        {
            // Prefers points outside start rooms; if none exist, any point outside the truck is
            // accepted.
            List<LevelPoint> options = generator.LevelPathPoints
                .Where(p => IsOutsideTruck(p) && !p.inStartRoom)
                .ToList();
            if (options.Count == 0)
            {
                options = generator.LevelPathPoints.Where(IsOutsideTruck).ToList();
            }
            if (options.Count == 0)
            {
                Hunted.Logger.LogWarning("No level points outside the truck, using vanilla spawns.");
                return;
            }
            _points = options.Select(p => p.transform.position).ToList();
        }

        private static void ResolveKillerPoint()
        {
            // Resolved once per plan, and only after a killer is chosen; the room spawn is used
            // when ready, else a random candidate.
            if (_killerPoint != null || KillerRole.KillerSteamId == null || _points.Count == 0) return;
            Vector3? roomSpawn = KillerRoom.KillerSpawn;
            if (roomSpawn == null)
            {
                Hunted.Logger.LogWarning("The killer room is not ready; the killer gets a random spawn.");
            }
            _killerPoint = roomSpawn ?? _points[UnityEngine.Random.Range(0, _points.Count)];
            Used.Add(_killerPoint.Value);
        }

        private static Vector3 PickSurvivorPoint()
        {
            // Unused points come first; once all are used, every point is allowed again.
            List<Vector3> fresh = _points.Where(p => !Used.Contains(p)).ToList();
            if (fresh.Count == 0) fresh = _points;

            // A point with unknown tile distance counts as 99, so it passes the two-tile test.
            List<Vector3> apart = fresh
                .Where(p => (KillerRoom.TilesFromRoom(p) ?? 99) >= 2)
                .ToList();
            if (apart.Count == 0)
            {
                // With nothing two tiles away, the farthest quarter is kept (unknown distance now
                // counts as 0), at least one point: ten fresh points keep the two farthest.
                apart = fresh.OrderByDescending(p => KillerRoom.TilesFromRoom(p) ?? 0)
                    .Take(Mathf.Max(1, fresh.Count / 4))
                    .ToList();
            }

            if (_killerPoint == null)
            {
                return apart[UnityEngine.Random.Range(0, apart.Count)];
            }

            Vector3 killer = _killerPoint.Value;
            // Prefers points at least the tuned minimum distance from the killer; if none qualify,
            // the single farthest point is taken.
            List<Vector3> far = apart.Where(p => Vector3.Distance(p, killer) >= Tuning.Spawn.MinKillerDistance).ToList();
            if (far.Count > 0)
            {
                return far[UnityEngine.Random.Range(0, far.Count)];
            }
            return apart.OrderByDescending(p => Vector3.Distance(p, killer)).First();
        }
    }

    [HarmonyPatch(typeof(PlayerAvatar))]
    internal static class SpawnPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(nameof(PlayerAvatar.Spawn))]
        private static void Spawn_Prefix(PlayerAvatar __instance, ref Vector3 position, ref Quaternion rotation, bool _debug)
        {
            // Debug spawns, mode-off spawns and non-host clients keep the vanilla position.
            if (_debug || !KillerRole.ModeActive || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // The killer is picked before planning so the planner can give that player the killer
            // point.
            KillerRole.HostEnsurePicked();
            if (SpawnPlanner.TryGet(__instance, out Vector3 planned))
            {
                // Raised a quarter metre above the point and given a random yaw; Random.Range on
                // floats can return either end of the range.
                position = planned + Vector3.up * 0.25f;
                rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            }
        }
    }
}
