using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hunted;

// Host-side valuable spawning: an initial fill of the level's small valuable volumes, then one more
// at each interval away from players, with a value bonus for those spawned in the killer's room.
internal static class ValuableSpawner
{
    // Small valuable volumes only.
    private static readonly List<ValuableVolume> Slots = new();

    private static bool _initialFillStarted;
    private static float _respawnTimer;

    // True only while a volume spawn that counts as "in the killer's room" is running.
    private static bool _spawningInKillerRoom;

    internal static void Reset()
    {
        _initialFillStarted = false;
        _respawnTimer = 0f;
        Slots.Clear();
        _spawningInKillerRoom = false;
    }

    internal static void ApplyRoomBonus(ValuableObject valuable)
    {
        if (!_spawningInKillerRoom)
        {
            return;
        }
        float multiplier = Tuning.Valuables.KillerRoomValueMultiplier;
        // Both the original and current value are scaled, e.g. 1000 × 3 = 3000.
        valuable.dollarValueOriginal *= multiplier;
        valuable.dollarValueCurrent *= multiplier;
    }

    internal static void Tick(float deltaTime)
    {
        ValuableDirector director = ValuableDirector.instance;
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !KillerRole.ModeActive ||
            director == null || !director.setupComplete || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            return;
        }

        // First tick after setup: collects slots and starts the fill once; respawns start only on
        // later ticks.
        if (!_initialFillStarted)
        {
            _initialFillStarted = true;
            _respawnTimer = Tuning.Valuables.RespawnSeconds;
            // Only active volumes are found here, as this search does not include inactive
            // objects.
            Slots.AddRange(Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None)
                .Where(volume => volume.VolumeType == ValuableVolume.Type.Small));
            Hunted.Logger.LogInfo($"{Slots.Count} small valuable slots, {director.smallValuables.Count} small valuable prefabs.");
            Hunted.Instance.StartCoroutine(InitialFill(director));
            return;
        }

        // One more valuable at each interval.
        _respawnTimer -= deltaTime;
        if (_respawnTimer <= 0f)
        {
            _respawnTimer = Tuning.Valuables.RespawnSeconds;
            TrySpawnOne(director);
        }
    }

    // Fills a share of the slots in random order, yielding a frame every few spawns.
    private static IEnumerator InitialFill(ValuableDirector director)
    {
        // E.g. 37 slots at 60 percent: 22.2, rounded to 22.
        int target = Mathf.RoundToInt(Slots.Count * Tuning.Valuables.InitialFillPercent / 100f);
        int spawned = 0;
        foreach (ValuableVolume slot in Slots.OrderBy(_ => Random.value))
        {
            if (spawned >= target)
            {
                break;
            }
            if (Spawn(director, slot))
            {
                spawned++;
            }
            // Also true while spawned is still 0, so failed spawns at the start each yield a
            // frame.
            if (spawned % 5 == 0)
            {
                yield return null;
            }
        }
        Hunted.Logger.LogInfo($"Initial fill: {spawned}/{Slots.Count} small valuables.");
    }

    // Slots drawn at random, skipping any that has a player next to it.
    private static bool TrySpawnOne(ValuableDirector director)
    {
        List<PlayerAvatar> players = SemiFunc.PlayerGetList();
        float minDistance = Tuning.Valuables.MinPlayerDistance;
        foreach (ValuableVolume slot in Slots.Where(s => s != null).OrderBy(_ => Random.value))
        {
            // Disabled players do not count as near a slot.
            bool nearPlayer = players.Any(p => p != null && !p.isDisabled &&
                Vector3.Distance(p.transform.position, slot.transform.position) < minDistance);
            if (!nearPlayer && Spawn(director, slot))
            {
                return true;
            }
        }
        // False when every slot is near a player, occupied or inactive; the timer still restarts.
        return false;
    }

    private static bool Spawn(ValuableDirector director, ValuableVolume slot)
    {
        if (slot == null || !slot.gameObject.activeInHierarchy || director.smallValuables.Count == 0)
        {
            return false;
        }
        // Skips slots that already hold a physics object.
        if (slot.OverlapBoxCheck(SemiFunc.LayerMaskGetPhysGrabObject()).Length > 0)
        {
            return false;
        }
        PrefabRef valuable = director.smallValuables[Random.Range(0, director.smallValuables.Count)];

        // The finally clears the flag even if spawning throws, so the bonus cannot carry over to a
        // later valuable.
        _spawningInKillerRoom = KillerRoom.Contains(slot.transform.position);
        try
        {
            return director.SpawnValuable(valuable, slot) != null;
        }
        finally
        {
            _spawningInKillerRoom = false;
        }
    }
}
